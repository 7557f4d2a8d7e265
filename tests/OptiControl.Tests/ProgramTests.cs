/*
 * Runs the built executable through ProgramRun as separate processes under Xvfb and Mono, then
 * checks exit codes, output, error text, written files and X windows. The start test tells new
 * top-level windows apart from old ones by their X client id block and closes them the way a
 * window manager does. The switch tests drive the worker, restore, licence, update, leftover and
 * stress switches and read back what they write.
 */
namespace OptiControl.Tests;

/// <summary>OptiControl.exe and its switches, run as a user runs them, under Xvfb and Mono.</summary>
public class ProgramStartTests
{
    [Fact]
    public void ClassicStartShowsTheWindowASecondStartIsRefusedAndClosingExits()
    {
        var home = TestDirectory.Create();
        // Records the clients that already own windows, so only a window of the newly started
        // process can match.
        var clients = X11.Windows().Keys.Select(X11.Client).ToHashSet();
        using var first = ProgramRun.StartAsUser(home, "--classic");
        // Waits for a mapped window with the program's title; IntPtr.Zero means none appeared
        // within 60 seconds.
        var window = X11.WaitFor(w => w.Value == ("OptiControl", true) && !clients.Contains(X11.Client(w.Key)));
        Assert.NotEqual(IntPtr.Zero, window);

        clients = X11.Windows().Keys.Select(X11.Client).ToHashSet();
        using var second = ProgramRun.StartAsUser(home, "--classic");
        // The second start waits for the first one's lock, then says that OptiControl is running.
        var notice = X11.WaitFor(w => w.Value.Shown && !clients.Contains(X11.Client(w.Key)));
        Assert.NotEqual(IntPtr.Zero, notice);
        X11.Close(notice);
        Assert.True(second.WaitForExit(30_000));
        // The refused second start exits with 1 while the first process keeps running.
        Assert.Equal(1, second.ExitCode);
        Assert.False(first.HasExited);

        X11.Close(window);
        Assert.True(first.WaitForExit(30_000));
        // The WM_DELETE_WINDOW request on the main window must end the first process with code 0.
        Assert.Equal(0, first.ExitCode);
    }
}

public class ProgramSwitchTests
{
    [Fact]
    public void TestWorkerSaysItIsReady()
    {
        using var worker = ProgramRun.Start("--test-worker");
        Assert.Equal("OptiControl test worker ready", worker.StandardOutput.ReadLine());
        worker.Kill();
    }

    [Fact]
    public void GpuWorkerAnswersInItsResponseFile()
    {
        var dir = TestDirectory.Create();
        string request = Path.Combine(dir, "request.json"), response = Path.Combine(dir, "response.json");
        // A read of an unknown key must fail with code 1 and a non-empty Error in the response
        // JSON.
        File.WriteAllText(request, Json.Encode(new WorkerGpuProfileApi.Request { Operation = "read", Key = "no-such-setting" }));
        var run = ProgramRun.Run("--gpu-worker", request, response);
        Assert.Equal(1, run.Code);
        Assert.NotEmpty(Json.Decode<WorkerGpuProfileApi.Response>(File.ReadAllText(response)).Error);
    }

    [Fact]
    public void PlatformReadWorkerReportsItsReadOrTheFailedStep()
    {
        var run = ProgramRun.Run("--platform-read-worker", "firmware");
        // Either outcome passes: code 0 with parsed firmware, or the failure message on standard
        // error.
        if (run.Code == 0) Assert.NotNull(PlatformReadWorker.Parse(run.Output, "firmware").Firmware);
        else Assert.Contains("Nie odczytano platformy", run.Error);
        Assert.Equal(1, ProgramRun.Run("--platform-read-worker", "bios").Code);
    }

    [Fact]
    public void RestoreAllFromTheExeUndoesTheJournalsOpenChange()
    {
        var setting = UserSettingTarget.Settings.First(s => s.Id == "keyboard-layout-hotkey");
        var registry = new NativeUserRegistry();
        // Gives the value a known normal text first, so the restore has something definite to
        // return to.
        registry.WriteRaw(setting.Key, setting.Value, RegistryState.String(setting.NormalText));
        var dir = TestDirectory.Create();
        // Applying through ChangeManager leaves an open change in the journal under dir, and the
        // exe then restores it from there.
        new ChangeManager(new ChangeStore(dir), () => false, Platform.TargetFor).Apply(new UserSettingTarget(setting.Id), Json.Encode(setting.OptimizedState()));
        var report = Path.Combine(dir, "report.txt");
        Assert.Equal(0, ProgramRun.Run("--restore-all", "--data-dir", dir, "--report", report).Code);
        Assert.Equal(Json.Encode(setting.NormalText), registry.ReadRaw(setting.Key, setting.Value).Data);
        // The report must read "1 z 1" for the single journalled change.
        Assert.Contains("1 z 1", File.ReadAllText(report));
        Assert.Equal(0, ProgramRun.Run("--restore-all", "--data-dir", dir).Code);
    }

