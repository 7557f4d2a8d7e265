/*
 * Checks the uninstall planner and the uninstall service against fixture doubles that stand in for
 * the registry, the process launcher and a started uninstaller. Planner cases call
 * AppUninstallPlanner.Review through UninstallPlanReview, inject the file-existence,
 * variable-expansion and writability probes, and assert on the plan's file, arguments, working
 * directory and refusal reason. Service cases build an AppUninstallService whose review returns a
 * set plan, block on LaunchAsync inside UninstallWithoutContext, and assert the order of audit
 * states, the launcher's start count, the source's read count and the exception that reaches the
 * caller. Audit callbacks either append to a locked list or throw to simulate a record that cannot
 * be saved.
 */
namespace OptiControl;

/// <summary>
/// Catalog source for the checks: scopes and registrations come from the callbacks, never from the
/// registry. Without OnScope every scope reads as empty; without OnRead the entry reads as gone.
/// </summary>
internal sealed class AppFixtureSource : IAppCatalogSource
{
    /// <summary>
    /// Both counters are raised with Interlocked and read through Volatile, so a check reading
    /// ScopeCalls or ReadCalls sees increments made on any thread the service uses.
    /// </summary>
    int scopeCalls, readCalls;
    public Func<string, int, CancellationToken, AppCatalogPart>? OnScope { get; set; }
    public Func<AppIdentity, AppRegistration?>? OnRead { get; set; }
    public int ScopeCalls => Volatile.Read(ref scopeCalls);
    public int ReadCalls => Volatile.Read(ref readCalls);

    /// <summary>
    /// A vendor (non-MSI) registration keyed by its name and listed under it, except the sample key
    /// "Fixture", which lists as the game "Gra Fixture"; with the quoted command
    /// "C:\Fixture\remove.exe" /uninstall and 2048 KiB.
    /// </summary>
    public static InstalledApp App(string name, string hive, int view) => new(new(hive, view, name),
        new(name == "Fixture" ? "Gra Fixture" : name, "1.0", "Fixture Vendor", @"C:\Fixture", "\"C:\\Fixture\\remove.exe\" /uninstall", 2048, "20261108",
            false, false, false, "", ""), Array.AsReadOnly(new[] { view }));

    public AppCatalogPart ReadScope(string hive, int view, CancellationToken token)
    {
        // Counted before the callback runs, so a throwing OnScope is still counted.
        Interlocked.Increment(ref scopeCalls);
        // With no OnScope the scope comes back in the Read state with no apps, so the catalog sees
        // an empty scope rather than a failure.
        return OnScope?.Invoke(hive, view, token) ?? new(hive, view, AppReadState.Read, Array.Empty<InstalledApp>(), "", false);
    }

    public AppRegistration? Read(AppIdentity identity)
    {
        // Counted first, so ReadCalls includes reads whose OnRead throws; the revalidation case
        // expects exactly one read per launch attempt.
        Interlocked.Increment(ref readCalls);
        // A null result, whether from a missing OnRead or from the callback, is how a check makes
        // the registration disappear between review and launch.
        return OnRead?.Invoke(identity);
    }
}

/// <summary>
/// Launcher for the checks: counts every start (also the ones OnStart fails) and runs nothing.
/// </summary>
internal sealed class AppFixtureLauncher : IAppUninstallLauncher
{
    /// <summary>
    /// Uses the same Interlocked and Volatile pattern as the source, and is incremented before
    /// OnStart, so a start that throws still counts as one.
    /// </summary>
    int starts;
    public Func<UninstallPlan, IUninstallProcess?>? OnStart { get; set; }
    public int Starts => Volatile.Read(ref starts);
    public IUninstallProcess? Start(UninstallPlan plan)
    {
        Interlocked.Increment(ref starts);
        // A null process is a valid result: the start-failure retry uses it and still expects the
        // Started state.
        return OnStart?.Invoke(plan);
    }
}

internal static partial class SelfTests
{
    /// <summary>
    /// Passed to the planner as the system folder; MSI plans must use it as the working directory
    /// and take msiexec.exe from it.
    /// </summary>
    private const string UninstallSystemDirectory = @"C:\Windows\System32";

    /// <summary>
    /// The plan the planner gives the fixture app on Windows (see the vendor case). The service cases
    /// check ordering, revalidation and audit, so they review with this plan and stay independent of
    /// Windows path rules.
    /// </summary>
    private static readonly UninstallPlan UninstallFixturePlan = new(@"C:\Fixture\remove.exe", "/uninstall", @"C:\Fixture", "Producent");

    /// <summary>
    /// Ignores the app and returns the shared plan, so every service launch that passes
    /// UninstallFixturePlan as the approved plan matches the review by record equality.
    /// </summary>
    private static UninstallReview UninstallFixtureReview(InstalledApp app) => new(UninstallFixturePlan, "fixture");

