namespace OptiControl;

/// <summary>
/// The app's message dialog in the chosen interface language: text and caption go through
/// UiText.Translate (unchanged in Polish) before NativeDialog shows them.
/// </summary>
internal static class LocalizedMessageBox
{
    public static DialogResult Show(IWin32Window? owner, string text, string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None) =>
        NativeDialog.Show(owner, UiText.Translate(text), UiText.Translate(caption), buttons, icon);
}
