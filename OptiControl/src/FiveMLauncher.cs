namespace OptiControl;

/// <summary>Starting the FiveM client for a measured session.</summary>
internal static class FiveMLauncher
{
    extension(NativeFpsCaptureRuntime)
    {
        /// <summary>
        /// Starts FiveM.exe from its default install folder; when it is not there, asks for the
        /// file. False when the user cancels the choice; a missing or wrong file throws.
        /// </summary>
        public static bool LaunchFiveM(IWin32Window owner)
        {
            var path = FiveMClient.DefaultLauncher;
            if (!File.Exists(path))
            {
                using var dialog = new OpenFileDialog { Filter = "FiveM|FiveM.exe", Title = UiText.Translate("Wskaż FiveM.exe") };
                if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
                path = dialog.FileName;
            }
            FiveMClient.Launch(path);
            return true;
        }
    }
}
