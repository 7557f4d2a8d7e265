namespace OptiControl.Tests;

/// <summary>The classic window built as program.cs builds it, under Xvfb and Mono.</summary>
public class ClassicWindowStartTests
{
    [Fact]
    public void WindowOpensOnItsFirstPageAndClosesCleanly() => WindowThread.Run(() =>
    {
        var dir = TestDirectory.Create();
        UiText.Initialize(dir);
        var form = new MainForm(new ChangeManager(new ChangeStore(dir), () => false, Platform.TargetFor));
        form.Show();
        for (var i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); }
        var host = form.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>())).OfType<NativePageHost>().Single();
        Assert.NotEmpty(host.Controls);
        form.Close();
        Assert.True(form.IsDisposed);
    });
}

public class ClassicWindowPagesTests
{
    static IEnumerable<Control> Walk(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Walk(c))).ToList();

    [Fact]
    public void EverySidebarButtonOpensItsPage() => WindowThread.Run(() =>
    {
        var dir = TestDirectory.Create();
        UiText.Initialize(dir);
        using var form = new MainForm(new ChangeManager(new ChangeStore(dir), () => false, Platform.TargetFor));
        form.Show();
        Application.DoEvents();
        var host = Walk(form).OfType<NativePageHost>().Single();
        var click = typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var failed = new List<string>();
        foreach (var button in Walk(form).OfType<NavigationButton>().ToList())
        {
            var before = host.Controls.Count > 0 ? host.Controls[0] : null;
            click.Invoke(button, [EventArgs.Empty]);
            var wait = System.Diagnostics.Stopwatch.StartNew();
            while ((host.Controls.Count == 0 || host.Controls[0] == before) && wait.ElapsedMilliseconds < 10000) { Application.DoEvents(); Thread.Sleep(20); }
            if (host.Controls.Count == 0 || host.Controls[0] == before) failed.Add(button.Tag + ": not shown");
            else if (Walk(host).Any(c => c.Text == "Widok niedostępny")) failed.Add(button.Tag + ": " + string.Join(" | ", Walk(host).Select(c => c.Text).Where(t => t.Length > 0).Take(4)));
        }
        form.Close();
        Assert.Empty(failed);
    });
}
