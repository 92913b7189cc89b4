/*
 * Shows a modal terms-of-use window, records the user's agreement in the settings, and supplies
 * the shared colors, fonts and control factories that style it. EnsureAgreed compares the stored
 * accepted version with TermsVersion. When they differ, it opens the form in agreement mode and
 * saves the version and local time only when the dialog returns OK. In view-only mode the same
 * form shows the text with just a Close button. Buttons made by Theme.Button repaint themselves
 * when enabled or disabled, so the agree button greys out simply by toggling Enabled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LuaMechanic;

/// <summary>
/// The first-run terms gate (2026-12-08). LuaMechanic sends error reports and file
/// contents to an AI service the user chooses, and changes the user's own files, so
/// the user agrees to the terms of use before using it and can always read them back.
/// Checkbox, I agree, and no-thanks-close.
/// </summary>
internal sealed class TermsForm : Form
{
    /// <summary>
    /// Compared with the stored acceptance by exact string equality, so changing this value in any
    /// way makes EnsureAgreed show the agreement form again on the next call for every user.
    /// </summary>
    const string TermsVersion = "2026-12-08.5";

    /// <summary>
    /// Written with bare \n breaks; the constructor turns them into \r\n because a multiline
    /// WinForms TextBox only breaks lines on CR LF.
    /// </summary>
    const string TermsText =
        "LUA MECHANIC: TERMS OF USE\n\n" +
        "Lua Mechanic is a free tool from FenroLin. FenroLin is owned by TordaVex LLC, and in these terms \"FenroLin\", \"we\" and \"us\" mean both. By using Lua Mechanic you agree to these terms. If you don't agree, don't use it.\n\n" +
        "1. AS IS, NO WARRANTY\nLua Mechanic is provided \"as is\" and \"as available\", with no warranty of any kind, express or implied, including any warranty that it is accurate, reliable, fit for a particular purpose, or free of errors. You use it at your own risk.\n\n" +
        "2. THE AI CAN BE WRONG\nExplanations and fixes come from the AI service you choose (for example Claude, ChatGPT, Gemini, Grok, DeepSeek, or a model on your own PC), not from FenroLin. They can be wrong, incomplete, or harmful to an add-on. Read every proposed change before you click Apply.\n\n" +
        "3. YOU DECIDE, AND YOU ARE RESPONSIBLE\nNo add-on's code is changed until you click Apply (the only automatic change is one line in Lua Mechanic's own add-on, described in section 5). You are solely responsible for every change you choose to apply and for its results, including add-ons that stop working, lost add-on settings, lost game or saved data, and anything else that follows.\n\n" +
        "4. BACKUPS ARE A COURTESY, NOT A GUARANTEE\nLua Mechanic makes a backup before it changes a file and offers Undo, but it cannot promise that a backup or Undo will always work. Keep your own backups of anything you care about.\n\n" +
        "5. YOUR GAME ACCOUNT\nLua Mechanic only changes add-on files on your own PC: the ones you choose to fix, and one line in its own add-on (App.lua) that tells the add-on the app is installed. To receive error reports it looks at the game window on your screen (a picture of the window, read on your PC and never saved or sent anywhere), so anything on top of the game window is in that picture too. It never reads the game's memory, never injects code, never sends key presses or other input to the game, and never automates play. Every few hours it asks download.fenrolin.com whether there is a newer version; that request carries the app's version number and, like any web request, your internet address. Before installing an update, Windows itself may also contact the certificate company that issued our signing certificate, to confirm the signature is still valid. Even so, FenroLin makes no promise about how Blizzard Entertainment or any game provider treats add-ons or third-party software, and is not responsible for any warning, suspension, ban, or other action on your account.\n\n" +
        "6. YOUR AI ACCOUNT AND ITS COSTS\nYou use your own AI account and key. Any charges from your AI provider are yours. Your use of that service is governed by that provider's own terms and privacy policy. Lua Mechanic tries to take out your character, realm, guild, group, friends-list and Windows names before anything is sent, but it cannot catch every name (for example other players' names inside an add-on's own data), and add-on files your AI reads are sent as they are. You can see the error report that will be sent before you send it; add-on files your AI asks to read while it works are sent without a separate preview. You choose whether to send anything, and to which AI.\n\n" +
        "7. NOT AFFILIATED WITH BLIZZARD OR ADD-ON AUTHORS\nLua Mechanic is not made by, endorsed by, sponsored by, or connected with Blizzard Entertainment, CurseForge, any AI company, or the authors of the add-ons it looks at. World of Warcraft and Blizzard Entertainment are trademarks or registered trademarks of Blizzard Entertainment, Inc. Other names belong to their owners. Fixes are made only on your PC. Lua Mechanic never publishes or redistributes any add-on's code; the only place add-on code goes is the AI service you choose, so it can suggest a fix.\n\n" +
        "8. LIMIT OF LIABILITY\nTo the fullest extent the law allows, FenroLin, TordaVex LLC, and their owners, employees, and partners are not liable for any direct, indirect, incidental, special, consequential, or punitive damages, or any loss of data, game items, progress, account access, money, or profits, arising from or related to Lua Mechanic, even if told such loss was possible. Where liability cannot be excluded, it is limited to the amount you paid for Lua Mechanic, which is zero.\n\n" +
        "9. YOU WILL COVER US\nYou agree to hold harmless and indemnify FenroLin and TordaVex LLC against any claim arising from your use of Lua Mechanic or from changes you choose to apply.\n\n" +
        "10. CHANGES AND LAW\nThese terms may change; the app will ask you to agree again when they do. These terms are governed by the laws of the State of Texas, USA. If any part is found unenforceable, the rest still applies.\n\n" +
        "Questions: see the Lua Mechanic page at fenrolin.com.";

    /// <summary>
    /// Created in both modes, but only placed on the form and wired to handlers when viewOnly is
    /// false.
    /// </summary>
    readonly CheckBox _read;
    readonly Button _agree;

    /// <summary>
    /// With viewOnly true the window opens centered on its parent with only Close; with false it is
    /// the gate, centered on screen, where agreeing needs the checkbox first.
    /// </summary>
    public TermsForm(bool viewOnly)
    {
        _read = new CheckBox { Text = "I have read these terms and I agree to them", AutoSize = true };
        _agree = Theme.Button("I agree", primary: true);

        // Paired with ResumeLayout(true) below, so docking and auto-sizing are worked out once
        // after every control has been added.
        SuspendLayout();
        // Declaring the design at 96 DPI with Dpi scaling lets the sizes below grow on denser
        // screens; at 144 DPI the 900 by 760 client becomes about 1350 by 1140.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Lua Mechanic: terms of use";
        ClientSize = new Size(900, 760);
        MinimumSize = new Size(600, 480);
        StartPosition = viewOnly ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
        BackColor = Theme.Ground;
        Font = Theme.Ui(11.5f);
        MinimizeBox = false;
        MaximizeBox = false;
        try
        {
            // A missing resource gives null and is skipped, and any exception while building the
            // Icon is caught, so the form keeps the default icon.
            using var iconStream = typeof(TermsForm).Assembly.GetManifestResourceStream("LuaMechanic.luamechanic.ico");
            if (iconStream != null) Icon = new Icon(iconStream);
        }
        catch
        {
            // The window works without its icon.
        }

        // The heading differs by mode; its 20-pixel side padding lines up with the body and footer
        // padding.
        var title = Theme.Label(viewOnly ? "Terms of use" : "Before you start, please read and agree to these terms", 14, FontStyle.Bold);
        title.Dock = DockStyle.Top;
        title.Padding = new Padding(20, 16, 20, 10);

        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Dock = DockStyle.Fill,
            Text = TermsText.Replace("\n", "\r\n"),
            Font = Theme.Ui(11.5f),
            BackColor = Theme.Surface,
            ForeColor = Theme.Ink,
            BorderStyle = BorderStyle.FixedSingle,
        };
        // Wrapping the text box in a padded panel insets it 20 pixels from each side, which
        // docking the text box directly would not allow.
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 0, 20, 0) };
        body.Controls.Add(box);
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(20, 14, 20, 16),
            BackColor = Theme.Sunken,
        };
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0),
            BackColor = Theme.Sunken,
        };

        // View-only mode adds a single Close button and sets no DialogResult; agreement mode adds
        // the checkbox, the agree button and a decline button.
        if (viewOnly)
        {
            var close = Theme.Button("Close", primary: true);
            close.Click += (_, _) => Close();
            buttons.Controls.Add(close);
            // AcceptButton makes Enter close the view-only window.
            AcceptButton = close;
        }
        else
        {
            _read.Font = Theme.Ui(13, FontStyle.Bold);
            _read.ForeColor = Theme.Ink;
            _read.Padding = new Padding(4, 6, 4, 6);
            _read.Margin = new Padding(0, 0, 0, 12);
            _read.Cursor = Cursors.Hand;
            // Starts disabled, and the CheckedChanged handler below is the only thing that enables
            // it, so OK can only come back after the box is ticked. Theme.Button's EnabledChanged
            // handler greys it while disabled.
            _agree.Enabled = false;
            _agree.MinimumSize = new Size(160, 44);
            _read.CheckedChanged += (_, _) => _agree.Enabled = _read.Checked;
            // EnsureAgreed reads this DialogResult. The decline button, the title-bar X or any
            // other close yields a result other than OK, which counts as declining.
            _agree.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
            var decline = Theme.Button("No thanks, close Lua Mechanic");
            decline.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            buttons.Controls.AddRange(new Control[] { _agree, decline });
            // The checkbox takes row 0 of the single-column footer.
            footer.Controls.Add(_read, 0, 0);
        }
        // Controls.Count is 1 after the checkbox was added and 0 in view-only mode, so the buttons
        // always land in the next free row.
        footer.Controls.Add(buttons, 0, footer.Controls.Count);

        // Order matters for docking: WinForms docks the controls added last first. The footer
        // takes the bottom and the title the top before the body fills what is left.
        Controls.Add(body);
        Controls.Add(title);
        Controls.Add(footer);
        ResumeLayout(true);

        // Focus the checkbox, not the scrolling text box.
        Shown += (_, _) =>
        {
            // Collapsing the selection to the start keeps the text from opening fully highlighted
            // and leaves it scrolled to the top. In view-only mode the text box itself takes the
            // focus.
            box.SelectionStart = 0;
            box.SelectionLength = 0;
            (viewOnly ? box : (Control)_read).Focus();
        };
    }

    /// <summary>Shows the terms if this version hasn't been agreed to yet. Returns false if the user declines.</summary>
    public static bool EnsureAgreed(Settings s)
    {
        // A null, empty or older stored value all fail this match and show the form.
        if (s.AcceptedTerms == TermsVersion) return true;
        using var dialog = new TermsForm(viewOnly: false);
        // Shown with no owner, so the parent-centering used by view-only mode does not come into
        // play here.
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            Log.Write("terms declined; closing");
            return false;
        }

        // Settings change only after OK. On decline nothing is written, so the form returns on the
        // next start. The time is local, from DateTime.Now.
        s.AcceptedTerms = TermsVersion;
        s.AcceptedTermsAt = DateTime.Now;
        s.Save();
        Log.Write($"terms {TermsVersion} accepted");
        return true;
    }
}

/// <summary>The shared look (2026-12-03). "Ink and paper": a light, white app with deep-slate
/// type. Brand #006fb9, accent #3a94d6, tint #e6f0f9, ground #f8f9fb, ink #1d3554/#5f6e84.
/// Segoe UI for words, Cascadia Mono for code and keys.</summary>
internal static class Theme
{
    /// <summary>
    /// Shared palette; the trailing notes say where each color is used.
    /// </summary>
    public static readonly Color Navy = ColorTranslator.FromHtml("#002643"); // wordmark, headings
    public static readonly Color Brand = ColorTranslator.FromHtml("#006fb9"); // the app color, buttons
    public static readonly Color BrandDark = ColorTranslator.FromHtml("#004d88");
    public static readonly Color Accent = ColorTranslator.FromHtml("#3a94d6"); // the wave, links
    public static readonly Color Tint = ColorTranslator.FromHtml("#e6f0f9"); // highlight wash
    public static readonly Color Ground = ColorTranslator.FromHtml("#f8f9fb"); // the window (paper)
    public static readonly Color Surface = Color.White; // inputs, quiet button fill
    public static readonly Color Sunken = ColorTranslator.FromHtml("#f1f5f9"); // code boxes, footer
    public static readonly Color Ink = ColorTranslator.FromHtml("#1d3554"); // headings, input text
    public static readonly Color Ink2 = ColorTranslator.FromHtml("#3d5273"); // labels, prose
    public static readonly Color Muted = ColorTranslator.FromHtml("#5f6e84"); // a11y-corrected secondary grey
    public static readonly Color Line = ColorTranslator.FromHtml("#cfd9e5");

    // Status lines glow a little on the dark site; on paper they sit at their dark end.
    public static readonly Color Go = ColorTranslator.FromHtml("#007956"); // running
    /// <summary>
    /// Each status color has a pale background partner with the Bg suffix, for use behind that
    /// status text.
    /// </summary>
    public static readonly Color GoBg = ColorTranslator.FromHtml("#ecfdf5");
    public static readonly Color Watch = ColorTranslator.FromHtml("#8a4b00"); // waiting or trying
    public static readonly Color WatchBg = ColorTranslator.FromHtml("#fffbeb");
    public static readonly Color Stop = ColorTranslator.FromHtml("#a8232b"); // not running
    public static readonly Color StopBg = ColorTranslator.FromHtml("#fef2f2");

    /// <summary>
    /// Builds a new Font on each call rather than sharing one instance.
    /// </summary>
    public static Font Ui(float size, FontStyle style = FontStyle.Regular) =>
        new("Segoe UI", size, style);

    /// <summary>
    /// Used for code and keys; like Ui it returns a fresh Font each time.
    /// </summary>
    public static Font Mono(float size) => new("Cascadia Mono", size);

    /// <summary>
    /// A width of 0 turns AutoSize on and sizes the button to its text; a positive width fixes the
    /// width with AutoSize off. For example, Button("Close", primary: true) gives an auto-sized,
    /// 44-pixel-high button with brand fill and white bold text.
    /// </summary>
    public static Button Button(string text, bool primary = false, int width = 0)
    {
        var b = new Button
        {
            Text = text,
            AutoSize = width == 0,
            Width = width > 0 ? width : 0,
            Height = 44,
            Padding = new Padding(14, 4, 14, 4),
            Margin = new Padding(0, 0, 10, 0),
            Font = Ui(11.5f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Brand : Surface,
            ForeColor = primary ? Color.White : Ink,
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
        };
        // Primary buttons get a darker border and hover fill; plain buttons get the line color
        // border and the tint wash on hover.
        b.FlatAppearance.BorderColor = primary ? BrandDark : Line;
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.MouseOverBackColor = primary ? BrandDark : Tint;
        // A button that is unavailable must look unavailable. The grey lives with the
        // button, not at each call site, so the next button cannot miss it.
        b.EnabledChanged += (_, _) =>
        {
            // Recomputed from Enabled and primary each time, with disabled taking precedence.
            // Re-enabling restores exactly the colors set at creation, but only those, so colors
            // set on the button later by a caller are overwritten on the next change.
            b.BackColor = !b.Enabled ? Sunken : primary ? Brand : Surface;
            b.ForeColor = !b.Enabled ? Muted : primary ? Color.White : Ink;
        };
        return b;
    }

    /// <summary>
    /// When color is null the label uses Ink. The bottom margin of 6 spaces labels stacked in flow
    /// or table layouts.
    /// </summary>
    public static Label Label(string text, float size = 11.5f, FontStyle style = FontStyle.Regular, Color? color = null) =>
        new()
        {
            Text = text,
            AutoSize = true,
            Font = Ui(size, style),
            ForeColor = color ?? Ink,
            Margin = new Padding(0, 0, 0, 6),
        };
}

/// <summary>An update on offer: its build number, version, download address
/// (<paramref name="Url"/>), SHA-256 (<paramref name="Sha256"/>) and size in bytes
/// (<paramref name="Size"/>).</summary>
internal sealed record UpdateInfo(int Build, string Version, string Url, string Sha256, long Size);