    /// <summary>
    /// Uninstaller handle whose exit state the check sets; HasExitedError makes the state unreadable.
    /// </summary>
    private sealed class AppFixtureProcess(int? id) : IUninstallProcess
    {
        /// <summary>
        /// Volatile because the check sets Exited while the service reads it, and the service's
        /// dispose sets Disposed while the check reads it.
        /// </summary>
        public volatile bool Exited, Disposed;
        public Exception? HasExitedError;
        public int? Id => id;
        /// <summary>
        /// The stored error is thrown instead of answering, which lets the guard case show that an
        /// unreadable exit state keeps the guard closed.
        /// </summary>
        public bool HasExited => HasExitedError is { } error ? throw error : Exited;
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Runs without a synchronization context, so blocking on LaunchAsync cannot wait for this thread.
    /// </summary>
    private static void UninstallWithoutContext(Action run)
    {
        // The current context is saved and restored in finally, so the caller's thread gets its
        // context back even when run throws.
        var context = SynchronizationContext.Current;
        // With no context, continuations inside LaunchAsync do not post back to this thread, which
        // is blocked in GetResult and could not run them.
        try { SynchronizationContext.SetSynchronizationContext(null); run(); }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
    }

    /// <summary>
    /// Returns the exception instead of letting it propagate, so a Require can test its type,
    /// message and inner exception; null means the action finished.
    /// </summary>
    private static Exception? UninstallThrown(Action action)
    {
        try { action(); return null; }
        catch (Exception error) { return error; }
    }

    /// <summary>
    /// Wraps the source in a real AppUninstallCatalog with the shared clock. Without a review the
    /// fixture review is used. A null log passes a null audit callback (the durable case then finds
    /// the records as files on disk); otherwise each audit is added under a lock on the list,
    /// because audits may come from another thread.
    /// </summary>
    private static AppUninstallService UninstallFixtureService(string directory, CrashFixtureClock clock, AppFixtureSource source,
        AppFixtureLauncher launcher, List<UninstallAudit>? log, Func<InstalledApp, UninstallReview>? review = null) =>
        new(directory, new AppUninstallCatalog(source, clock), launcher, review ?? UninstallFixtureReview,
            log is null ? null : audit => { lock (log) log.Add(audit); }, clock);

    /// <summary>
    /// Reads under the same lock the audit callback takes and joins the states with commas, for
    /// example "Prepared,Started" for one successful launch.
    /// </summary>
    private static string UninstallStates(List<UninstallAudit> log) { lock (log) return string.Join(",", log.Select(audit => audit.State)); }

    /// <summary>
    /// Defaults are: every file exists, no expansion, not elevated, nothing writable. Each case
    /// overrides only the probe it exercises.
    /// </summary>
    private static UninstallReview UninstallPlanReview(InstalledApp app, bool elevated = false, Func<string, bool>? writable = null,
        Func<string, string>? expand = null, Func<string, bool>? exists = null) =>
        AppUninstallPlanner.Review(app, exists ?? (_ => true), expand ?? (value => value), UninstallSystemDirectory, elevated, writable ?? (_ => false));

    private static void UninstallMsiUsesExactGuidInteractiveSystemInstaller(string directory, CrashFixtureClock clock, InstalledApp sample)
    {
        // This braced product code is the registry key; a valid MSI plan must carry it verbatim.
        const string code = "{11111111-2222-3333-4444-555555555555}";
        // The registered command names another product code, an install switch, a quiet switch and
        // a removal property, so any registered text that leaks into the plan shows up in the
        // checks below.
        var msi = sample with { Identity = sample.Identity with { Key = code },
            Registration = sample.Registration with { WindowsInstaller = true, Command = "MsiExec.exe /I{99999999-9999-9999-9999-999999999999} /qn REMOVE=ALL" } };
        // Records every path the planner probes; the check expects exactly one probe, for msiexec
        // in the system folder.
        var probed = new List<string>();
        var plan = UninstallPlanReview(msi, exists: file => { probed.Add(file); return true; }).Plan;
        // The registered command is never run: msiexec comes from the system folder and the only
        // argument taken from the registry is the product code of the key itself.
        Require(plan is not null && plan.FileName == @"C:\Windows\System32\msiexec.exe" && plan.Arguments == "/x " + code + " /norestart" &&
            plan.WorkingDirectory == UninstallSystemDirectory && plan.Mode == "MSI" && probed.SequenceEqual(new[] { @"C:\Windows\System32\msiexec.exe" }),
            "MSI plan did not use the system installer with the exact product code");
        // Interactive: no quiet, passive or install/repair switch and no forced restart.
        Require(new[] { "/q", "/passive", "/i", "/f", "REMOVE=", "99999999", "/forcerestart" }.All(part => plan!.Arguments.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0),
            "MSI plan kept registered or silent options");
        // An empty registered command must give an equal plan, showing the plan is built from the
        // key alone.
        Require(UninstallPlanReview(msi with { Registration = msi.Registration with { Command = "" } }).Plan == plan, "MSI plan depended on the registered command");
        // Each listed key differs from a braced product code in its form or its value, and each
        // must make the entry unlaunchable.
        foreach (var key in new[] { "bad", "11111111-2222-3333-4444-555555555555", "(11111111-2222-3333-4444-555555555555)", "{11111111-2222-3333-4444-555555555555}x",
            "{11111111-2222-3333-4444-55555555555}", "{00000000-0000-0000-0000-000000000000}" })
            Require(!UninstallPlanReview(msi with { Identity = msi.Identity with { Key = key } }).CanLaunch, "Inexact product code accepted: " + key);
        // When the system installer is reported missing, the planner must refuse rather than fall
        // back to another file.
        Require(!UninstallPlanReview(msi, exists: _ => false).CanLaunch, "Missing system installer accepted");
    }

