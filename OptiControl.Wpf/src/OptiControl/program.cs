/*
 * Entry point that dispatches on command-line flags. Worker, tool, restore and probe modes return
 * their exit code directly; UI checks run after WinForms setup. Only a normal launch reaches the
 * single-instance mutex. The data directory comes from --data-dir or the default and is registered
 * for crash logging before most modes run. When elevated, a normal launch requires a protected
 * install folder and prepares sealed history, then runs either the classic tray or the shell.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using OptiControl.Wpf;

namespace OptiControl;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Checks run in order and the first match wins, so --test-worker always prints a readiness
        // line, sleeps 20 seconds and returns 0, whatever other flags are present.
        if (Array.IndexOf(args, "--test-worker") >= 0)
        {
            Console.WriteLine("OptiControl test worker ready");
            Console.Out.Flush();
            Thread.Sleep(20_000);
            return 0;
        }

        // The GPU and platform-read workers need an exact argument count; with any other count
        // they fall through to later checks.
        if (args.Length == 3 && args[0] == "--gpu-worker")
        {
            return WorkerGpuProfileApi.Execute(args[1], args[2]);
        }

        // A flag such as --self-test or --gpu-probe switches console output to UTF-8 without a
        // byte order mark. If the console refuses the change, the error is ignored.
        if (Array.Exists(args, a => a.StartsWith("--", StringComparison.Ordinal)
            && (a.EndsWith("-test", StringComparison.Ordinal) || a.EndsWith("-probe", StringComparison.Ordinal))))
            try { Console.OutputEncoding = new UTF8Encoding(false); }
            catch (IOException) { }

        if (args.Length == 2 && args[0] == "--platform-read-worker")
        {
            return PlatformReadWorker.Execute(args[1]);
        }

        if (Array.IndexOf(args, "--license-keygen") >= 0 || Array.IndexOf(args, "--license-issue") >= 0
            || Array.IndexOf(args, "--license-check") >= 0)
        {
            return global::OptiControl.License.RunTool(args);
        }

        if (Array.IndexOf(args, "--update-keygen") >= 0 || Array.IndexOf(args, "--update-sign") >= 0)
        {
            return UpdateManifestCodec.RunTool(args);
        }

        string? dataDirectory = null;
        for (int i = 0; i < args.Length; i++)
        {
            // A trailing --data-dir with no value is ignored. If the flag repeats, the last value
            // wins, resolved to an absolute path.
            if (args[i] == "--data-dir" && i + 1 < args.Length)
                dataDirectory = Path.GetFullPath(args[++i]);
        }
        dataDirectory ??= InstallSecurity.DefaultDataDirectory();
        CrashLog.Initialize(dataDirectory);
        CrashLog.Install();

        // Any argument ending in -test, for example --ui-smoke-test, installs a fixed Pro license
        // dated today before the check runs.
        if (Array.Exists(args, a => a.EndsWith("-test", StringComparison.Ordinal)))
            License.SetForChecks(new LicenseInfo("Checks", "Pro", DateOnly.FromDateTime(DateTime.Today), null, null));

        // Handled before the single-instance check, so a hung running instance
        // holding the mutex cannot block the restore.
        if (Array.IndexOf(args, "--restore-all") >= 0)
        {
            // --report is optional, and its path is used only when a value follows it.
            int report = Array.IndexOf(args, "--report");
            return RescueRestore.Run(dataDirectory,
                report >= 0 && report + 1 < args.Length ? Path.GetFullPath(args[report + 1]) : null);
        }

        if (Array.IndexOf(args, "--self-test") >= 0)
        {
            return SelfTests.Run(dataDirectory);
        }
        if (Array.IndexOf(args, "--timer-probe") >= 0)
        {
            return SelfTests.ProbeTimer(dataDirectory);
        }

        if (Array.IndexOf(args, "--read-only-probe") >= 0)
        {
            return SelfTests.ProbeReadOnly(dataDirectory);
        }
        if (Array.IndexOf(args, "--debloat-probe") >= 0)
        {
            return SelfTests.ProbeDebloat(dataDirectory);
        }
        if (Array.IndexOf(args, "--gpu-probe") >= 0)
        {
            return SelfTests.ProbeGpu(dataDirectory);
        }
        if (Array.IndexOf(args, "--startup-probe") >= 0)
        {
            return SelfTests.ProbeStartup(dataDirectory);
        }
        if (Array.IndexOf(args, "--display-probe") >= 0)
        {
            return SelfTests.ProbeDisplays(dataDirectory);
        }
        if (Array.IndexOf(args, "--security-probe") >= 0)
        {
            return SelfTests.ProbeSystemSecurity(dataDirectory);
        }
        if (Array.IndexOf(args, "--crash-probe") >= 0)
        {
            return SelfTests.ProbeCrashes(dataDirectory);
        }
        if (Array.IndexOf(args, "--apps-probe") >= 0)
        {
            return SelfTests.ProbeApps(dataDirectory);
        }
        if (Array.IndexOf(args, "--leftover-probe") >= 0)
            return SelfTests.ProbeLeftovers(dataDirectory);
        if (Array.IndexOf(args, "--leftover-test") >= 0)
            return SelfTests.VerifyLeftovers(dataDirectory);
        if (Array.IndexOf(args, "--app-catalog-test") >= 0)
            return SelfTests.VerifyAppCatalog(dataDirectory);

        if (Array.IndexOf(args, "--platform-test") >= 0)
            return SelfTests.VerifyPlatform(dataDirectory);

        if (Array.IndexOf(args, "--platform-probe") >= 0)
            return SelfTests.ProbePlatform(dataDirectory);
        if (Array.IndexOf(args, "--fps-trace-probe") >= 0)
            return SelfTests.ProbeFpsTrace(dataDirectory);

        // SetCompatibleTextRenderingDefault must be called before any WinForms window is created,
        // so this setup precedes all UI checks and the normal launch.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetColorMode(SystemColorMode.Classic);
        UiText.Initialize(dataDirectory);
        AppTheme.Initialize(dataDirectory);

        if (Array.IndexOf(args, "--wpf-smoke-test") >= 0)
            return global::OptiControl.Wpf.WpfChecks.Run(dataDirectory);

        if (Array.IndexOf(args, "--ui-smoke-test") >= 0)
            return MainForm.VerifyNativeUi(dataDirectory);
        if (Array.IndexOf(args, "--ui-responsiveness-test") >= 0)
            return MainForm.VerifyTweakResponsiveness(dataDirectory);
        if (Array.IndexOf(args, "--ui-fps-test") >= 0)
            return MainForm.VerifyFpsUi(dataDirectory);
        if (Array.IndexOf(args, "--ui-diagnostics-test") >= 0)
            return MainForm.VerifyDiagnosticUi(dataDirectory);
        if (Array.IndexOf(args, "--ui-session-monitor-test") >= 0)
            return MainForm.VerifySessionMonitor(dataDirectory);
        if (Array.IndexOf(args, "--ui-wizard-guidance-test") >= 0)
            return MainForm.VerifyWizardGuidance(dataDirectory);
        if (Array.IndexOf(args, "--ui-crash-test") >= 0)
            return MainForm.VerifyCrashUi(dataDirectory);
        if (Array.IndexOf(args, "--ui-app-catalog-test") >= 0)
            return MainForm.VerifyAppCatalogUi(dataDirectory);
        if (Array.IndexOf(args, "--ui-leftover-test") >= 0)
            return MainForm.VerifyLeftoverUi(dataDirectory);
        if (Array.IndexOf(args, "--ui-platform-test") >= 0)
            return MainForm.VerifyPlatformUi(dataDirectory);
        if (Array.IndexOf(args, "--memory-probe") >= 0)
            return MainForm.ProbeNativeMemory(dataDirectory);
        if (Array.IndexOf(args, "--ui-stress-test") >= 0)
        {
            // Stress cycles default to 60. A --stress-cycles flag with no value, a non-number, or
            // a count outside 10 to 2000 exits with code 2; for example, 5 is rejected and 500
            // runs.
            int cycles = 60;
            int name = Array.IndexOf(args, "--stress-cycles");
            if (name >= 0 && (name + 1 >= args.Length || !Int32.TryParse(args[name + 1], out cycles)
                || cycles < 10 || cycles > 2000))
                return 2;
            return MainForm.StressNativeUi(dataDirectory, cycles);
        }

        // An elevated process running from a folder that fails the install check shows a warning
        // and exits with 1 before any change can be made.
        if (Platform.IsAdmin && InstallSecurity.ProgramFolderUnsafe())
        {
            MessageBox.Show("Tryb administratora jest dostępny tylko po instalacji OptiControl w chronionym folderze (Program Files).\n\nTen folder może zmienić każdy program uruchomiony na Twoim koncie, więc podmieniony plik DLL dostałby uprawnienia administratora.\n\nZainstaluj aplikację skryptem Install.ps1 (uruchom PowerShell jako administrator) i otwórz ją z menu Start.",
                "OptiControl", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }

        // Without this an exception on any control event lands in WinForms' debug
        // dialog — which self-tests and kiosk-style runs can never dismiss.
        Application.ThreadException += (_, e) =>
        {
            CrashLog.Write(e.Exception, "WinForms");
            MessageBox.Show(e.Exception.Message, "OptiControl — błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };

        // The mutex name includes the user's SID and lives in the Local namespace, giving one
        // instance per user per session. The user name is used when no SID is available.
        string sid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        using Mutex mutex = new Mutex(false, @"Local\OptiControl-" + sid);
        bool owns = false;
        try
        {
            // Waiting up to 8 seconds lets a closing instance release the mutex. An abandoned
            // mutex still passes ownership to this thread, so it counts as acquired.
            try { owns = mutex.WaitOne(TimeSpan.FromSeconds(8)); }
            catch (AbandonedMutexException) { owns = true; }
            if (!owns)
            {
                MessageBox.Show("OptiControl jest już uruchomiony.");
                return 1;
            }

            // Licensing, including online validation, starts only on this normal launch path.
            UiText.Initialize(dataDirectory);
            AppTheme.Initialize(dataDirectory);
            License.Initialize(dataDirectory);
            License.StartOnlineValidation();
            ChangeStore store = new ChangeStore(dataDirectory);
            MachineRecordSeal seal = new MachineRecordSeal();
            ChangeManager changes = new ChangeManager(store, () => Platform.IsAdmin, Platform.TargetFor, seal);

            if (Platform.IsAdmin)
            {
                try
                {
                    // When EnsureKey returns true, existing records are sealed. An IO, access,
                    // invalid-operation or invalid-data failure in this block shows a warning, and
                    // startup continues.
                    if (seal.EnsureKey())
                        changes.SealLegacyRecords();
                    changes.ClosedRecords = new MachineClosedRecords();
                    changes.RecordClosedHistory();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or InvalidOperationException or InvalidDataException)
                {
                    MessageBox.Show("Nie przygotowano klucza pieczęci Historii, więc zmiany administratora nie będą dostępne.\n\n" + ex.Message,
                        "OptiControl", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            if (Platform.IsAdmin)
                changes.RestorePoints = RestorePointGuard.ForThisPc();
            MainForm main = new MainForm(changes)
            {
                WizardAutostartRequested = Array.IndexOf(args, "--wizard-autostart") >= 0,
            };
            // --classic runs the tray with the form and returns 0. Otherwise the shell's return
            // value becomes the process exit code.
            if (Array.IndexOf(args, "--classic") >= 0) { ApplicationTray.RunClassic(main); return 0; }
            return ShellApp.Run(main, changes);
        }
        catch (Exception ex)
        {
            // Any startup failure after the mutex is taken is shown and returns 1, and the finally
            // still runs.
            MessageBox.Show(ex.Message, "Nie uruchomiono OptiControl", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        finally
        {
            // Timer disposal errors are swallowed so the mutex is still released. ReleaseMutex
            // runs only when ownership was taken, because releasing an unowned mutex throws.
            try { Platform.TimerService.Dispose(); } catch { /* process is exiting */ }
            if (owns)
                mutex.ReleaseMutex();
        }
    }
}
