/*
 * Self-tests for the leftover-folder quarantine, the native firmware read, the platform worker
 * frame parser and its cancellation. Leftover tests build a LeftoverFixture, get a preview through
 * Analyze or PreviewAsync, then call QuarantineAsync, History and Finish in that order on one
 * LeftoverScanner. They then check the files on disk, the batch states and the manifest written
 * under the fixture's data folder. Firmware tests drive NativeFirmware.Read against a fixture
 * environment that records each call by name, so the order of mode, acquire, read and dispose can
 * be checked. Each check goes through Require with a message, and MustFail asserts that an action
 * throws.
 */
namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>
    /// The first file is 0 days old, so a plain preview must refuse quarantine until PreviewAsync
    /// is called with its recent flag set to true.
    /// </summary>
    private static void LeftoverOverride(string directory)
    {
        LeftoverFixture f = new(directory);
        string old = f.Folder("Review", 0);
        string oldFile = f.File(old, "old.txt", 0, "fixture data");
        LeftoverScanner scanner = f.Scanner();
        LeftoverPreview recentPreview = Analyze(f, old);
        Require(!recentPreview.CanQuarantine && !recentPreview.IncludeRecent,
            "Recent override was implicit");
        MustFail(() => scanner.QuarantineAsync(recentPreview, CancellationToken.None).GetAwaiter().GetResult());
        // The explicit preview is still not AllOld, and its Note must contain the "tryb
        // zaawansowany" text so the recent mode is shown to the user.
        LeftoverPreview archived = scanner.PreviewAsync(f.Row(old), true).GetAwaiter().GetResult();
        Require(archived.CanQuarantine && !archived.AllOld &&
            archived.IncludeRecent && archived.Note.Contains("tryb zaawansowany"),
            "Explicit recent mode unavailable or concealed");
        // Each with-copy flips one gate while keeping IncludeRecent, so the recent flag alone must
        // not make an incomplete, installed-matching or protected folder quarantinable.
        Require(!(archived with { Complete = false }).CanQuarantine &&
            !(archived with { Folder = archived.Folder with { Matches = "Installed" } }).CanQuarantine &&
            !(archived with { Folder = archived.Folder with { Protection = "Protected" } }).CanQuarantine,
            "Recent override bypassed other gates");
        // QuarantineAsync revalidates the preview before moving, and that revalidation must keep
        // the recent option or this 0-day file would be refused.
        CleanupBatch moved = scanner.QuarantineAsync(archived).GetAwaiter().GetResult();
        Require(!File.Exists(oldFile) && moved.Files[0].State == "Moved",
            "Fresh revalidation lost explicit recent option");
        // Passing false to Finish restores the batch rather than purging it, so the moved file
        // must reappear at its original path.
        scanner.Finish(moved, false);
        Require(File.Exists(oldFile), "Recent override data not restorable");
    }

    /// <summary>
    /// After the preview is taken, the folder is changed in three ways: a file is added, a file is
    /// rewritten or a file is deleted. Each change must make quarantine fail before anything is
    /// moved.
    /// </summary>
    private static void LeftoverRevalidation(string directory)
    {
        foreach (string change in new[] { "added", "changed", "deleted" })
        {
            LeftoverFixture f = new(directory);
            string old = f.Folder("Review", 0);
            string oldFile = f.File(old, "old.txt", 31, "fixture data");
            LeftoverPreview preview = Analyze(f, old);
            // The changes happen after Analyze, so the preview's file snapshot no longer matches
            // the disk when QuarantineAsync checks it again.
            if (change == "added") f.File(old, "added.txt", 31, "fixture data");
            else if (change == "changed") File.WriteAllText(oldFile, "new content");
            else File.Delete(oldFile);
            MustFail(() => f.Scanner().QuarantineAsync(preview, CancellationToken.None).GetAwaiter().GetResult());
            // The Leftovers folder must not even exist, which shows validation ran before any
            // batch directory or move was created. The original file must remain except in the
            // deleted case.
            Require(!Directory.Exists(Path.Combine(f.Data, "Leftovers")) && (change == "deleted" || File.Exists(oldFile)),
                "Changed snapshot partially moved before validation");
        }

        LeftoverFixture registryChange = new(directory);
        string registry = registryChange.Folder("GraFixture", 0);
        string registryFile = registryChange.File(registry, "old.txt", 31, "fixture data");
        LeftoverPreview registryPreview = Analyze(registryChange, registry);
        // After the preview, the app source starts reporting an installed "Fixture" app in the
        // HKCU hive only. Quarantine must then see the new relationship and refuse.
        registryChange.Apps.OnScope = (hive, view, _) => new(hive, view, AppReadState.Read,
            hive == "HKCU" ? new[] { AppFixtureSource.App("Fixture", hive, view) } : Array.Empty<InstalledApp>());
        MustFail(() => registryChange.Scanner().QuarantineAsync(registryPreview, CancellationToken.None).GetAwaiter().GetResult());
        Require(File.Exists(registryFile) &&
            !Directory.Exists(Path.Combine(registryChange.Data, "Leftovers")),
            "Newly registered relationship not checked");

        LeftoverFixture forgedInput = new(directory);
        string forgedFolder = forgedInput.Folder("Microsoft", 0);
        forgedInput.File(forgedFolder, "old.txt", 31, "fixture data");
        // The earlier valid preview is reused with its folder and file list swapped for a folder
        // named "Microsoft". Quarantine must rebuild its verdict from the disk and not trust the
        // fields it is given.
        LeftoverPreview forged = registryPreview with
        {
            Folder = forgedInput.Row(forgedFolder),
            Files = Array.AsReadOnly(new[] {
                new LeftoverFile(Path.Combine(forgedFolder, "old.txt"), 12,
                    forgedInput.Clock.Now.UtcDateTime.AddDays(-31).Ticks)
            })
        };
        MustFail(() => forgedInput.Scanner().QuarantineAsync(forged, CancellationToken.None).GetAwaiter().GetResult());
    }

    /// <summary>
    /// Runs a full cycle: move, restore from history, move again, try a restore that would collide
    /// with a new file, then purge.
    /// </summary>
    private static void LeftoverMoveRestorePurge(string directory)
    {
        LeftoverFixture f = new(directory);
        string folder = f.Folder("Review", 0);
        string file = f.File(folder, "old.txt", 31, "fixture data");
        LeftoverScanner scanner = f.Scanner();
        string content = File.ReadAllText(file);
        CleanupBatch moved = scanner.QuarantineAsync(Analyze(f, folder)).GetAwaiter().GetResult();
        // Quarantine moves the files but leaves the source folder in place, and the batch recorded
        // in History has the same Id as the one returned.
        Require(!File.Exists(file) && Directory.Exists(folder) &&
            moved.Files.Single().State == "Moved" && scanner.History().Single().Id == moved.Id,
            "Quarantine/history wrong or source folder removed");
        // Finish with no purge flag restores the batch, and the restored bytes must equal the
        // content read before the move.
        scanner.Finish(scanner.History().Single());
        Require(File.ReadAllText(file) == content &&
            scanner.History().Single().Files.Single().State == "Restored", "History restore lost bytes");
        // The restore brings back a file that Analyze no longer treats as old, so it is dated back
        // 31 days before the second quarantine.
        File.SetLastWriteTimeUtc(file, f.Clock.Now.UtcDateTime.AddDays(-31));
        moved = scanner.QuarantineAsync(Analyze(f, folder)).GetAwaiter().GetResult();
        // A new file is written at the original path while the stored copy is still in quarantine.
        // Restore must then leave it untouched, keep the entry Moved and put the "Nowy plik" text
        // in Error.
        File.WriteAllText(file, "new current data");
        scanner.Finish(moved);
        Require(File.ReadAllText(file) == "new current data" &&
            moved.Files.Single().State == "Moved" && moved.Files[0].Error.Contains("Nowy plik"),
            "Restore overwrote new data or hid conflict");
        // Passing true to Finish purges the stored copy. The entry becomes Purged, and the newer
        // file at the original path is left as it was.
        scanner.Finish(moved, true);
        Require(File.ReadAllText(file) == "new current data" &&
            moved.Files.Single().State == "Purged", "Purge touched original or left stored bytes");
    }

    /// <summary>
    /// Rewrites a moved entry's Original to paths outside the allowed scope, and Finish must refuse
    /// each one without creating the target.
    /// </summary>
    private static void LeftoverPathContainment(string directory)
    {
        LeftoverFixture f = new(directory);
        string folder = f.Folder("Review", 0);
        f.File(folder, "old.txt", 31, "fixture data");
        LeftoverScanner scanner = f.Scanner();
        CleanupBatch batch = scanner.QuarantineAsync(Analyze(f, folder)).GetAwaiter().GetResult();
        string legitimate = batch.Files[0].Original;
        // The forged targets are a file beside the roots under Base, a file under a "Microsoft"
        // subfolder of a root, and a file placed directly in a root rather than in a leftover
        // folder.
        string[] forged =
        {
            Path.Combine(f.Base, "Outside.txt"),
            Path.Combine(f.Roots[0].Path, "Microsoft", "bad.txt"),
            Path.Combine(f.Roots[0].Path, "direct.txt")
        };
        foreach (string target in forged)
        {
            batch.Files[0].Original = target;
            MustFail(() => scanner.Finish(batch));
            Require(!File.Exists(target), "Forged restore escaped scope");
        }
        // The batch still has to restore after three rejected attempts, so a refused Finish must
        // not consume or corrupt the stored copy.
        batch.Files[0].Original = legitimate;
        scanner.Finish(batch);
        Require(File.Exists(legitimate), "Valid restore failed after rejected forged targets");
    }

    private static void LeftoverInterruptedRecovery(string directory)
    {
        LeftoverFixture f = new(directory);
        string folder = f.Folder("Review", 0);
        string file = f.File(folder, "old.txt", 31, "fixture data");
        LeftoverScanner scanner = f.Scanner();
        LeftoverPreview preview = Analyze(f, folder);
        // A handle opened with FileShare.Read does not allow the file to be deleted or moved, so
        // the move fails. The entry must be Skipped with an error, not reported as moved.
        using (FileStream hold = new(file, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            CleanupBatch blocked = scanner.QuarantineAsync(preview).GetAwaiter().GetResult();
            Require(File.Exists(file) && blocked.Files.Single().State == "Skipped" &&
                blocked.Files[0].Error.Length > 0, "Locked move reported success");
        }
        CleanupBatch batch = scanner.QuarantineAsync(preview).GetAwaiter().GetResult();
        // Rewriting the manifest with the entry back at Planned mimics a stop between the file
        // move and the manifest update. History must reconcile that entry to Moved.
        batch.Files[0].State = "Planned";
        File.WriteAllText(Path.Combine(f.Data, "Leftovers", "Cleanup", batch.Id, "manifest.json"),
            Json.Encode(batch));
        CleanupBatch recovered = scanner.History().Single(b => b.Id == batch.Id);
        Require(recovered.Files[0].State == "Moved", "Interrupted move did not recover");
        scanner.Finish(recovered);
        Require(File.Exists(file), "Recovered data not restorable");
    }

    /// <summary>
    /// Holding the manifest open with FileShare.Read makes replacing it fail, so Finish has to
    /// throw while keeping the old manifest byte for byte.
    /// </summary>
    private static void LeftoverAtomicManifest(string directory)
    {
        LeftoverFixture f = new(directory);
        string folder = f.Folder("Review", 0);
        string file = f.File(folder, "old.txt", 31, "fixture data");
        LeftoverScanner scanner = f.Scanner();
        CleanupBatch batch = scanner.QuarantineAsync(Analyze(f, folder)).GetAwaiter().GetResult();
        string manifest = Path.Combine(f.Data, "Leftovers", "Cleanup", batch.Id, "manifest.json");
        string before = File.ReadAllText(manifest);
        using (FileStream hold = new(manifest, FileMode.Open, FileAccess.Read, FileShare.Read))
            MustFail(() => scanner.Finish(batch));
        // The data has already been restored to its original path before the manifest save fails.
        // The saved manifest therefore still reads Moved even though the file is back.
        Require(File.ReadAllText(manifest) == before && Json.Decode<CleanupBatch>(File.ReadAllText(manifest)).Files[0].State == "Moved" &&
            File.Exists(file), "Atomic save fallback overwrote old manifest or lost restored data");
        // No temporary file may be left next to the manifest. Because the stored copy is gone,
        // History now reports the entry as Missing instead of trusting the stale Moved state.
        Require(Directory.GetFiles(Path.GetDirectoryName(manifest)!, "*.tmp").Length == 0 &&
            scanner.History().Single().Files[0].State == "Missing",
            "Temp leaked or missing stored file falsely marked restored");
    }

    private static void LeftoverPreparedManifest(string directory)
    {
        LeftoverFixture f = new(directory);
        string folder = f.Folder("Review", 0);
        string file = f.File(folder, "old.txt", 31, "fixture data");
        LeftoverScanner scanner = f.Scanner();
        // Builds a manifest by hand for a file that was never moved, with no stored copy behind
        // it. This mirrors a batch that was only planned.
        CleanupBatch prepared = new() { Files = new() {
            new CleanupFile { Original = file, Bytes = new FileInfo(file).Length,
                LastWriteTicks = File.GetLastWriteTimeUtc(file).Ticks }
        } };
        string dir = Path.Combine(scanner.QuarantineDirectory, prepared.Id);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "manifest.json"), Json.Encode(prepared));
        // History must show the entry as Missing, with the "Nie założono" text in Error, rather
        // than offering a restore. The original file must be unchanged.
        CleanupBatch honest = scanner.History().Single();
        Require(honest.Files[0].State == "Missing" &&
            honest.Files[0].Error.Contains("Nie założono") &&
            File.ReadAllText(file) == "fixture data", "Prepared-only state became an available restore or claimed data moved");
        // Finishing that batch must neither touch the original file nor change the Missing state
        // into Restored.
        scanner.Finish(honest);
        Require(File.ReadAllText(file) == "fixture data" &&
            scanner.History().Single().Files[0].State == "Missing", "Missing stored state mutated or was called restored");
    }

    private static void Firmware(string directory)
    {
        CrashFixtureClock clock = new(DateTimeOffset.Parse("2026-11-08T12:00:00Z"));
        // Covers firmware modes 0, 1, 2, 3 and the largest uint. Only mode 2 may go on to acquire,
        // read and dispose; every other mode stops after the mode call and cannot enter setup.
        foreach (uint mode in new uint[] { 0, 1, 2, 3, uint.MaxValue })
        {
            FirmwareFixtureEnvironment env = new() { Mode = mode };
            FirmwareSnapshot snapshot = NativeFirmware.Read(env, clock);
            Require(snapshot.Evidence.Mode == mode && snapshot.Evidence.CanEnterSetup == (mode == 2) &&
                env.Calls.SequenceEqual(mode == 2 ? new[] { "mode", "acquire", "read", "dispose" } :
                                                   new[] { "mode" }),
                "Mode guessed or unexpected firmware access");
            if (mode == 1) Require(snapshot.Evidence.ModeText == "BIOS / Legacy" &&
                snapshot.Evidence.SupportText.Contains("Legacy"), "Legacy mislabeled");
            // Modes other than 1 and 2 must come back with a ModeError, so an unknown value is
            // never shown as a valid mode.
            if (mode is not 1 and not 2) Require(snapshot.Evidence.ModeError.Length > 0,
                "Unknown native mode silently accepted");
        }
        // The support mask is given as the bytes from BitConverter.GetBytes, so Read must decode
        // it in the same byte order. Only bit 0 enables setup: 0, 2 and 256 give false, while 1
        // and the largest ulong give true.
        foreach (ulong value in new[] { 0ul, 1ul, 2ul, 256ul, ulong.MaxValue })
        {
            FirmwareSnapshot snapshot = NativeFirmware.Read(new FirmwareFixtureEnvironment
            {
                Bytes = BitConverter.GetBytes(value)
            }, clock);
            Require(snapshot.Evidence.OsIndicationsSupported == value &&
                snapshot.Evidence.CanEnterSetup == ((value & 1ul) != 0),
                "Incorrect support bit/endianness");
        }
        // Masks of 0, 7 or 9 bytes are rejected because only an exact 8-byte value is accepted.
        // Dispose must still be the last call, so the acquired lease is always released.
        foreach (int length in new[] { 0, 7, 9 })
        {
            FirmwareFixtureEnvironment env = new() { Bytes = new byte[length] };
            FirmwareSnapshot snapshot = NativeFirmware.Read(env, clock);
            Require(!snapshot.Evidence.CanEnterSetup &&
                snapshot.Evidence.OsIndicationsSupported == null &&
                snapshot.Evidence.SupportError.Contains("8-bajtowej") &&
                env.Calls.Last() == "dispose", "Invalid mask accepted or privilege not released");
        }
        // If reading the mode throws, Mode stays null and the message goes into ModeError. No
        // privilege is acquired, because mode is the only call made.
        FirmwareFixtureEnvironment modeError = new() { OnMode = () => throw new IOException("mode failure") };
        FirmwareSnapshot afterModeError = NativeFirmware.Read(modeError, clock);
        Require(afterModeError.Evidence.Mode == null && afterModeError.Evidence.ModeError == "mode failure" &&
            modeError.Calls.SequenceEqual(new[] { "mode" }),
            "Mode failure inferred BIOS or acquired privilege");
        // A failed acquire still keeps Mode 2, but support is shown as not readable rather than
        // unsupported. Neither read nor dispose is called without a lease.
        FirmwareFixtureEnvironment acquireError = new() { OnAcquire = () => throw new UnauthorizedAccessException("access denied") };
        FirmwareSnapshot afterAcquireError = NativeFirmware.Read(acquireError, clock);
        Require(afterAcquireError.Evidence.Mode == 2 && !afterAcquireError.Evidence.CanEnterSetup &&
            afterAcquireError.Evidence.SupportText == "Nie udało się odczytać" &&
            acquireError.Calls.SequenceEqual(new[] { "mode", "acquire" }),
            "Denied read became unsupported or called read without lease");
        // Two runs test failures after a successful acquire: one where read throws and one where
        // dispose throws. Either message becomes SupportError, the mask stays null and dispose is
        // still called last.
        foreach (bool dispose in new[] { false, true })
        {
            FirmwareFixtureEnvironment env = new()
            {
                OnRead = dispose ? null : () => throw new IOException("read failure"),
                OnDispose = dispose ? () => throw new IOException("restore failure") : null
            };
            FirmwareSnapshot snapshot = NativeFirmware.Read(env, clock);
            Require(snapshot.Evidence.Mode == 2 && snapshot.Evidence.OsIndicationsSupported == null &&
                !snapshot.Evidence.CanEnterSetup && snapshot.Evidence.SupportError ==
                    (dispose ? "restore failure" : "read failure") && env.Calls.Last() == "dispose",
                "Read/dispose failure hidden behind usable support");
        }
    }

    private static void PlatformBoundary(string directory)
    {
        CrashFixtureClock clock = new(DateTimeOffset.Parse("2026-11-08T12:00:00Z"));
        FirmwareSnapshot good = new(DateTimeOffset.Parse("2026-11-08T12:00:00Z"),
            new FirmwareSupportEvidence(2, null, 1, ""));
        // Parse must find the single framed line among other output lines and return evidence
        // equal to the original snapshot.
        string firmwareFrame = FrameFor(good);
        Require(PlatformReadWorker.Parse("driver notice\r\n" + firmwareFrame + "\r\nother notice", "firmware")
            .Firmware == good, "Frame lost typed firmware evidence");
        // The invalid inputs are empty text, text with no frame, two frames, a payload that is not
        // base64, and text one character over 1 MiB. They also include a frame with version 2, a
        // frame of the wrong kind, and a firmware frame without firmware data.
        string[] invalid =
        {
            "",
            "noise",
            firmwareFrame + "\n" + firmwareFrame,
            "OPTICONTROL_PLATFORM_V1:!",
            new('x', 1024 * 1024 + 1),
            PlatformReadWorker.Frame(new PlatformReadEnvelope(2, "firmware", good, null)),
            PlatformReadWorker.Frame(new PlatformReadEnvelope(1, "gpu-memory", good, null)),
            PlatformReadWorker.Frame(new PlatformReadEnvelope(1, "firmware", null, null))
        };
        for (int i = 0; i < invalid.Length; i++)
        {
            string malformed = invalid[i];
            MustFail(() => PlatformReadWorker.Parse(malformed, "firmware"));
        }

        // A frame built by hand with the same prefix and a plausible JSON payload must still be
        // rejected. Only what Frame produces may parse.
        string raw = "{\"Version\":1,\"Kind\":\"firmware\",\"Firmware\":{\"AtUtc\":\"2026-11-08T12:00:00Z\"," +
            "\"Evidence\":{\"Mode\":2,\"ModeError\":null,\"OsIndicationsSupported\":1,\"SupportError\":\"\"}}}";
        MustFail(() => PlatformReadWorker.Parse("OPTICONTROL_PLATFORM_V1:" +
            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(raw)), "firmware"));

        // Thirty-two adapters with distinct Identity values must all parse. Their committed and
        // non-local figures must stay null with errors kept, and Adapters must not be exposed as a
        // List.
        GpuMemoryEvidence[] rows = Enumerable.Range(0, 32).Select(i => MemoryFixture() with { Identity = i.ToString() }).ToArray();
        GpuMemoryReport parsedRows = PlatformReadWorker.Parse(GpuFrame(rows), "gpu-memory").Gpu!;
        Require(parsedRows.Adapters.Count == 32 && parsedRows.Adapters.All(g =>
            g is
            {
                CommittedTotalKb: null, CommittedUsedKb: null, CommittedError.Length: > 0,
                NonLocalTotalKb: null, NonLocalUsedKb: null, NonLocalError.Length: > 0
            }) &&
            parsedRows.Adapters is not List<GpuMemoryEvidence>,
            "False capability lost or mutable source list exposed");

        // Two adapters that are both built by MemoryFixture are rejected, and so is a Name of 257
        // characters.
        MustFail(() => PlatformReadWorker.Parse(GpuFrame(new[] { MemoryFixture(), MemoryFixture() }), "gpu-memory"));
        MustFail(() => PlatformReadWorker.Parse(GpuFrame(new[] { MemoryFixture() with { Name = new('x', 257) } }), "gpu-memory"));
        // An empty adapter list has to parse to zero adapters, not fail or produce an entry.
        Require(PlatformReadWorker.Parse(GpuFrame(Array.Empty<GpuMemoryEvidence>()), "gpu-memory").Gpu!
            .Adapters.Count == 0, "Empty report invented GPU");

        // Shared by both runner lambdas, this counter shows how many times a runner was invoked.
        int calls = 0;
        using (CancellationTokenSource cancelled = new()) {
            // The token is already cancelled before the read, so the worker must throw
            // OperationCanceledException without ever calling the runner.
            cancelled.Cancel();
            PlatformReadWorker worker = new((_, _) =>
            {
                calls++;
                return Task.FromResult(FrameFor(good));
            });
            try { worker.ReadFirmwareAsync(cancelled.Token).GetAwaiter().GetResult(); throw new Exception("Cancelled read succeeded"); }
            catch (OperationCanceledException) { }
        }
        Require(calls == 0, "Precancelled worker launched");
        using (CancellationTokenSource during = new())
        {
            PlatformReadWorker worker = new((_, _) =>
            {
                calls++;
                // Cancelling inside the runner means a frame is returned after cancellation. The
                // worker must throw instead of returning that result.
                during.Cancel();
                return Task.FromResult(FrameFor(good));
            });
            try { worker.ReadFirmwareAsync(during.Token).GetAwaiter().GetResult(); throw new Exception("Midcancel result published"); }
            catch (OperationCanceledException) { }
            // This runner throws without touching calls, so calls being 1 afterwards shows the
            // earlier runner ran exactly once. The IOException must also reach the caller.
            worker = new((_, _) => throw new IOException("fixture child failed"));
            MustFail(() => worker.ReadGpuAsync(CancellationToken.None).GetAwaiter().GetResult());
            Require(calls == 1, "Runner failure retried or cancellation launched again");
        }

        // Wraps adapters in a version 1 gpu-memory envelope with no firmware data, timestamped
        // from the shared fixture clock.
        string GpuFrame(IReadOnlyList<GpuMemoryEvidence> adapters) => PlatformReadWorker.Frame(
            new PlatformReadEnvelope(1, "gpu-memory", null, new GpuMemoryReport(clock.Now, adapters, "", false)));
    }

    /// <summary>
    /// Builds a FirmwareRestartService from defaults. The read returns the given snapshot, admin is
    /// always true, saving an audit does nothing and running a command completes at once. Each
    /// default can be replaced separately.
    /// </summary>
    private static FirmwareRestartService RestartService(CrashFixtureClock clock, FirmwareSnapshot? good,
        Func<CancellationToken, Task<FirmwareSnapshot>>? read = null,
        Func<bool>? admin = null, Action<FirmwareRequestAudit>? save = null,
        Func<string, string[], Task>? run = null) => new(read ?? (_ => Task.FromResult(good!)),
        admin ?? (() => true), save ?? (_ => { }), run ?? ((_, _) => Task.CompletedTask), clock);

}
