using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LuaMechanic;

/// <summary>
/// Reaches add-on files safely, applies a suggested fix with backups, undoes it, and notices a
/// fix that an add-on update replaced. Every refusal throws with a message the player can read.
/// </summary>
internal sealed class Fixer
{
    public string AddOns { get; }
    private readonly Store _store;

    public Fixer(string addOns, Store store) { AddOns = addOns; _store = store; }

    /// <summary>
    /// The calls the system prompt promises are never added: chat, whispers, mail and add-on
    /// messages; trading, deleting or selling items; changing the guild; running text as code.
    /// </summary>
    private static readonly Regex Refused = new(@"\b(SendChatMessage|SendAddonMessage|BNSendWhisper|SendMail|" +
        @"InitiateTrade|AcceptTrade|DeleteCursorItem|UseContainerItem|" +
        @"GuildInvite|GuildUninvite|GuildPromote|GuildDemote|GuildSetLeader|GuildDisband|" +
        @"loadstring|load|RunScript|setfenv)\b");

    /// <summary>
    /// The full path of rel below root, and rel written with backslashes. Both \ and / separate
    /// folders. A rooted path, one that climbs out, or one through a link gives a null path and
    /// an Err that reads after "it".
    /// </summary>
    public static (string? Path, string? Rel, string? Err) Inside(string root, string rel)
    {
        var parts = rel.Split('\\', '/');
        if (Path.IsPathRooted(rel) || parts[0].Length == 0 || parts[0].Contains(':'))
            return (null, null, "is not a path inside the AddOns folder");
        string top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(top, string.Join(Path.DirectorySeparatorChar.ToString(), parts)));
        if (!full.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return (null, null, "is outside the AddOns folder");
        var inner = full.Substring(top.Length + 1).Split(Path.DirectorySeparatorChar);
        // Each folder on the way, and the file itself, is checked for being a link.
        string at = top;
        foreach (var part in inner)
        {
            at = Path.Combine(at, part);
            if (IsLink(at)) return (null, null, "goes through a link");
        }
        return (full, string.Join("\\", inner), null);
    }

