using System.Diagnostics.Eventing.Reader;
using System.Media;
using System.Drawing.Drawing2D;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Win32;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    private sealed partial class LeftoverPageScope
    {
        /// <summary>
        /// Starts a cancellable read and hands the result to present. A call made while another
        /// read is in progress returns at once without running action, so a second click never
        /// starts a parallel read.
        /// </summary>
        internal async Task dpw<T>(Func<CancellationToken, Task<T>> action, Action<T> present)
        {
            LeftoverReadRequest<T> request = new LeftoverReadRequest<T>();
            request.dqu     = this;
            request.action  = action;
            request.present = present;
            // The request object is filled in before this check, but its token source is only
            // created after it, so an ignored call leaves nothing to dispose.
            if (this.loading)
                return;
            this.loading = true;
            request.own  = new CancellationTokenSource();
            try
            {
                // Stored in the shared field so another handler can cancel the running read; the
                // source itself belongs to this request and is disposed below.
                this.cancellation = request.own;
                this.dpv();
                try
                {
                    await this.dpp.ReadPageTaskAsync<T>(this.summary, request.dqv, request.dqw, request.dqx);
                }
                finally
                {
                    // Cleared before the view is refreshed, so the refreshed controls no longer
                    // show a read in progress.
                    this.loading      = false;
                    this.cancellation = null;
                    // The read is awaited, so the form may have been closed meanwhile; refreshing
                    // disposed controls would throw.
                    if (!this.read.IsDisposed)
                        this.dpv();
                }
            }
            finally
            {
                // The outer finally disposes the source even if dpv throws before the read begins.
                if (request.own != null)
                    request.own.Dispose();
            }
        }
    }

    /// <summary>
    /// Filter for the leftover folder list. An empty query keeps every folder; otherwise a folder
    /// passes when its name, area or match text contains the query, ignoring case.
    /// </summary>
    private sealed class cy
    {
        public string query;

        /// <summary>
        /// Created on first use and then reused for later folders.
        /// </summary>
        public Func<string, bool> dqr;

        public cy()
        {
        }

        internal bool dqs(LeftoverFolder f)
        {
            // Query must not be null here: Length is read without a check.
            if (this.query.Length != 0)
            {
                return new string[3]
                {
                    f.Name,
                    f.Area,
                    f.Matches
                }.Any<string>(this.dqr ?? (this.dqr = new Func<string, bool>(this.dqt)));
            }

            return true;
        }

        internal bool dqt(string s)
        {
            return s.Contains(this.query, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Holds one dpw request: the caller's read and presenter plus the token source owned by this
    /// request.
    /// </summary>
    private sealed class LeftoverReadRequest<T>
    {
        public CancellationTokenSource own;

        public Func<CancellationToken, Task<T>> action;

        public Action<T> present;

        public LeftoverPageScope dqu;

        public LeftoverReadRequest()
        {
        }

        /// <summary>
        /// Runs the read with a token that fires on either the page's token or this request's own
        /// cancellation, so both can stop it.
        /// </summary>
        internal async Task<T> dqv(CancellationToken token)
        {
            CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, this.own.Token);
            try
            {
                // ConfigureAwait(false) leaves the read off the UI thread; only dqw and dqx touch
                // controls.
                return await  this.action(linked.Token).ConfigureAwait(continueOnCapturedContext : false);
            }
            finally
            {
                if (linked != null)
                    linked.Dispose();
            }
        }

        /// <summary>
        /// A result that arrives after cancellation is dropped, so stale data never replaces what
        /// is on screen.
        /// </summary>
        internal void dqw(T found)
        {
            if (this.own.IsCancellationRequested)
                return;
            this.present(found);
        }

        /// <summary>
        /// A failure caused by cancellation gets the "interrupted, no new preview" text rather than
        /// the exception message.
        /// </summary>
        internal void dqx(Exception error)
        {
            this.dqu.summary.Text = this.own.IsCancellationRequested ? "Przerwano odczyt. Nie utworzono nowego podglądu." : "Odczyt nie powiódł się: " + error.Message;
        }
    }

    /// <summary>
    /// Preview request for one folder. generation records the page epoch when the request was made.
    /// </summary>
    private sealed class LeftoverPreviewRequest
    {
        public LeftoverFolder requested;

        public bool includeRecent;

        public int generation;

        public LeftoverPageScope dqy;

        public LeftoverPreviewRequest()
        {
        }

        internal Task<LeftoverPreview> dqz(CancellationToken token)
        {
            return this.dqy.scanner.PreviewAsync(this.requested, this.includeRecent, token);
        }

        /// <summary>
        /// Shows a finished preview only if the page epoch is unchanged and the same folder is
        /// still selected; a slower older scan could otherwise overwrite a newer choice.
        /// </summary>
        internal void dra(LeftoverPreview found)
        {
            if (this.dqy.epoch != this.generation || this.dqy.selected != this.requested)
                return;
            this.dqy.preview = found;
            // The grid holds at most the first 200 files to keep binding light; the detail text
            // says an export reads the whole list.
            this.dqy.files.DataSource = found.Files.Take<LeftoverFile>(200).ToList<LeftoverFile>();
            this.dqy.files.Visible    = found.Files.Count > 0;
            // Bytes are shown in MB with one decimal, e.g. 5,242,880 bytes / 1,048,576 gives "5.0
            // MB". An incomplete preview marks the size as a lower bound.
            this.dqy.detail.Text      = found.Folder.Path + "\r\n" + (found.Complete ? "Pełny podgląd" : "Podgląd niepełny — rozmiar stanowi dolną granicę") + $": {found.Files.Count} plików · {(double)found.Bytes / 1048576.0:F1} MB.\r\n" + found.Note + "\r\nTabela: pierwsze 200 plików. Eksport obejmuje pełny odczyt.";
            // Whether quarantine is offered depends only on the preview's CanQuarantine flag.
            this.dqy.summary.Text     = found.CanQuarantine ? "Podgląd gotowy do ręcznej decyzji. Zamknij aplikację i zabezpiecz ważne dane." : "Kwarantanna niedostępna dla tego podglądu. Sprawdź szczegóły.";
            this.dqy.dpp.FitContents(this.dqy.card);
        }
    }

    /// <summary>
    /// Quarantines the approved preview. No cancellation token is passed, so a move once started
    /// runs to the end.
    /// </summary>
    private sealed class LeftoverQuarantineAction
    {
        public LeftoverPreview approved;

        public LeftoverPageScope drc;

        public LeftoverQuarantineAction()
        {
        }

        internal async Task drd()
        {
            try
            {
                CleanupBatch batch = await this.drc.scanner.QuarantineAsync(this.approved, default(CancellationToken));
                // Only files in state "Moved" or "Skipped" are counted; empty folders stay where
                // they were, and the message says so.
                this.drc.summary.Text =
                    $"Kwarantanna: przeniesiono {batch.Files.Count(f => f.State == "Moved")}; pominięto {batch.Files.Count(f => f.State == "Skipped")}. Puste foldery pozostają na miejscu.";
                await this.drc.dqg(batch.Id);
            }
            catch (Exception ex)
            {
                this.drc.summary.Text = "Nie przeniesiono całego podglądu: " + ex.Message;
                // Rethrown after the message is set, so the caller still sees the failure.
                throw;
            }
            finally
            {
                // Runs on success and failure alike: the recent-files option is switched off and
                // the view reloads, leaving no stale preview of moved files.
                this.drc.recent.Checked = false;
                this.drc.dpw();
            }
        }
    }

    /// <summary>
    /// Restores a quarantined batch; Finish is passed false. The action is cached in drf so the
    /// same delegate is reused if drg runs again.
    /// </summary>
    private sealed class QuarantineRestoreAction
    {
        public CleanupBatch batch;

        public LeftoverPageScope dre;

        public Action drf;

        public QuarantineRestoreAction()
        {
        }

        internal async Task drg()
        {
            Action finish = this.drf;
            if (finish == null)
            {
                finish   = new Action(() => this.dre.scanner.Finish(this.batch, false));
                this.drf = finish;
            }

            // Finish runs on a worker thread to keep the UI responsive while files are copied
            // back.
            await Task.Run(finish);

            // Reports restored and still-quarantined counts plus at most three error messages,
            // joined by " · ".
            this.dre.summary.Text =
                $"Stan paczki: odtworzone {this.batch.Files.Count(f => f.State == "Restored")}; pozostałe w kwarantannie {this.batch.Files.Count(f => f.State == "Moved")}. " +
                string.Join(" · ", this.batch.Files.Where(f => f.Error.Length > 0)
                    .Take(3).Select(f => f.Error));
            await this.dre.dqg(this.batch.Id);
        }
    }

    /// <summary>
    /// Permanently purges a quarantined batch; this is the same Finish call with true instead of
    /// false.
    /// </summary>
    private sealed class QuarantinePurgeAction
    {
        public CleanupBatch batch;

        public LeftoverPageScope dri;

        public Action drj;

        public QuarantinePurgeAction()
        {
        }

        internal async Task drk()
        {
            Action finish = this.drj;
            if (finish == null)
            {
                finish   = new Action(() => this.dri.scanner.Finish(this.batch, true));
                this.drj = finish;
            }

            await Task.Run(finish);

            // Counts files in "Purged" and "Moved" state; anything still "Moved" stayed in
            // quarantine.
            this.dri.summary.Text =
                $"Stan paczki: usunięte trwale {this.batch.Files.Count(f => f.State == "Purged")}; pozostałe {this.batch.Files.Count(f => f.State == "Moved")}. " +
                string.Join(" · ", this.batch.Files.Where(f => f.Error.Length > 0)
                    .Take(3).Select(f => f.Error));
            await this.dri.dqg(this.batch.Id);
        }
    }

    /// <summary>
    /// Defers the first data load until owner paints for the first time, so the window appears
    /// before the read starts.
    /// </summary>
    private sealed class dj
    {
        public Control owner;

        public MainForm drs;

        public Func<Task> load;

        public dj()
        {
        }

        internal async void drt(object sender, PaintEventArgs args)
        {
            // Unsubscribed first, so later repaints never start another load.
            this.owner.Paint -= this.drt;
            try
            {
                // The task is kept on the form so other code can await the same first load.
                this.drs.initialPageLoad = this.load();
                await this.drs.initialPageLoad;
            }
            catch (Exception ex)
            {
                // The form may close during the load; writing status to a disposed control would
                // throw.
                if (!this.owner.IsDisposed && !this.drs.IsDisposed)
                    this.drs.status.Text = "Nie udało się odczytać danych: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Crosshair editor state: the input controls, the sight list, saved profiles and the profile
    /// file path.
    /// </summary>
    private sealed class CrosshairOverlayEditor
    {
        public ComboBox sightCombo;

        public List<CrosshairSight> sights;

        public MainForm dru;

        public CheckBox useSightImage;

        public NumericUpDown maskR;

        public NumericUpDown maskG;

        public NumericUpDown maskB;

        public NumericUpDown maskA;

        public NumericUpDown scaleNum;

        public NumericUpDown x;

        public NumericUpDown y;

        public NumericUpDown opacity;

        public NumericUpDown size;

        public NumericUpDown gap;

        public NumericUpDown thickness;

        public CheckBox outline;

        public CheckBox dot;

        public CheckBox hud;

        public ComboBox hotkeyCombo;

        public CheckBox holdMode;

        public CheckBox invertedMode;

        public ComboBox holdKeyCombo;

        public CheckBox enableLean;

        public NumericUpDown leanAngle;

        public ComboBox leanLeftCombo;

        public ComboBox leanRightCombo;

        public CrosshairPreview preview;

        public Color color;

        public ComboBox saved;

        public Dictionary<string, CrosshairSettings> profiles;

        public TextBox name;

        public string file;

        public EventHandler drv;

        public CrosshairOverlayEditor()
        {
        }

        /// <summary>
        /// Refills the sight list and selects selectName, or else the saved selection, ignoring
        /// case; if neither exists it picks the first entry, or nothing when the list is empty.
        /// </summary>
        internal void drw(string selectName = null)
        {
            this.sightCombo.Items.Clear();
            foreach (CrosshairSight sight in this.sights)
                this.sightCombo.Items.Add(sight.Name);
            string wanted = selectName ?? this.dru.crosshairSettings.SelectedSight;
            int index = this.sights.FindIndex(s => string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase));
            this.sightCombo.SelectedIndex = index >= 0 ? index : (this.sightCombo.Items.Count > 0 ? 0 : -1);
        }

        internal bool drx(string h)
        {
            return string.Equals(h, this.dru.crosshairSettings.ToggleHotkey, StringComparison.OrdinalIgnoreCase);
        }

        internal bool dry(string h)
        {
            return string.Equals(h, this.dru.crosshairSettings.HoldKey, StringComparison.OrdinalIgnoreCase);
        }

        internal bool drz(string k)
        {
            return string.Equals(k, this.dru.crosshairSettings.LeanLeftKey, StringComparison.OrdinalIgnoreCase);
        }

        internal bool dsa(string k)
        {
            return string.Equals(k, this.dru.crosshairSettings.LeanRightKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds settings from the controls. An empty combo falls back to F10, RButton, Q or E;
        /// the process filter is copied into a new list so the new settings share no list with the
        /// old ones.
        /// </summary>
        internal CrosshairSettings dsb()
        {
            return new CrosshairSettings
            {
                SelectedSight
                    = this.sightCombo.SelectedItem as string ?? this.dru.crosshairSettings.SelectedSight,
                UseSightImage = this.useSightImage.Checked, ColorMaskR = (int) this.maskR.Value,
                ColorMaskG = (int) this.maskG.Value, ColorMaskB = (int) this.maskB.Value,
                ColorMaskA = (int) this.maskA.Value, ScalePercent = (int) this.scaleNum.Value,
                OffsetX    = (int) this.x.Value, OffsetY   = (int) this.y.Value,
                Opacity    = (double) this.opacity.Value     / 100.0, Size  = (int) this.size.Value,
                Gap        = (int) this.gap.Value, Thickness = (int) this.thickness.Value,
                Outline    = this.outline.Checked, Dot       = this.dot.Checked, ShowHud = this.hud.Checked,
                Argb = Color.FromArgb(byte.MaxValue, (int) this.maskR.Value, (int) this.maskG.Value,
                    (int) this.maskB.Value).ToArgb(),
                ToggleHotkey         = this.hotkeyCombo.SelectedItem as string ?? "F10", HoldMode = this.holdMode.Checked,
                InvertedHoldMode     = this.invertedMode.Checked, HoldKey
                    = this.holdKeyCombo.SelectedItem as string ?? "RButton", EnableLean = this.enableLean.Checked,
                LeanAngle = (int) this.leanAngle.Value,
                LeanLeftKey = this.leanLeftCombo.SelectedItem as string ?? "Q",
                LeanRightKey = this.leanRightCombo.SelectedItem as string ??
                               "E",
                WhitelistMode = this.dru.crosshairSettings.WhitelistMode,
                FilteredProcesses = new List<string>(this.dru.crosshairSettings.FilteredProcesses)
            };
        }

        /// <summary>
        /// Updates only the preview; the live settings and the overlay are left unchanged.
        /// </summary>
        internal void dsc()
        {
            CrosshairSettings val = this.dsb();
            this.preview.Settings = val;
            this.preview.Sight    = this.dru.GetSelectedSight(val.SelectedSight);
            this.preview.Invalidate();
        }

        /// <summary>
        /// Commits the editor. The global hotkey is registered again only when the toggle key
        /// changed, and the overlay is reconfigured only while it is visible.
        /// </summary>
        internal void dsd()
        {
            this.dsc();
            CrosshairSettings val = this.dsb();
            val.Validate();
            bool hotkeyChanged = !string.Equals(this.dru.crosshairSettings.ToggleHotkey, val.ToggleHotkey,
                StringComparison.OrdinalIgnoreCase);
            this.dru.crosshairSettings = val;
            if (hotkeyChanged)
                this.dru.RegisterOverlayHotkey();
            if (this.dru.crosshair?.Visible ?? false)
            {
                this.dru.crosshair.Configure(this.dru.crosshairSettings,
                    Screen.FromControl(this.dru), this.dru.GetSelectedSight(null));
                this.dru.RefreshOverlay();
            }
        }

        internal void dse()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Obrazy PNG / BMP|*.png;*.bmp;*.jpg";
            openFileDialog.Title  = "Importuj obraz celownika";
            using (OpenFileDialog openFileDialog2 = openFileDialog)
            {
                if (openFileDialog2.ShowDialog((IWin32Window) this.dru.DialogOwner) != DialogResult.OK)
                    return;
                try
                {
                    using (Bitmap image = new Bitmap(openFileDialog2.FileName))
                    {
                        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(openFileDialog2.FileName);
                        // The sight is built with 64 passed to FromBitmap. An existing sight with
                        // the same name, ignoring case, is replaced, not duplicated.
                        CrosshairSight imported = CrosshairSight.FromBitmap(fileNameWithoutExtension, image, 64);
                        this.sights.RemoveAll(s =>
                            string.Equals(s.Name, imported.Name, StringComparison.OrdinalIgnoreCase));
                        this.sights.Add(imported);
                        CrosshairSightCatalog.SaveSights(this.dru.changes.Store.DirectoryPath, this.sights);
                        this.drw(imported.Name);
                        this.dsc();
                        this.dru.status.Text = "Dodano celownik: " + imported.Name;
                    }
                }
                catch (Exception ex)
                {
                    LocalizedMessageBox.Show(this.dru.DialogOwner, ex.Message, "Import celownika", MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Removing is refused while only one sight remains, so the list is never empty.
        /// </summary>
        internal void dsf()
        {
            object selectedItem = this.sightCombo.SelectedItem;
            string selectedName = selectedItem as string;
            if (selectedName == null)
                return;
            if (this.sights.Count <= 1)
                return;
            this.sights.RemoveAll(s =>
                string.Equals(s.Name, selectedName, StringComparison.OrdinalIgnoreCase));
            CrosshairSightCatalog.SaveSights(this.dru.changes.Store.DirectoryPath, this.sights);
            this.drw();
            this.dsc();
            this.dru.status.Text = "Usunięto wzór celownika: " + selectedName;
        }

        internal void dsg()
        {
            this.sights.Clear();
            this.sights.AddRange((IEnumerable<CrosshairSight>) CrosshairSightCatalog.CreateDefaultSights());
            CrosshairSightCatalog.SaveSights(this.dru.changes.Store.DirectoryPath, this.sights);
            this.drw("Classic-Cross");
            this.dsc();
            this.dru.status.Text = "Przywrócono domyślny zestaw celowników.";
        }

        internal void dsh()
        {
            ColorDialog colorDialog = new ColorDialog();
            colorDialog.Color = Color.FromArgb((int) this.maskR.Value, (int) this.maskG.Value, (int) this.maskB.Value);
            using (ColorDialog colorDialog2 = colorDialog)
            {
                if (colorDialog2.ShowDialog((IWin32Window) this.dru.DialogOwner) != DialogResult.OK)
                    return;
                this.color      = colorDialog2.Color;
                this.maskR.Value = this.color.R;
                this.maskG.Value = this.color.G;
                this.maskB.Value = this.color.B;
                this.dsc();
            }
        }

        internal void dsi()
        {
            this.dsd();
            this.dru.addonSection = "editor";
            this.dru.ShowPage("addons");
        }

        internal void dsj()
        {
            // Steps of 10, kept inside the control's Minimum and Maximum because setting Value
            // outside them throws.
            this.scaleNum.Value = Math.Max(this.scaleNum.Minimum, this.scaleNum.Value - 10M);
        }

        internal void dsk()
        {
            this.scaleNum.Value = Math.Min(this.scaleNum.Maximum, this.scaleNum.Value + 10M);
        }

        internal void dsl()
        {
            this.scaleNum.Value = 100M;
        }

        internal void dsm()
        {
            this.x.Value = 0M;
            this.y.Value = 0M;
        }

        internal void dsn()
        {
            this.dsd();
            this.dru.ToggleCrosshair();
        }

        internal void dso()
        {
            this.dru.OpenWindows("mixer");
        }

        internal void dsp()
        {
            // Lean angle steps of 5, clamped to the control's range for the same reason.
            this.leanAngle.Value = Math.Max(this.leanAngle.Minimum, this.leanAngle.Value - 5M);
        }

        internal void dsq()
        {
            this.leanAngle.Value = Math.Min(this.leanAngle.Maximum, this.leanAngle.Value + 5M);
        }

        /// <summary>
        /// Left tilt preview uses the negative angle, right tilt the positive one, and dst returns
        /// to 0.
        /// </summary>
        internal void dsr()
        {
            this.preview.PreviewLeanAngle = (float) -this.leanAngle.Value;
            this.preview.Invalidate();
        }

        internal void dss()
        {
            this.preview.PreviewLeanAngle = (float) this.leanAngle.Value;
            this.preview.Invalidate();
        }

        internal void dst()
        {
            this.preview.PreviewLeanAngle = 0.0f;
            this.preview.Invalidate();
        }

        internal void dsu(object a, EventArgs b)
        {
            this.dsc();
        }

        internal void dsv(object a, EventArgs b)
        {
            this.dsc();
        }

        internal void dsw(object a, EventArgs b)
        {
            this.dsc();
        }

        internal void dsx(object a, EventArgs b)
        {
            this.dsc();
        }

        internal void dsy(object a, EventArgs b)
        {
            this.dsc();
        }

        internal void dsz()
        {
            this.saved.Items.Clear();
            using (Dictionary<string, CrosshairSettings>.KeyCollection.Enumerator enumerator =
                   this.profiles.Keys.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    string current = enumerator.Current;
                    this.saved.Items.Add(current);
                }
            }

            if (this.saved.Items.Count <= 0)
                return;
            this.saved.SelectedIndex = 0;
        }

        /// <summary>
        /// Names must be 1 to 40 characters and are trimmed before use, so a name that differs only
        /// by outer spaces overwrites the same profile. Every save rewrites the whole profile file.
        /// </summary>
        internal void dta()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(this.name.Text) || this.name.Text.Length > 40)
                    throw new ArgumentException("Nazwa: 1–40 znaków.");
                this.profiles[this.name.Text.Trim()] = this.dsb();
                File.WriteAllText(this.file, Json.Encode(this.profiles));
                this.dsz();
                this.dru.status.Text = "Profil celownika zapisany.";
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(this.dru.DialogOwner, ex.Message, "Profil celownika");
            }
        }

        /// <summary>
        /// Loads a profile into the controls. Values are clamped to each control's range (colour
        /// 0–255, scale 20–400, lean 1–90) because out-of-range values make NumericUpDown throw;
        /// the profile is then committed through dsd.
        /// </summary>
        internal void dtb()
        {
            object selectedItem = this.saved.SelectedItem;
            string item = selectedItem as string;
            if (item == null)
                return;
            try
            {
                CrosshairSettings crosshairSettings = this.profiles[item];
                crosshairSettings.Validate();
                this.drw(crosshairSettings.SelectedSight);
                this.useSightImage.Checked = crosshairSettings.UseSightImage;
                this.maskR.Value = Math.Clamp(crosshairSettings.ColorMaskR, 0, byte.MaxValue);
                this.maskG.Value = Math.Clamp(crosshairSettings.ColorMaskG, 0, byte.MaxValue);
                this.maskB.Value = Math.Clamp(crosshairSettings.ColorMaskB, 0, byte.MaxValue);
                this.maskA.Value = Math.Clamp(crosshairSettings.ColorMaskA, 0, byte.MaxValue);
                this.scaleNum.Value = Math.Clamp(crosshairSettings.ScalePercent, 20, 400);
                this.size.Value = crosshairSettings.Size;
                this.gap.Value = crosshairSettings.Gap;
                this.thickness.Value = crosshairSettings.Thickness;
                this.x.Value = crosshairSettings.OffsetX;
                this.y.Value = crosshairSettings.OffsetY;
                // Opacity is stored as 0–1 and shown as a percentage: 0.75 becomes 75.
                this.opacity.Value = (decimal) crosshairSettings.Opacity * 100M;
                this.outline.Checked = crosshairSettings.Outline;
                this.dot.Checked = crosshairSettings.Dot;
                this.hud.Checked = crosshairSettings.ShowHud;
                this.holdMode.Checked = crosshairSettings.HoldMode;
                this.invertedMode.Checked = crosshairSettings.InvertedHoldMode;
                this.enableLean.Checked = crosshairSettings.EnableLean;
                this.leanAngle.Value = Math.Clamp(crosshairSettings.LeanAngle, 1, 90);
                // The keys are selected too; one missing from its list is added, as AddonKeys does.
                foreach (var (combo, key) in new[] { (this.hotkeyCombo, crosshairSettings.ToggleHotkey), (this.holdKeyCombo, crosshairSettings.HoldKey), (this.leanLeftCombo, crosshairSettings.LeanLeftKey), (this.leanRightCombo, crosshairSettings.LeanRightKey) })
                {
                    int index = combo.Items.Cast<string>().ToList().FindIndex(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                    combo.SelectedIndex = index >= 0 ? index : combo.Items.Add(key);
                }
                this.name.Text = item;
                this.dsd();
                this.dru.status.Text = "Wczytano profil celownika.";
            }
            catch (Exception ex)
            {
                LocalizedMessageBox.Show(this.dru.DialogOwner, ex.Message, "Profil celownika");
            }
        }

        internal void dtc()
        {
            object selectedItem = this.saved.SelectedItem;
            string key = selectedItem as string;
            if (key == null)
                return;
            // The file is rewritten only when a profile was actually removed.
            if (this.profiles.Remove(key))
            {
                File.WriteAllText(this.file, Json.Encode(this.profiles));
                this.dsz();
                this.dru.status.Text = "Usunięto profil celownika.";
            }
        }
    }

    private sealed class dm
    {
        public CrosshairSight imported;

        public dm()
        {
        }

        internal bool dte(CrosshairSight s)
        {
            return string.Equals(s.Name, this.imported.Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed partial class dr<T>
    {
        public MainForm dtj;

        public CancellationToken token;

        public Control owner;

        public Func<CancellationToken, Task<T>> read;

        public Action<T> present;

        public Action<Exception> error;

        public dr()
        {
        }
    }
}
