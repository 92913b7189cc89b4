/*
 * Shows a read-only text in a modal dialog over the given owner. A bottom bar holds an optional
 * action button and Close, and an optional note sits just above the bar.
 */
using System.Windows.Forms;

namespace LuaMechanic;

/// <summary>A long text in a resizable window, with an optional action button, a Close button and an optional note.</summary>
internal static class TextWindow
{
    public static void Show(IWin32Window owner, string title, string text, (string Label, Action Run)? action, string? note = null)
    {
        // The using disposes the form and its controls once ShowDialog returns.
        using var form = new Form();
        form.Text = title;
        form.Size = new Size(980, 760);
        form.StartPosition = FormStartPosition.CenterParent;
        form.BackColor = Theme.Ground;
        form.Font = Theme.Ui(11.5f);
        form.MinimizeBox = false;

        var box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = true, Text = text, Font = Theme.Mono(11), Dock = DockStyle.Fill, BackColor = Theme.Surface, BorderStyle = BorderStyle.FixedSingle };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(12), FlowDirection = FlowDirection.LeftToRight };
        if (action is var (label, run))
        {
            var apply = Theme.Button(label, true);
            // Errors from the action appear in a message box, and the dialog stays open.
            apply.Click += (_, _) => { try { run(); } catch (Exception ex) { MessageBox.Show(form, ex.Message, "Lua Mechanic"); } };
            bar.Controls.Add(apply);
        }
        var close = Theme.Button("Close", false);
        close.Click += (_, _) => form.Close();
        bar.Controls.Add(close);
        // The text box is added first so it docks last and fills the space left by the note and
        // bar.
        form.Controls.Add(box);
        if (note != null)
            form.Controls.Add(new Label { Text = note, Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(12, 10, 12, 4), Font = Theme.Ui(11), ForeColor = Theme.Ink2 });
        // Added last, the bar docks first and takes the very bottom edge, with the note stacked
        // above it.
        form.Controls.Add(bar);
        box.SelectionStart = 0;
        // Blocks until the window is closed.
        form.ShowDialog(owner);
    }
}
