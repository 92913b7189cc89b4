using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LuaMechanic;

// ---------------------------------------------------------------- error

/// <summary>One captured Lua error.</summary>
sealed class ErrorEntry
{
    public string Signature { get; set; } = "";              // identical errors group together
    public List<string> Ids { get; set; } = new();           // every report folded into this entry
    public string Kind { get; set; } = "error";
    public string AddOn { get; set; } = "";
    public string File { get; set; } = "";
    public int Line { get; set; }
    public string Message { get; set; } = "";
    public string Stack { get; set; } = "";
    public string Locals { get; set; } = "";
    public string Game { get; set; } = "";
    public string AddOnVersion { get; set; } = "";
    public int Count { get; set; }
    public DateTime First { get; set; }
    public DateTime Last { get; set; }
    public bool Dismissed { get; set; }
    public Suggestion? Suggestion { get; set; }

    public override string ToString() => $"{AddOn}: {ShortMessage} ({Count} times)";

    // The line the user actually reads. Errors and Fixed keep the full capture
    // below because tracking WHICH error cleared needs the whole message, and
    // word wrap only reveals what the row is wide enough to hold.
    [System.Text.Json.Serialization.JsonIgnore]
    public string ShortMessage
    {
        get
        {
            // Drops a leading "path.lua:42: " or [string "..."]:42: prefix, so "Foo/core.lua:42:
            // attempt to index nil" reads "attempt to index nil". Anything over 160 characters is
            // cut and marked with "...".
            string s = Regex.Replace(Message, @"^\s*(\[string ""[^""]*""\]|[^\s:]+\.lua):\d+:\s*", "");
            return s.Length <= 160 ? s : s[..160] + "...";
        }
    }

    public static string MakeSignature(string addOn, string file, int line, string msg)
    {
        // Hex runs go first. If digits were replaced first, "0x1A2B" would become "#x#A#B" and no
        // longer match as one address. With this order, "table: 0000021F3A7C" becomes "table: #".
        string m = Regex.Replace(msg, @"0x[0-9a-fA-F]+|[0-9A-F]{8,16}", "#");
        m = Regex.Replace(m, @"\d+", "#");                       // numbers move between sessions
        // The line number stays exact, so the same message at two lines makes two entries.
        // Lowercasing makes the key case-insensitive.
        return $"{addOn}|{file}|{line}|{m}".ToLowerInvariant();
    }

    // The message's own path names the real add-on folder. Wrappers like
    // AddonLoader report as "unknown" and reuse the same logical file names for
    // every add-on they host, so grouping on either makes unrelated errors look
    // identical — one row infected another's Line/Reason/Culprit.
    public static string RealAddOn(string addOn, string msg, string stack)
    {
        // The reported name is kept unless it is empty, "unknown", a truncated "..." path, or the
        // bare "Interface" folder.
        if (addOn.Length > 0 && addOn != "unknown" && !addOn.StartsWith("...")
            && !addOn.Equals("Interface", StringComparison.OrdinalIgnoreCase))
            return addOn;
        foreach (string s in new[] { msg, stack })
        {
            // The message is searched before the stack. The folder after AddOns/ is taken, so
            // "Interface/AddOns/Foo/core.lua" gives "Foo". Quotes and ] are excluded so the match
            // stops inside [string "..."] names.
            var m = Regex.Match(s ?? "", @"[Aa]dd[Oo]ns[/\\]([^/\\""\]]+)[/\\]");
            if (m.Success) return m.Groups[1].Value;
        }
        return addOn;
    }

    // Once the add-on is known, a path from any other add-on is a caller
    // mistakenly reported against it, not a file of it.
    public static string RealFile(string file, string addOn)
    {
        string f = file.Replace('\\', '/');
        int i = f.IndexOf("/" + addOn + "/", StringComparison.OrdinalIgnoreCase);
        if (i >= 0) return f[(i + addOn.Length + 2)..];
        return f.StartsWith(addOn + "/", StringComparison.OrdinalIgnoreCase)
            ? f[(addOn.Length + 1)..] : file;
    }

