namespace OptiControl;

/// <summary>Vertical stack of <see cref="SettingRow"/>s that always fills the container width
/// and grows with its content, so all settings are visible at once.</summary>
internal sealed class SettingList : FlowLayoutPanel
{
    public SettingList()
    {
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Color.Transparent;
        Margin = new Padding(0, 0, 0, 8);
        Padding = Padding.Empty;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        // Width is at least 120 px, so children never collapse on a very narrow container.
        int width = Math.Max(120, Width - Padding.Horizontal);
        foreach (Control c in Controls)
            if (c.Width != width - c.Margin.Horizontal)
                c.Width = width - c.Margin.Horizontal;
        // Widths are set before the base layout, so rows compute their heights at the final width.
        base.OnLayout(e);
    }
}
