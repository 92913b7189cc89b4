/*
 * Shows the errors that the engine's store holds, split into an Errors list (no fix recorded and
 * not dismissed) and a Fixed list, and lets the player act on the one selected entry. Engine
 * events can arrive on other threads, so each handler goes through OnUi before touching controls,
 * and Redraw rebuilds both lists from the store every time. The selected entry decides the detail
 * text and which buttons are enabled. Asking, applying, undoing and telling the author each go
 * through the engine's AI, Fixer or Report, usually behind a TextWindow preview. AiSetupForm picks
 * a provider, tests a key to list its models, and saves the provider and model to Settings.
 */
using System.Diagnostics;

namespace LuaMechanic;

/// <summary>
/// The main window: the AddOns folder, the game link, the Errors and Fixed lists, and what the
/// player can do with the selected error.
/// </summary>
internal sealed class MainForm : Form
{
    readonly Engine _engine;
    readonly Label _folder = Theme.Label("", 11.5f, FontStyle.Bold);
    readonly Label _link = Theme.Label("", 11f, color: Theme.Ink2);
    readonly Label _notice = Theme.Label("", 11.5f, FontStyle.Bold);
    readonly Label _stage = Theme.Label("", 11f, color: Theme.Watch);
    readonly ListView _errors = List("errors", "Add-on", "Error", "Times", "Last seen");
    readonly ListView _fixed = List("fixed", "Add-on", "Error", "Times", "Last seen", "Fix");
    readonly TextBox _detail = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Dock = DockStyle.Fill, Font = Theme.Mono(10), BackColor = Theme.Surface, BorderStyle = BorderStyle.FixedSingle };
    readonly Button _pick = Theme.Button("Pick it myself");
    readonly Button _ask = Theme.Button("Ask AI", primary: true);
    readonly Button _see = Theme.Button("See the fix");
    readonly Button _undo = Theme.Button("Undo");
    readonly Button _tell = Theme.Button("Tell the author");
    readonly Button _dismiss = Theme.Button("Dismiss");
    readonly Button _cancel = Theme.Button("Cancel");
    readonly Button _setup = Theme.Button("Set up AI");
    readonly Button _terms = Theme.Button("Terms");
    /// <summary>
    /// Refreshes the game-link line once a second, so the "last report" time and the open or closed
    /// state stay current even when no engine event arrives.
    /// </summary>
    readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };
    /// <summary>
    /// The entry shown in the detail box, shared by both lists. Redraw clears it when the entry is
    /// in neither list any more.
    /// </summary>
    ErrorEntry? _selected;
    /// <summary>
    /// Non-null only while a request to the AI is running. Its presence keeps Ask disabled, and
    /// Cancel signals it.
    /// </summary>
    CancellationTokenSource? _asking;
    /// <summary>
    /// Progress text from OnIncoming that ShowLink appends. It is empty when no error is part-way
    /// through arriving.
    /// </summary>
    string _parts = "";

    public MainForm(Engine engine)
    {
        _engine = engine;
        Text = "Lua Mechanic";
        Size = new Size(1180, 860);
        MinimumSize = new Size(800, 600);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Ground;
        Font = Theme.Ui(11.5f);

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16, 12, 16, 4) };
        var folderRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        _folder.Margin = new Padding(0, 12, 12, 0);
        _notice.MaximumSize = new Size(1100, 0);
        folderRow.Controls.AddRange(new Control[] { _folder, _pick });
        top.Controls.AddRange(new Control[] { Theme.Label("Lua Mechanic", 16, FontStyle.Bold, Theme.Navy), folderRow, _link, _notice });

        // Five rows: the two heading labels take their own height, and the errors list, fixed list
        // and detail box share the rest at 40, 25 and 35 percent.
        var lists = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(16, 0, 16, 0) };
        lists.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        lists.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        lists.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        lists.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
        lists.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
        lists.Controls.Add(Theme.Label("Errors", 12, FontStyle.Bold), 0, 0);
        lists.Controls.Add(_errors, 0, 1);
        lists.Controls.Add(Theme.Label("Fixed", 12, FontStyle.Bold), 0, 2);
        lists.Controls.Add(_fixed, 0, 3);
        lists.Controls.Add(_detail, 0, 4);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(16, 10, 16, 12), BackColor = Theme.Sunken };
        _stage.Margin = new Padding(6, 12, 10, 0);
        _cancel.Visible = false;
        bar.Controls.AddRange(new Control[] { _ask, _see, _undo, _tell, _dismiss, _setup, _terms, _stage, _cancel });

        // The Fill table is added before the docked top and bottom panels, so WinForms docks those
        // first and the table takes only the space left between them.
        Controls.Add(lists);
        Controls.Add(top);
        Controls.Add(bar);

        _pick.Click += (_, _) => Pick();
        // Selecting in one list clears the other, so at most one entry is selected across both
        // lists.
        _errors.SelectedIndexChanged += (_, _) => Select(_errors, _fixed);
        _fixed.SelectedIndexChanged += (_, _) => Select(_fixed, _errors);
        _ask.Click += (_, _) => Ask();
        _see.Click += (_, _) => SeeFix();
        _undo.Click += (_, _) => Undo();
        _tell.Click += (_, _) => Tell();
        // The flag and the save are all that happens here. A dismissed entry drops out of the
        // Errors list the next time Redraw runs.
        _dismiss.Click += (_, _) => { if (_selected == null) return; _selected.Dismissed = true; _engine.Save(); };
        // This only signals the token. Ask's catch for OperationCanceledException reports the
        // cancellation.
        _cancel.Click += (_, _) => _asking?.Cancel();
        _setup.Click += (_, _) => { using var f = new AiSetupForm(_engine.Settings); f.ShowDialog(this); };
        _terms.Click += (_, _) => { using var f = new TermsForm(viewOnly: true); f.ShowDialog(this); };

        // The engine raises these on timer and watcher threads.
        _engine.Changed += OnChanged;
        _engine.Arrived += OnArrived;
        _engine.Incoming += OnIncoming;
        _tick.Tick += (_, _) => ShowLink();
        _tick.Start();
        // Unsubscribing stops engine events from reaching a closed form, and any request still
        // running is cancelled.
        FormClosed += (_, _) =>
        {
            _engine.Changed -= OnChanged;
            _engine.Arrived -= OnArrived;
            _engine.Incoming -= OnIncoming;
            _tick.Dispose();
            _asking?.Cancel();
        };
        Redraw();
    }

    static ListView List(string name, params string[] columns)
    {
        var v = new ListView { Name = name, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill, BackColor = Theme.Surface, ForeColor = Theme.Ink };
        // The Error column gets 560 pixels, Add-on 200, and every other column 120.
        foreach (var c in columns) v.Columns.Add(c, c == "Error" ? 560 : c == "Add-on" ? 200 : 120);
        return v;
    }

    /// <summary>
    /// BeginInvoke queues the action on the UI thread without waiting, so the engine's thread is
    /// not held up. Once the form is disposed, the action is dropped.
    /// </summary>
    void OnUi(Action a)
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(a);
        else a();
    }

    void OnChanged() => OnUi(Redraw);
    /// <summary>
    /// For "part 2 of 5" the line reads "Receiving an error from the game: part 2 of 5". Once n
    /// reaches of, the text is cleared.
    /// </summary>
    void OnIncoming(string id, int n, int of) => OnUi(() => { _parts = n < of ? $"Receiving an error from the game: part {n} of {of}" : ""; ShowLink(); });

    /// <summary>
    /// The how value chooses the message and its colour. Any value other than the two named ones
    /// reads as a plain new error.
    /// </summary>
    void OnArrived(ErrorEntry e, string how) => OnUi(() =>
    {
        (_notice.Text, _notice.ForeColor) = how switch
        {
            "fix-failed" => ($"The fix for {e.AddOn} didn't stop its error: {e.ShortMessage}", Theme.Watch),
            "wiped-back" => ($"An update to {e.AddOn} replaced its files and took the fix with it. The error is back: {e.ShortMessage}", Theme.Stop),
            _ => ($"New error from {e.AddOn}: {e.ShortMessage}", Theme.Ink),
        };
        Redraw();
    });

    void ShowLink()
    {
        // DateTime.MinValue means no report has been read since start.
        var seen = _engine.Link.LastSeen == DateTime.MinValue ? "no report read from it yet" : "its last report was read at " + _engine.Link.LastSeen.ToLocalTime().ToString("HH:mm:ss");
        // With an arrival in progress this gives, for example, "The game is open; its last report
        // was read at 14:02:10. Receiving an error from the game: part 1 of 3".
        _link.Text = (_engine.Link.GameOpen ? "The game is open; " + seen : "The game isn't open. Errors saved in the game arrive after /reload or when it closes.")
            + (_parts.Length > 0 ? ". " + _parts : "");
    }

    /// <summary>Fills both lists, newest first, keeping the selected entry selected.</summary>
    void Redraw()
    {
        _folder.Text = _engine.AddOns != null ? "AddOns folder: " + _engine.AddOns : "No AddOns folder was found.";
        // Every error, newest first, paired with the fix recorded for its signature, or null when
        // there is none.
        var all = _engine.Store.ErrorsNow().OrderByDescending(e => e.Last).Select(e => (Entry: e, Fix: _engine.Store.FixFor(e.Signature))).ToList();
        Fill(_errors, all.Where(x => x.Fix == null && !x.Entry.Dismissed).Select(x => (x.Entry, (string?)null)));
        // Any entry with a fix lands here, even a dismissed one. The last column shows the fix's
        // State, or "interrupted" when the fix says so.
        Fill(_fixed, all.Where(x => x.Fix != null).Select(x => (x.Entry, x.Fix!.Interrupted ? "interrupted" : x.Fix.State)));
        // Matching is by reference on the item tags, because both lists were just rebuilt from the
        // same entry objects.
        if (_selected != null && !_errors.Items.Cast<ListViewItem>().Concat(_fixed.Items.Cast<ListViewItem>()).Any(i => i.Tag == _selected)) _selected = null;
        ShowSelected();
        ShowLink();
    }

    void Fill(ListView list, IEnumerable<(ErrorEntry Entry, string? State)> rows)
    {
        // Suspends painting while the list is rebuilt. The entry that was selected is selected
        // again by reference.
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var (e, state) in rows)
        {
            var item = new ListViewItem(new[] { e.AddOn, e.ShortMessage, e.Count.ToString(), e.Last.ToString("g") }) { Tag = e };
            if (state != null) item.SubItems.Add(state);
            list.Items.Add(item);
            if (e == _selected) item.Selected = true;
        }
        list.EndUpdate();
    }

    void Select(ListView list, ListView other)
    {
        // An empty selection, such as when the other list clears this one, is ignored so _selected
        // keeps its entry.
        if (list.SelectedItems.Count == 0) return;
        _selected = (ErrorEntry)list.SelectedItems[0].Tag;
        other.SelectedItems.Clear();
        ShowSelected();
    }

    void ShowSelected()
    {
        var e = _selected;
        var fix = e == null ? null : _engine.Store.FixFor(e.Signature);
        _detail.Text = e == null ? "Pick an error above to see it whole." : Lines(e.Message
            + (e.Stack.Length > 0 ? "\n\nCall stack:\n" + e.Stack : "")
            + (e.Suggestion is { } s ? $"\n\nSuggestion ({s.Provider}, {s.Model}): {s.Summary}\n{s.Explanation}" : ""));
        // Ask needs an entry, an AI, and no request already running. Undo and Dismiss depend on
        // whether a fix is recorded.
        _ask.Enabled = e != null && _engine.Ai != null && _asking == null;
        _see.Enabled = e?.Suggestion != null;
        _undo.Enabled = fix != null && _engine.Fixer != null;
        _tell.Enabled = e != null && _engine.Fixer != null;
        _dismiss.Enabled = e != null && fix == null;
    }

    /// <summary>
    /// A multiline TextBox breaks lines only at CRLF, so "a\nb" and "a\r\nb" both become "a\r\nb".
    /// </summary>
    static string Lines(string text) => text.Replace("\r\n", "\n").Replace("\n", "\r\n");

    /// <summary>Closes the TextWindow that this window opened, once its action is done.</summary>
    void CloseWindow() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Owner == this)?.Close();

    void Pick()
    {
        using var d = new FolderBrowserDialog { Description = "Pick the game's folder (such as _forever_) or its Interface\\AddOns folder." };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        _engine.SetAddOns(d.SelectedPath);
        // SetAddOns leaves AddOns null when it does not accept the chosen folder.
        if (_engine.AddOns == null) MessageBox.Show(this, "That isn't the game's folder or its AddOns folder.", "Lua Mechanic");
    }

    async void Ask()
    {
        // The entry is captured now, so the answer is stored on it even if the selection changes
        // while waiting.
        var e = _selected;
        if (e == null || _engine.Ai == null) return;
        // With no provider chosen, setup opens first. The choice is read again afterwards, and
        // asking stops if there is still none.
        if (_engine.Choice() == null) { using var setup = new AiSetupForm(_engine.Settings); setup.ShowDialog(this); }
        if (_engine.Choice() is not { } choice) return;
        // Only the Send button's action sets this, so closing the preview any other way leaves it
        // false and nothing is sent.
        bool send = false;
        TextWindow.Show(this, "What will be sent", Lines(_engine.Ai.UserText(e)),
            ("Send to " + Settings.DisplayName(choice.Provider), () => { send = true; CloseWindow(); }),
            "This is what is sent. Add-on files your AI reads while it works are sent as they are, without a preview.");
        if (!send) return;
        // The token is set before ShowSelected, so Ask shows as disabled for the whole request.
        _asking = new CancellationTokenSource();
        _cancel.Visible = true;
        ShowSelected();
        try
        {
            // The stage callback is wrapped in OnUi because it may be called off the UI thread.
            e.Suggestion = await _engine.Ai.AskAsync(choice, e, t => OnUi(() => _stage.Text = t + "..."), _asking.Token);
            _engine.Save();
            _stage.Text = "The answer is in: click \"See the fix\".";
        }
        catch (OperationCanceledException) { _stage.Text = "Cancelled."; }
        catch (AiException ex) { _stage.Text = ""; MessageBox.Show(this, ex.Message, "Lua Mechanic"); }
        catch (Exception ex)
        {
            Log.Write("asking: " + ex);
            _stage.Text = "";
            MessageBox.Show(this, "Asking failed: " + ex.Message, "Lua Mechanic");
        }
        finally
        {
            // Clearing the token here re-enables Ask whether the request succeeded, failed or was
            // cancelled.
            _asking.Dispose();
            _asking = null;
            _cancel.Visible = false;
            ShowSelected();
        }
    }

    void SeeFix()
    {
        if (_selected is not { Suggestion: { } s } e) return;
        // A fix that is applied or back counts as live, and then Apply is not offered again.
        var live = _engine.Store.FixFor(e.Signature) is { State: "applied" or "back" };
        var b = new System.Text.StringBuilder();
        b.AppendLine(s.Summary).AppendLine().AppendLine(s.Explanation).AppendLine();
        // The culprit line is shown only when it names an add-on other than the one that raised
        // the error.
        if (s.Culprit.Length > 0 && !s.Culprit.Equals(e.AddOn, StringComparison.OrdinalIgnoreCase))
            b.AppendLine($"The real cause is in {s.Culprit}: {s.CulpritReason}").AppendLine();
        b.AppendLine($"Confidence: {s.Confidence}. From {s.Provider}, {s.Model}.");
        foreach (var edit in s.Edits)
            b.AppendLine().AppendLine("In " + edit.File + ":").AppendLine("--- before").AppendLine(edit.Before).AppendLine("--- after").AppendLine(edit.After);
        if (s.AuthorNote.Length > 0) b.AppendLine().AppendLine("Note for the add-on's author:").AppendLine(s.AuthorNote);
        // The Apply button is offered only for a fixable suggestion with no live fix and a Fixer.
        // Otherwise null is passed for the action.
        TextWindow.Show(this, "The suggested fix", Lines(b.ToString()),
            s.CanFix && !live && _engine.Fixer != null ? ("Apply", () => Apply(e, s)) : null,
            "After applying, type /reload in the game so that it loads the changed files.");
    }

    void Apply(ErrorEntry e, Suggestion s)
    {
        // If Apply throws, CloseWindow and Redraw are skipped, so the preview stays open.
        _engine.Fixer!.Apply(e, s);
        CloseWindow();
        Redraw();
        MessageBox.Show(this, "The fix is applied, and a backup was kept. Type /reload in the game.", "Lua Mechanic");
    }

    void Undo()
    {
        // Undo needs a selection, a Fixer, and a fix recorded for the entry's signature.
        if (_selected == null || _engine.Fixer == null || _engine.Store.FixFor(_selected.Signature) is not { } fix) return;
        try
        {
            var left = _engine.Fixer.Undo(fix);
            Redraw();
            // Fixer.Undo returns the files it left alone because they changed after the fix. An
            // empty list means every file is as it was.
            MessageBox.Show(this, left.Count == 0 ? "Undone: the files are as they were before the fix. Type /reload in the game."
                : "Undone, but these files changed after the fix and were left as they are:\n" + string.Join("\n", left), "Lua Mechanic");
        }
        catch (Exception ex) { MessageBox.Show(this, "Undo failed: " + ex.Message, "Lua Mechanic"); }
    }

    void Tell()
    {
        // The draft uses the suggestion and the recorded fix, and either may be null.
        if (_selected is not { } e || _engine.Fixer is not { } fixer) return;
        var text = Report.Draft(e, e.Suggestion, _engine.Store.FixFor(e.Signature), fixer);
        TextWindow.Show(this, "Tell the author", Lines(text), ("Copy and open the add-on's page", () =>
        {
            Clipboard.SetText(text);
            Open(this, Report.PageFor(Report.Greeted(e, e.Suggestion, fixer), fixer));
        }));
    }

    /// <summary>Opens an address in the browser, or shows it where none can be opened.</summary>
    internal static void Open(IWin32Window owner, string url)
    {
        // UseShellExecute hands the address to the shell's default handler. If that fails, the
        // address is shown so the player can copy it.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { MessageBox.Show(owner, "Open this address in your browser:\n" + url, "Lua Mechanic"); }
    }
}