    public static ErrorEntry? FromFields(Dictionary<string, string> f, Cleaner clean)
    {
        string msg = f.GetValueOrDefault("msg") ?? "";
        // A report without a message yields no entry at all.
        if (msg.Length == 0) return null;

        // A failed parse leaves 0. Count is raised to at least 1 below, a zero First becomes now,
        // and a zero Last falls back to First.
        int.TryParse(f.GetValueOrDefault("line"), out int line);
        int.TryParse(f.GetValueOrDefault("count"), out int count);
        long.TryParse(f.GetValueOrDefault("first"), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out long first);
        long.TryParse(f.GetValueOrDefault("last"), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out long last);

        // When both are present, "av" wins over "addonVersion".
        var e = new ErrorEntry
        {
            Kind = f.GetValueOrDefault("kind") ?? "error",
            AddOn = f.GetValueOrDefault("addon") ?? "unknown",
            File = f.GetValueOrDefault("file") ?? "",
            Line = line,
            Message = clean.Clean(msg),
            Stack = clean.Clean(f.GetValueOrDefault("stack")),
            Locals = clean.Clean(f.GetValueOrDefault("locals")),
            Count = Math.Max(1, count),
            First = first > 0 ? DateTimeOffset.FromUnixTimeSeconds(first).LocalDateTime : DateTime.Now,
            Game = f.GetValueOrDefault("game") ?? "",
            AddOnVersion = f.GetValueOrDefault("av") ?? f.GetValueOrDefault("addonVersion") ?? "",
        };
        // The message may quote another add-on's path outright, and the guess may
        // already have grabbed the wrapper (AddonLoader) out of the stack. Computed
        // after construction because the three used to construct two different
        // grouping keys, whichever side of the initializer order hit first.
        e.AddOn = RealAddOn(e.AddOn, msg, f.GetValueOrDefault("stack"));
        // This must run after RealAddOn, because it strips the resolved add-on's folder, not the
        // reported one.
        e.File = RealFile(e.File, e.AddOn);
        e.Last = last > 0 ? DateTimeOffset.FromUnixTimeSeconds(last).LocalDateTime : e.First;
        string? id = f.GetValueOrDefault("id");
        // An entry without an id never joins an existing one in Add. It can only raise that
        // entry's Count to its own.
        if (id is { Length: > 0 }) e.Ids.Add(id);
        // The signature uses the raw message, while the stored Message is the cleaned one.
        e.Signature = MakeSignature(e.AddOn, e.File, e.Line, msg);
        return e;
    }
}

// ---------------------------------------------------------------- suggestion

/// <summary>What the model proposes for one error: prose plus concrete edits.</summary>
sealed class Suggestion
{
    public string Summary { get; set; } = "";          // one line: what to do
    public string Explanation { get; set; } = "";      // two or three plain sentences
    public List<Edit> Edits { get; set; } = new();     // exact replacements
    public string Culprit { get; set; } = "";          // add-on the diagnosis blames, may equal File's add-on
    public string CulpritReason { get; set; } = "";
    public string Confidence { get; set; } = "";
    public bool CanFix { get; set; }
    public string AuthorNote { get; set; } = "";       // shown when it can't edit
    public string Provider { get; set; } = "";
    public string Model { get; set; } = "";
    public DateTime When { get; set; }
}

sealed class Edit
{
    public string File { get; set; } = "";             // path relative to the add-on
    public string Before { get; set; } = "";           // exact text to find
    public string After { get; set; } = "";            // its replacement
}

// ---------------------------------------------------------------- fix record

/// <summary>A change we made, with everything needed to undo it.</summary>
sealed class AppliedFix
{
    public string Id { get; set; } = "";
    public string Signature { get; set; } = "";
    public string AddOn { get; set; } = "";
    public string AddOnVersion { get; set; } = "";
    public string Summary { get; set; } = "";
    public string BackupFolder { get; set; } = "";
    public DateTime Applied { get; set; }
    public List<FixedFile> Files { get; set; } = new();
    public List<Edit> Edits { get; set; } = new();
    /// <summary>
    /// Load also treats "back" as a live state alongside "applied" and "applying".
    /// </summary>
    public string State { get; set; } = "applied";      // applied | undone | applying
    public bool Interrupted { get; set; }              // WoW died mid-edit; the files may be half-old
    // Set once Blizzard deletes the add-on. The backup then becomes the only
    // copy, so it is authoritative; these exist so nothing has to guess.
    public DateTime? WipedAt { get; set; }
    public string WipedVersion { get; set; } = "";     // version on disk when it was taken
    public string AddOnsRoot { get; set; } = "";       // which Interface/AddOns the backup came from
}

sealed class FixedFile
{
    public string Rel { get; set; } = "";
    public string BeforeHash { get; set; } = "";
    public string AfterHash { get; set; } = "";         // we restore only if the file is still this
    public string Backup { get; set; } = "";            // full path of the pre-fix copy
}

// ---------------------------------------------------------------- store

sealed class Store
{
    public List<ErrorEntry> Errors { get; private set; } = new();
    public List<AppliedFix> Fixes { get; private set; } = new();

    static string ErrorsPath => Path.Combine(Settings.Folder, "errors.json");
    static string FixesPath => Path.Combine(Settings.Folder, "fixes.json");
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    readonly object _gate = new();
    public event Action? Changed;

