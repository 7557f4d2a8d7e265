/*
 * Builds the classic window in-process through ClassicWindow and checks two things: that it opens
 * with a page and is disposed by Close, and that no sidebar button's page shows the text "Widok
 * niedostępny".
 */
namespace OptiControl.Tests;

/// <summary>The classic window built as program.cs builds it, under Xvfb and Mono.</summary>
public class ClassicWindowStartTests
{
    [Fact]
    public void WindowOpensOnItsFirstPageAndClosesCleanly()
    {
        var w = new ClassicWindow();
        Assert.NotEmpty(w.Host.Controls);
        // No using here, so IsDisposed must come from Close itself, not from Dispose.
        w.Form.Close();
        Assert.True(w.Form.IsDisposed);
    }
}

public class ClassicWindowPagesTests
{
    [Fact]
    public void EverySidebarButtonOpensItsPage()
    {
        using var w = new ClassicWindow();
        var failed = new List<string>();
        foreach (var button in ClassicWindow.Walk(w.Form).OfType<NavigationButton>().ToList())
        {
            var page = w.Open((string)button.Tag);
            // For a failing page, the message takes its first four non-empty texts to show what it
            // displayed instead.
            if (ClassicWindow.Walk(page).Any(c => c.Text == "Widok niedostępny")) failed.Add(button.Tag + ": " + string.Join(" | ", ClassicWindow.Walk(page).Select(c => c.Text).Where(t => t.Length > 0).Take(4)));
        }
        Assert.Empty(failed);
    }
}
