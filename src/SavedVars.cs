using System.Globalization;
using System.Text;

namespace LuaMechanic;

/// <summary>
/// Error reports from the companion addon's saved variables.
///
/// The game writes this file when /reload runs or when the game closes cleanly, so
/// errors from a play session reach the app once it has closed. It holds
/// <c>{ send = bool, sessions = { ... }, errors = { [n] = { id, msg, ... } } }</c>.
/// </summary>
static class SavedVars
{
    public const string FileName = "!LuaMechanic.lua";

    /// <summary>Copies of the file, newest first - every account's copy is read.</summary>
    public static List<string> Files(string addOns)
    {
        var wtf = Game.WtfFolder(addOns);
        // A null folder or a missing Account folder means nothing to read, not an error.
        if (wtf == null)
        {
            return [];
        }
        var account = Path.Combine(wtf, "Account");
        if (!Directory.Exists(account))
        {
            return [];
        }
        // One candidate per account folder; accounts without the file are dropped.
        var files = Directory.GetDirectories(account)
            .Select(a => Path.Combine(a, "SavedVariables", FileName))
            .Where(File.Exists);
        // This session's file first - errors it wrote are never seen again otherwise.
        return files.OrderByDescending(File.GetLastWriteTimeUtc).ToList();
    }

    /// <summary>Opens with its sharing flags - the running game keeps the file open.</summary>
    public static List<Dictionary<string, string>> Errors(string file, out List<(string Id, long Start)> sessions)
    {
        sessions = [];
        var errors = new List<Dictionary<string, string>>();

        string text;
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            text = reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            Log.Write("saved data unreadable: " + ex.Message);
            // The sessions list stays empty on this path as well.
            return errors;
        }

        // Any text with no such global, or one not holding a table, yields no errors and no
        // sessions.
        if (Parse(text, "LuaMechanicDB") is not Dictionary<string, object?> root)
        {
            return errors;
        }
        // Only an explicit false stops reading; a missing or non-bool send is treated as allowed.
        if (root.GetValueOrDefault("send") is bool send && !send)
        {
            return errors;
        }

        // The play sessions the file lists, with their start times.
        if (root.GetValueOrDefault("sessions") is Dictionary<string, object?> savedSessions)
        {
            foreach (var s in savedSessions.Values.OfType<Dictionary<string, object?>>())
            {
                if (s.GetValueOrDefault("id") is string sid &&
                    s.GetValueOrDefault("start") is double at)
                {
                    // Start times are truncated to whole units, so 12.9 becomes 12.
                    sessions.Add((sid, (long)at));
                }
            }
        }