    public static Store Load()
    {
        var s = new Store();
        try
        {
            if (File.Exists(ErrorsPath))
                s.Errors = JsonSerializer.Deserialize<List<ErrorEntry>>(File.ReadAllText(ErrorsPath)) ?? new();
        }
        catch (Exception ex)
        {
            // Keep the unreadable file for diagnosis instead of letting the next
            // Save overwrite it and destroy the evidence.
            Log.Write("errors list unreadable, starting fresh: " + ex.Message);
            Aside(ErrorsPath);
        }
        try
        {
            // .prev is read here only when the main file is missing. A main file that exists but
            // fails to parse is handled in the catch below.
            if (File.Exists(FixesPath))
                s.Fixes = JsonSerializer.Deserialize<List<AppliedFix>>(File.ReadAllText(FixesPath)) ?? new();
            else if (File.Exists(FixesPath + ".prev"))
            {
                // A Save that crashed after renaming the file aside but before the .tmp
                // landed left the history unwritten; step back instead of losing it.
                s.Fixes = JsonSerializer.Deserialize<List<AppliedFix>>(File.ReadAllText(FixesPath + ".prev")) ?? new();
                Log.Write("fix list missing; restored it from its previous copy");
            }
        }
        catch (Exception ex)
        {
            Log.Write("fixes list unreadable: " + ex.Message);
            // The bad file is moved away first, so the next Save writes a fresh one instead of
            // failing against it.
            Aside(FixesPath);
            // Recover what we can from the previous copy rather than losing the
            // history of applied fixes (the only thing that can undo them).
            try
            {
                if (File.Exists(FixesPath + ".prev"))
                    s.Fixes = JsonSerializer.Deserialize<List<AppliedFix>>(File.ReadAllText(FixesPath + ".prev")) ?? new();
                Log.Write("restored the fix list from its previous copy");
            }
            catch (Exception ex2) { Log.Write("previous fix list unreadable too: " + ex2.Message); }
        }
        // Re-point entries at the real add-on. Decided when the entry was first
        // written; a build that couldn't see through the wrapper filed it under
        // AddonLoader and every such row says the wrong add-on.
        foreach (var e in s.Errors)
        {
            // The signature is rebuilt only when the add-on or file actually changed, so records
            // already correct keep their key.
            string ao = ErrorEntry.RealAddOn(e.AddOn, e.Message, e.Stack);
            string f = ErrorEntry.RealFile(e.File, ao);
            if (ao != e.AddOn || f != e.File)
            {
                string old = e.Signature;
                e.AddOn = ao;
                e.File = f;
                // The raw message is not stored, so its part of the old key is kept: the cleaned
                // Message would give a key that later reports of the same error never match.
                e.Signature = ErrorEntry.MakeSignature(e.AddOn, e.File, e.Line, old.Split(['|'], 4) is [_, _, _, var m] ? m : e.Message);
                // The fix was applied under the old key. Without this it would
                // never look applied again.
                foreach (var fx in s.Fixes.Where(f => f.Signature == old)) fx.Signature = e.Signature;
            }
        }
        // Dismissed is not stored on AppliedFix, so a crash before that reset
        // loses exactly the dismissals we want to report as reappearing.
        foreach (var e in s.Errors.Where(e => e.Dismissed
            && s.Fixes.Any(f => f.Signature == e.Signature && f.State is "applied" or "back" or "applying")))
            e.Dismissed = false;
        // "applying" with no applier behind it is the signature of WoW having died
        // mid-edit. Left as-is it would never be shown and Undo would refuse.
        foreach (var f in s.Fixes.Where(f => f.State == "applying"))
        {
            // Interrupted marks that the add-on's files may be part old and part new.
            f.State = "applied";
            f.Interrupted = true;
            Log.Write("fix " + f.Id + " was interrupted while applying; Undo is available");
        }
        return s;
    }

