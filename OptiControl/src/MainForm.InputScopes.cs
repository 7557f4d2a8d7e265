/*
 * Binds the mouse and keyboard setting controls to their targets. Each apply action reads the
 * target's current JSON state, changes only the fields the controls govern, and sends the new
 * state through the owner's apply or work path. It then re-reads the target to update the
 * "current" label. The block-list scope here only holds its controls.
 */
namespace OptiControl;

public sealed partial class MainForm
{
    private sealed class MouseScope
    {
        public Label speedLabel = null!;

        public TrackBar speed = null!;

        public MouseTarget target = null!;

        public CheckBox acceleration = null!;

        public MainForm owner = null!;

        public Label current = null!;

        public MouseCurveTarget curveTarget = null!;

        public Label curveStatus = null!;

        public Action refreshCurrent = null!;

        internal void UpdateSpeedLabel(object? sender, EventArgs e) =>
            speedLabel.Text = "Wybrana prędkość: " + speed.Value + "/20";

        internal async void ApplySpeed()
        {
            // The speed is written into the decoded current state, so fields the form does not
            // show are sent back unchanged.
            var state = Json.Decode<MouseState>(target.Read())!;
            state.Speed = speed.Value;
            // A checked box zeroes acceleration and both thresholds. When unchecked and
            // acceleration is already 0, it is restored to 1 with thresholds 6 and 10. Otherwise
            // the existing values are kept.
            if (acceleration.Checked)
            {
                state.Acceleration = 0;
                state.Threshold1 = 0;
                state.Threshold2 = 0;
            }
            else if (state.Acceleration == 0)
            {
                state.Acceleration = 1;
                state.Threshold1 = 6;
                state.Threshold2 = 10;
            }

            // The refresh lambda is created on the first apply and reused afterwards; it re-reads
            // the target instead of trusting the sent state.
            await owner.Apply(target, Json.Encode(state)!, refreshCurrent ??= () =>
                    current.Text = "Obecnie: " + Json.Decode<MouseState>(target.Read()));
        }

        internal void ShowCurrent() =>
            current.Text = "Obecnie: " + Json.Decode<MouseState>(target.Read());

        internal void ShowCurve()
        {
            try
            {
                // The label reports linear only when the stored curve is equivalent to the linear
                // state. A read failure is shown in the label rather than thrown.
                var flat = curveTarget.Equivalent(curveTarget.Read(), MouseCurveTarget.LinearState());
                curveStatus.Text = "Stan krzywych REG_BINARY (40 B): " + (flat ? "Liniowa 1:1" : "Standardowa / niestandardowa krzywa Windows");
            }
            catch (Exception error)
            {
                curveStatus.Text = "Odczyt krzywych: " + error.Message;
            }
        }

        internal async void ApplyLinearCurve() =>
            await owner.Apply(curveTarget, MouseCurveTarget.LinearState(), ShowCurve);

        internal async void ApplyDefaultCurve() =>
            await owner.Apply(curveTarget, MouseCurveTarget.DefaultWindowsState(), ShowCurve);
    }

    private sealed class KeyboardScope
    {
        public Label speedText = null!;
        public TrackBar speed = null!;
        public ComboBox delay = null!;
        public KeyboardRepeatTarget target = null!;
        public Label current = null!;
        public CheckBox filter = null!;
        public CheckBox sticky = null!;
        public CheckBox toggle = null!;
        public KeyboardAccessTarget access = null!;
        public Label accessCurrent = null!;
        public MainForm owner = null!;
        public Action refreshCurrent = null!;
        public Func<Task> applyAccess = null!;

        internal void UpdateSpeedText(object? sender, EventArgs e) =>
            speedText.Text = "Tempo: " + speed.Value + "/31";

        internal void ResetRepeat()
        {
            // Resets to the first delay entry and the top of the 0–31 rate range shown by the
            // speed label.
            delay.SelectedIndex = 0;
            speed.Value = 31;
        }

        internal async void ApplyRepeat() => await owner.Apply(target, Json.Encode(new KeyboardRepeatState
            {
                Delay = delay.SelectedIndex,
                Speed = speed.Value
            })!, refreshCurrent ??= () =>
            {
                current.Text = "Obecnie: " + Json.Decode<KeyboardRepeatState>(target.Read());
            });

        internal void ShowCurrent() =>
            current.Text = "Obecnie: " + Json.Decode<KeyboardRepeatState>(target.Read());

        internal async void ApplyAccess() =>
            await owner.Work(applyAccess ??= ApplyAccessAsync, "Zastosowano ustawienia klawiatury.", false);

        internal async Task ApplyAccessAsync()
        {
            // If no feature is ticked, nothing is read or written; the exception message is the
            // one reported for this action.
            if (!filter.Checked && !sticky.Checked && !toggle.Checked)
            {
                throw new InvalidOperationException("Zaznacz funkcję do wyłączenia.");
            }

            var state = Json.Decode<KeyboardAccessState>(access.Read())!;
            // Without removes only the ticked features from the state that was read, so unticked
            // features stay as they are.
            var wanted = state.Without(filter.Checked, sticky.Checked, toggle.Checked);
            await Task.Run(() => owner.changes.Apply(access, Json.Encode(wanted)!, null, null, null, ""));
            // Re-reads the target after the write, so the label shows the stored result rather
            // than the requested one.
            accessCurrent.Text = "Obecnie:\r\n" + Json.Decode<KeyboardAccessState>(access.Read());
        }
    }

    private sealed partial class BlockListScope
    {
        public MainForm owner = null!;
        public ListBox blockedList = null!;
        public ComboBox detectedCombo = null!;
        public CheckBox whitelistToggle = null!;
        public TextBox manualInput = null!;
    }
}
