namespace LuaMechanic;

/// <summary>Helpers for when the fixer can't fix something: a report to send and somewhere to send it.</summary>
internal static class Report
{
    /// <summary>A message you can paste in a chat or an issue to tell an add-on's author about the error.</summary>
    public static string Draft(ErrorEntry e, Suggestion? s, AppliedFix? fix, Fixer fixer)
    {
        var who = Greeted(e, s, fixer);
        // An empty version is left out of the greeting instead of leaving a double space.
        var ver = fixer.AddOnVersion(who);
        var text = new System.Text.StringBuilder();
        text.AppendLine($"Hi! {who} {(ver.Length > 0 ? ver + " " : "")}throws a Lua error on World of Warcraft Forever (client 1.60.1, Interface 16001).");
        text.AppendLine();
        if (s?.Summary is { Length: > 0 }) text.AppendLine(s.Summary).AppendLine();
        // The count is only mentioned when the error happened more than once.
        text.AppendLine("The error" + (e.Count > 1 ? $" (it happened {e.Count} times)" : "") + ":");
        text.AppendLine("```");
        text.AppendLine(e.Message.Trim());
        // Long stacks are cut to 1500 characters so the message stays pasteable.
        if (e.Stack.Length > 0) text.AppendLine().AppendLine(Trim(e.Stack, 1500));
        text.AppendLine("```");
        if (s?.AuthorNote is { Length: > 0 }) text.AppendLine().AppendLine(s.AuthorNote);
        // Edits from an applied fix win. Otherwise the suggestion's edits are used only when it
        // says it can fix the error. With no edits the whole section is left out.
        if ((fix?.Edits ?? (s?.CanFix == true ? s.Edits : null)) is { Count: > 0 } edits)
        {
            text.AppendLine().AppendLine(fix != null ? "This change fixed it for me:" : "A change that should fix it:");
            // Backslashes become forward slashes so the paths read the same to authors on any
            // system.
            foreach (var g in edits)
                text.AppendLine($"In {g.File.Replace('\\', '/')}:").AppendLine("```lua").AppendLine("-- before").AppendLine(g.Before.TrimEnd())
                    .AppendLine("-- after").AppendLine(g.After.TrimEnd()).AppendLine("```");
        }
        text.AppendLine().AppendLine("Thanks for the add-on!");
        return text.ToString();
    }

    /// <summary>The add-on whose author the draft greets.</summary>
    public static string Greeted(ErrorEntry e, Suggestion? s, Fixer fixer) =>
        // If the AI decided the real owner is a different add-on, say so rather than sending
        // its report to the wrong author.
        s?.Culprit is { Length: > 0 } c && Directory.Exists(Path.Combine(fixer.AddOns, c)) ? c : e.AddOn;

    /// <summary>
    /// A 2000-character stack becomes its first 1500 characters plus a line with "...".
    /// </summary>
    private static string Trim(string s, int n) => s.Length > n ? s[..n] + "\n..." : s;

    /// <summary>Best guess at where the project lives: the URL the add-on's own .toc declares, else a search.</summary>
    public static string PageFor(string addOn, Fixer fixer)
    {
        // A project id is only trusted when it is all digits. An empty or non-numeric one falls
        // through to the URL keys.
        var toc = fixer.Toc(addOn);
        // The .toc holds whatever the packager was given.
        if (toc.GetValueOrDefault("X-Curse-Project-ID") is { Length: > 0 } id && id.All(char.IsDigit))
            return "https://www.curseforge.com/projects/" + id;
        // The keys are tried in this order, and the first absolute http or https address wins.
        // Other schemes are skipped.
        foreach (var key in new[] { "X-Website", "X-URL", "URL", "X-Curse-Packaged-Url" })
            if (toc.GetValueOrDefault(key) is { Length: > 0 } web && Uri.TryCreate(web.Trim(), UriKind.Absolute, out var u)
                && (u.Scheme == "https" || u.Scheme == "http"))
                return u.ToString();
        // Strips the game's colour codes from the title, so "|cff00ff00My Mod|r" searches as "My
        // Mod". With no Title, the folder name is searched.
        var title = System.Text.RegularExpressions.Regex.Replace(toc.GetValueOrDefault("Title") ?? addOn,
            @"\|c[0-9a-fA-F]{8}|\|r", "");
        return "https://www.curseforge.com/wow/search?search=" + Uri.EscapeDataString(title.Trim());
    }
}