    [Fact]
    public void LicenceToolsIssueAndCheckWithTheirOwnKeyButTheEmbeddedKeyRefusesIt()
    {
        var dir = TestDirectory.Create();
        string privateKey = Path.Combine(dir, "private.pem"), licence = Path.Combine(dir, "licence.txt");
        // Keygen prints the public key on standard output, which the own-key check passes as
        // --public-key.
        var keygen = ProgramRun.Run("--license-keygen", "--out", privateKey);
        Assert.Equal(0, keygen.Code);
        // A key for any machine is issued only by explicit choice.
        Assert.Equal(2, ProgramRun.Run("--license-issue", "--private-key", privateKey, "--name", "Jan").Code);
        Assert.Equal(0, ProgramRun.Run("--license-issue", "--private-key", privateKey, "--name", "Jan", "--any-machine", "--out", licence).Code);
        var own = ProgramRun.Run("--license-check", "--key-file", licence, "--public-key", keygen.Output.Trim());
        Assert.Equal((0, true), (own.Code, own.Output.StartsWith("Ważna licencja Pro · Jan")));
        // Without --public-key the embedded key is used; it refuses this licence with code 1 and
        // output starting "Odrzucono".
        var embedded = ProgramRun.Run("--license-check", "--key-file", licence);
        Assert.Equal((1, true), (embedded.Code, embedded.Output.StartsWith("Odrzucono")));
    }

    [Fact]
    public void UpdateToolsSignAManifestThatVerifiesWithTheNewKey()
    {
        var dir = TestDirectory.Create();
        string privateKey = Path.Combine(dir, "update.pem"), msi = Path.Combine(dir, "OptiControl.msi"), manifest = Path.Combine(dir, "update.oc1");
        File.WriteAllBytes(msi, [1, 2, 3]);
        var keygen = ProgramRun.Run("--update-keygen", "--out", privateKey);
        Assert.Equal(0, keygen.Code);
        Assert.Equal(0, ProgramRun.Run("--update-sign", "--private-key", privateKey, "--version", "2.1.0", "--msi-url", "https://updates.invalid/OptiControl.msi", "--msi", msi, "--out", manifest).Code);
        var signed = UpdateManifestCodec.Verify(File.ReadAllText(manifest), keygen.Output.Trim(), out var error);
        // An empty error means the signature verified; version and the SHA-256 of the bytes {1, 2,
        // 3} must match what was signed.
        Assert.Equal(("2.1.0", FakeUpdateServer.Sha([1, 2, 3]), ""), (signed?.Version, signed?.Sha256, error));
        Assert.Equal(2, ProgramRun.Run("--update-sign", "--private-key", privateKey, "--version", "x", "--msi-url", "u", "--msi", msi).Code);
    }

    [Fact]
    public void LeftoverTestReportsEachCaseWithOnlyTheWindowsFileCasesFailing()
    {
        // Without MONO_IOMAP, which makes Mono rescan a folder for each of the 20 000 files a case creates.
        var dir = TestDirectory.Create();
        // The child process inherits this variable, so it is cleared here and restored in finally
        // for later tests.
        var iomap = Environment.GetEnvironmentVariable("MONO_IOMAP");
        Environment.SetEnvironmentVariable("MONO_IOMAP", null);
        try
        {
            var run = ProgramRun.Run("--leftover-test", "--data-dir", dir);
            Assert.Equal(1, run.Code);
            Assert.Contains("PASS leftovers_restore_rejects_foreign_or_protected_destinations", run.Output);
            // Code 1 comes from failing cases; each FAIL line is cut to its case name between
            // "FAIL " and the first colon, and exactly these two must fail, in this order.
            Assert.Equal(["leftovers_locked_file_is_skipped_and_interrupted_planned_history_recovers", "cleanup_atomic_manifest_failure_keeps_previous_valid_journal"],
                run.Output.Split('\n').Where(l => l.StartsWith("FAIL ")).Select(l => l.Substring(5, l.IndexOf(':') - 5)));
            Assert.True(File.Exists(Path.Combine(dir, "leftover-results.json")));
        }
        finally { Environment.SetEnvironmentVariable("MONO_IOMAP", iomap); }
    }

    [Theory]
    [InlineData("9")]
    [InlineData("2001")]
    [InlineData("many")]
    public void StressTestRefusesACycleCountOutsideItsBounds(string cycles)
    {
        // 9, 2001 and a non-number all end with code 2, so 9 lies below the accepted range and
        // 2001 above it.
        Assert.Equal(2, ProgramRun.Run("--ui-stress-test", "--stress-cycles", cycles, "--data-dir", TestDirectory.Create()).Code);
    }
}
