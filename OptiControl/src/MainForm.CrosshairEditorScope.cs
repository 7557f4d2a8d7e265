/*
 * Connects the crosshair pixel-editor controls to the editor and to the saved sights list. The pen
 * checkbox and numeric inputs are copied into the editor as they change, the size inputs resize
 * the grid and cells, and the preview is rebuilt from the editor's exported sight. Saving merges
 * the sight into the list by name, writes the list to disk, selects it in the owner's crosshair
 * settings and pushes it to the overlay if the overlay is showing.
 */
namespace OptiControl;

public sealed partial class MainForm
{
    private sealed class CrosshairEditorScope
    {
        public CrosshairPixelEditor pixelEditor = null!;
        public CheckBox useRgbaPen = null!;
        public NumericUpDown penR = null!;
        public NumericUpDown penG = null!;
        public NumericUpDown penB = null!;
        public NumericUpDown penA = null!;
        public Label cursorReadout = null!;
        public CrosshairPreview livePreview = null!;
        public TextBox sightNameInput = null!;
        public NumericUpDown imageSizeNum = null!;
        public NumericUpDown cellSizeNum = null!;
        public List<CrosshairSight> sights = null!;
        public MainForm owner = null!;
        public CrosshairSight? activeSight;
        public EventHandler penChanged = null!;

        /// <summary>
        /// Copies all five pen inputs together, so a change to any one of them leaves the editor's
        /// pen matching every control.
        /// </summary>
        internal void SyncPen()
        {
            pixelEditor.UseRgbaPen = useRgbaPen.Checked;
            pixelEditor.PenR = (int)penR.Value;
            pixelEditor.PenG = (int)penG.Value;
            pixelEditor.PenB = (int)penB.Value;
            pixelEditor.PenA = (int)penA.Value;
        }

        internal void PenToggled(object? sender, EventArgs e) => SyncPen();

        internal void PenValueChanged(object? sender, EventArgs e) => SyncPen();

        internal void ShowCursor(int gx, int gy, Color col) => cursorReadout.Text = $"Value under cursor: X={gx} Y={gy} · R:{col.R} G:{col.G} B:{col.B} A:{col.A}";

        internal void RefreshPreview()
        {
            // The preview always shows the canvas exported under the current name text, not the
            // last saved sight.
            livePreview.Sight = pixelEditor.ExportSight(sightNameInput.Text);
            livePreview.Invalidate();
        }

        internal void ChangeGridSize(object? sender, EventArgs e) => pixelEditor.SetGridSize((int)imageSizeNum.Value);

        internal void ChangeCellSize(object? sender, EventArgs e) => pixelEditor.SetCellSize((int)cellSizeNum.Value);

        internal void SaveSight(string targetName)
        {
            // A blank name becomes "Custom-Sight". Other names are trimmed and cut to 40
            // characters, so "  Dot  " is saved as "Dot".
            var cleanName = string.IsNullOrWhiteSpace(targetName) ? "Custom-Sight" : targetName.Trim();
            if (cleanName.Length > 40) cleanName = cleanName.Substring(0, 40);

            var newSight = pixelEditor.ExportSight(cleanName);
            // Names match without regard to case, so saving "dot" replaces an existing "Dot"
            // instead of adding a second entry.
            var existingIndex = sights.FindIndex(s => s.Name.Equals(cleanName, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                sights[existingIndex] = newSight;
            }
            else
            {
                sights.Add(newSight);
            }

            // The whole list is written, then the new sight is made the selected image and stored
            // as a preset under the same name.
            CrosshairSightCatalog.SaveSights(owner.changes.Store.DirectoryPath, sights);

            // Select and apply it automatically
            owner.crosshairSettings.SelectedSight = cleanName;
            owner.crosshairSettings.UseSightImage = true;
            owner.SaveCrosshairPreset(cleanName, owner.crosshairSettings);
            // A hidden overlay is not reconfigured; it picks up the saved settings when next
            // shown.
            if (owner.crosshair?.Visible == true)
            {
                owner.crosshair.Configure(owner.crosshairSettings, Screen.FromControl(owner), newSight);
            }

            owner.status.Text = "Zapisano wzór celownika w Data/crosshair-presets.json: " + cleanName;
        }

        internal void ClearCanvas()
        {
            pixelEditor.ClearCanvas();
            owner.status.Text = "Wyczyszczono siatkę edytora do przezroczystości.";
        }

        internal void SaveActiveSight() => SaveSight(activeSight!.Name);

        internal void SaveNamedSight() =>
            SaveSight(sightNameInput.Text);

        internal void PickColor()
        {
            // The dialog gets only RGB, and only R, G and B are copied back, so the alpha input
            // keeps its value.
            using var dialog = new ColorDialog { Color = Color.FromArgb((int)penR.Value, (int)penG.Value, (int)penB.Value) };
            if (dialog.ShowDialog(owner.DialogOwner) == DialogResult.OK)
            {
                penR.Value = dialog.Color.R;
                penG.Value = dialog.Color.G;
                penB.Value = dialog.Color.B;
            }
        }

        /// <summary>
        /// The grid size steps by 8 and the cell size by 2, clamped to the control's range. At a
        /// minimum of 16 and a value of 20, shrinking gives 16, not 12.
        /// </summary>
        internal void ShrinkGrid() => imageSizeNum.Value = Math.Max(imageSizeNum.Minimum, imageSizeNum.Value - 8);

        internal void GrowGrid() => imageSizeNum.Value = Math.Min(imageSizeNum.Maximum, imageSizeNum.Value + 8);

        internal void ShrinkCells() => cellSizeNum.Value = Math.Max(cellSizeNum.Minimum, cellSizeNum.Value - 2);

        internal void GrowCells() => cellSizeNum.Value = Math.Min(cellSizeNum.Maximum, cellSizeNum.Value + 2);
    }
}
