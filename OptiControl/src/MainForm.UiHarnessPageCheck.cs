/*
 * Checks that a newly shown page in the main form has loaded and laid out correctly, failing
 * through Require with messages prefixed by the page label. It restores a minimized window,
 * confirms the page fills the body before painting, then waits for loading to finish before
 * checking page disposal, errors, references and control bounds.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    private sealed partial class UiHarness
    {
        internal async Task VerifyPage(string label, Control previous)
        {
            // Records the label before any check, so the file names the page under test if a check
            // fails.
            File.WriteAllText(Path.Combine(directory, "current-ui-check.txt"), label);
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            Require(form.body.Controls.Count == 1 && form.body.Controls[0].Bounds == form.body.ClientRectangle, label + ": page does not fill content before first paint");
            form.body.Refresh();
            var deadline = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 20 ms until all loading clears or 30 seconds pass; the next line
            // rechecks, so a timeout fails.
            while ((form.busy || !form.initialPageLoad.IsCompleted || form.pageReads.Values.Any(t => !t.IsCompleted)) && deadline.Elapsed < TimeSpan.FromSeconds(30)) { await Task.Delay(20); if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal; }
            Require(!form.busy && form.initialPageLoad.IsCompleted && form.pageReads.Values.All(t => t.IsCompleted), label + ": page load timed out");
            Require(previous is null || previous.IsDisposed, label + ": previous page was retained");
            Require(form.body.Controls.Count == 1, label + ": expected a single active page");
            Require(form.lastPageError is null, label + ": " + form.lastPageError);
            Require(!form.GetType().Assembly.GetReferencedAssemblies().Any(a => a.Name!.Contains("WebView", StringComparison.OrdinalIgnoreCase)), "browser dependency");
            foreach (Control c in MainForm.Walk(form.body)) if (c.Visible)
            {
                if (c is System.Windows.Forms.Button or MetricTile)
                    Require(c.Width > 0 && c.Height > 0, label + ": empty control " + c.GetType().Name + " " + c.Text);

                // The +1 allows a one-pixel overrun: with parent width 400 and right padding 10,
                // Right 391 passes and 392 fails.
                if (c is FlowLayoutPanel or TableLayoutPanel or MetricTile or System.Windows.Forms.Button or System.Windows.Forms.Label)
                    Require((c.Right <= c.Parent.ClientSize.Width - c.Parent.Padding.Right + 1), label + ": clipped " + c.GetType().Name + " " + c.Text + " bounds=" + c.Bounds + " parent=" + c.Parent.ClientSize + " maximum=" + c.MaximumSize);
            }
        }
    }
}