    private static bool IsLink(string path) =>
        (File.Exists(path) || Directory.Exists(path)) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);

    /// <summary>"C:\Games\WoW\_forever_\Interface\AddOns\Foo\a.lua" reads "Foo\a.lua".</summary>
    public static string StripGamePrefix(string path) =>
        Regex.Replace(path, @"^.*?Interface[\\/]+AddOns[\\/]+", "", RegexOptions.IgnoreCase);

    /// <summary>Every file below dir, going into no link and passing over folders that can't be read.</summary>
    public static IEnumerable<string> FilesUnder(string dir)
    {
        var todo = new Stack<string>();
        todo.Push(dir);
        while (todo.Count > 0)
        {
            string[] files, dirs;
            var d = todo.Pop();
            try { files = Directory.GetFiles(d); dirs = Directory.GetDirectories(d); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            foreach (var f in files) yield return f;
            foreach (var sub in dirs.Where(x => !IsLink(x)).Reverse()) todo.Push(sub);
        }
    }

    /// <summary>One add-on's folder, or null when name is not a plain name of a folder inside AddOns.</summary>
    public string? AddOnDir(string name)
    {
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(['\\', '/', ':']) >= 0) return null;
        var (path, _, _) = Inside(AddOns, name);
        return path != null && Directory.Exists(path) ? path : null;
    }

    /// <summary>
    /// The "## Key: Value" lines of the add-on's .toc (its own name first, else its first flavour
    /// .toc), with "_file" holding the .toc's path relative to AddOns; empty where there is none.
    /// </summary>
    public Dictionary<string, string> Toc(string addOn)
    {
        var toc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var dir = AddOnDir(addOn);
        if (dir == null) return toc;
        var file = Path.Combine(dir, addOn + ".toc");
        if (!File.Exists(file))
            file = Directory.GetFiles(dir, addOn + "_*.toc").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        if (file == null) return toc;
        foreach (var line in File.ReadAllLines(file))
        {
            int colon = line.IndexOf(':');
            if (!line.StartsWith("##") || colon < 0) continue;
            var key = line.Substring(2, colon - 2).Trim();
            if (key.Length > 0 && !toc.ContainsKey(key)) toc[key] = line[(colon + 1)..].Trim();
        }
        toc["_file"] = addOn + "\\" + Path.GetFileName(file);
        return toc;
    }

    public string AddOnVersion(string addOn) => Toc(addOn).GetValueOrDefault("Version") ?? "";

    /// <summary>
    /// Writes, flushes to the disk and reads back to check. With overwrite false the file is made
    /// new; one left behind by a save that crashed is removed first.
    /// </summary>
    public static void WriteDurable(string path, byte[] bytes, bool overwrite = true)
    {
        if (!overwrite && File.Exists(path)) File.Delete(path);
        using (var fs = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush(true);
        }
        if (!File.ReadAllBytes(path).SequenceEqual(bytes))
            throw new IOException(Path.GetFileName(path) + " did not read back as it was written.");
    }

    /// <summary>Moves into place, trying again for a few seconds while another program holds the file.</summary>
    public static void DurableMove(string from, string to)
    {
        for (int tries = 1; ; tries++)
        {
            try
            {
                if (File.Exists(to)) File.Replace(from, to, null);
                else File.Move(from, to);
                return;
            }
            catch (Exception e) when (tries < 30 && e is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>Writes an add-on's file through "file.lm-tmp", which the watcher passes over.</summary>
    public static void WriteSafely(string file, byte[] bytes)
    {
        var tmp = file + ".lm-tmp";
        WriteDurable(tmp, bytes);
        DurableMove(tmp, file);
    }

    private static string Hash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }

    private static bool SameFolder(string a, string b) =>
        a.Length > 0 && string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Live fixes of this AddOns folder whose files are missing or no longer as the fix left
    /// them: an update replaced the add-on. Each turns "wiped".
    /// </summary>
    public List<AppliedFix> CheckFixesStillThere()
    {
        var wiped = new List<AppliedFix>();
        foreach (var fix in _store.FixesNow().Where(f => f.State is "applied" or "back" && SameFolder(f.AddOnsRoot, AddOns)))
        {
            if (fix.Files.All(f => Inside(AddOns, f.Rel).Path is { } p && File.Exists(p) && Hash(File.ReadAllBytes(p)) == f.AfterHash))
                continue;
            fix.State = "wiped";
            fix.WipedAt = DateTime.Now;
            fix.WipedVersion = AddOnVersion(fix.AddOn);
            wiped.Add(fix);
        }
        if (wiped.Count > 0) _store.Save();
        return wiped;
    }

    /// <summary>
    /// Checks every edit before anything changes, and refuses the whole fix when one check fails.
    /// Then backs up each file, records the fix as "applying", writes, and records it "applied".
    /// </summary>
    public AppliedFix Apply(ErrorEntry e, Suggestion s)
    {
        if (!s.CanFix || s.Edits.Count == 0) throw new InvalidOperationException("This suggestion has no change to apply.");
        // Per file, in the order first edited: its path, the bytes on disk, a UTF-8 mark, and the text as the edits leave it.
        var files = new Dictionary<string, (string Path, byte[] Old, bool Bom, string Text)>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var edit in s.Edits)
        {
            var (path, rel, err) = Inside(AddOns, StripGamePrefix(edit.File));
            if (err != null) throw new InvalidOperationException($"Lua Mechanic won't change {edit.File}: it {err}.");
            if (!File.Exists(path)) throw new InvalidOperationException($"{rel} isn't in your AddOns folder.");
            var addOn = rel!.Split('\\')[0];
            if (addOn.StartsWith("Blizzard_", StringComparison.OrdinalIgnoreCase) || addOn.Equals("!LuaMechanic", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Lua Mechanic never changes the game's own add-ons or its own ({rel}).");
            if (!files.TryGetValue(rel, out var f))
            {
                var old = File.ReadAllBytes(path!);
                bool bom = old.Length >= 3 && old[0] == 0xEF && old[1] == 0xBB && old[2] == 0xBF;
                f = (path!, old, bom, new UTF8Encoding(false).GetString(old, bom ? 3 : 0, old.Length - (bom ? 3 : 0)));
                order.Add(rel);
            }
            string before = edit.Before, after = edit.After;
            // In a file with CRLF line ends, a change written with LF still matches, and keeps the file's line ends.
            if (f.Text.Contains("\r\n"))
            {
                before = before.Replace("\r\n", "\n").Replace("\n", "\r\n");
                after = after.Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
            int at = before.Length == 0 ? -1 : f.Text.IndexOf(before, StringComparison.Ordinal);
            if (at < 0) throw new InvalidOperationException($"The text this fix changes is no longer in {rel}: the file may have been updated. Ask again.");
            if (f.Text.IndexOf(before, at + 1, StringComparison.Ordinal) >= 0)
                throw new InvalidOperationException($"The text this fix changes stands more than once in {rel}, so it can't tell which to change. Ask again.");
            Func<string, string> code = rel.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? LuaCheck.XmlCode : LuaCheck.Code;
            string codeBefore = code(edit.Before), codeAfter = code(edit.After);
            var was = Refused.Matches(codeBefore).Cast<Match>().GroupBy(m => m.Value).ToDictionary(g => g.Key, g => g.Count());
            var added = Refused.Matches(codeAfter).Cast<Match>().GroupBy(m => m.Value)
                .FirstOrDefault(g => g.Count() > was.GetValueOrDefault(g.Key))?.Key;
            if (added != null)
                throw new InvalidOperationException($"Lua Mechanic refuses this fix: it adds {added}, which a compatibility fix never needs.");
            if (LuaCheck.NewerLua(edit) is { } newer)
                throw new InvalidOperationException($"Lua Mechanic refuses this fix: it uses {newer}, which the game's Lua doesn't have.");
            files[rel] = (f.Path, f.Old, f.Bom, f.Text.Substring(0, at) + after + f.Text.Substring(at + before.Length));
        }
        foreach (var rel in order.Where(r => r.EndsWith(".lua", StringComparison.OrdinalIgnoreCase)))
        {
            var ok = LuaCheck.Check(files[rel].Text, out var why);
            if (ok == false) throw new InvalidOperationException($"Lua Mechanic refuses this fix: {rel} would no longer load ({why}).");
            if (ok == null) Log.Write($"couldn't check that {rel} still compiles; applying anyway");
        }

        var id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        var fixedAddOn = order[0].Split('\\')[0];
        var fix = new AppliedFix
        {
            Id = id,
            Signature = e.Signature,
            AddOn = fixedAddOn,
            AddOnVersion = AddOnVersion(fixedAddOn),
            Summary = s.Summary,
            BackupFolder = Path.Combine(Settings.Folder, "backups", id),
            Applied = DateTime.Now,
            Edits = s.Edits.ToList(),
            AddOnsRoot = AddOns,
            State = "applying",
        };
        var newBytes = new Dictionary<string, byte[]>();
        foreach (var rel in order)
        {
            var f = files[rel];
            var bytes = Encoding.UTF8.GetBytes(f.Text);
            newBytes[rel] = f.Bom ? [0xEF, 0xBB, 0xBF, .. bytes] : bytes;
            var backup = Path.Combine(fix.BackupFolder, rel.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            WriteDurable(backup, f.Old);
            fix.Files.Add(new FixedFile { Rel = rel, BeforeHash = Hash(f.Old), AfterHash = Hash(newBytes[rel]), Backup = backup });
        }
        // Recorded before the first write, so a crash mid-way leaves a fix that can be undone.
        _store.AddFix(fix);
        var written = new List<string>();
        try
        {
            foreach (var rel in order) { WriteSafely(files[rel].Path, newBytes[rel]); written.Add(rel); }
        }
        catch (Exception ex)
        {
            foreach (var rel in written)
                try { WriteSafely(files[rel].Path, files[rel].Old); } catch (Exception back) { Log.Write($"fix {id}: couldn't put back {rel}: {back.Message}"); }
            fix.State = "undone";
            _store.Save();
            throw new IOException($"Couldn't change {order[written.Count]} ({ex.Message}). The files are as they were.");
        }
        fix.State = "applied";
        _store.Save();
        Log.Write($"fix {id} applied to {fix.AddOn}: {string.Join(", ", order)}");
        return fix;
    }

    /// <summary>
    /// Restores from the backup each file still as the fix left it, leaves one already as it was
    /// before, and returns the ones that changed since, which are left alone.
    /// </summary>
    public List<string> Undo(AppliedFix fix)
    {
        var root = fix.AddOnsRoot.Length > 0 ? fix.AddOnsRoot : AddOns;
        var left = new List<string>();
        foreach (var f in fix.Files)
        {
            var (path, _, _) = Inside(root, f.Rel);
            var now = path != null && File.Exists(path) ? Hash(File.ReadAllBytes(path)) : "";
            if (now == f.BeforeHash) continue;
            if (now == f.AfterHash) WriteSafely(path!, File.ReadAllBytes(f.Backup));
            else left.Add(f.Rel);
        }
        fix.State = "undone";
        _store.Save();
        Log.Write($"fix {fix.Id} undone" + (left.Count > 0 ? "; left alone: " + string.Join(", ", left) : ""));
        return left;
    }
}
