namespace OptiControl;

/// <summary>The wizard guide shown before the first profile is set up.</summary>
public static class WizardGuide
{
    /// <summary>Content pages of the guide in this build.</summary>
    public const int ContentPages = 13;
}

/// <summary>Combines wizard settings of several installations (e.g. a copy taken to another PC).</summary>
public static class WizardPlan
{
    /// <summary>
    /// The guide page count all installations agree on. An installation without a count stands
    /// for contentPages; a resolved prompt counts as a separate result, since its guide is over.
    /// Differing results throw with every result named, instead of picking one.
    /// </summary>
    public static int GuidePages(IEnumerable<WizardSettings> installations, int contentPages)
    {
        var results = installations.Select(s => (Pages: s.GuidePages ?? contentPages, s.GuidePromptResolved)).Distinct().ToArray();
        if (results.Length == 0) return contentPages;
        if (results.Length == 1) return results[0].Pages;
        throw new InvalidOperationException("Instalacje mają różne wartości przewodnika: "
            + string.Join("; ", results.Select(r => ModuleStates.GuideResultName(r.Pages) + (r.GuidePromptResolved ? " (pytanie rozstrzygnięte)" : " (pytanie otwarte)")))
            + ". Ujednolić je, otwierając przewodnik ponownie na każdym komputerze.");
    }
}