    static void Aside(string path)
    {
        // The suffix has one-second resolution. If the move fails, the file stays in place and the
        // next Save replaces it.
        try { File.Move(path, path + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")); }
        catch { }
    }

    public void Save()
    {
        // Both lists are serialized under the gate, so Add cannot change them mid-write. Errors
        // are written before fixes.
        lock (_gate)
        {
            Directory.CreateDirectory(Settings.Folder);
            Write(ErrorsPath, JsonSerializer.Serialize(Errors, Json));
            Write(FixesPath, JsonSerializer.Serialize(Fixes, Json));
        }
    }

    static void Write(string path, string text)
    {
        string tmp = path + ".tmp";
        // Through Fixer's flush-and-verify path so a cut power leaves the previous file
        // intact rather than renaming a truncated one into place.
        Fixer.WriteDurable(tmp, Encoding.UTF8.GetBytes(text), overwrite: false);
        // The previous committed file now rides along as .prev, so the recovery in
        // Load() mentioned by name rather than by accident.
        if (File.Exists(path)) { try { File.Copy(path, path + ".prev", overwrite: true); } catch { } }
        Fixer.DurableMove(tmp, path);          // rides through AV scans and watcher locks
    }

    /// <summary>
    /// Handlers run on whichever thread calls Notify. Save does not raise it.
    /// </summary>
    public void Notify() => Changed?.Invoke();

    // Consistent snapshots. The UI thread enumerates these collections while the
    // watcher thread can be iterating them; copying out under the same gate that
    // guards mutation removes the race without locking the whole UI.
    public List<AppliedFix> FixesNow() { lock (_gate) return Fixes.ToList(); }
    public List<ErrorEntry> ErrorsNow() { lock (_gate) return Errors.ToList(); }

    /// <summary>
    /// Save takes the gate again itself, so the record is on disk before this returns.
    /// </summary>
    public void AddFix(AppliedFix fix) { lock (_gate) Fixes.Add(fix); Save(); }

    /// <summary>Fold an incoming error into the list. Returns true if it is new.</summary>
    public (ErrorEntry entry, bool isNew) Add(ErrorEntry e)
    {
        lock (_gate)
        {
        var have = Errors.FirstOrDefault(x => x.Signature == e.Signature);
        if (have == null)
        {
            Errors.Add(e);
            // The list holds at most 300 entries while some can be evicted. Entries are scanned
            // oldest first, never the one just added. If every older entry has a live fix, the
            // loop stops and the list grows past 300.
            while (Errors.Count > 300)
            {
                // Evict the oldest entry that has no live fix recorded. An entry
                // whose fix is still in place stays, so its record is never lost.
                var victim = Errors.FirstOrDefault(x => x != e && !Fixes.Any(f => f.Signature == x.Signature && f.State != "undone"));
                if (victim == null) break;               // never evict what we might still need
                Errors.Remove(victim);
            }
            return (e, true);
        }

        // A report carrying only ids already seen is treated as a re-read of the same sighting.
        bool join = e.Ids.Any(id => !have.Ids.Contains(id));   // not yet counted under this signature
        if (join)
        {
            have.Ids.AddRange(e.Ids.Where(id => !have.Ids.Contains(id)));
            // Only the newest 50 ids are kept. An id older than that would be counted again if it
            // were reported again.
            if (have.Ids.Count > 50) have.Ids.RemoveRange(0, have.Ids.Count - 50);
            have.Count += e.Count;
            if (e.Last > have.Last) have.Last = e.Last;
            if (have.Dismissed) have.Dismissed = false;          // it came back; that's worth seeing
        }
        else
        {
            // Timestamp recovered from the log: a later line of the same error
            // has the correct "times seen", but this is still just one sighting.
            have.Count = Math.Max(have.Count, e.Count);
            if (e.Last > have.Last) have.Last = e.Last;
        }
        // The longest stack and locals are kept, whichever report they came from.
        if (e.Stack.Length > have.Stack.Length) have.Stack = e.Stack;       // keep the richer capture
        if (e.Locals.Length > have.Locals.Length) have.Locals = e.Locals;
        // The latest non-empty version reported replaces the stored one.
        if (e.AddOnVersion.Length > 0) have.AddOnVersion = e.AddOnVersion;
        // For an existing entry, the flag is true when this report added an id not seen before.
        return (have, join);
        }
    }

    /// <summary>
    /// Only the 50 retained ids can be found here.
    /// </summary>
    public ErrorEntry? ById(string id) { lock (_gate) return Errors.FirstOrDefault(x => x.Ids.Contains(id)); }

    /// <summary>Adopt the running game's AddOns folder wherever a record has none.
    /// A fix records AddOnsRoot only from the first capture seen after startup,
    /// and a caller that forgets to pass the path left it blank permanently, so
    /// Undo had nothing left to test the wipe from. Most users run one game and
    /// that folder is the only place a record can have come from.</summary>
    public void AdoptRoot(string root)
    {
        bool any = false;
        lock (_gate)
            foreach (var f in Fixes.Where(f => f.AddOnsRoot.Length == 0))
            { f.AddOnsRoot = Path.GetFullPath(root); any = true; }
        if (any) Save();
    }

    /// <summary>The fix we last applied for this error, if any. An undone fix is
    /// not kept: the fix button has to come back.</summary>
    public AppliedFix? FixFor(string signature)
    {
        lock (_gate)
            return Fixes.LastOrDefault(f => f.Signature == signature && f.State is not ("undone" or "applying"));
    }
}
