using System.Reflection;

namespace OptiControl;

/// <summary>
/// Tells screen readers about a result that appears without focus moving to it, through the
/// UI Automation notification of the control's accessible object (.NET Framework 4.8 on
/// Windows 10 1709 and later). The method and its enums are looked up at run time, because
/// older frameworks and Mono lack them; there the text stays only in the control's
/// AccessibleName.
/// </summary>
internal static class AccessibilityAnnouncer
{
    private static readonly Type? KindType = typeof(Control).Assembly.GetType("System.Windows.Forms.Automation.AutomationNotificationKind");
    private static readonly Type? ProcessingType = typeof(Control).Assembly.GetType("System.Windows.Forms.Automation.AutomationNotificationProcessing");
    private static readonly MethodInfo? Raise = KindType is null || ProcessingType is null ? null
        : typeof(AccessibleObject).GetMethod("RaiseAutomationNotification", [KindType, ProcessingType, typeof(string)]);

    /// <summary>
    /// Puts the translated text on the control and raises the notification. Returns true when
    /// Windows accepted it.
    /// </summary>
    public static bool Announce(Control source, string text)
    {
        text = UiText.Translate(text);
        source.AccessibleName = text;
        if (Raise is null) return false;
        try
        {
            // ActionCompleted / ImportantMostRecent: a finished operation, read at once.
            var kind = Enum.Parse(KindType!, "ActionCompleted");
            var processing = Enum.Parse(ProcessingType!, "ImportantMostRecent");
            return Raise.Invoke(source.AccessibilityObject, [kind, processing, text]) is true;
        }
        catch (TargetInvocationException) { return false; }
    }
}
