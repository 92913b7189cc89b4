/*
 * Runs the program's built-in checks, or handles the uninstall call. For "--uninstall", Run builds
 * an Engine and unmarks. Any other argument moves Settings.Folder under a per-run temporary folder
 * and then runs each named check in turn. Most checks call Game, which makes a fresh game folder
 * and moves Settings.Folder beside it, so their settings, fixes and logs stay apart. A check
 * passes by returning and fails by throwing, mostly through Is or Refuses. Window checks drive
 * modal forms with WhenShown and Pump, and async calls go through Wait.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace LuaMechanic;

/// <summary>
/// "--uninstall": the windowless call an uninstaller makes. Any other "--" argument runs every
/// check on files it writes under a temporary folder, with Settings.Folder pointed there first,
/// and prints a line a check, then "N passed, N failed".
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Reads args[0] with no length check, so the caller must pass at least one argument.
    /// </summary>
    public static int Run(string[] args)
    {
        // Tested before Settings.Folder is reassigned, so the Engine built here works with
        // whatever folder Settings held on entry.
        if (args[0] == "--uninstall")
        {
            using var engine = new Engine();
            // The Marker check shows what this does: App.lua in the marker add-on is rewritten to
            // set LuaMechanic_AppSeen to nil.
            engine.Unmark();
            return 0;
        }
        // Set before any check runs, so a check that reads Settings before calling Game still
        // writes below Temp. Each Game call then moves it again.
        Settings.Folder = Temp;
        (string, Action)[] checks =
        [
            ("terms: declining exits, agreeing is remembered", Terms),
            ("the AddOns folder: from the game folder, remembered at the next start", FindsAddOns),
            ("the marker: App.lua written on a folder change, taken back on uninstall", Marker),
            ("saved data: every account read, names masked, nothing counted twice", SavedData),
            ("saved data: send = false gives no errors; a wiped fix retires once the error stays away", SavedDataRules),
            ("live link: a grid in two parts lands in the store, a count raises it", LiveLink),
            ("live link: a wrong sum reads as nothing; the marks find the grid", LinkRules),
            ("the window: Errors and Fixed, dismiss, a notice from another thread", Window),
            ("AI setup: keys, provider and model kept; Test lists the stand-in's models", SetUpAi),
            ("ask the AI on this PC, and apply its fix", () => AskAndApply(Provider.Local)),
            ("ask Claude through the SDK, and apply its fix", () => AskAndApply(Provider.Claude)),
            ("the AI's file tools stay inside the AddOns folder", AiTools),
            ("apply: file changed, backup kept, fix stored", Apply),
            ("apply: each refusal leaves the file as it was", ApplyRefusals),
            ("apply: paths outside, rooted or through a link are refused", InsideRules),
            ("undo: restores the file; a file changed since is left alone", Undo),
            ("an update that replaced a fixed file turns the fix wiped", Update),
            ("the author's note and the add-on's page", Author),
            ("the log: a file a day", Logs),
            ("parts: out of order, late copies, a changed count", PartsRules),
            ("store: a broken fixes.json, an interrupted fix", StoreRules),
            ("saved data reader: escapes, and nesting past 64", ParseRules),
            ("an error reported by a wrapper names the real add-on", WrapperRule),
        ];
        // Checks run in array order. Each exception is caught per check, so one failure does not
        // stop the later checks.
        int passed = 0, failed = 0;
        foreach (var (name, check) in checks)
        {
            try { check(); passed++; Console.WriteLine("ok    " + name); }
            catch (Exception e) { failed++; Console.WriteLine($"FAIL  {name}: {e.Message}"); }
        }
        // Only IOException is swallowed. A tree that cannot be removed is left behind, and the
        // summary still prints.
        try { Directory.Delete(Temp, recursive: true); } catch (IOException) { }
        Console.WriteLine($"{passed} passed, {failed} failed");
        // The exit code is 1 when at least one check failed, and 0 otherwise.
        return failed > 0 ? 1 : 0;
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>This run's folder: every check writes below it, and it goes when the run ends.</summary>
    static readonly string Temp = Path.Combine(Path.GetTempPath(), "LuaMechanic-selftest-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The message becomes the text that Run prints after FAIL.
    /// </summary>
    static void Is(bool ok, string what) { if (!ok) throw new Exception(what); }

    /// <summary>
    /// Any exception type counts as a refusal. Only a normal return fails the check.
    /// </summary>
    static void Refuses(Action a, string what)
    {
        try { a(); }
        catch (Exception) { return; }
        throw new Exception(what + " was not refused");
    }

    /// <summary>A new game folder with one add-on whose line 3 fails, and a new Settings.Folder beside it.</summary>
    static string Game(string lua = "local Broken = {}\nlocal t = nil\nprint(t.x)\nreturn Broken\n")
    {
        // A new GUID folder per call keeps each check's add-ons, saved data and settings apart
        // from the others.
        var root = Path.Combine(Temp, Guid.NewGuid().ToString("N"));
        // Settings, fixes.json and logs for the check go to root/app. StoreRules and Logs look for
        // their files there.
        Settings.Folder = Path.Combine(root, "app");
        // Version 1.2 is what the Apply and Author checks expect to see stored and greeted. The
        // colour-coded title is what the page search must strip.
        Write(root, "Broken/Broken.toc", "## Interface: 16001\n## Title: |cff00ff00Broken|r\n## Version: 1.2\nBroken.lua\n");
        Write(root, "Broken/Broken.lua", lua);
        // The empty WTF/Account folder gives FindsAddOns a real folder that is not an AddOns
        // folder.
        Directory.CreateDirectory(Path.Combine(root, "_forever_", "WTF", "Account"));
        return root;
    }

    /// <summary>
    /// The layout is root/_forever_/Interface/AddOns, with WTF as a sibling of Interface under
    /// _forever_.
    /// </summary>
    static string AddOnsOf(string root) => Path.Combine(root, "_forever_", "Interface", "AddOns");

    /// <summary>Writes a file below the AddOns folder, or below _forever_ where rel starts with "WTF/".</summary>
    static string Write(string root, string rel, string text)
    {
        // "WTF/x" lands at root/_forever_/WTF/x, and anything else lands below AddOns. Forward
        // slashes become the platform separator.
        var path = Path.Combine(rel.StartsWith("WTF/") ? Path.Combine(root, "_forever_") : AddOnsOf(root), rel.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Given the _forever_ game folder rather than the AddOns folder. FindsAddOns checks that this
    /// resolves to Interface/AddOns.
    /// </summary>
    static Engine Started(string root)
    {
        var engine = new Engine();
        engine.SetAddOns(Path.Combine(root, "_forever_"));
        return engine;
    }

    static ErrorEntry Entry(Engine engine, int line = 3) =>
        engine.Store.Add(ErrorEntry.FromFields(new() { ["id"] = "e" + line, ["msg"] = $"Interface/AddOns/Broken/Broken.lua:{line}: attempt to index a nil value", ["addon"] = "Broken", ["file"] = "Broken.lua", ["line"] = line.ToString() }, engine.Cleaner)!).entry;

    /// <summary>
    /// The fix is a single edit with CanFix set. Summary is the only other field filled in.
    /// </summary>
    static Suggestion Fix(string file, string before, string after) =>
        new() { CanFix = true, Summary = "guard t", Edits = [new Edit { File = file, Before = before, After = after }] };

    /// <summary>Runs act on the next modal window that opens on this thread.</summary>
    static System.Windows.Forms.Timer WhenShown(Action<Form> act)
    {
        // A WinForms timer ticks on this thread, and only while a message loop runs. The loop of
        // the modal dialog that the caller opens next provides one.
        var t = new System.Windows.Forms.Timer { Interval = 150 };
        t.Tick += (_, _) =>
        {
            // Ticks do nothing until a modal form is open. The last one opened is taken, which is
            // the innermost dialog.
            if (Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal) is not { } f) return;
            // Disposed before act, so a second window opened later is not handled by the same
            // timer.
            t.Dispose();
            act(f);
        };
        t.Start();
        return t;
    }

    /// <summary>
    /// Walks the control tree depth first with each parent placed before its children, then keeps
    /// those of type T.
    /// </summary>
    static IEnumerable<T> All<T>(Control c) => c.Controls.Cast<Control>().SelectMany(x => All<Control>(x).Prepend(x)).OfType<T>();

    /// <summary>
    /// First throws when no button has that text, which fails the calling check.
    /// </summary>
    static void Click(Control c, string text) => All<Button>(c).First(b => b.Text == text).PerformClick();

    /// <summary>
    /// Up to 100 rounds of 50 ms, about five seconds. On timeout it returns silently, and the
    /// caller's Is reports the failure.
    /// </summary>
    static void Pump(Func<bool> until)
    {
        for (int i = 0; i < 100 && !until(); i++) { Application.DoEvents(); Thread.Sleep(50); }
    }

    /// <summary>
    /// Draws a record as the add-on does: the fixed cells, the sequence number, the length, the
    /// Fletcher sum, the data three bytes to four cells, and the marks below.
    /// </summary>
    static int[] Grid(byte[] data, int seq, int sq, int left, int top, int w, int h, int sumOff = 0)
    {
        // Pixels are row-major, and the caller's w and h must be large enough for every square.
        // Square does no bounds check.
        var px = new int[w * h];
        int a = 0, b = 0;
        // Fletcher sum modulo 255 over seq, the length's high byte, its low byte, then the data.
        // For seq 1 and empty data: a=1,b=1; a=1,b=2; a=1,b=3, so the sum is 3*256+1 = 769.
        foreach (int v in new[] { seq, data.Length >> 8, data.Length & 255 }.Concat(data.Select(x => (int)x))) { a = (a + v) % 255; b = (b + a) % 255; }
        // LinkRules passes sumOff 1 so the drawn sum disagrees with the data.
        int sum = b * 256 + a + sumOff;
        // Fourteen header cells: eight fixed cells, seq, the length as two base-64 digits and the
        // sum as three. For the sum 769 that gives 0, 12, 1. Each cell holds 6 bits, so seq must
        // stay below 64.
        var cells = new List<int> { 51, 12, 0, 63, 21, 42, 51, 12, seq, data.Length / 64, data.Length % 64, sum / 4096, sum / 64 % 64, sum % 64 };
        for (int i = 0; i < data.Length; i += 3)
        {
            // Three bytes form 24 bits, zero-padded when the data ends early. Bytes 0x41 0x42 0x43
            // give 0x414243, which splits into the cells 16, 20, 9, 3.
            int v = data[i] << 16 | (i + 1 < data.Length ? data[i + 1] << 8 : 0) | (i + 2 < data.Length ? data[i + 2] : 0);
            cells.AddRange([v >> 18 & 63, v >> 12 & 63, v >> 6 & 63, v & 63]);
        }
        // Fills an sq by sq block whose top-left corner is at x, y.
        void Square(int x, int y, int c) { for (int j = y; j < y + sq; j++) for (int i = x; i < x + sq; i++) px[j * w + i] = c; }
        // Cells go Link.Cols to a row. A cell's 6 bits split into three 2-bit channels, each times
        // 85. Cell 16 draws 0x550000, and 63 draws white.
        for (int i = 0; i < cells.Count; i++)
            Square(left + i % Link.Cols * sq, top + i / Link.Cols * sq, (cells[i] >> 4) * 85 << 16 | (cells[i] >> 2 & 3) * 85 << 8 | (cells[i] & 3) * 85);
        // Two sets of three marks, yellow, magenta and cyan, drawn at the left edge and at column
        // Link.MarkRight, on row Link.MarkRow.
        foreach (int x in new[] { left, left + Link.MarkRight * sq })
            for (int k = 0; k < 3; k++) Square(x + k * sq, top + Link.MarkRow * sq, new[] { 0xFFFF00, 0xFF00FF, 0x00FFFF }[k]);
        return px;
    }

    /// <summary>Waits off the window thread, whose context the awaited code would otherwise wait for.</summary>
    static T Wait<T>(Func<Task<T>> run) => Task.Run(run).GetAwaiter().GetResult();

    /// <summary>
    /// The first byte is the record type, followed by the text as UTF-8.
    /// </summary>
    static byte[] Record(int type, string text) => [(byte)type, .. Encoding.UTF8.GetBytes(text)];

    // ------------------------------------------------------------------ what a player does

    static void Terms()
    {
        // Called only to move Settings.Folder, so Settings.Load starts with no agreement saved.
        Game();
        var s = Settings.Load();
        // Armed before EnsureAgreed, because that call blocks in the modal dialog whose loop lets
        // the timer fire.
        WhenShown(f => Click(f, "No thanks, close Lua Mechanic"));
        Is(!TermsForm.EnsureAgreed(s) && s.AcceptedTerms == null, "declining the terms let the program on");
        WhenShown(f => { All<CheckBox>(f).First().Checked = true; Click(f, "I agree"); });
        Is(TermsForm.EnsureAgreed(s), "agreeing to the terms didn't let the program on");
        // With the agreement reloaded from disk, no dialog should open. If one does, the timer
        // records it and closes it. The using disposes the timer when no window came.
        bool shown = false;
        using var t = WhenShown(f => { shown = true; f.Close(); });
        Is(TermsForm.EnsureAgreed(Settings.Load()) && !shown, "the agreement wasn't remembered");
    }

    static void FindsAddOns()
    {
        var root = Game();
        using (var engine = new Engine())
        {
            // WTF exists but is not accepted, so AddOns stays null.
            engine.SetAddOns(Path.Combine(root, "_forever_", "WTF"));
            Is(engine.AddOns == null, "a folder that isn't an AddOns folder was taken");
            engine.SetAddOns(Path.Combine(root, "_forever_"));
            Is(engine.AddOns == AddOnsOf(root), "the game folder didn't lead to its AddOns folder: " + engine.AddOns);
        }
        // A second Engine in the same Settings.Folder has to find the folder that the first one
        // stored.
        using var again = new Engine();
        again.Start();
        Is(again.AddOns == AddOnsOf(root), "the folder wasn't remembered at the next start");
    }

    static void Marker()
    {
        var root = Game();
        // App.lua is expected next to !LuaMechanic.toc. Started is what writes it, so the toc must
        // exist before the engine starts.
        var app = Path.Combine(Write(root, "!LuaMechanic/!LuaMechanic.toc", "## Title: Lua Mechanic\n"), "..", "App.lua");
        using var engine = Started(root);
        Is(File.ReadAllText(app).Contains("LuaMechanic_AppSeen = 5"), "App.lua wasn't written");
        engine.Unmark();
        Is(File.ReadAllText(app).Contains("LuaMechanic_AppSeen = nil"), "App.lua wasn't taken back");
    }

    /// <summary>
    /// Braces are doubled because this is an interpolated string. Sessions go inside the sessions
    /// table as given.
    /// </summary>
    static string SavedFile(string errors, string sessions = "", bool send = true) =>
        $"LuaMechanicDB = {{\n\tsend = {(send ? "true" : "false")},\n\tsessions = {{ {sessions} }},\n\terrors = {{\n{errors}\t}},\n}}\n";

    /// <summary>
    /// Each entry has count 2 and a first time 60 seconds before last.
    /// </summary>
    static string SavedError(string id, string msg, int line, long last, string locals = "") =>
        $"\t\t{{ id = \"{id}\", msg = \"{msg}\", addon = \"Broken\", file = \"Broken.lua\", line = {line}, count = 2, first = {last - 60}, last = {last}, stack = \"\", locals = \"{locals}\" }},\n";

    static void SavedData()
    {
        var root = Game();
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Creates the account, realm and character folders whose names the masking must find in
        // the message below.
        Directory.CreateDirectory(Path.Combine(root, "_forever_", "WTF", "Account", "ZORBAX", "Stormreach", "Kelvaris"));
        Write(root, "WTF/Account/ZORBAX/SavedVariables/!LuaMechanic.lua", SavedFile(
            SavedError("a1", "Interface/AddOns/Broken/Broken.lua:3: Kelvaris of ZORBAX hit nil", 3, now, $"user = {Environment.UserName}")));
        Write(root, "WTF/Account/QUILLON/SavedVariables/!LuaMechanic.lua", SavedFile(
            SavedError("b1", "Interface/AddOns/Broken/Broken.lua:2: bad argument", 2, now)));
        using var engine = Started(root);
        var errors = engine.Store.ErrorsNow();
        // Two accounts with one error each should give two errors.
        Is(errors.Count == 2, $"{errors.Count} errors read, not 2");
        var e = errors.First(x => x.Line == 3);
        Is(e.Message.Contains("<character> of <account>") && !e.Message.Contains("ZORBAX") && !e.Locals.Contains(Environment.UserName), "names weren't masked: " + e.Message + " / " + e.Locals);
        // Each error carries count 2, so a total of 4 means the second read of unchanged files
        // added nothing.
        engine.ReadSaved();
        Is(engine.Store.ErrorsNow().Sum(x => x.Count) == 4, "reading the same file again counted errors twice");
    }

    static void SavedDataRules()
    {
        var root = Game();
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The error was last seen two hours ago, and send = false must keep it out.
        var file = Write(root, "WTF/Account/ZORBAX/SavedVariables/!LuaMechanic.lua", SavedFile(SavedError("a1", "boom", 3, now - 7200), send: false));
        using var engine = Started(root);
        Is(engine.Store.ErrorsNow().Count == 0, "send = false still gave errors");
        File.WriteAllText(file, SavedFile(SavedError("a1", "boom", 3, now - 7200)));
        engine.ReadSaved();
        var e = engine.Store.ErrorsNow().Single();
        // The fix was wiped an hour ago, after the error was last seen.
        var fix = new AppliedFix { Id = "f1", Signature = e.Signature, State = "wiped", WipedAt = DateTime.Now.AddHours(-1), AddOnsRoot = engine.AddOns! };
        engine.Store.AddFix(fix);
        // There is no session yet, so there is nothing to show that the error stayed away.
        engine.ReadSaved();
        Is(fix.State == "wiped", "the fix retired before any session since the update");
        // A session starting now, later than the wipe, together with no newer occurrence of the
        // error, is expected to retire the fix.
        File.WriteAllText(file, SavedFile(SavedError("a1", "boom", 3, now - 7200), $"{{ id = \"s2\", start = {now} }}"));
        engine.ReadSaved();
        Is(fix.State == "retired", "the fix didn't retire: " + fix.State);
    }

    static void LiveLink()
    {
        var root = Game();
        using var engine = Started(root);
        engine.Start();
        var seen = new List<string>();
        engine.Incoming += (id, n, of) => seen.Add($"{n}/{of}");
        var report = "id=r1\nmsg=Interface/AddOns/Broken/Broken.lua:3: attempt to index local 't' (a nil value)\naddon=Broken\nfile=Broken.lua\nline=3\ncount=1";
        // The report is split into two halves. Each is framed "LM1|r1|n|2|body", where n is the
        // part and 2 the total.
        int half = report.Length / 2;
        for (int n = 1; n <= 2; n++)
        {
            var body = n == 1 ? report[..half] : report[half..];
            // The part number also serves as the grid's sequence number. The grid is 520 by 136
            // with 3-pixel squares at 0,0.
            var px = Grid(Record(Link.RecPart, $"LM1|r1|{n}|2|{body}"), n, 3, 0, 0, 520, 136);
            var got = Link.ReadAny(px, 520, 136, 2) ?? throw new Exception($"part {n} didn't read");
            engine.Link.Handle(got.Data);
        }
        var e = engine.Store.ById("r1") ?? throw new Exception("the report didn't land in the store");
        Is(e.Line == 3 && e.AddOn == "Broken" && seen.SequenceEqual(["1/2", "2/2"]), "the report landed wrong: " + string.Join(",", seen));
        // A count record for r1 with 7 sets the stored count to 7.
        engine.Link.Handle(Record(Link.RecCount, "LM1|r1|7"));
        Is(engine.Store.ById("r1")!.Count == 7, "a count record didn't raise the count");
    }

    static void LinkRules()
    {
        var data = Record(Link.RecCount, "LM1|r1|7");
        // Drawn with the sum off by one, the grid must read as null rather than as wrong data.
        Is(Link.ReadAny(Grid(data, 5, 3, 0, 0, 520, 136, sumOff: 1), 520, 136, 3) == null, "a grid with a wrong sum was read");
        // With 4-pixel squares at 40,30 in an 800 by 400 frame, FindBox must report that origin
        // and square size.
        var px = Grid(data, 5, 4, 40, 30, 800, 400);
        Is(Link.FindBox(px, 800, 400) is { } box && box.At == new Point(40, 30) && box.Sq == 4, "the marks didn't find the grid");
    }

    static void Window()
    {
        var root = Game();
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Write(root, "WTF/Account/ZORBAX/SavedVariables/!LuaMechanic.lua", SavedFile(
            SavedError("a1", "first", 3, now) + SavedError("a2", "second", 2, now)));
        using var engine = Started(root);
        engine.Start();
        // The line-3 error gets a fix, so the Errors list should hold only the line-2 error, and
        // Fixed one row whose column 4 reads "applied".
        engine.Fixer!.Apply(engine.Store.ErrorsNow().First(x => x.Line == 3), Fix("Broken\\Broken.lua", "print(t.x)", "print(t and t.x)"));
        using var form = new MainForm(engine);
        form.Show();
        var errors = All<ListView>(form).First(l => l.Name == "errors");
        var fixedList = All<ListView>(form).First(l => l.Name == "fixed");
        Is(errors.Items.Count == 1 && fixedList.Items.Count == 1 && fixedList.Items[0].SubItems[4].Text == "applied", "the lists don't hold one error and one fix");
        errors.Items[0].Selected = true;
        Click(form, "Dismiss");
        // Pumped because the list may update through posted messages rather than at once.
        Pump(() => errors.Items.Count == 0);
        Is(errors.Items.Count == 0, "a dismissed error stayed in the list");
        // Handled on a pool thread while this thread waits. The form must marshal its update,
        // which Pump then lets run.
        Task.Run(() => engine.Link.Handle(Record(Link.RecPart, "LM1|r9|1|1|id=r9\nmsg=Interface/AddOns/Broken/Broken.lua:1: oops\naddon=Broken\nfile=Broken.lua\nline=1"))).Wait();
        Pump(() => errors.Items.Count == 1);
        Is(errors.Items.Count == 1 && All<Label>(form).Any(l => l.Text.StartsWith("New error from Broken")), "a live error from another thread wasn't shown");
    }

    static void SetUpAi()
    {
        var root = Game();
        using var engine = Started(root);
        // With no key saved and no model known, Choice must return null.
        Is(engine.Choice() == null, "Claude was chosen with no key saved");
        // Surrounding spaces are trimmed on save.
        Settings.SetKey(Provider.Claude, "  sk-test  ");
        Is(Settings.GetKey(Provider.Claude) == "sk-test", "the key didn't survive");
        // A key that is only whitespace deletes the saved one.
        Settings.SetKey(Provider.Claude, " ");
        Is(Settings.GetKey(Provider.Claude) == null, "a blank key didn't remove it");
        // The local provider is listed with an empty key. Wait runs the call off this thread.
        var models = Wait(() => Providers.TestAsync(Provider.Local, "", CancellationToken.None));
        Is(models.Length > 0, "the AI on this PC listed no models");
        engine.Settings.Provider = "Local";
        engine.Settings.KnownModels["Local"] = models;
        engine.Settings.SetModel(Provider.Local, models[0]);
        // Once the local provider and a known model are set, Choice must pick them with an empty
        // key.
        Is(engine.Choice() is { Provider: Provider.Local, Key: "" } c && c.Model == models[0], "the AI on this PC wasn't chosen once its model was known");
        engine.Settings.Save();
        var back = Settings.Load();
        Is(back.Current == Provider.Local && back.ModelFor(Provider.Local) == models[0], "the provider and model didn't survive");
        // Claude is reached with the key saved above, and its model ids must start with "claude-".
        Is(Wait(() => Providers.TestAsync(Provider.Claude, "sk-test", CancellationToken.None)).Any(m => m.StartsWith("claude-")), "Claude listed no models");
    }

    static void AskAndApply(Provider p)
    {
        var root = Game();
        using var engine = Started(root);
        var e = Entry(engine);
        // Claude uses its default model and a key, while the local provider gets a fixed model
        // name and no key. Progress callbacks are ignored.
        var s = Wait(() => engine.Ai!.AskAsync(new AiChoice(p, p == Provider.Claude ? ClaudeAi.DefaultModel : "stand-in", p == Provider.Claude ? "sk-test" : ""), e, _ => { }, CancellationToken.None));
        Is(s.CanFix && s.Edits.Count == 1, "no fix came back: " + s.Summary);
        engine.Fixer!.Apply(e, s);
        // Passes when the single edit's After text is found in the file.
        Is(File.ReadAllText(Path.Combine(AddOnsOf(root), "Broken", "Broken.lua")).Contains(s.Edits[0].After), "the fix wasn't applied");
    }

    static void AiTools()
    {
        var root = Game();
        // secret.lua sits two levels above AddOns, which is where "..\\..\\" leads.
        File.WriteAllText(Path.Combine(root, "_forever_", "secret.lua"), "x");
        using var engine = Started(root);
        Is(engine.Ai!.RunTool("read_file", new JsonObject { ["file"] = "..\\..\\secret.lua" }).Contains("not readable"), "read_file left the AddOns folder");
        // A path given from the game folder, with Interface/AddOns, is accepted. The one-line read
        // must be followed by the file's line count.
        Is(engine.Ai.RunTool("read_file", new JsonObject { ["file"] = "Interface/AddOns/Broken/Broken.lua", ["from_line"] = 3, ["to_line"] = 3 }).StartsWith("3: print(t.x)" + Environment.NewLine + "(file has 4 lines)"), "read_file didn't read one line");
        // The search text is upper case, so the match must ignore case.
        Is(engine.Ai.RunTool("search_addons", new JsonObject { ["text"] = "T.X" }).Contains("Broken.lua:3: print(t.x)"), "search_addons didn't find the line");
        Is(engine.Ai.RunTool("list_files", new JsonObject { ["addon"] = "../_forever_" }).StartsWith("No add-on folder"), "list_files left the AddOns folder");
    }

    static void Apply()
    {
        var root = Game();
        var file = Path.Combine(AddOnsOf(root), "Broken", "Broken.lua");
        // The file is switched to CRLF while the fix is given in LF, and the result must keep
        // CRLF.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\n", "\r\n"));
        using var engine = Started(root);
        // The edit names the file by a rooted path from another machine. Apply must still map it
        // to Broken\Broken.lua under this AddOns folder.
        var fix = engine.Fixer!.Apply(Entry(engine), Fix(@"C:\Games\WoW\_forever_\Interface\AddOns\Broken\Broken.lua", "local t = nil\nprint(t.x)", "local t = {}\nprint(t.x)"));
        Is(File.ReadAllText(file) == "local Broken = {}\r\nlocal t = {}\r\nprint(t.x)\r\nreturn Broken\r\n", "the file wasn't changed as asked");
        Is(File.ReadAllText(fix.Files[0].Backup).Contains("local t = nil"), "the backup doesn't hold the old text");
        // Load reads fixes.json from disk, so this confirms the fix was saved, not just held in
        // memory.
        Is(LuaMechanic.Store.Load().Fixes.Single() is { State: "applied", AddOn: "Broken", AddOnVersion: "1.2" }, "the fix wasn't stored as applied");
    }

    static void ApplyRefusals()
    {
        // print(t.x) appears twice here, so a Before that matches it is ambiguous.
        var root = Game("local t = nil\nprint(t.x)\nprint(t.x)\nlocal n = 1\n");
        Write(root, "Blizzard_Thing/Thing.lua", "local a = 1\n");
        var file = Path.Combine(AddOnsOf(root), "Broken", "Broken.lua");
        var was = File.ReadAllText(file);
        using var engine = Started(root);
        var e = Entry(engine);
        foreach (var (s, what) in new[]
        {
            (Fix("Broken\\Broken.lua", "print(t.y)", "x"), "a Before that isn't there"),
            (Fix("Broken\\Broken.lua", "print(t.x)", "print(1)"), "a Before that stands twice"),
            (Fix("Blizzard_Thing\\Thing.lua", "local a = 1", "local a = 2"), "a Blizzard_ folder"),
            (Fix("Broken\\Broken.lua", "local n = 1", "local n = 1 SendChatMessage('hi', 'SAY')"), "an added SendChatMessage"),
            (Fix("Broken\\Broken.lua", "local n = 1", "goto done"), "an added goto"),
            (Fix("Broken\\Broken.lua", "local n = 1", "local n = = 1"), "a change that doesn't compile"),
            (new Suggestion { CanFix = false, Edits = [new Edit { File = "Broken\\Broken.lua", Before = "local n = 1", After = "local n = 2" }] }, "a suggestion that can't fix"),
        })
        {
            Refuses(() => engine.Fixer!.Apply(e, s), what);
            // Checked after every case, so each refusal must leave the file and the fix list
            // untouched on its own.
            Is(File.ReadAllText(file) == was && engine.Store.FixesNow().Count == 0, what + " changed something");
        }
    }

    static void InsideRules()
    {
        var root = Game();
        var addOns = AddOnsOf(root);
        // Mixed separators must come back with backslashes in Rel, and as a full path under
        // AddOns.
        Is(Fixer.Inside(addOns, "Broken/Sub\\a.lua") is { Err: null, Rel: "Broken\\Sub\\a.lua" } ok && ok.Path == Path.Combine(addOns, "Broken", "Sub", "a.lua"), "a plain path wasn't taken");
        Is(Fixer.Inside(addOns, "Broken\\..\\..\\..\\x.lua").Err == "is outside the AddOns folder", "climbing out wasn't refused");
        // A rooted path must get no Path, whether it is inside the temp tree or on a drive.
        Is(Fixer.Inside(addOns, Path.Combine(root, "x.lua")).Path == null && Fixer.Inside(addOns, "C:\\x.lua").Path == null, "a rooted path wasn't refused");
        var link = Path.Combine(addOns, "Linked");
        // Makes a symbolic link to Broken with ln. Win32Exception is thrown when ln cannot be
        // started.
        try { System.Diagnostics.Process.Start("ln", $"-s \"{Path.Combine(addOns, "Broken")}\" \"{link}\"")?.WaitForExit(); }
        catch (System.ComponentModel.Win32Exception) { } // no ln on this system: the link case is passed over
        // When no link was made, the case passes without testing.
        Is(!Directory.Exists(link) || Fixer.Inside(addOns, "Linked\\Broken.lua").Err == "goes through a link", "a path through a link wasn't refused");
    }

    static void Undo()
    {
        var root = Game();
        Write(root, "Broken/Other.lua", "local a = 1\n");
        var file = Path.Combine(AddOnsOf(root), "Broken", "Broken.lua");
        var other = Path.Combine(AddOnsOf(root), "Broken", "Other.lua");
        var was = File.ReadAllText(file);
        using var engine = Started(root);
        var s = Fix("Broken\\Broken.lua", "print(t.x)", "print(t and t.x)");
        s.Edits.Add(new Edit { File = "Broken\\Other.lua", Before = "local a = 1", After = "local a = 2" });
        var fix = engine.Fixer!.Apply(Entry(engine), s);
        // Other.lua is changed after the fix, so undo must skip it and report it.
        File.WriteAllText(other, "local a = 3\n");
        // Undo returns the relative paths it left alone, as shown by the check below.
        var left = engine.Fixer.Undo(fix);
        Is(File.ReadAllText(file) == was, "undo didn't restore the file");
        Is(left.SequenceEqual(["Broken\\Other.lua"]) && File.ReadAllText(other) == "local a = 3\n", "a file changed since the fix wasn't left alone");
        // An undone fix must no longer be found by its signature.
        Is(fix.State == "undone" && engine.Store.FixFor(fix.Signature) == null, "the fix isn't undone");
    }

    static void Update()
    {
        var root = Game();
        using var engine = Started(root);
        var fix = engine.Fixer!.Apply(Entry(engine), Fix("Broken\\Broken.lua", "print(t.x)", "print(t and t.x)"));
        // Straight after applying, the fixed text is still in place, so nothing is wiped.
        Is(engine.CheckFixes().Count == 0, "a fix still in place was taken for wiped");
        // A new version number, plus a Lua file without the fix, stands for an update.
        Write(root, "Broken/Broken.toc", "## Version: 1.3\n");
        Write(root, "Broken/Broken.lua", "print('updated')\n");
        Is(engine.CheckFixes().SequenceEqual([fix]) && fix is { State: "wiped", WipedVersion: "1.3" } && fix.WipedAt != null, "the update wasn't noticed");
    }

    static void Author()
    {
        var root = Game();
        Write(root, "Lib/Lib.toc", "## X-Website: https://example.org/lib\n");
        Write(root, "Curse/Curse.toc", "## X-Curse-Project-ID: 4242\n## X-Website: https://example.org/curse\n");
        using var engine = Started(root);
        var e = Entry(engine);
        // A 2000-character stack should be cut to 1500 characters followed by "\n...".
        e.Stack = new string('s', 2000);
        var draft = Report.Draft(e, new Suggestion { Culprit = "Lib" }, null, engine.Fixer!);
        Is(draft.StartsWith("Hi! Lib throws") && draft.Contains(new string('s', 1500) + "\n...") && !draft.Contains(new string('s', 1501)), "the draft is wrong:\n" + draft);
        // A culprit with no folder falls back to greeting the failing add-on with its version.
        Is(Report.Draft(e, new Suggestion { Culprit = "Gone" }, null, engine.Fixer!).StartsWith("Hi! Broken 1.2 throws"), "a missing culprit was greeted");
        // Curse.toc has both a project id and a website, and the id is expected to win.
        Is(Report.PageFor("Curse", engine.Fixer!) == "https://www.curseforge.com/projects/4242", "the project id didn't come first");
        Is(Report.PageFor("Lib", engine.Fixer!) == "https://example.org/lib", "the website wasn't taken");
        // Broken has neither, so the search uses the title with its colour codes removed.
        Is(Report.PageFor("Broken", engine.Fixer!) == "https://www.curseforge.com/wow/search?search=Broken", "the search didn't drop the colour codes");
    }

    static void Logs()
    {
        Game();
        Log.Write("self-test line");
        // The name comes from the local date, so a run across midnight could look in the wrong
        // file.
        var file = Path.Combine(Settings.Folder, "logs", $"app-{DateTime.Now:yyyy-MM-dd}.log");
        Is(File.Exists(file) && File.ReadAllText(file).Contains("self-test line"), "the line isn't in today's log");
    }

    // ------------------------------------------------------------------ the rules beneath

    static void PartsRules()
    {
        var parts = new Parts();
        // Part 2 arriving first yields null. Part 1 then completes the report and the bodies join
        // in part order.
        Is(parts.Add("x", 2, 2, [3, 4]) == null && parts.Add("x", 1, 2, [1, 2]) is [1, 2, 3, 4], "parts out of order didn't join");
        // A copy arriving after the report finished must not produce it again.
        Is(parts.Add("x", 2, 2, [3, 4]) == null, "a late copy of a finished report came through again");
        parts.Add("y", 1, 3, [9]);
        // Seeing y with a total of 2 instead of 3 discards the old parts, and then the two new
        // parts join.
        Is(parts.Add("y", 1, 2, [1]) == null && parts.Add("y", 2, 2, [2]) is [1, 2], "a changed count didn't start again");
        // Only the first four pipes after the leading type byte split fields, so the body keeps
        // "a|b".
        Is(Parts.Parse(Encoding.ASCII.GetBytes("\x1ELM1|z|1|2|a|b")) is { Id: "z", N: 1, Of: 2 } p && Encoding.ASCII.GetString(p.Body) == "a|b", "a record's body lost its pipes");
    }

    static void StoreRules()
    {
        Game();
        Directory.CreateDirectory(Settings.Folder);
        var fixes = Path.Combine(Settings.Folder, "fixes.json");
        // The previous copy holds one fix left in the "applying" state.
        File.WriteAllText(fixes + ".prev", "[{\"Id\":\"f1\",\"State\":\"applying\"}]");
        File.WriteAllText(fixes, "{ broken");
        var store = LuaMechanic.Store.Load();
        // The broken file gives way to .prev, and an applying fix is loaded as applied with
        // Interrupted set.
        Is(store.Fixes.Single() is { Id: "f1", State: "applied", Interrupted: true }, "the previous copy wasn't taken, or the fix isn't interrupted");
        // The unreadable file is renamed aside rather than kept as fixes.json.
        Is(Directory.GetFiles(Settings.Folder, "fixes.json.unreadable-*").Length == 1 && !File.Exists(fixes), "the broken file wasn't set aside");
    }

    static void ParseRules()
    {
        // Covers \n, the decimal escape \065 read as "A", and an escaped quote.
        Is(SavedVars.Parse("X = { a = \"1\\n2\\065\\\"\" }", "X") is Dictionary<string, object?> t && (string?)t["a"] == "1\n2A\"", "escapes weren't read");
        // 65 opening braces go past the depth limit and must throw.
        Refuses(() => SavedVars.Parse("X = " + new string('{', 65), "X"), "nesting past 64 levels");
        Is(SavedVars.Parse("X = " + new string('{', 64), "X") != null, "64 levels were refused");
    }

    static void WrapperRule()
    {
        // The addon is "unknown" and the file is given as a full path. The stack frame names
        // Real/core.lua, which must become the add-on and file.
        var e = ErrorEntry.FromFields(new() { ["msg"] = "boom", ["addon"] = "unknown", ["file"] = "Interface/AddOns/Real/core.lua", ["stack"] = "[string \"@Interface/AddOns/Real/core.lua\"]:5: in function" }, new Cleaner(null))!;
        Is(e.AddOn == "Real" && e.File == "core.lua", $"the wrapper's error names {e.AddOn} {e.File}");
    }
}
