using System.Windows;

namespace OptiControl.Wpf;

public abstract partial class GlassPage
{
    /// <summary>
    /// Opens the multi-line editor with the translated title and description; on save the text goes
    /// to <paramref name="saved"/>, and a failed save is reported in the status line.
    /// </summary>
    protected void EditText(string title, string description, string text, Action<string> saved)
    {
        if (Dialogs.EditText(Window.GetWindow(this), T(title), T(description), text) is not { } value) return;
        try { saved(value); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Text.Json.JsonException)
        {
            Status(T(ex.Message));
        }
    }
}
