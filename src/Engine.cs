using System.IO;
using Timer = System.Threading.Timer;

namespace LuaMechanic;

/// <summary>
/// The whole tool, behind the two sockets: a way to get to the code, and the
/// models. Owns the stores, the help request, the fixes, and the watcher.
/// </summary>
internal sealed class Engine : IDisposable
{
    public Settings Settings { get; } = Settings.Load();
    public Store Store { get; } = LuaMechanic.Store.Load();
    public Link Link { get; } = new();
    public Cleaner Cleaner { get; private set; } = new(null);
    /// <summary>null until the AddOns folder is known.</summary>
    public string? AddOns { get; private set; }
    public Fixer? Fixer { get; private set; }
    public Ai? Ai { get; private set; }

    /// <summary>Something changed; the window should redraw.</summary>
    public event Action? Changed;
    public event Action<ErrorEntry, string>? Arrived;
    /// <summary>One part of a bundle has arrived (only fires when more parts were expected).</summary>
    public event Action<string, int, int>? Incoming;

    private readonly List<FileSystemWatcher> _watchers = [];
    private Timer? _fixTimer;
    private Timer? _savedTimer;
    private Timer? _markTimer;
    private Timer? _checkSoon;
    private readonly object _gate = new();

    public void Start()
    {
        SetAddOns(Game.AddOnsFolder(Settings.AddOnsFolder));
        // The game now naming its errors (11.2.7): full detail, nobody has to click how.
        Link.Report += f =>
        {
            OnFields(f, "live");
        };
        Link.Count += (id, n) =>
        {
            var e = Store.ById(id);
            // Only a higher count is taken; equal or lower counts and unknown ids change nothing.
            if (e != null && n > e.Count) { e.Count = n; e.Last = DateTime.Now; Save(); }
        };
        Link.PartSeen += (id, n, of) => Incoming?.Invoke(id, n, of);
        Link.Start();
        // The first check runs after 5 seconds, then every 60 seconds.
        _fixTimer = new Timer(_ => CheckFixes(), null, TimeSpan.FromSeconds(5),
                              TimeSpan.FromSeconds(60));
    }

