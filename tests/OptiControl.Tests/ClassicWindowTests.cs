namespace OptiControl.Tests;

/// <summary>The classic window built as program.cs builds it, under Xvfb and Mono.</summary>
public class ClassicWindowStartTests
{
    [Fact]
    public void WindowOpensOnItsFirstPageAndClosesCleanly()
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
    }
}
