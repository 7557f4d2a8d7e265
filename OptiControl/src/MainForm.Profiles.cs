/*
 * Handles the color page's preset and saved-profile actions. Choosing a built-in preset fills the
 * saturation, warmth and brightness fields. Saving stores those values under a typed name in a
 * dictionary that is written whole to a JSON file and mirrored in the saved-profiles dropdown.
 * Restoring runs the form's restore routine on a background thread. The control and form fields
 * are declared null!, so they must be assigned before any method here runs.
 */
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;

namespace OptiControl
{
    public sealed partial class MainForm : Form
    {
        private sealed partial class ColorPage
        {
            /// <summary>
            /// These entries are indexed in step with presetPicker's items: ApplyPreset reads the
            /// entry at the picker's SelectedIndex.
            /// </summary>
            public (string Name, int Saturation, int Warmth, int Brightness)[] builtInPresets = [];
            public ComboBox presetPicker = null!;
            public NumericUpDown saturation = null!;
            public NumericUpDown warmth = null!;
            public NumericUpDown brightness = null!;
            public Label state = null!;
            public MainForm form = null!;
            public ComboBox savedProfiles = null!;
            /// <summary>
            /// Maps profile names to values. Keys are trimmed names, and saving an existing name
            /// replaces its entry.
            /// </summary>
            public Dictionary<string, DesktopColorProfile> colorProfiles = [];
            public TextBox profileName = null!;
            /// <summary>
            /// Path of the JSON file that SaveProfile overwrites with the whole dictionary.
            /// </summary>
            public string colorFile = "";
            public Label result = null!;
            public NumericUpDown dpi = null!;
            public NumericUpDown sens = null!;

            /// <summary>
            /// This only fills the three numeric fields and the state label; nothing is applied
            /// until the user applies the color. It needs a selected index within builtInPresets,
            /// since -1 throws. Each value must also lie within its control's range, because
            /// NumericUpDown.Value throws otherwise.
            /// </summary>
            internal void ApplyPreset()
            {
                (string Name, int Saturation, int Warmth, int Brightness) preset =
                    builtInPresets[presetPicker
                        .SelectedIndex];
                saturation.Value = preset.Saturation;
                warmth.Value = preset.Warmth;
                brightness.Value = preset.Brightness;
                state.Text =
                    "Wybrano preset: " +
                    preset.Name +
                    ". Kliknij „Zastosuj kolor”, aby aktywować.";
            }

            internal async Task RestorePrevious()
            {
                // The form's restore runs on the thread pool. The label is set after the await,
                // which resumes on the UI context when the method is called from the UI thread.
                await Task.Run(form.RestoreDesktopColor);
                state.Text = "Przywrócono stan sprzed efektu.";
            }

            /// <summary>
            /// Rebuilds the list from the dictionary keys in enumeration order and selects the
            /// first entry. With no profiles, the list stays empty and unselected.
            /// </summary>
            internal void RefreshSavedProfiles()
            {
                savedProfiles.Items.Clear();
                foreach (string name in
                         colorProfiles.Keys)
                    savedProfiles.Items.Add(name);
                if (savedProfiles.Items.Count > 0)
                    savedProfiles.SelectedIndex = 0;
            }

            internal void SaveProfile()
            {
                try
                {
                    // The 40-character limit is checked on the untrimmed text, so surrounding
                    // spaces count toward it, while whitespace-only names are rejected outright.
                    if (string.IsNullOrWhiteSpace(
                            profileName.Text) ||
                        profileName.Text.Length > 40)
                        throw new ArgumentException(
                            "Nazwa: 1–40 znaków.");
                    DesktopColorProfile profile =
                        new()
                        {
                            Saturation =
                                (int)saturation.Value,
                            Warmth =
                                (int)warmth.Value,
                            Brightness =
                                (int)brightness.Value
                        };
                    // Validation happens before the dictionary changes, so if Validate throws, the
                    // stored profiles stay untouched and the message box below reports the error.
                    profile.Validate();
                    // The dictionary is updated before the file write, so if the write fails the
                    // profile stays in memory but is missing from the file.
                    colorProfiles[profileName.Text.Trim()] =
                        profile;
                    File.WriteAllText(
                        colorFile,
                        Json.Encode(colorProfiles));
                    RefreshSavedProfiles();
                    form.status.Text =
                        "Zapisano profil koloru.";
                }
                catch (Exception error)
                {
                    // Any failure here (name, validation or file write) is reported in a message
                    // box owned by the form's dialog owner instead of propagating.
                    LocalizedMessageBox.Show(
                        form.DialogOwner,
                        error.Message, "Profil koloru");
                }
            }
        }
    }
}
