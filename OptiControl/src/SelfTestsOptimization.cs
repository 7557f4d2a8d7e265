/*
 * Self-checks for LeftoverScanner, which lists folders under several data roots and previews the
 * files in one folder. Each case creates folders and files through a LeftoverFixture under the
 * test directory. Some cases swap in an attribute reader that reports links, throws, deletes a
 * file or cancels a token. The cases then check overview rows, source states, matches, preview
 * flags and notes. They cover failing roots, protected and own-data folders, links, matches
 * against uninstall entries, the 30-day age boundary, caps on folders, files, directories and
 * depth, and cancellation.
 */
namespace OptiControl;

internal static partial class SelfTests
{
    private sealed partial class LeftoverScanFixture
    {
        /// <summary>
        /// Base path for every fixture in these cases. The constructor leaves it null, so it must
        /// be assigned before a case uses it.
        /// </summary>
        public string directory;
        public LeftoverScanFixture()
        {
        }
        internal void jqe()
        {
            var source = new LeftoverFixture(directory);
            // The second argument of Folder picks the root by index: the folders here go to
            // Roots[0] and Roots[2], the two roots the scanner below still reads.
            var readable = source.Folder("Unknown", 0);
            source.Folder("Another", 2);
            source.File(readable, "old.txt", 31, "fixture data");
            // The middle root has an empty path and a denial note. The scan must report it
            // Unavailable with that note, still list both folders from the other roots, and assess
            // each one only for manual review.
            var scanner = new LeftoverScanner(source.Data,
                () => [source.Roots[0], new LeftoverRoot("LocalLow", "", "fixture denied"), source.Roots[2]],
                new AppUninstallCatalog(source.Apps), source.Clock);
            var first = scanner.ReadAsync().GetAwaiter().GetResult();
            Require(first.Folders.Count == 2 && first.Sources.Count == 3 &&
                    first.Sources[1].State == AppReadState.Unavailable &&
                    first.Sources[1].Note == "fixture denied" &&
                    first.Folders.All(r => r.Assessment == "Do samodzielnej oceny"),
                "Source failure erased data or absence became proof of orphaning");
            // The overview must not change the old file or create a Leftovers folder under the
            // data path. It must report four catalog sources on a 64-bit OS and two otherwise.
            Require(File.Exists(Path.Combine(readable, "old.txt")) &&
                    !Directory.Exists(Path.Combine(source.Data, "Leftovers")) &&
                    first.CatalogSources.Count == (Environment.Is64BitOperatingSystem ? 4 : 2),
                "Overview changed data or hid catalog state");
        }
        internal void jqf()
        {
            var source = new LeftoverFixture(directory);
            // For each of these folder names, even one holding an old file, cck must throw.
            foreach (var name in new[] { "Microsoft", "Packages", "Programs", "Temp", "Google" })
            {
                var protectedFolder = source.Folder(name, 0);
                source.File(protectedFolder, "old.txt", 31, "fixture data");
                MustFail(() => cck(source, protectedFolder));
            }
            var own = source.Folder("OptiData", 0);
            // The scanner's data path lies inside OptiData, so that folder is an ancestor of the
            // app's own data and its row must name OptiControl in Protection.
            var ownScanner = new LeftoverScanner(Path.Combine(own, "Data"), () => source.Roots, new AppUninstallCatalog(source.Apps), source.Clock);
            Require(ownScanner.ReadAsync().GetAwaiter().GetResult().Folders.Single(r => r.Path == own)
                    .Protection.Contains("OptiControl"), "Own data ancestry not protected");
            var link = source.Folder("Link", 0);
            // Link is reported as a directory reparse point. Its row must not be inspectable and
            // its preview must be incomplete, so its contents are never walked.
            var scanner = source.Scanner(path => path == link
                    ? FileAttributes.Directory | FileAttributes.ReparsePoint : File.GetAttributes(path));
            Require(!scanner.ReadAsync().GetAwaiter().GetResult().Folders.Single(r => r.Path == link).CanInspect &&
                    !scanner.PreviewAsync(source.Row(link)).GetAwaiter().GetResult().Complete,
                "Link contents traversed");
            // A root path itself, a path outside the base, and a path nested under the own-data
            // folder must each be rejected by PreviewAsync.
            foreach (var bad in new[] { source.Roots[0].Path, Path.Combine(source.Base, "Outside"), Path.Combine(own, "Nested") })
                MustFail(() => source.Scanner().PreviewAsync(new LeftoverFolder("Local", bad, "fake")).GetAwaiter().GetResult());
        }
        internal void jqg()
        {
            var source = new LeftoverFixture(directory);
            var unrelated = source.Folder("GraFixture", 0);
            var fixtureApp = AppFixtureSource.App("Fixture", "HKCU", 64);
            // GraFixture must match the app and yield "Gra Fixture", while Other must yield an
            // empty string.
            Require(LeftoverScanner.Match(unrelated, [fixtureApp]) == "Gra Fixture" &&
                    LeftoverScanner.Match(source.Folder("Other", 0), [fixtureApp]) == "",
                "Name normalization or unrelated-name partition wrong");
            // With name and publisher changed, a match can still come from the install location:
            // first when that location is the root containing the folder, then when it lies inside
            // the folder.
            Require(LeftoverScanner.Match(unrelated, [fixtureApp with
            {
                Registration = fixtureApp.Registration with { Name = "Different", Publisher = "Different",
                    Location = source.Roots[0].Path }
            }]) == "Different", "Install path relationship not shown");
            Require(LeftoverScanner.Match(unrelated, [fixtureApp with
            {
                Registration = fixtureApp.Registration with { Name = "Different", Publisher = "Different",
                    Location = Path.Combine(unrelated, "app-1.0") }
            }]) == "Different", "Folder containing registered install path not matched");
            // HKLM scopes throw and HKCU scopes return the app. The row must still carry only a
            // possible match, and the preview must refuse quarantine even though the folder holds
            // an old file.
            source.Apps.OnScope = (hive, view, _) => hive == "HKLM"
                ? throw new IOException("fixture denied")
                : new AppCatalogPart(hive, view, AppReadState.Read,
                    [fixtureApp with { Identity = fixtureApp.Identity with { Hive = hive, View = view } }], "", false);
            var row = source.Scanner().ReadAsync().GetAwaiter().GetResult().Folders.Single(r => r.Path == unrelated);
            source.File(unrelated, "old.txt", 31, "fixture data");
            var preview = source.Scanner().PreviewAsync(row).GetAwaiter().GetResult();
            Require(row.Matches == "Gra Fixture" && row.Assessment.Contains("Możliwe") && !preview.CanQuarantine,
                "Hint became orphan proof or registered folder was actionable");
        }
        internal void jqh()
        {
            var source = new LeftoverFixture(directory);
            // Three roots are read: a missing path, a path whose attribute read throws
            // UnauthorizedAccessException, and a UNC network path. The first must be Missing with
            // a note, and the other two Unavailable.
            var scanner = new LeftoverScanner(source.Data,
                () => [new LeftoverRoot("Missing", Path.Combine(source.Base, "Absent"), ""),
                    new LeftoverRoot("Denied", source.Roots[0].Path, ""), new LeftoverRoot("Network", @"\\server\profile", "")],
                new AppUninstallCatalog(source.Apps), source.Clock, path => path == source.Roots[0].Path
                    ? throw new UnauthorizedAccessException("fixture denied") : File.GetAttributes(path));
            var read = scanner.ReadAsync().GetAwaiter().GetResult();
            Require(read.Sources[0].State == AppReadState.Missing &&
                    read.Sources[0].Note.Contains("nie istnieje") &&
                    read.Sources.Skip(1).All(s => s.State == AppReadState.Unavailable),
                "Missing/unknown/network conflated");
            var reviewFolder = source.Folder("Review", 0);
            var reviewFile = source.File(reviewFolder, "old.txt", 31, "fixture data");
            // Denial on a single file must give an incomplete, non-quarantinable preview whose
            // note carries the exception message, not an empty healthy preview.
            var reviewScanner = source.Scanner(path =>
                path == reviewFile ? throw new UnauthorizedAccessException("fixture file denied") : File.GetAttributes(path));
            var file = reviewScanner.PreviewAsync(source.Row(reviewFolder)).GetAwaiter().GetResult();
            Require(!file.Complete && !file.CanQuarantine && file.Note.Contains("fixture file denied"),
                "File denial became empty healthy preview");
        }
        internal void jqi()
        {
            var source = new LeftoverFixture(directory);
            var folder = source.Folder("Review", 0);
            // An empty folder previews as complete but not quarantinable. Once it holds one old
            // file, it becomes quarantinable and reports that file's size and last-write ticks.
            var empty = cck(source, folder);
            Require(empty.Complete && empty.Files.Count == 0 && !empty.CanQuarantine, "Empty folder actionable");
            var file = source.File(folder, "old.txt", 31, "fixture data");
            var old = cck(source, folder);
            Require(old.Complete && old.AllOld && old.CanQuarantine && old.Bytes == new FileInfo(file).Length &&
                    old.Files[0].LastWriteTicks == File.GetLastWriteTimeUtc(file).Ticks,
                "Old metadata lost or not eligible for review");
            // The last write is set one tick before, exactly at, and one tick after 30 days before
            // the fixture clock. Only delta -1 counts as old and quarantinable, so the age must be
            // strictly greater than 30 days.
            foreach (var delta in new long[] { -1, 0, 1 })
            {
                File.SetLastWriteTimeUtc(file, source.Clock.Now.UtcDateTime.AddDays(-30).AddTicks(delta));
                var preview = cck(source, folder);
                Require(preview.AllOld == delta < 0 && preview.CanQuarantine == (delta < 0), "30-day exact boundary wrong");
            }
        }
        internal void jqj()
        {
            var source = new LeftoverFixture(directory);
            var folder = source.Folder("Review", 0);
            var file = source.File(folder, "old.txt", 31, "fixture data");
            // A file reported as a reparse point makes the preview incomplete and lists no files.
            var linked = source.Scanner(path => path == file ? FileAttributes.ReparsePoint : File.GetAttributes(path))
                .PreviewAsync(source.Row(folder)).GetAwaiter().GetResult();
            Require(!linked.Complete && linked.Files.Count == 0 && !linked.CanQuarantine, "File link followed");
            // The attribute reader deletes the file while the scan reads it. The vanished file
            // must make the preview incomplete rather than a complete scan with zero files.
            var disappeared = source.Scanner(path => { if (path == file) File.Delete(file); return FileAttributes.Normal; })
                .PreviewAsync(source.Row(folder)).GetAwaiter().GetResult();
            Require(!disappeared.Complete && !disappeared.CanQuarantine && disappeared.Files.Count == 0,
                "Disappearing file hidden as empty full scan");
        }
        internal void jqk()
        {
            var source = new LeftoverFixture(directory);
            // 2001 folders against the 2000 limit: the overview lists 2000 and marks the first
            // source as Limited and Partial.
            for (var i = 0; i < 2001; i++) source.Folder("f" + i, 0);
            var read = source.Scanner().ReadAsync().GetAwaiter().GetResult();
            Require(read.Folders.Count == 2000 && read.Sources[0].Limited &&
                    read.Sources[0].State == AppReadState.Partial, "Folder overview limit hidden or exceeded");
        }
        internal void jql()
        {
            var source = new LeftoverFixture(directory);
            var folder = source.Folder("Review", 0);
            // Exactly 20000 files is still complete and quarantinable. One more file makes the
            // preview truncated, with 20000 files listed and the cap named in the note.
            for (var i = 0; i < 20000; i++) source.File(folder, i + ".txt", 31, "fixture data");
            var complete = cck(source, folder);
            Require(complete.Complete && complete.Files.Count == 20000 && complete.CanQuarantine,
                "Exact file cap marked truncated");
            source.File(folder, "extra.txt", 31, "fixture data");
            var truncated = cck(source, folder);
            Require(!truncated.Complete && truncated.Files.Count == 20000 &&
                    !truncated.CanQuarantine && truncated.Note.Contains("20000"), "Exceeded file cap silently actionable");
        }
        internal void jqm()
        {
            var source = new LeftoverFixture(directory);
            var folder = source.Folder("Review", 0);
            // A folder with 5000 subdirectories must give an incomplete, non-quarantinable preview
            // that mentions 5000.
            for (var i = 0; i < 5000; i++)
                Directory.CreateDirectory(Path.Combine(folder, i.ToString()));
            var entries = cck(source, folder);
            Require(!entries.Complete && !entries.CanQuarantine && entries.Note.Contains("5000"),
                "Directory cap hidden");
            var deep = source.Folder("Deep", 0);
            var current = deep;
            // 65 nested levels with a file at the bottom must hit the depth cap, reported in the
            // note.
            for (var i = 0; i < 65; i++)
                Directory.CreateDirectory(current = Path.Combine(current, "d"));
            source.File(current, "old.txt", 31, "fixture data");
            var depth = cck(source, deep);
            Require(!depth.Complete && !depth.CanQuarantine && depth.Note.Contains("głębokości"),
                "Depth cap hidden");
        }
        internal void jqn()
        {
            var source = new LeftoverFixture(directory);
            // A token cancelled before ReadAsync must cause OperationCanceledException before any
            // registry scope is read, so ScopeCalls stays at zero.
            using var cancellation = new CancellationTokenSource();
            cancellation.Cancel();
            try
            {
                source.Scanner().ReadAsync(cancellation.Token).GetAwaiter().GetResult();
                throw new Exception("Precancel read completed");
            }
            catch (OperationCanceledException) { }
            Require(source.Apps.ScopeCalls == 0, "Precancel scan read registry");
            var folder = source.Folder("Review", 0);
            var file = source.File(folder, "old.txt", 31, "fixture data");
            using var during = new CancellationTokenSource();
            // The second token is cancelled from inside the attribute reader when the file is
            // reached, so PreviewAsync must notice the cancellation mid-scan and throw instead of
            // finishing.
            var scanner = source.Scanner(path =>
            {
                if (path == file) during.Cancel();
                return File.GetAttributes(path);
            });
            try
            {
                scanner.PreviewAsync(source.Row(folder), during.Token).GetAwaiter().GetResult();
                throw new Exception("Midcancel preview completed");
            }
            catch (OperationCanceledException) { }
        }
    }
}
