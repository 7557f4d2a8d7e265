/*
 * Declares the contracts through which the program reads and changes machine settings and gathers
 * data, with no implementation here. Most of them pair a read with a matching write or apply, so a
 * caller can capture a state and later write it back through the same interface. Two members hand
 * the caller something to dispose: IUninstallProcess and IGpuNativeSession both extend
 * IDisposable, and AcquirePrivilege returns one. IFirmwareEnvironment, IGlassSurfaceHost and
 * IGpuNativeSession are internal, while the rest are public.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace OptiControl;

public interface IAppCatalogSource
{
    /// <summary>
    /// ReadScope takes a hive, a numeric view and a cancellation token and returns one part of the
    /// catalog, while Read looks up a single identity and cannot be cancelled.
    /// </summary>
    AppCatalogPart ReadScope(string hive, int view, CancellationToken token);
    AppRegistration Read(AppIdentity identity);
}

public interface IAppUninstallLauncher
{
    /// <summary>
    /// The returned process handle is IDisposable, so the caller owns it and must dispose it once
    /// HasExited, or whenever it stops watching.
    /// </summary>
    IUninstallProcess Start(UninstallPlan plan);
}

public interface IBcdApi
{
    Guid GetCurrentEntryId();
    BcdSettingState ReadEntry(Guid entryId, string elementName);
    /// <summary>
    /// WriteEntry is addressed by the same entry id and element name pair as ReadEntry, so a state
    /// read earlier can be written back to the same element.
    /// </summary>
    void WriteEntry(Guid entryId, string elementName, BcdSettingState state);
}

public interface IClosedRecords
{
    bool Contains(Guid id);
    void Add(Guid id);
}

public interface ICrashEvidenceSource
{
    /// <summary>
    /// Both readers take the same from–until window, so a caller can gather log events and
    /// minidumps for one matching period.
    /// </summary>
    CrashLogRead ReadLog(string log, DateTimeOffset from, DateTimeOffset until, CancellationToken token);
    MinidumpRead ReadDumps(DateTimeOffset from, DateTimeOffset until, CancellationToken token);
}

public interface IDebloatApi
{
    Task<List<DebloatPackage>> ListAsync(DebloatScope scope);
    Task RemoveAsync(DebloatPackage package, DebloatScope scope);
    /// <summary>
    /// RemoveAsync returns no result, so a failed removal shows up only through the task, while
    /// RegisterAgainAsync reports its outcome as a bool.
    /// </summary>
    Task<bool> RegisterAgainAsync(DebloatPackage package);
}

public interface IDesktopVisibilityApi
{
    IReadOnlyList<ShellWindow> Discover();
    bool Alive(ShellWindow window);
    bool Visible(ShellWindow window);
    void SetVisible(ShellWindow window, bool visible);
}

public interface IDisplayModeApi
{
    IReadOnlyList<DisplayEntry> List();
    DisplaySnapshot Read(DisplayIdentity identity);
    IReadOnlyList<DisplayTiming> Modes(DisplayIdentity identity);
    /// <summary>
    /// Test takes a single timing, while Write takes a whole snapshot, so restoring a state read by
    /// Read goes through Write.
    /// </summary>
    void Test(DisplayIdentity identity, DisplayTiming mode);
    void Write(DisplayIdentity identity, DisplaySnapshot state);
}

internal interface IFirmwareEnvironment
{
    uint ReadMode();
    /// <summary>
    /// The privilege is returned as an IDisposable so the caller can hold it in a using block
    /// around calls such as ReadIndications.
    /// </summary>
    IDisposable AcquirePrivilege();
    byte[] ReadIndications();
}

public interface IFpsCaptureRuntime
{
    void VerifyProcess(string identity);
    string VerifyTool();
    /// <summary>
    /// The timeout is given in whole seconds and is separate from the cancellation token.
    /// </summary>
    Task RunAsync(string tool, string[] arguments, int timeoutSeconds, CancellationToken token);
    Task StopTraceAsync(string session);
    bool HasEnded(string identity);
}

internal interface IGlassSurfaceHost
{
    Bitmap Surface { get; }
}

internal interface IGpuNativeSession : IDisposable
{
    GpuSettingState Read(string key);
    void Write(string key, GpuSettingState state);
    IEnumerable<GpuOption> Options();
}

public interface IGpuProfileApi
{
    GpuProbeResult Probe();
    GpuSettingState Read(string key);
    void Write(string key, GpuSettingState state);
}

public interface IKeyboardApi
{
    KeyboardRepeatState ReadRepeat();
    void WriteRepeat(KeyboardRepeatState value);
    KeyboardAccessState ReadAccess();
    void WriteAccess(KeyboardAccessState value);
}

public interface IMemoryCompressionApi
{
    bool Read();
    void Write(bool enabled);
}

public interface IMemoryListApi
{
    MemoryLists Read();
    void PurgeStandby();
}

public interface INetshTcpApi
{
    string ReadParameter(string parameterName);
    void WriteParameter(string parameterName, string value);
}

public interface IPowerModeApi
{
    Guid Read(bool battery);
    void Write(bool battery, Guid mode);
}

public interface IRecordSeal
{
    string Compute(ChangeRecord @record);
    bool Verify(ChangeRecord @record);
}

public interface IRestorePointApi
{
    bool EnsureRecent();
}

public interface IServiceControlApi
{
    WindowsServiceState Query(string serviceName);
    void Apply(string serviceName, WindowsServiceState desired);
}

public interface IStartupBackend
{
    StartupState Read(StartupIdentity identity);
    void Write(StartupIdentity identity, StartupState state);
}

public interface ITimerApi
{
    TimerReading Query();
    /// <summary>
    /// Set takes the requested units and an acquire flag and returns a uint, which callers get back
    /// in place of a separate query.
    /// </summary>
    uint Set(uint requestedUnits, bool acquire);
}

public interface IUninstallProcess : IDisposable
{
    /// <summary>
    /// Id is nullable, so callers must handle a process that has no id.
    /// </summary>
    int? Id { get; }
    bool HasExited { get; }
}
