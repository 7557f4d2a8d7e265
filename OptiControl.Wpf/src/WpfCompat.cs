using System.Windows;

// WPF compat: the members of newer .NET that the WPF side calls and that net48 (and Polyfill)
// lack, each doing what the .NET member does as closely as net48 allows. Only members that the
// code calls are here; the Core's Compat.cs (visible here) covers the rest.

namespace OptiControl.Wpf;

/// <summary>
/// The application's light or dark theme (.NET 9 System.Windows.ThemeMode). net48 has no Fluent
/// theme, so the mode selects the app's own light or dark palette (ThemeResources).
/// </summary>
public readonly record struct ThemeMode(string Value)
{
    public static ThemeMode Light => new("Light");
    public static ThemeMode Dark => new("Dark");

    public override string ToString() => Value ?? "None";
}

internal static class WpfCompat
{
    private const string ThemeModeKey = "OptiControl.ThemeMode";

    extension(Application app)
    {
        /// <summary>
        /// Kept on the application (Application.Properties). Setting another mode applies the
        /// matching palette to the application resources, as .NET 9 swaps the theme dictionary;
        /// an unset mode reads as default (no theme chosen).
        /// </summary>
        public ThemeMode ThemeMode
        {
            get => app.Properties[ThemeModeKey] is ThemeMode mode ? mode : default;
            set
            {
                if (app.ThemeMode == value) return;
                app.Properties[ThemeModeKey] = value;
                // ThemeResources.Apply sets this property first; the mode is stored already, so
                // that nested set returns at once.
                if (value == ThemeMode.Light || value == ThemeMode.Dark) ThemeResources.Apply(app, value == ThemeMode.Dark);
            }
        }
    }

    extension(Array)
    {
        /// <summary>Clears every element of the array (.NET 6 Array.Clear(Array)).</summary>
        public static void Clear(Array array)
        {
            if (array is null) throw new ArgumentNullException(nameof(array));
            Array.Clear(array, 0, array.Length);
        }
    }
}
