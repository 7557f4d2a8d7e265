namespace OptiControl;

/// <summary>
/// Wire state for a controlled BCD entry.
/// </summary>
public sealed class BcdSettingState
{
    public Guid EntryId { get; set; }
    public bool Present { get; set; }
    /// <summary>
    /// Value defaults to empty so a missing field never decodes to null.
    /// </summary>
    public string Value { get; set; } = "";
}