    private static void UninstallVendorPreservesArgumentsAndExpandsPathWithoutShell(string directory, CrashFixtureClock clock, InstalledApp sample)
    {
        // Ties the plan the service cases approve to what the real planner derives from the
        // sample's registered command.
        Require(UninstallPlanReview(sample).Plan == UninstallFixturePlan, "Fixture command did not give the fixture plan");
        // A quoted path with a space, followed by arguments that include a quoted value with an
        // ampersand.
        var quoted = sample with { Registration = sample.Registration with { Command = "\"C:\\Program Files\\Vendor\\remove.exe\" /uninstall \"A & B\" /keep-data" } };
        var plan = UninstallPlanReview(quoted).Plan;
        // Arguments go to the vendor file as registered, quotes and ampersand included: no shell
        // parses them.
        Require(plan is not null && plan.FileName == @"C:\Program Files\Vendor\remove.exe" && plan.Arguments == "/uninstall \"A & B\" /keep-data" &&
            plan.WorkingDirectory == @"C:\Program Files\Vendor" && plan.Mode == "Producent" &&
            plan.Preview == "\"C:\\Program Files\\Vendor\\remove.exe\" /uninstall \"A & B\" /keep-data", "Vendor arguments changed or passed through a shell");
        // Records each string given to expand; exactly one call with the whole raw command is
        // expected, so expansion happens once, before the command is split.
        var expanded = new List<string>();
        var variable = UninstallPlanReview(sample with { Registration = sample.Registration with { Command = "\"%ROOT%\\remove.exe\" /uninstall \"A & B\" /keep-data" } },
            expand: value => { expanded.Add(value); return value.Replace("%ROOT%", @"C:\Program Files\Vendor"); }).Plan;
        // Equality with the plain plan means the file, arguments, folder and preview all hold the
        // expanded path rather than the variable.
        Require(variable == plan && expanded.SequenceEqual(new[] { "\"%ROOT%\\remove.exe\" /uninstall \"A & B\" /keep-data" }), "Path variable was not expanded once before parsing");
        // An unquoted path without spaces is accepted and split at the first space into file and
        // arguments.
        var unquoted = UninstallPlanReview(sample with { Registration = sample.Registration with { Command = @"C:\Fixture\remove.exe /uninstall /s" } }).Plan;
        Require(unquoted is not null && unquoted.FileName == @"C:\Fixture\remove.exe" && unquoted.Arguments == "/uninstall /s", "Unambiguous unquoted EXE refused or changed");
    }

