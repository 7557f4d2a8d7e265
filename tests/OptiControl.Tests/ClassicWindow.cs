using System.Reflection;

namespace OptiControl.Tests;

/// <summary>
/// The classic window built as program.cs builds it (data dir, no licence, journal) in the silent mode
/// of the built-in checks, so no dialog blocks, with every sidebar group shown; driven as a user drives
/// it: sidebar clicks, shortcuts, button clicks by caption, the message loop pumped until the operation
/// ends. Operation reports go to the form's own feedback hook instead of a toast and a modal dialog.
/// </summary>
sealed class ClassicWindow : IDisposable
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    static readonly MethodInfo click = typeof(Control).GetMethod("OnClick", Private)!;
    public readonly string Dir = TestDirectory.Create();
    public readonly ChangeManager Changes;
    public readonly MainForm Form;
    public readonly NativePageHost Host;
    public readonly List<(string Text, bool Error)> Reports = [];

    public ClassicWindow(Action<MainForm>? hooks = null)
    {
        BindAwaitsToThisThread();
        UiText.Initialize(Dir);
        License.Initialize(Dir);
        Changes = new ChangeManager(new ChangeStore(Dir), () => false, Platform.TargetFor);
        Form = new MainForm(Changes);
        Form.ConfigureSilentChecks();
        Form.OperationFeedback = (text, error) => Reports.Add((text, error));
        hooks?.Invoke(Form);
        Form.Show();
        Form.SetSimpleView(false, false);
        Host = Walk(Form).OfType<NativePageHost>().Single();
        Pump(() => Page != null && !Host.PreparingPage);
    }

    /// <summary>
    /// Mono's WinForms posts every await continuation through one static control made on the first
    /// thread that showed a window; the runner may run a later test on another thread, where those
    /// continuations would never come back. The control is made again on this thread.
    /// </summary>
    static void BindAwaitsToThisThread()
    {
        var field = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
        if (field?.GetValue(null) is not Control { InvokeRequired: true }) return;
        var control = new Control();
        _ = control.Handle;
        field.SetValue(null, control);
    }

    public static IEnumerable<Control> Walk(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Walk(c))).ToList();
    public Control? Page => Host.Controls.Count > 0 ? Host.Controls[0] : null;
    /// <summary>Every control of the page shown.</summary>
    public IEnumerable<Control> Controls => Walk(Host);
    public bool Shows(string text) => Controls.Any(c => c.Text == text);
    /// <summary>Body is disabled while an operation of the window runs.</summary>
    public bool Busy => !Host.Enabled;
    /// <summary>The status line at the bottom of the window.</summary>
    public string Status => Walk(Form).OfType<Label>().Single(l => l.Dock == DockStyle.Fill && l.Parent is NativeGradientPanel { Dock: DockStyle.Bottom }).Text;

    /// <summary>
    /// Clicks the sidebar button of the page and waits until the page is shown; a page without one
    /// opens as the command palette (Ctrl+K) opens it.
    /// </summary>
    public Control Open(string key) => Shown(() =>
    {
        if (Walk(Form).OfType<NavigationButton>().FirstOrDefault(b => (string?)b.Tag == key) is { } button) Click(button);
        else typeof(MainForm).GetMethod("OpenShortcut", Private)!.Invoke(Form, [key]);
    });

    /// <summary>Presses a shortcut of the window (e.g. Ctrl+3) and waits until its page is shown.</summary>
    public Control Key(Keys keys) => Shown(() => typeof(MainForm).GetMethod("ProcessCmdKey", Private)!.Invoke(Form, [new Message(), keys]));

    Control Shown(Action navigate)
    {
        var before = Page;
        navigate();
        Pump(() => Page != before && Page!.Visible && !Host.PreparingPage);
        return Page!;
    }

    public static void Click(Control control) => click.Invoke(control, [EventArgs.Empty]);
    public Button Button(string text) => Controls.OfType<Button>().First(b => b.Text == text);
    public T Find<T>(Func<T, bool>? match = null) where T : Control => Controls.OfType<T>().First(c => match?.Invoke(c) ?? true);
    public T Find<T>(string accessibleName) where T : Control => Find<T>(c => c.AccessibleName == accessibleName);

    /// <summary>Clicks the page's button with this caption and pumps until the window is free and its page shown.</summary>
    public void Press(string text)
    {
        Click(Button(text));
        Pump(() => !Busy && Page is { Visible: true } && !Host.PreparingPage);
    }

    /// <summary>Clicks the control and pumps until the operation it started has ended.</summary>
    public void Run(Control control, Func<bool>? done = null) => Run(() => Click(control), done);

    /// <summary>Does the user's step and pumps until the window is free again and done (by default: the operation reported).</summary>
    public void Run(Action step, Func<bool>? done = null)
    {
        var reports = Reports.Count;
        step();
        Pump(() => !Busy && (done?.Invoke() ?? Reports.Count > reports));
    }

    public void Pump(Func<bool> done, int milliseconds = 10000)
    {
        var wait = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && wait.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done(), "Timed out; status: " + Status + "; reports: " + string.Join(" | ", Reports.Select(r => r.Text)));
    }

    public void Dispose()
    {
        Form.Close();
        Form.Dispose();
    }
}