    public void SetAddOns(string? folder)
    {
        lock (_gate)
        {
            // Old watchers go first so events from a previous folder stop before the switch.
            foreach (var w in _watchers) w.Dispose();
            _watchers.Clear();
            if (folder != null && Directory.Exists(folder))
            {
                var f = Path.GetFullPath(folder).TrimEnd('\\');
                // The wizard's "Pick it myself" hands over the game folder; the
                // tool chose an AddOns folder by itself. Accept the either way,
                // so a picker that doesn't filter can't wreck the setup again.
                if (!Path.GetFileName(f).Equals("AddOns", StringComparison.OrdinalIgnoreCase) &&
                    Directory.Exists(Path.Combine(f, "Interface", "AddOns")))
                    f = Path.Combine(f, "Interface", "AddOns");
                // After the game-folder redirect, only a folder actually named AddOns is kept;
                // anything else becomes null and leaves the tool without a folder.
                folder = Path.GetFileName(f).Equals("AddOns", StringComparison.OrdinalIgnoreCase) ? f : null;
                if (folder == null) Log.Write("ignored a folder that isn't an AddOns folder");
            }
            AddOns = folder != null && Directory.Exists(folder) ? Path.GetFullPath(folder) : null;
            if (AddOns == null)
            {
                Fixer = null;
                Ai = null;
                Changed?.Invoke();
                return;
            }
            // Settings.AddOnsFolder still holds the previous folder here because it is overwritten
            // only below. On first run it is null and the new folder is passed instead.
            Store.AdoptRoot(Settings.AddOnsFolder ?? AddOns);
            if (Settings.AddOnsFolder != AddOns)
            {
                Settings.AddOnsFolder = AddOns;
                Settings.Save();
            }
            Fixer = new Fixer(AddOns, Store);
            Ai = new Ai(Fixer);
            Cleaner = new Cleaner(AddOns);
            MarkInstalled();

            var wtf = Game.WtfFolder(AddOns);
            if (wtf != null && Directory.Exists(Path.Combine(wtf, "Account")))
            {
                var w = new FileSystemWatcher(Path.Combine(wtf, "Account"), "!LuaMechanic.lua")
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                };
                w.Changed += (_, _) => SoonReadSaved();
                w.Created += (_, _) => SoonReadSaved();
                w.Renamed += (_, _) => SoonReadSaved();
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
            // The game deleting an add-on folder wipes away the fix with it.
            var aw = new FileSystemWatcher(AddOns)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
            };
            aw.Changed += (_, e) => { if (IsWatched(e.FullPath)) SoonCheckFixes(); };
            aw.Created += (_, e) => { if (IsWatched(e.FullPath)) SoonCheckFixes(); };
            aw.Renamed += (_, e) => { if (IsWatched(e.FullPath)) SoonCheckFixes(); };
            aw.EnableRaisingEvents = true;
            _watchers.Add(aw);
        }
        // This runs outside the lock, on whatever AddOns ended up as; it returns at once when that
        // is null.
        ReadSaved();
        Changed?.Invoke();
    }

    /// <summary>Ours, or a fix's current files; ignore the swap noise around them.</summary>
    private bool IsWatched(string path)
    {
        if (path.EndsWith(".lm-tmp", StringComparison.OrdinalIgnoreCase)) return false;
        // Changes to our own add-on only schedule a re-mark; they never count as fix files.
        if (path.Contains("!LuaMechanic", StringComparison.OrdinalIgnoreCase)) { SoonMark(); return false; }
        // This strips the AddOns folder and its separator, e.g. "C:\G\AddOns\Foo\a.lua" becomes
        // "Foo\a.lua". A path no longer than the folder passes through unchanged.
        var rel = AddOns != null && path.Length > AddOns.Length ? path[(AddOns.Length + 1)..] : path;
        // Only the first segment of each fix file's path, its add-on folder, is compared, as a
        // prefix. So any change inside that add-on triggers a check.
        return Store.FixesNow().Any(f => f.State is "applied" or "back"
            && f.Files.Any(x => rel.StartsWith(x.Rel.Split('\\')[0], StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Our own add-on changed (an update may have dropped App.lua);
    /// write the marker again once things settle.</summary>
    private void SoonMark()
    {
        _markTimer?.Dispose();
        // Every call restarts a 3-second one-shot, so a burst of changes ends in one write.
        _markTimer = new Timer(_ => MarkInstalled(), null, 3000, Timeout.Infinite);
    }

    /// <summary>
    /// Writes App.lua into the add-on, telling it that someone is reading its
    /// dots: installing the app is the visible half, and without the marker the
    /// add-on just lists errors. Silent when wrong: no app, no marker, no dots.
    /// </summary>
    public void MarkInstalled()
    {
        try
        {
            if (AddOns == null) return;
            if (!Directory.Exists(Path.Combine(AddOns, "!LuaMechanic"))) return;
            var (file, _, _) = Fixer.Inside(AddOns, "!LuaMechanic\\App.lua");
            // A link is refused: the marker would be written where the link points.
            if (file == null) { Log.Write("didn't mark the add-on: its folder is a link"); return; }
            var text = "-- Lua Mechanic: written by the Lua Mechanic app for Windows when it is installed, so the add-on knows someone is\r\n" +
                       "-- reading its dots. Without the app this stays nil and the add-on never shows any dots (it just lists errors).\r\n" +
                       "LuaMechanic_AppSeen = 5\r\n";
            // Writing App.lua raises our own watcher, which calls SoonMark and then this method
            // again. Returning on identical text ends that loop after one round.
            if (File.Exists(file) && File.ReadAllText(file) == text) return;
            Fixer.WriteSafely(file, System.Text.Encoding.UTF8.GetBytes(text));
            Log.Write("told the add-on the app is installed (App.lua)");
        }
        catch (Exception e) { Log.Write("couldn't mark the add-on: " + e.Message); }
    }

    /// <summary>For uninstalling: the marker goes, and the add-on shows no dots again.</summary>
    public void Unmark()
    {
        try
        {
            var dir = AddOns ?? Game.AddOnsFolder(Settings.AddOnsFolder);
            if (dir == null) return;
            var (file, _, _) = Fixer.Inside(dir, "!LuaMechanic\\App.lua");
            if (file == null || !File.Exists(file)) return;
            Fixer.WriteSafely(file, System.Text.Encoding.UTF8.GetBytes(
                "-- Lua Mechanic: written by the Lua Mechanic app for Windows when it is installed, so the add-on knows someone is\r\n" +
                "-- reading its dots. Without the app this stays nil and the add-on never shows any dots (it just lists errors).\r\n" +
                "LuaMechanic_AppSeen = nil\r\n"));
            Log.Write("uninstalled: told the add-on the app is gone (App.lua)");
        }
        catch (Exception e) { Log.Write("couldn't unmark the add-on: " + e.Message); }
    }

    // The game rewrites its settings file in a burst; read once, once it calms down.
    private void SoonReadSaved()
    {
        _savedTimer?.Dispose();
        // This restarts the 1.5-second one-shot each time, collapsing the burst into one read.
        _savedTimer = new Timer(_ => ReadSaved(), null, 1500, Timeout.Infinite);
    }
    private void SoonCheckFixes()
    {
        _checkSoon?.Dispose();
        // This restarts a 2.5-second one-shot, so many file events cause one check.
        _checkSoon = new Timer(_ => CheckFixes(), null, 2500, Timeout.Infinite);
    }

    /// <summary>The add-on's saved data: the errors each game session wrote,
    /// read back in quietly.</summary>
    public void ReadSaved()
    {
        if (AddOns == null) return;
        // If the rebuild throws, the previous Cleaner stays in use.
        try { Cleaner = new Cleaner(AddOns); }
        catch (Exception e) { Log.Write("name list not refreshed: " + e.Message); }
        try
        {
            foreach (var file in SavedVars.Files(AddOns))
            {
                var list = SavedVars.Errors(file, out var sessions);
                // Errors are added quietly with no save each; the single Save below covers the
                // whole read.
                foreach (var f in list) OnFields(f, "saved", quiet: true);
                RetireIfUpdateFixed(sessions);
            }
            Save();
        }
        catch (Exception e) { Log.Write("reading saved data: " + e.Message); }
    }

    /// <summary>A fix is retired when the update happened *and* the error is
    /// gone from that session on. If the error is still there (a different
    /// defect, or the same one returning after the update) the fix is kept.</summary>
    private void RetireIfUpdateFixed(List<(string Id, long Start)> sessions)
    {
        foreach (var fix in Store.FixesNow()
                                 .Where(f => f.State == "wiped" && f.WipedAt.HasValue).ToList())
        {
            var since = new DateTimeOffset(fix.WipedAt!.Value).ToUnixTimeSeconds();
            // A session must start more than 5 seconds after the wipe. With a wipe at 1000, a
            // session at 1005 does not count, but one at 1006 does.
            if (!sessions.Any(s => s.Start > since + 5)) continue; // no login since the update yet
            var err = Store.ErrorsNow().FirstOrDefault(x => x.Signature == fix.Signature);
            // Any sighting at or after the wipe time keeps the fix.
            if (err != null && err.Last >= fix.WipedAt) continue;  // the error is still there
            fix.State = "retired";
            Log.Write($"fix {fix.Id}: the update fixed it (no error since {fix.WipedAt})");
        }
    }

    /// <summary>Ours, or an update's: the fix's files are still there?</summary>
    public List<AppliedFix> CheckFixes()
    {
        try
        {
            if (Fixer == null) return [];
            var replaced = Fixer.CheckFixesStillThere();
            foreach (var f in replaced)
                Log.Write($"fix {f.Id} for {f.AddOn} was replaced by an update (now version {f.WipedVersion})");
            // Redraw only when something was actually replaced.
            if (replaced.Count > 0) Changed?.Invoke();
            return replaced;
        }
        catch (Exception e)
        {
            Log.Write("checking fixes: " + e.Message);
            return [];
        }
    }

    public void Save()
    {
        try { Store.Save(); } catch (Exception e) { Log.Write("saving: " + e.Message); }
        Changed?.Invoke();
    }

    private void OnFields(Dictionary<string, string> f, string source, bool quiet = false)
    {
        // Warnings are dropped before any entry is built.
        if (f.GetValueOrDefault("kind") == "warning") return; // the chatter layer's caption (11.2.7)
        var e = ErrorEntry.FromFields(f, Cleaner);
        if (e == null) return;
        var (stored, added) = Store.Add(e);
        var fix = Store.FixFor(stored.Signature);
        var how = added ? "new" : "";
        if (fix is { } && added)
        {
            // An error seen more than 5 seconds after the fix was applied counts against the fix.
            if (stored.Last > fix.Applied.AddSeconds(5))
            {
                how = fix.State == "wiped" ? "wiped-back" : "fix-failed";
                // CheckFixes can turn the fix into "wiped", so the state is read again afterwards.
                if (fix.State is "applied" or "back") CheckFixes();
                how = Store.FixFor(stored.Signature)?.State == "wiped" ? "wiped-back" : how;
            }
        }
        if (source == "live")
            Log.Write($"error from the game: {stored.AddOn} {stored.File}:{stored.Line} ({(added ? "new" : "again")})");
        if (!quiet) Save();
        // Quiet saved reads never announce plain "new" errors, only ones that bear on a fix.
        // Repeats (added false) are never announced.
        if (added && how.Length > 0 && (!quiet || how != "new")) Arrived?.Invoke(stored, how);
    }

    public AiChoice? Choice()
    {
        var p = Settings.Current;
        var key = Providers.Info(p).NeedsKey ? Settings.GetKey(p) : "";
        var model = Settings.ModelFor(p);
        // A null key means a required key is missing. Providers needing none get "" and pass. An
        // empty model also gives null.
        return key != null && model.Length > 0 ? new AiChoice(p, model, key) : null;
    }

    public void Dispose()
    {
        Link.Dispose();
        foreach (var w in _watchers) w.Dispose();
        _fixTimer?.Dispose();
        _savedTimer?.Dispose();
        _checkSoon?.Dispose();
        _markTimer?.Dispose();
    }
}