/// <summary>Setting up an AI: the provider, its steps and key page, the key, a test that lists the models, and the model.</summary>
internal sealed class AiSetupForm : Form
{
    readonly Settings _settings;
    readonly List<RadioButton> _choices = [];
    readonly Label _steps = Theme.Label("", 11.5f, color: Theme.Ink2);
    readonly Button _keyPage = Theme.Button("");
    readonly Label _keyNote = Theme.Label("");
    readonly TextBox _key = new() { UseSystemPasswordChar = true, Width = 460, Font = Theme.Mono(11) };
    readonly Button _test = Theme.Button("Test");
    readonly Label _status = Theme.Label("");
    readonly ComboBox _model = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 460 };

    public AiSetupForm(Settings settings)
    {
        _settings = settings;
        Text = "Lua Mechanic: set up AI";
        Size = new Size(1100, 780);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Ground;
        Font = Theme.Ui(11.5f);
        MinimizeBox = false;

        var left = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 420, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };
        left.Controls.Add(Theme.Label("Which AI?", 13, FontStyle.Bold));
        foreach (var p in Providers.All)
        {
            // Tag holds the provider's Id, which Current casts back to Provider. The radio button
            // for the saved provider starts checked.
            var r = new RadioButton { Text = p.Name, Tag = p.Id, AutoSize = true, Font = Theme.Ui(11.5f, FontStyle.Bold), ForeColor = Theme.Ink, Checked = p.Id == settings.Current };
            // CheckedChanged fires on the button being unchecked too, so only the newly checked
            // one redraws the provider.
            r.CheckedChanged += (_, _) => { if (r.Checked) ShowProvider(); };
            _choices.Add(r);
            var tag = Theme.Label(p.Tagline, 10, color: Theme.Muted);
            tag.MaximumSize = new Size(370, 0);
            tag.Margin = new Padding(18, 0, 0, 10);
            left.Controls.AddRange(new Control[] { r, tag });
        }

        var right = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };
        _steps.MaximumSize = new Size(600, 0);
        _status.MaximumSize = new Size(600, 0);
        var save = Theme.Button("Save", primary: true);
        var close = Theme.Button("Close");
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 16, 0, 0) };
        buttons.Controls.AddRange(new Control[] { save, close });
        right.Controls.AddRange(new Control[] { Theme.Label("How to get going", 13, FontStyle.Bold), _steps, _keyPage, _keyNote, _key, _test, _status, Theme.Label("Model"), _model, buttons });
        // Every control in the right column gets the same 8-pixel bottom gap.
        foreach (Control c in right.Controls) c.Margin = new Padding(0, 0, 0, 8);

        Controls.Add(right);
        Controls.Add(left);

        _keyPage.Click += (_, _) => MainForm.Open(this, Providers.Info(Current).KeyPage);
        _test.Click += (_, _) => Test();
        // The provider is saved by name and the model per provider. An empty model is stored when
        // none is picked.
        save.Click += (_, _) =>
        {
            _settings.Provider = Current.ToString();
            _settings.SetModel(Current, _model.SelectedItem?.ToString() ?? "");
            _settings.Save();
            DialogResult = DialogResult.OK;
            Close();
        };
        close.Click += (_, _) => Close();
        ShowProvider();
    }

    /// <summary>
    /// When no radio button is checked, Claude is used.
    /// </summary>
    Provider Current => (Provider)(_choices.FirstOrDefault(r => r.Checked)?.Tag ?? Provider.Claude);

    void ShowProvider()
    {
        var info = Providers.Info(Current);
        _steps.Text = string.Join("\n", info.Steps.Select((s, i) => $"{i + 1}. {s}"));
        _keyPage.Text = info.KeyPageLabel;
        _keyNote.Visible = _key.Visible = info.NeedsKey;
        _keyNote.Text = Settings.GetKey(Current) != null ? "Your key (one is saved; paste a new one to replace it):" : "Your key:";
        // The key box is cleared on each switch, so a key pasted for one provider is never tested
        // or saved under another.
        _key.Text = "";
        _status.Text = "";
        FillModels();
    }

    /// <summary>
    /// The saved model is kept even when the known list lacks it. For example, models [a, b] with c
    /// saved become [c, a, b] with c selected.
    /// </summary>
    void FillModels()
    {
        _model.Items.Clear();
        var models = _settings.ModelsFor(Current).ToList();
        var chosen = _settings.ModelFor(Current);
        if (chosen.Length > 0 && !models.Contains(chosen)) models.Insert(0, chosen);
        _model.Items.AddRange(models.ToArray<object>());
        if (chosen.Length > 0) _model.SelectedItem = chosen;
    }

    async void Test()
    {
        var p = Current;
        var info = Providers.Info(p);
        // A provider that needs no key gets "". Otherwise a pasted key is used, or failing that
        // the saved one, and null means neither exists.
        var key = !info.NeedsKey ? "" : _key.Text.Trim().Length > 0 ? _key.Text.Trim() : Settings.GetKey(p);
        if (key == null) { _status.Text = "Paste your key first."; return; }
        _test.Enabled = false;
        _status.ForeColor = Theme.Watch;
        _status.Text = "Testing...";
        try
        {
            var models = await Providers.TestAsync(p, key, CancellationToken.None);
            // The key is saved only after the test has listed models, so a failed test keeps the
            // old key.
            if (info.NeedsKey) Settings.SetKey(p, key);
            _settings.KnownModels[p.ToString()] = models;
            FillModels();
            // When the saved model is not among those returned, the first returned model is
            // selected.
            if (models.Length > 0 && !models.Contains(_settings.ModelFor(p))) _model.SelectedItem = models[0];
            _status.ForeColor = Theme.Go;
            _status.Text = $"It works: {models.Length} model(s) found. Pick one and click Save.";
        }
        catch (Exception ex)
        {
            Log.Write($"testing {p}: {ex.Message}");
            _status.ForeColor = Theme.Stop;
            _status.Text = info.NeedsKey ? $"That didn't work: {info.Name} didn't accept the key, or couldn't be reached. Nothing was saved."
                : $"That didn't work: {info.Name} couldn't be reached. Is it running?";
        }
        finally { if (!IsDisposed) _test.Enabled = true; }
    }
}
