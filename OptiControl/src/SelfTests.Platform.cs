namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>
    /// The platform cases of PlatformTests: firmware reading and the worker protocol come from
    /// SelfTests.AppCatalogRead.cs and SelfTests.QuarantineAndFirmware.cs, the restart cases from the FirmwareRestartFixture
    /// (SelfTests.RestartAndHistory.cs).
    /// </summary>
    private static class PlatformSelfTests
    {
        static string Scratch() => Path.Combine(Path.GetTempPath(), "optictl-platform-" + Guid.NewGuid().ToString("N"));
        static FirmwareRestartFixture Restart(string directory) => new(directory);
        // Firmware checks the mode contract, the support mask and the error and privilege paths in
        // one pass; it writes no files.
        internal static void FirmwareModeContract() => Firmware(Scratch());
        internal static void FirmwareSupportContract() => Firmware(Scratch());
        internal static void FirmwareErrorsOwnPrivilege() => Firmware(Scratch());
        internal static void FirmwarePrivilegeRestoreContract() => PrivilegeRestore();
        internal static void GpuMemoryAbiContract() => GpuDescriptorLayout();
        internal static void GpuPcieBitUnsupported() => GpuMemoryWording();
        internal static void PlatformWorkerCommandContract() => PlatformWorkerCommand();
        // PlatformBoundary checks the frame protocol, the GPU list bounds and the cancellation and
        // runner-failure paths together.
        internal static void PlatformWorkerFramesValidateProtocol() => PlatformBoundary(Scratch());
        internal static void PlatformWorkerRespectsCancellationAndFailures() => PlatformBoundary(Scratch());

        internal static void PlatformWorkerGpuContractsAreExact()
        {
            var fixture = Restart(Scratch());
            // 32 adapters, each with its own identity and a raw Upload=false, are the most a frame
            // may carry; every false reading must survive the round trip unchanged.
            var rows = Enumerable.Range(0, 32).Select(UploadlessEvidence).ToArray();
            var report = PlatformReadWorker.Parse(fixture.WorkerOutput(rows), "gpu-memory").Gpu!;
            Require(report.Adapters.Count == 32 && report.Adapters.All(UploadRefused)
                && report.Adapters.Select(a => a.Identity).SequenceEqual(rows.Select(r => r.Identity)),
                "GPU list lost an adapter, its identity or a raw false reading");
            // A 33rd adapter is over the limit and must reject the whole frame.
            MustFail(new GpuMemoryDuplicate { rows = rows, fixture = fixture }.ParseWithExtraRow);
        }

        internal static void RestartRejectsBeforeDurablePrepare(string directory) => Restart(directory).NonAdminAndUnsupportedApprovalsAreRejected();
        internal static void RestartPreparedThenExactCommand(string directory) => Restart(directory).DispatchFollowsPreparedAudit();
        internal static void PreparedSaveFailureBlocksCommand(string directory) => Restart(directory).JournalFailureBlocksDispatch();
        internal static void UncertainCommandAndFinalAuditNeverRetry(string directory) => Restart(directory).UncertainDispatchIsNotRepeated();
        internal static void CancellationBeforeAndAfterDispatch(string directory) => Restart(directory).CancellationStopsOnlyBeforeDispatch();
        internal static void FirmwareRestartGateSerializesConcurrentDispatch() => Restart(Scratch()).ParallelRequestIsGated();
        internal static void FirmwareClosePolicyHasReasonException() => CloseProtection();
        internal static void RequestAuditRejectsPathEscape(string directory) => Restart(directory).AuditIdCannotEscapeDirectory();
    }

    private static string FrameFor(FirmwareSnapshot firmware) => Frame(firmware);

    private sealed partial class FirmwareRestartFixture
    {
        readonly string directory;
        readonly CrashFixtureClock clock = new();
        /// <summary>The approved reading: UEFI mode with the setup bit set.</summary>
        readonly FirmwareSnapshot good = FirmwareFixture();

        internal FirmwareRestartFixture(string directory)
        {
            // Each fixture journals in its own folder, so audit files of earlier cases never meet.
            this.directory = Path.Combine(directory, "firmware-restart-" + Guid.NewGuid().ToString("N"));
        }

        FirmwareRestartService Service(Func<CancellationToken, Task<FirmwareSnapshot>>? read, Func<bool>? admin,
            Action<FirmwareRequestAudit>? save, Func<string, string[], Task>? run) => RestartService(clock, good, read, admin, save, run);

        /// <summary>The worker's stdout for a GPU memory read of these adapters.</summary>
        internal string WorkerOutput(GpuMemoryEvidence[] rows) => PlatformReadWorker.Frame(
            new PlatformReadEnvelope(1, "gpu-memory", null, new GpuMemoryReport(clock.Now, rows)));
    }
}
