namespace OptiControl;

/// <summary>
/// Partial means some sources were read and others failed.
/// </summary>
public enum AppReadState
{
    Read,
    Partial,
    Unavailable,
    Failed,
    /// <summary>The source location does not exist; nothing could be missed there.</summary>
    Missing,
}

public enum AppTweakKind
{
    UserRegistryDword,
    JsonKey,
    PrefsLine,
}

/// <summary>
/// Only two levels; risk itself is in TweakRisk.
/// </summary>
public enum CautionLevel
{
    Safe,
    Standard,
}

public enum CpuLayout
{
    Unknown,
    Uniform,
    IntelHybrid,
    AmdDualCcdX3D,
}

public enum CrashReadState
{
    Read,
    Partial,
    Unavailable,
    Failed,
}

public enum DebloatScope
{
    CurrentUser,
    NewUsers,
}

public enum DiagnosticState
{
    Read,
    Attention,
    Unavailable,
    Failed,
}

/// <summary>
/// PerProcessFixable separates per-process timer effects the tool can change from those it can only
/// report.
/// </summary>
public enum TimerScopeKind
{
    Global,
    PerProcess,
    PerProcessFixable,
}

/// <summary>
/// The least disruptive step that makes a change take effect.
/// </summary>
public enum TweakRestart
{
    None,
    SignOut,
    Reboot,
}

public enum TweakRisk
{
    Low,
    Medium,
    High,
}

public enum UpdateState
{
    NotConfigured,
    UpToDate,
    Available,
    Failed,
}

public enum WizardSetupAction
{
    ChooseOptions,
    Settings,
    /// <summary>Select the one option named by the OptionId.</summary>
    SelectOption,
}

/// <summary>
/// Covers the wizard path from choosing options through enabling, plus Recovery when recorded
/// changes need undoing.
/// </summary>
public enum WizardSetupState
{
    NeedsSelection,
    NeedsSetup,
    ReadyForPreview,
    Enabled,
    RecordedChanges,
    Recovery,
}
