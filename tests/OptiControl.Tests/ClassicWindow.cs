using System.Reflection;

namespace OptiControl.Tests;

/// <summary>
/// The classic window built as program.cs builds it, driven as a user drives it: sidebar clicks,
/// button clicks by caption, the message loop pumped until the operation ends. Operation reports
/// go to the form's own feedback hook instead of a toast and a modal dialog.
/// </summary>
sealed class ClassicWindow : IDisposable
{
    static readonly MethodInfo click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
    public readonly string Dir = TestDirectory.Create();
    public readonly ChangeManager Changes;
    public readonly MainForm Form;
    public readonly NativePageHost Host;
    public readonly List<(string Text, bool Error)> Reports = [];

    public ClassicWindow(Action<MainForm>? hooks = null)
    {
        BindAwaitsToThisThread();
        UiText.Initialize(Dir);
        Changes = new ChangeManager(new ChangeStore(Dir), () => false, Platform.TargetFor);
        Form = new MainForm(Changes);
        Form.OperationFeedback = (text, error) => Reports.Add((text, error));
        hooks?.Invoke(Form);
        Form.Show();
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
    /// <summary>Body is disabled while an operation of the window runs.</summary>
    public bool Busy => !Host.Enabled;

    /// <summary>Clicks the sidebar button of the page and waits until the page is shown.</summary>
    public Control Open(string key) => Shown(() => Click(Walk(Form).OfType<NavigationButton>().Single(b => (string)b.Tag == key)));

    /// <summary>Presses a shortcut of the window (e.g. Ctrl+3) and waits until its page is shown.</summary>
    public Control Key(Keys keys) => Shown(() => typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Form, [new Message(), keys]));

    Control Shown(Action navigate)
    {
        var before = Page;
        navigate();
        Pump(() => Page != before && Page!.Visible && !Host.PreparingPage);
        return Page!;
    }

    public static void Click(Control control) => click.Invoke(control, [EventArgs.Empty]);
    public Button Button(string text) => Walk(Host).OfType<Button>().First(b => b.Text == text);
    public T Find<T>(Func<T, bool>? match = null) where T : Control => Walk(Host).OfType<T>().First(c => match?.Invoke(c) ?? true);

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
        Assert.True(done(), "Timed out; reports: " + string.Join(" | ", Reports.Select(r => r.Text)));
    }

    public void Dispose()
    {
        Form.Close();
        Form.Dispose();
    }
}
