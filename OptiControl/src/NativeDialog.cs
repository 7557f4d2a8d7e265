/*
 * Shows a themed modal dialog in place of the standard message box, with Polish button labels and
 * the caption repeated as a large heading. Every overload funnels into the full Show method, which
 * builds a fresh form on each call and maps the requested button set to labelled buttons. Enter
 * and Escape are wired to those buttons, and the form blocks until the user closes it. The result
 * is the DialogResult of the chosen button, or of whichever button Escape and Enter are bound to.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OptiControl;

internal static class NativeDialog
{
    public static DialogResult Show(string text)
    {
        // With no owner given, the full overload centers the dialog on the screen rather than on a
        // parent window.
        return Show(null, text, "OptiControl");
    }

    public static DialogResult Show(string text, string caption)
    {
        return Show(null, text, caption);
    }

    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon = MessageBoxIcon.None)
    {
        return Show(null, text, caption, buttons, icon);
    }

    public static DialogResult Show(IWin32Window? owner, string text)
    {
        return Show(owner, text, "OptiControl");
    }

    public static DialogResult Show(
        IWin32Window? owner,
        string text,
        string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        // Both fonts are disposed when Show returns, which is safe only because ShowDialog blocks
        // until the form closes and nothing keeps the form afterwards.
        using var bodyFont = new Font(UiTheme.TextFamily, 10);
        using var titleFont = new Font(UiTheme.DisplayFamily, 16, FontStyle.Bold);
        using var dialog = new Form
        {
            Text = caption,
            StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(560, 300),
            BackColor = UiTheme.Canvas,
            ForeColor = UiTheme.Text,
            Font = bodyFont,
            Padding = new Padding(24)
        };

        // UseMnemonic is off so an ampersand in the caption shows literally instead of underlining
        // the next letter.
        var title = new Label
        {
            Text = caption,
            Dock = DockStyle.Top,
            Height = 48,
            Font = titleFont,
            UseMnemonic = false,
            AutoEllipsis = true
        };
        // The message is shown in a borderless read-only text box, so long text scrolls vertically
        // and can be selected and copied. TabStop is off so focus starts on a button.
        var message = new TextBox
        {
            Text = text,
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            BackColor = UiTheme.Canvas,
            ForeColor = UiTheme.Text,
            TabStop = false
        };
        // The right-to-left flow puts the first added button at the far right, so for YesNo "Nie"
        // sits rightmost with "Tak" to its left.
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 50,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };

        (string Text, DialogResult Result)[] definitions = buttons switch
        {
            MessageBoxButtons.YesNo => [("Nie", DialogResult.No), ("Tak", DialogResult.Yes)],
            MessageBoxButtons.YesNoCancel =>
            [
                ("Anuluj", DialogResult.Cancel),
                ("Nie", DialogResult.No),
                ("Tak", DialogResult.Yes)
            ],
            MessageBoxButtons.OKCancel => [("Anuluj", DialogResult.Cancel), ("OK", DialogResult.OK)],
            MessageBoxButtons.RetryCancel => [("Anuluj", DialogResult.Cancel), ("Ponów", DialogResult.Retry)],
            _ => [("OK", DialogResult.OK)]
        };

        // acceptButton ends up as the last OK, Retry or Yes button. cancelButton is the first
        // button of any other kind, so it is "Anuluj" for YesNoCancel and "Nie" for YesNo.
        NativeButton? acceptButton = null;
        NativeButton? cancelButton = null;
        foreach (var definition in definitions)
        {
            // Only OK and Yes get the accent colours; Retry is still the Enter button but keeps
            // the raised style.
            var button = new NativeButton
            {
                Text = definition.Text,
                DialogResult = definition.Result,
                Width = 104,
                Height = 36,
                Margin = new Padding(8, 8, 0, 0),
                Primary = definition.Result is DialogResult.OK or DialogResult.Yes,
                BackColor = definition.Result is DialogResult.OK or DialogResult.Yes ? UiTheme.Accent : UiTheme.Raised,
                ForeColor = definition.Result is DialogResult.OK or DialogResult.Yes ? UiTheme.Canvas : UiTheme.Text
            };
            panel.Controls.Add(button);
            if (definition.Result is DialogResult.OK or DialogResult.Retry or DialogResult.Yes)
            {
                acceptButton = button;
            }
            else if (cancelButton is null)
            {
                cancelButton = button;
            }
        }

        // Button2 moves Enter to the cancel-side button, so for YesNo it returns No. With a lone
        // OK, cancelButton is null and Enter stays on OK.
        dialog.AcceptButton = defaultButton == MessageBoxDefaultButton.Button2 && cancelButton is not null
            ? cancelButton
            : acceptButton;
        // When there is no cancel-side button, as with plain OK, Escape also returns the accept
        // button's result.
        dialog.CancelButton = cancelButton ?? acceptButton;
        // The Fill-docked message is added first so the later-added title and button panel are
        // docked before it, and it takes only the space left between them.
        dialog.Controls.Add(message);
        dialog.Controls.Add(panel);
        dialog.Controls.Add(title);
        return owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
    }
}
