namespace OptiControl;

/// <summary>The values of ChangeRecord.Status that callers name (the journal stores them as text).</summary>
public static class ChangeStatus
{
    public const string Prepared = "Prepared";
    public const string Applied = "Applied";
    public const string Restored = "Restored";
}
