namespace OptiControl;

/// <summary>Shared status vocabulary of the check rows.</summary>
public static class Domain
{
    /// <summary>Severity of one row, from fine to critical.</summary>
    public enum Statuses { Ok, Info, Warning, Critical }

    /// <summary>The level a row shows and the text that explains it.</summary>
    public readonly record struct StatusState(Statuses Level, string Text);
}