        if (root.GetValueOrDefault("errors") is not Dictionary<string, object?> savedErrors)
        {
            return errors;
        }
        // Numeric keys read back in order; an entry needs an id and a message.
        foreach (var slot in savedErrors.OrderBy(k => int.TryParse(k.Key, out var n) ? n : 0))
        {
            if (slot.Value is not Dictionary<string, object?> e)
            {
                continue;
            }
            var fields = new Dictionary<string, string>();
            foreach (var (key, value) in e)
            {
                // Nested tables and nil have no string form here and become "".
                fields[key] = value switch
                {
                    double d => d.ToString(CultureInfo.InvariantCulture),
                    bool b => b ? "true" : "false",
                    string s => s,
                    _ => ""
                };
            }
            // Only the keys' presence is checked: a field read as nil or a table is present as "".
            if (fields.ContainsKey("id") && fields.ContainsKey("msg"))
            {
                errors.Add(fields);
            }
        }
        return errors;
    }

    /// <summary>
    /// Reads a global assigned a Lua table constructor. Not a Lua parser: SavedVariables
    /// is always written as <c>name = { ... }</c>, so this finds the global's table and
    /// reads that, without touching the code before it. Returns null if the table is not
    /// there.
    /// </summary>
    public static object? Parse(string text, string global)
    {
        var r = new Reader(text);
        while (!r.End)
        {
            r.Skip();
            // Returns null without moving the cursor, so NextLine is what makes progress here.
            var name = r.Name();
            if (name == null)
            {
                r.NextLine();
                continue;                       // shared bang line or a stray character
            }
            r.Skip();
            if (!r.Eat('='))
            {
                r.NextLine();
                continue;                       // a name not followed by an assignment
            }
            // Every assignment's value is read even when the name does not match, so the cursor
            // lands past the whole table before the next name.
            var value = r.Value();
            if (name == global)
            {
                // The first assignment to the global wins; later ones are never read.
                return value;                   // a nil value means the global was cleared
            }
        }
        return null;
    }

    /// <summary>
    /// Nesting of <c>{</c>. Tables are read recursively, so without a cap a global
    /// full of opening braces - a tampered saved-variables file - ends the app
    /// with a stack overflow that nothing can catch. 64 is far past a real error
    /// entry.
    /// </summary>
    const int MaxDepth = 64;

    sealed class Reader(string s)
    {
        int _i, _depth;
        public bool End => _i >= s.Length;

        /// <summary>Skips the rest of the line - a <c>--</c> comment, or one we cannot read.</summary>
        public void NextLine()
        {
            while (_i < s.Length && s[_i] != '\n')
            {
                _i++;
            }
            if (_i < s.Length)
            {
                _i++;
            }
        }

        /// <summary>Whitespace and <c>--</c> comments - the shared header is a long-bracket one.</summary>
        public void Skip()
        {
            while (_i < s.Length)
            {
                if (char.IsWhiteSpace(s[_i]))
                {
                    _i++;
                }
                else if (s[_i] == '-' && _i + 1 < s.Length && s[_i + 1] == '-')
                {
                    NextLine();
                }
                else
                {
                    break;
                }
            }
        }

        public bool Eat(char c)
        {
            Skip();
            if (_i < s.Length && s[_i] == c)
            {
                _i++;
                return true;
            }
            return false;
        }

        public string? Name()
        {
            var start = _i;
            while (_i < s.Length && (char.IsLetterOrDigit(s[_i]) || s[_i] == '_'))
            {
                _i++;
            }
            return _i > start ? s[start.._i] : null;
        }

        public object? Value()
        {
            Skip();
            // Text that ends right after '=' gives nil.
            if (_i >= s.Length)
            {
                return null;
            }
            var c = s[_i];
            if (c is '"' or '\'')
            {
                return Str();
            }
            if (c == '{')
            {
                return Table();
            }
            if (c == '-' || char.IsDigit(c))
            {
                return Num();
            }
            // Name() does not move on a character that cannot start a name, so Table's progress
            // check has to step over it.
            return Name() switch
            {
                "true" => true,
                "false" => false,
                _ => null                       // nil, or something written that is not a value
            };
        }

        double Num()
        {
            var start = _i;
            // Consumes the first character unconditionally, so a leading '-' stays in the text.
            // Letters are taken too, so exponents and hex digits stay with the number.
            _i++;
            while (_i < s.Length && (char.IsLetterOrDigit(s[_i]) || s[_i] == '.' || s[_i] == '-' || s[_i] == '+'))
            {
                _i++;
            }
            var text = s[start.._i];
            // For example, "0x1F" reads as 31. Text that neither parse accepts gives 0.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                long.TryParse(text[2..], NumberStyles.HexNumber, null, out var n))
            {
                return n;
            }
            // The saved variables are written under the invariant culture, so the
            // decimal separator is always a period.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        }

        string Str()
        {
            var quote = s[_i++];
            var bytes = new List<byte>();
            while (_i < s.Length && s[_i] != quote)
            {
                var c = s[_i++];
                if (c != '\\')
                {
                    // A character outside the basic plane is a surrogate pair, encoded as one.
                    Append(char.IsSurrogatePair(s, _i - 1) ? s.Substring(_i++ - 1, 2) : c.ToString(), bytes);
                    continue;
                }
                if (_i >= s.Length)
                {
                    break;
                }
                var e = s[_i++];
                switch (e)
                {
                    case 'n': bytes.Add((byte)'\n'); continue;
                    case 't': bytes.Add((byte)'\t'); continue;
                    case 'r': bytes.Add((byte)'\r'); continue;
                    case '\n': bytes.Add((byte)'\n'); continue;
                }
                if (char.IsDigit(e))
                {
                    var digitsStart = _i - 1;
                    // The first digit was already consumed, so this adds at most two more: "\065"
                    // gives byte 65 and "\300" is clamped to 255.
                    while (_i < s.Length && _i - digitsStart < 3 && char.IsDigit(s[_i]))
                    {
                        _i++;
                    }
                    // Up to three digits; values above 255 are clamped to a byte.
                    bytes.Add((byte)Math.Min(255, int.Parse(s[digitsStart.._i], CultureInfo.InvariantCulture)));
                }
                else
                {
                    // Any other escaped character stands for itself, which covers \\, \" and \'.
                    Append(e.ToString(), bytes);
                }
            }
            // Steps past the closing quote. On an unterminated string this goes one past the end,
            // which End still reports as the end.
            _i++;
            // Escaped bytes and plain characters together form UTF-8, so the text is
            // decoded once at the end.
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        static void Append(string t, List<byte> bytes) =>
            bytes.AddRange(Encoding.UTF8.GetBytes(t));

        Dictionary<string, object?>? Table()
        {
            _i++;
            var t = new Dictionary<string, object?>();
            if (++_depth > MaxDepth)
            {
                // The try that would undo the increment has not begun yet, so the counter is put
                // back here; otherwise every later table in the same reader would start one level
                // deeper.
                _depth--;
                throw new FormatException("saved data nested too deeply");
            }
            try
            {
                var n = 0;
                for (; ; )
                {
                    Skip();
                    if (_i >= s.Length)
                    {
                        break;
                    }
                    var before = _i;
                    var c = s[_i];
                    if (c == '}')
                    {
                        _i++;
                        break;
                    }
                    if (c == ',' || c == ';')
                    {
                        _i++;
                        continue;
                    }
                    if (c == '[')
                    {
                        _i++;
                        var key = Value();
                        Eat(']');
                        Eat('=');
                        // A numeric key is formatted the same way as the positional counter, so
                        // [3] and the third bare value both become "3" and the later write wins. A
                        // missing key becomes "".
                        t[key is double d ? d.ToString(CultureInfo.InvariantCulture) : key?.ToString() ?? ""] = Value();
                    }
                    else
                    {
                        // a bare name followed by '=' is a keyed entry; a leading '(' for
                        // instance makes it not a name at all, and it is taken as a value
                        var at = _i;
                        var name = Name();
                        Skip();
                        // A single '=' only: 'a == b' is not an assignment and falls through to be
                        // read as a positional value.
                        if (name != null && _i < s.Length && s[_i] == '=' && (_i + 1 >= s.Length || s[_i + 1] != '='))
                        {
                            _i++;
                            t[name] = Value();
                        }
                        else
                        {
                            _i = at;
                            // A stray token also lands here and takes the next positional slot
                            // with a null value, so later positional keys shift by one.
                            t[(++n).ToString(CultureInfo.InvariantCulture)] = Value();
                        }
                    }
                    // A key, a value or a separator the code above did not recognise
                    // must still move the cursor, or a stray token loops forever
                    if (_i == before)
                    {
                        _i++;
                    }
                }
                return t;
            }
            finally
            {
                _depth--;
            }
        }
    }
}