    private static void UninstallRejectsAmbiguousRemoteRelativeScriptAndControlCommands(string directory, CrashFixtureClock clock, InstalledApp sample)
    {
        // Only the command changes; identity, hive and flags stay as in the sample, so each
        // refusal comes from the command text.
        Func<string, UninstallReview> review = command => UninstallPlanReview(sample with { Registration = sample.Registration with { Command = command } });
        // Baseline: the same shape as the refused commands but plain, so the refusals that follow
        // are due to what each one adds.
        Require(review(@"C:\Fixture\remove.exe /x").CanLaunch, "Plain local uninstaller refused");
        // Covers an unquoted path with a space, bare and relative names, UNC and device paths,
        // URLs, script and shortcut extensions, dot segments, a colon inside a name, forward
        // slashes, pipe and wildcard characters, broken or glued quotes, an empty quoted file, a
        // variable the identity expansion leaves unresolved, line breaks, tab, NUL and blank
        // input.
        foreach (var command in new[] {
            @"C:\Program Files\Vendor\remove.exe /x", "remove.exe /x", @"Fixture\remove.exe", @"\\server\share\remove.exe", @"\\?\C:\Fixture\remove.exe",
            "https://example.com/remove.exe", "file://C:/Fixture/remove.exe", @"C:\Fixture\remove.cmd", @"C:\Fixture\remove.bat", @"C:\Fixture\remove.ps1",
            @"C:\Fixture\remove.vbs", @"C:\Fixture\remove.lnk", @"C:\Fixture\..\remove.exe", @"C:\Fixture\.\remove.exe", @"C:\Fixture\file:evil.exe",
            "C:/Fixture/remove.exe", @"C:\Fi|xture\remove.exe", @"C:\Fix*ture\remove.exe", @"C:\Fixture\remove?.exe", "\"C:\\Fixture\\remove.exe", "\"C:\\Fixture\\remove.exe\"evil",
            "\"\" /x", "%UNKNOWN%\\remove.exe", "C:\\Fixture\\remove.exe\r\nC:\\evil.exe", "C:\\Fixture\\remove.exe\t/x", "C:\\Fixture\\remove.exe\0/x", " ", "" })
            Require(!review(command).CanLaunch, "Ambiguous, remote, relative, script or control command accepted: " + command);
        // Control characters and quotes are refused for what they are, before any path check.
        Require(review("C:\\Fixture\\remove.exe\r\nC:\\evil.exe").Reason == "Nieprawidłowa długość lub znaki polecenia." &&
            review("\"C:\\Fixture\\remove.exe\"evil").Reason == "Nieprawidłowe cudzysłowy polecenia.", "Control or quote refusal gave the wrong reason");
        // The host names include uppercase, so the match must ignore case; msiexec is listed too,
        // so a vendor command cannot reach it directly.
        foreach (var host in new[] { "CMD.EXE", "powershell.exe", "pwsh.exe", "rundll32.exe", "msiexec.exe", "wscript.exe", "cscript.exe", "mshta.exe", "regsvr32.exe",
            "reg.exe", "control.exe", "explorer.exe", "shutdown.exe", "conhost.exe", "certutil.exe", "bitsadmin.exe" })
        {
            // Each host sits at a real system path with an ordinary argument, so only the host
            // name can cause the refusal, and the reason must contain the fragment the check looks
            // for.
            var intermediary = review(@"C:\Windows\System32\" + host + " /x");
            Require(!intermediary.CanLaunch && intermediary.Reason.Contains("pośrednika"), "System intermediary accepted: " + host);
        }
    }

    private static void UninstallAdminModeRefusesUserWritableUninstallers(string directory, CrashFixtureClock clock, InstalledApp sample)
    {
        // The same registration under HKLM, used for the elevated cases that may proceed.
        var machine = sample with { Identity = sample.Identity with { Hive = "HKLM" } };
        var asked = new List<string>();
        // Records every path asked about and reports nothing writable.
        Func<string, bool> none = path => { asked.Add(path); return false; };
        // Without elevation the uninstaller runs with the user's own rights; writability is not
        // even asked.
        Require(UninstallPlanReview(sample, false, none).CanLaunch && asked.Count == 0, "Standard-user uninstall was refused or probed writability");
        // An HKCU entry could be written by the user, so elevated mode refuses it whatever the file.
        var user = UninstallPlanReview(sample, true, none);
        Require(!user.CanLaunch && user.Reason == AppUninstallPlanner.ElevatedUserEntryMessage, "Elevated mode launched a per-user registration");
        // A writable file alone is enough to refuse, even when its folder is protected.
        Require(!UninstallPlanReview(machine, true, path => path == @"C:\Fixture\remove.exe").CanLaunch, "Elevated mode launched a user-writable file");
        // A writable folder alone is enough to refuse, even when the file is protected.
        Require(!UninstallPlanReview(machine, true, path => path == @"C:\Fixture").CanLaunch, "Elevated mode launched from a user-writable folder");
        asked.Clear();
        // Success requires that both the uninstaller file and its folder were asked about.
        Require(UninstallPlanReview(machine, true, none).CanLaunch && asked.Contains(@"C:\Fixture\remove.exe") && asked.Contains(@"C:\Fixture"),
            "Protected machine uninstaller refused or file and folder not both checked");
    }

    private static void UninstallProtectedComponentUpdateAndNoRemoveNeverOfferDirectLaunch(string directory, CrashFixtureClock clock, InstalledApp sample) => UninstallWithoutContext(() =>
    {
        var registration = sample.Registration;
        var msi = registration with { WindowsInstaller = true };
        // Covers the no-remove flag, the system-component flag, any parent key, the update-type
        // release types, and MSI entries that carry either flag.
        foreach (var protectedEntry in new[] { registration with { NoRemove = true }, registration with { SystemComponent = true }, registration with { ParentKey = "Parent" },
            registration with { ParentKey = "KB5000001" }, registration with { ReleaseType = "Update" }, registration with { ReleaseType = "Security Update" }, registration with { ReleaseType = "Hotfix" },
            msi with { NoRemove = true }, msi with { SystemComponent = true } })
        {
            // MSI variants get a valid braced product code, so their refusal comes from the
            // protection flags and not from a bad key.
            var app = sample with { Identity = protectedEntry.WindowsInstaller ? sample.Identity with { Key = "{11111111-2222-3333-4444-555555555555}" } : sample.Identity, Registration = protectedEntry };
            int probes = 0;
            // One counter is shared by the writability and existence probes, and the review is
            // elevated, so any file-system probe at all would raise it.
            var review = UninstallPlanReview(app, true, _ => { probes++; return false; }, exists: _ => { probes++; return true; });
            // Refused before any file-system probe, and listed as a component rather than a program.
            Require(!review.CanLaunch && review.Reason.Contains("składnik") && probes == 0 && app.Type == "Składnik / ograniczone usuwanie",
                "Protected entry offered a direct launch");
            // The service re-reviews with the real planner against the protected registration
            // returned by OnRead, while the caller passes the plan an unprotected app would get.
            var launcher = new AppFixtureLauncher(); var log = new List<UninstallAudit>();
            using var service = UninstallFixtureService(directory, clock, new AppFixtureSource { OnRead = _ => protectedEntry }, launcher, log,
                selected => AppUninstallPlanner.Review(selected, _ => true, value => value, UninstallSystemDirectory, false, _ => false));
            // Refusal must come before any audit: not even a Prepared record is written.
            Require(UninstallThrown(() => service.LaunchAsync(app, UninstallFixturePlan).GetAwaiter().GetResult()) is InvalidOperationException &&
                launcher.Starts == 0 && log.Count == 0, "Protected entry launched through the service");
        }
    });

    private static void UninstallRevalidatesRegistrationAndApprovedPlanBeforeAudit(string directory, CrashFixtureClock clock, InstalledApp sample) => UninstallWithoutContext(() =>
    {
        var source = new AppFixtureSource(); var launcher = new AppFixtureLauncher(); var log = new List<UninstallAudit>();
        // Captured by the review lambda; reassigning it changes what the service's review returns
        // on the next launch.
        UninstallReview current = new(UninstallFixturePlan, "fixture");
        var identities = new List<AppIdentity>();
        using var service = UninstallFixtureService(directory, clock, source, launcher, log, _ => current);
        // The log and the start count are never reset, so each refusal proves that no earlier
        // attempt audited or started anything either.
        void Refused(string message, UninstallPlan? approved = null)
        {
            var error = UninstallThrown(() => service.LaunchAsync(sample, approved ?? UninstallFixturePlan).GetAwaiter().GetResult());
            Require(error is InvalidOperationException && launcher.Starts == 0 && log.Count == 0, message);
        }
        // The registration is read again for the same identity right before the audit.
        source.OnRead = identity => { identities.Add(identity); return sample.Registration with { Version = "2" }; };
        Refused("Changed registration was launched or audited");
        // Only the first refusal fed identities, since OnRead is replaced afterwards.
        Require(identities.SequenceEqual(new[] { sample.Identity }), "Revalidation read another identity");
        source.OnRead = _ => null;
        Refused("Removed registration was launched or audited");
        source.OnRead = _ => sample.Registration;
        // The review now returns different arguments from the approved plan, so the approved plan
        // no longer matches.
        current = new(UninstallFixturePlan with { Arguments = "/uninstall /silent" }, "fixture");
        Refused("Changed command was launched or audited");
        // A review with no plan withdraws the command.
        current = new(null, "Brak deinstalatora.");
        Refused("Withdrawn command was launched or audited");
        current = new(UninstallFixturePlan, "fixture");
        // The review is valid again, but the caller approves a different file, so the approved
        // plan itself must match the review.
        Refused("A plan other than the reviewed one was launched", UninstallFixturePlan with { FileName = @"C:\Fixture\other.exe" });
        // Six reads in total: one per refused attempt (five) plus this one, so the plan checks run
        // after the read.
        var started = service.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult();
        // The Prepared record carries the re-read registration, the identity and the plan, and its
        // id is the one returned for the started launch.
        Require(UninstallStates(log) == "Prepared,Started" && log[0].Registration == sample.Registration && log[0].App == sample.Identity &&
            log[0].Plan == UninstallFixturePlan && started.Id == log[0].Id && launcher.Starts == 1 && source.ReadCalls == 6, "Valid revalidated plan was not audited then started");
    });

    private static void UninstallDurablePreparedPrecedesStartAndStartedIsNotRemoved(string directory, CrashFixtureClock clock, InstalledApp sample) => UninstallWithoutContext(() =>
    {
        // A fresh folder per run, so the single-file checks see only this launch's record.
        var root = Path.Combine(directory, "uninstall-" + Guid.NewGuid().ToString("N"));
        var folder = Path.Combine(root, "Uninstall");
        var process = new AppFixtureProcess(4242);
        UninstallAudit? prepared = null;
        // Runs at the moment of launch: exactly one file, ending in .json, must already exist and
        // decode as the Prepared record without a process id.
        var launcher = new AppFixtureLauncher { OnStart = _ =>
        {
            // The intent is already on disk, complete and under its final name, when vendor code
            // starts.
            var files = Directory.GetFiles(folder);
            prepared = files.Length == 1 && files[0].EndsWith(".json", StringComparison.Ordinal) ? Json.Decode<UninstallAudit>(File.ReadAllText(files[0])) : null;
            return process;
        }};
        // No audit callback, so records are written as files under the root's Uninstall folder,
        // named by audit id.
        using (var service = UninstallFixtureService(root, clock, new AppFixtureSource { OnRead = _ => sample.Registration }, launcher, null))
        {
            var started = service.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult();
            // AtUtc must equal the fixture clock's time, and the id must match the one returned,
            // so Prepared and Started are one audit.
            Require(prepared is { State: "Prepared", ProcessId: null } && prepared.Id == started.Id && prepared.AtUtc == clock.Now &&
                prepared.Registration == sample.Registration && prepared.Plan == UninstallFixturePlan, "Durable Prepared record did not precede the start");
            var file = Path.Combine(folder, started.Id + ".json");
            // After the start the same file name holds the Started record with process id 4242,
            // and no other file remains.
            Require(started.State == "Started" && started.ProcessId == 4242 && Directory.GetFiles(folder).SequenceEqual(new[] { file }) &&
                Json.Decode<UninstallAudit>(File.ReadAllText(file)) == started, "Started record was not saved in place of Prepared");
            // Marked exited before the using block disposes the service, so closing finds a
            // finished process.
            process.Exited = true;
        }
        // Exit and closing the module never delete or rewrite the Started evidence.
        var kept = Directory.GetFiles(folder);
        Require(kept.Length == 1 && Json.Decode<UninstallAudit>(File.ReadAllText(kept[0])).State == "Started", "Started audit was removed or rewritten");
    });

    private static void UninstallStartFailureIsAuditedWithoutSuccess(string directory, CrashFixtureClock clock, InstalledApp sample) => UninstallWithoutContext(() =>
    {
        // The launcher throws, so a Prepared record exists with no process behind it.
        var launcher = new AppFixtureLauncher { OnStart = _ => throw new IOException("fixture launch denied") };
        var log = new List<UninstallAudit>();
        using var service = UninstallFixtureService(directory, clock, new AppFixtureSource { OnRead = _ => sample.Registration }, launcher, log);
        var error = UninstallThrown(() => service.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult());
        // The launcher's own exception reaches the caller and the audit ends Failed, never Started.
        Require(error is IOException { Message: "fixture launch denied" } && UninstallStates(log) == "Prepared,Failed" && log[1].Id == log[0].Id &&
            log[1].Error.Contains("fixture launch denied") && log[1].ProcessId is null && launcher.Starts == 1, "Start failure was reported or audited as success");
        // The failure leaves nothing running, so a reviewed retry can start.
        launcher.OnStart = _ => null;
        Require(service.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult().State == "Started" && launcher.Starts == 2, "Retry after a failed start was blocked");
        // When even Failed cannot be written, both causes reach the caller.
        launcher.OnStart = _ => throw new IOException("fixture launch denied");
        // Only the Failed record cannot be saved; Prepared succeeds, so the launcher is reached
        // and throws.
        using var unsaved = new AppUninstallService(directory, new AppUninstallCatalog(new AppFixtureSource { OnRead = _ => sample.Registration }, clock), launcher,
            UninstallFixtureReview, audit => { if (audit.State == "Failed") throw new IOException("fixture audit lost"); }, clock);
        var both = UninstallThrown(() => unsaved.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult());
        // The combined error's message must hold both the service's not-started text and the audit
        // error, with the launch error as its inner exception.
        Require(both is IOException && both.Message.Contains("Nie uruchomiono deinstalatora") && both.Message.Contains("fixture audit lost") &&
            both.InnerException?.Message == "fixture launch denied", "Unsaved failure hid the launch error or the audit error");
    });

    private static void UninstallAuditFailureBlocksStartOrReportsUncertainStarted(string directory, CrashFixtureClock clock, InstalledApp sample) => UninstallWithoutContext(() =>
    {
        var source = new AppFixtureSource { OnRead = _ => sample.Registration };
        var blocked = new AppFixtureLauncher();
        // Every audit write throws, so Prepared cannot be saved; the audit's own exception must
        // reach the caller unchanged and the launcher must never run.
        using (var service = new AppUninstallService(directory, new AppUninstallCatalog(source, clock), blocked, UninstallFixtureReview,
            _ => throw new IOException("fixture audit disk full"), clock))
        {
            // No durable intent, no vendor code.
            var error = UninstallThrown(() => service.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult());
            Require(error is IOException { Message: "fixture audit disk full" } && blocked.Starts == 0, "Uninstaller started without a saved Prepared record");
        }
        // Process 7 never exits here, so the guard from this start stays closed for the rest of
        // the case.
        var process = new AppFixtureProcess(7);
        var launcher = new AppFixtureLauncher { OnStart = _ => process };
        var states = new List<string>();
        // Prepared is saved and Started throws, so the uninstaller really starts but its Started
        // record is lost.
        using var uncertain = new AppUninstallService(directory, new AppUninstallCatalog(source, clock), launcher, UninstallFixtureReview,
            audit => { states.Add(audit.State); if (audit.State == "Started") throw new IOException("fixture audit lost"); }, clock);
        var unconfirmed = UninstallThrown(() => uncertain.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult());
        // The start happened, so the caller hears it may be running and must not retry blindly.
        Require(unconfirmed is IOException && unconfirmed.Message.Contains("mógł zostać uruchomiony") && unconfirmed.Message.Contains("Nie ponawiaj") &&
            unconfirmed.InnerException?.Message == "fixture audit lost" && string.Join(",", states) == "Prepared,Started" && launcher.Starts == 1,
            "Unsaved Started record was hidden or reported as a clean failure");
        // The retry is refused before any audit, since states stays at two entries, because
        // process 7 is still running.
        var retry = UninstallThrown(() => uncertain.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult());
        Require(retry is InvalidOperationException && launcher.Starts == 1 && states.Count == 2, "Uncertain start was retried while its process runs");
    });

    private static void UninstallCancellationBeforeStartNeverInvokesLauncher(string directory, CrashFixtureClock clock, InstalledApp sample) => UninstallWithoutContext(() =>
    {
        var source = new AppFixtureSource { OnRead = _ => sample.Registration };
        var launcher = new AppFixtureLauncher(); var log = new List<UninstallAudit>();
        using var service = UninstallFixtureService(directory, clock, source, launcher, log);
        using (var cancelled = new CancellationTokenSource())
        {
            // Cancelled before the call, so the service must notice before reading the
            // registration.
            cancelled.Cancel();
            // Cancelled before anything: no read, no intent, no start.
            Require(UninstallThrown(() => service.LaunchAsync(sample, UninstallFixturePlan, cancelled.Token).GetAwaiter().GetResult()) is OperationCanceledException &&
                source.ReadCalls == 0 && log.Count == 0 && launcher.Starts == 0, "Precancelled uninstall did work");
        }
        using (var during = new CancellationTokenSource())
        {
            // Cancelling inside the read still lets Prepared be written; the cancellation must
            // then be noticed before the start and recorded as Cancelled under the same id.
            source.OnRead = _ => { during.Cancel(); return sample.Registration; };
            // Cancelled while revalidating: the Prepared intent is closed as Cancelled.
            Require(UninstallThrown(() => service.LaunchAsync(sample, UninstallFixturePlan, during.Token).GetAwaiter().GetResult()) is OperationCanceledException &&
                UninstallStates(log) == "Prepared,Cancelled" && log[1].Id == log[0].Id && launcher.Starts == 0, "Cancellation during revalidation launched or left an open intent");
        }
        // Restores a read that does not cancel, so the next block cancels only through its audit
        // callback.
        source.OnRead = _ => sample.Registration;
        using (var saving = new CancellationTokenSource())
        {
            // Cleared because the next service writes into the same list through its own callback.
            log.Clear();
            // Cancels right after Prepared is recorded, the last point before the launcher, and
            // expects Cancelled rather than a start.
            using var cancelOnSave = new AppUninstallService(directory, new AppUninstallCatalog(source, clock), launcher, UninstallFixtureReview,
                audit => { log.Add(audit); if (audit.State == "Prepared") saving.Cancel(); }, clock);
            Require(UninstallThrown(() => cancelOnSave.LaunchAsync(sample, UninstallFixturePlan, saving.Token).GetAwaiter().GetResult()) is OperationCanceledException &&
                UninstallStates(log) == "Prepared,Cancelled" && launcher.Starts == 0, "Cancellation after the Prepared write launched");
        }
    });

    private static void UninstallDuplicateAndLiveProcessGuardsReleaseOnlyAfterExit(string directory, CrashFixtureClock clock, InstalledApp sample) => UninstallWithoutContext(() =>
    {
        // entered signals that the first launch is inside the read; release holds it there. Both
        // waits are bounded at ten seconds, so a hang fails the check instead of blocking it.
        using var entered = new ManualResetEventSlim(false); using var release = new ManualResetEventSlim(false);
        var source = new AppFixtureSource { OnRead = _ => { entered.Set(); release.Wait(TimeSpan.FromSeconds(10)); return sample.Registration; } };
        var first = new AppFixtureProcess(11);
        var launcher = new AppFixtureLauncher { OnStart = _ => first };
        var log = new List<UninstallAudit>();
        using var service = UninstallFixtureService(directory, clock, source, launcher, log);
        // Not awaited: the task stays pending while OnRead blocks on release, so the second launch
        // runs during preparation.
        var pending = service.LaunchAsync(sample, UninstallFixturePlan);
        Require(entered.Wait(TimeSpan.FromSeconds(10)), "First launch did not reach revalidation");
        // A second launch while the first is being prepared fails at once, without reading.
        var duplicate = UninstallThrown(() => service.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult());
        // ReadCalls stays at one, so the duplicate is refused before reading and before writing
        // any audit.
        Require(duplicate is InvalidOperationException && source.ReadCalls == 1 && launcher.Starts == 0, "Concurrent launch was not refused");
        release.Set();
        // Once released, the first launch completes with process 11.
        Require(pending.GetAwaiter().GetResult().ProcessId == 11 && launcher.Starts == 1, "Guarded first launch did not start");
        // While the started uninstaller runs, or its state cannot be read, nothing else starts.
        Require(UninstallThrown(() => service.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult()) is InvalidOperationException &&
            launcher.Starts == 1 && log.Count == 2 && !first.Disposed, "Second uninstaller started beside a running one");
        // An unreadable exit state counts as still running.
        first.HasExitedError = new InvalidOperationException("fixture access denied");
        Require(UninstallThrown(() => service.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult()) is InvalidOperationException &&
            launcher.Starts == 1 && log.Count == 2, "Unreadable process state released the guard");
        // After exit the old handle is released and the next reviewed launch may run.
        first.HasExitedError = null; first.Exited = true;
        launcher.OnStart = _ => new AppFixtureProcess(12);
        Require(service.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult().ProcessId == 12 && first.Disposed && launcher.Starts == 2 &&
            UninstallStates(log) == "Prepared,Started,Prepared,Started", "Exited uninstaller kept the guard or leaked its handle");
    });

    private static void UninstallDisposedServiceAndAuditIdCannotLaunchOrEscapeDirectory(string directory, CrashFixtureClock clock, InstalledApp sample) => UninstallWithoutContext(() =>
    {
        var root = Path.Combine(directory, "uninstall-" + Guid.NewGuid().ToString("N"));
        var source = new AppFixtureSource { OnRead = _ => sample.Registration };
        var process = new AppFixtureProcess(21);
        var launcher = new AppFixtureLauncher { OnStart = _ => process };
        // Not in a using block, so the check can dispose it partway and then try a launch.
        var service = UninstallFixtureService(root, clock, source, launcher, null);
        var started = service.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult();
        var kept = Path.Combine(root, "Uninstall", started.Id + ".json");
        // The generated id is 32 hex digits, so it can only name a file.
        Require(Guid.TryParseExact(started.Id, "N", out _), "Audit id was not a plain GUID");
        service.Dispose();
        // Dispose must release the handle even though process 21 has not exited.
        Require(process.Disposed, "Dispose kept the uninstaller handle");
        // The launch after dispose must throw before reading, since ReadCalls stays at one, and
        // leave only the first audit file under the root.
        Require(UninstallThrown(() => service.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult()) is ObjectDisposedException &&
            launcher.Starts == 1 && source.ReadCalls == 1 && Directory.GetFiles(root, "*", SearchOption.AllDirectories).SequenceEqual(new[] { kept }),
            "Disposed service read, audited or launched");
        // A record that would otherwise save, so in the loop below only the id decides the
        // outcome.
        var audit = started with { State = "Prepared" };
        // Covers empty, parent-directory and traversal forms with either slash, GUIDs in the
        // hyphenated and braced forms, a valid id with a path suffix, and 32 characters that are
        // not hex digits; each must be refused.
        foreach (var bad in new[] { "", "..", @"..\..\escape", "../escape", "../../escape", Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("B"),
            Guid.NewGuid().ToString("N") + "/x", new string('z', 32) })
            MustFail(() => AppUninstallService.SaveAudit(root, audit with { Id = bad }));
        // Nothing was written for the refused ids, inside the audit folder or beside it.
        Require(Directory.GetFiles(root, "*", SearchOption.AllDirectories).SequenceEqual(new[] { kept }) && !File.Exists(Path.Combine(directory, "escape.json")) &&
            Json.Decode<UninstallAudit>(File.ReadAllText(kept)) == started, "Invalid audit id wrote or replaced a file");
        // A fresh id in the 32-digit form, which must be saved.
        var id = Guid.NewGuid().ToString("N");
        AppUninstallService.SaveAudit(root, audit with { Id = id });
        // The Uninstall folder must then hold exactly the kept file and the new one, and no file
        // may sit directly in the root.
        Require(Directory.GetFiles(Path.Combine(root, "Uninstall")).OrderBy(file => file, StringComparer.Ordinal)
            .SequenceEqual(new[] { kept, Path.Combine(root, "Uninstall", id + ".json") }.OrderBy(file => file, StringComparer.Ordinal)) &&
            Directory.GetFiles(root).Length == 0, "Valid audit left its folder or a temporary file");
    });

    private static void UninstallDisposeDuringPreparationCancelsBeforeLaunch(string directory, CrashFixtureClock clock, InstalledApp sample) => UninstallWithoutContext(() =>
    {
        // Declared before the source so OnRead can capture it and dispose it; it is assigned
        // before any launch runs.
        AppUninstallService? service = null;
        var source = new AppFixtureSource { OnRead = _ => { service!.Dispose(); return sample.Registration; } };
        var launcher = new AppFixtureLauncher(); var log = new List<UninstallAudit>();
        // The source's read disposes this service, so closing happens while the registration is
        // being re-read.
        service = UninstallFixtureService(directory, clock, source, launcher, log);
        // Closing the module while the registration is re-read closes the intent as Cancelled and
        // never reaches the launcher.
        Require(UninstallThrown(() => service.LaunchAsync(sample, UninstallFixturePlan).GetAwaiter().GetResult()) is ObjectDisposedException &&
            launcher.Starts == 0 && UninstallStates(log) == "Prepared,Cancelled" && log[1].Id == log[0].Id && log[1].Error.Contains("Zamknięto moduł"),
            "Dispose during preparation launched or left an open intent");
    });
}
