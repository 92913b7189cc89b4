using System.Text.RegularExpressions;
using NLua;

namespace LuaMechanic;

/// Whether Lua code compiles, checked with a real Lua parser, and whether an edit
/// brings in forms that are newer than the game's Lua.
internal static class LuaCheck
{
    public static bool Compiles(string text) =>
        Check(text, out _) == true;

    /// Compiles, and why it did not if it did not.
    public static bool Compiles(string text, out string why) =>
        Check(text, out why) == true;

    /// Null when the check itself could not be run.
    public static bool? Check(string text, out string why)
    {
        why = "";
        try
        {
            using var lua = new Lua();
            // Handing the source over as a global means it never has to be quoted inside the Lua
            // string.
            lua["__src"] = text;
            // load with mode 't' and an empty environment only compiles the text and never runs
            // it. When parsing fails, f is nil and err carries the parser's message.
            object[] r = lua.DoString(
                "local f, err = load(__src, 'file', 't', {}) return f ~= nil, err",
                "chunk");
            // Anything but a true boolean in the first result counts as not compiling.
            bool ok = r.Length > 0 && r[0] is bool b && b;
            if (ok) return true;
            why = r.Length > 1 ? r[1]?.ToString() ?? "" : "";
            return false;
        }
        catch (Exception e)
        {
            why = e.Message;
            Log.Write($"lua check could not run: {e.Message}");
            return null;
        }
    }

    /// Names the first form newer than the game's Lua that the edit adds, or null.
    /// <remarks>Has to be <b>new</b> in the edit, not only present: code that already
    /// had it before the edit is not held against the edit.</remarks>
    public static string NewerLua(Edit e)
    {
        // Comments and strings are stripped first, so a "//" inside a string or a "--" comment is
        // not counted.
        string before = Code(e.Before), after = Code(e.After);
        foreach (var (name, form) in Newer)
            if (form.Matches(after).Count > form.Matches(before).Count) return name;
        return null;
    }

    /// The code alone: comments become a space, strings and long strings become "".
    internal static string Code(string text)
    {
        var b = new System.Text.StringBuilder(text.Length);
        int i = 0, n = text.Length;
        int LongEnd(int at)
        {
            // A long bracket: [ then any number of = then [, closed by ] with as many = and ].
            if (at >= n || text[at] != '[') return -1;
            int j = at + 1, eq = 0;
            while (j < n && text[j] == '=') { eq++; j++; }
            if (j >= n || text[j] != '[') return -1;
            string close = "]" + new string('=', eq) + "]";
            int e = text.IndexOf(close, j + 1, StringComparison.Ordinal);
            // A long bracket that is never closed runs to the end of the text.
            return e < 0 ? n : e + close.Length;
        }
        while (i < n)
        {
            char c = text[i];
            if (c == '-' && i + 1 < n && text[i + 1] == '-')
            {
                // A long comment runs to its closing bracket, any other to the end of the line.
                int r = LongEnd(i + 2);
                // "--[[" ends at its closing bracket. "--[" without a second "[" falls through to
                // a line comment.
                if (r >= 0) { i = r; b.Append(' '); continue; }
                while (i < n && text[i] != '\n') i++;
                b.Append(' ');
            }
            else if (c == '"' || c == '\'')
            {
                // A quoted string ends at its quote or at the end of the line; a backslash
                // escapes the next character, or a whole CRLF.
                i++;
                while (i < n && text[i] != c && text[i] != '\n')
                    i += text[i] == '\\' ? (i + 2 < n && text[i + 1] == '\r' && text[i + 2] == '\n' ? 3 : 2) : 1;
                // Steps over the closing quote, or over the newline that ended an unclosed string.
                i++;
                b.Append("\"\"");
            }
            else if (c == '[' && LongEnd(i) is { } end && end >= 0)
            {
                i = end;
                b.Append("\"\"");
            }
            else { b.Append(c); i++; }
        }
        return b.ToString();
    }

    /// XML without its comments.
    internal static string XmlCode(string text) =>
        Regex.Replace(text, @"<!--.*?-->", " ", RegexOptions.Singleline);

    /// Forms the game's Lua does not have, each with what it is called.
    private static readonly (string Name, Regex Form)[] Newer =
    {
        ("whole-number division (//)", new Regex(@"//")),
        ("goto", new Regex(@"\bgoto\b")),
        ("a ::label::", new Regex(@"::[A-Za-z_]\w*::")),
        ("bit operators (<< or >>)", new Regex(@"<<|>>")),
        ("a bit operator (& | ~)", new Regex(@"&|\||~(?!=)")),
        ("<const> or <close>", new Regex(@"<\s*(const|close)\s*>")),
        ("integer-only math (math.tointeger / math.type / utf8)",
            new Regex(@"math\.tointeger|math\.type|\butf8\.")),
    };
}
