/*
 * Runs the built updater as a separate mono process against a fresh temporary folder that holds a
 * target app folder and a staging folder. Each test writes small text files into both with Put,
 * runs RunUpdater with arguments built by Args, and then checks the target's files, the staging
 * folder and the updater's log. The tests expect exit code 0 after a full apply, 1 after a failed
 * apply that was rolled back, 2 for bad arguments and 3 when staging lacks the program exe.
 */
using System.Diagnostics;

namespace MoistureLinkNeo.Tests
{
    /// <summary>Job 17: the built MLN-Updater.exe, run with mono as its own process.</summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
        /// root folder and tests never share files.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "mln-upd-" + Guid.NewGuid().ToString("N"));
        string Target => Path.Combine(_root, "app");
        string Stage => Path.Combine(_root, "staging-v9.0.0");
        string LogPath => Path.Combine(_root, "logs", "updater.log");

        public UpdaterTests() { Directory.CreateDirectory(Target); Directory.CreateDirectory(Stage); }
        /// <summary>
        /// Errors while deleting are ignored, so cleanup never changes a test's result.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

        static void Put(string dir, string rel, string text)
        {
            var p = Path.Combine(dir, rel);
            // Creates any parent folders first, so nested paths such as lang/new.txt can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
        }
        string Read(string rel) => File.ReadAllText(Path.Combine(Target, rel));

        /// <summary>Runs MLN-Updater.exe from the test output folder; returns its exit code.</summary>
        public static int RunUpdater(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MLN-Updater.exe");
            // Each argument is wrapped in double quotes, so a temporary path that contains spaces
            // still reaches the updater as a single argument.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi);
            // With a 25-second limit, a hung updater fails the test instead of blocking the run.
            Assert.True(p.WaitForExit(25000), "MLN-Updater did not finish");
            return p.ExitCode;
        }

        /// <summary>
        /// Passing another exeName points --exe at a file that staging does not bring, which the
        /// rollback test uses to force a failure after the apply.
        /// </summary>
        string[] Args(string exeName = "MoistureLinkNeo.exe") => new[] { "--target", Target, "--stage", Stage,
            "--exe", Path.Combine(Target, exeName), "--log", LogPath, "--norestart" };

        [Fact]
        public void AppliesStagedUpdateAfterTheProgramExits()
        {
            Put(Target, "MoistureLinkNeo.exe", "old exe"); Put(Target, "a.dll", "old a");
            Put(Target, "keep.txt", "keep"); Put(Target, "MLN-Updater.exe", "running updater");
            Put(Stage, "MoistureLinkNeo.exe", "new exe"); Put(Stage, "a.dll", "new a");
            Put(Stage, Path.Combine("lang", "new.txt"), "added");
            // Never applied: the updater itself and ".new" leftovers.
            Put(Stage, "MLN-Updater.exe", "staged updater"); Put(Stage, "b.dll.new", "temp");
            // The program has already ended. (Mono's WaitForExit does not wait for a process that
            // is not its child: it returns false at once and the updater goes ahead.)
            using var prog = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            prog.WaitForExit();

            // Passing the pid of a process that has already ended makes the updater go through its
            // wait step, which is why the log should contain "main process already exited".
            Assert.Equal(0, RunUpdater(Args().Concat(new[] { "--pid", prog.Id.ToString() }).ToArray()));

            Assert.Equal("new exe", Read("MoistureLinkNeo.exe"));
            Assert.Equal("new a", Read("a.dll"));
            Assert.Equal("added", Read(Path.Combine("lang", "new.txt")));
            Assert.Equal("keep", Read("keep.txt"));
            // The updater file in the target keeps its old text, so the staged copy of the updater
            // was skipped.
            Assert.Equal("running updater", Read("MLN-Updater.exe"));
            Assert.False(File.Exists(Path.Combine(Target, "b.dll")) || File.Exists(Path.Combine(Target, "b.dll.new")));
            Assert.False(Directory.Exists(Path.Combine(Target, "_update_backup")));
            // After a successful apply, the staging folder is gone along with the backup folder.
            Assert.False(Directory.Exists(Stage));
            var log = File.ReadAllText(LogPath);
            Assert.Contains("main process already exited", log);
            Assert.Contains("UPDATE OK (--norestart", log);
        }

        [Fact]
        public void FailurePartWayRollsBack()
        {
            Put(Target, "MoistureLinkNeo.exe", "old exe"); Put(Target, "a.dll", "old a");
            // A folder where the update brings a file: replacing it fails. Being in a sub-folder,
            // it comes after the top-level files, so those are already applied when it fails.
            Directory.CreateDirectory(Path.Combine(Target, "zz", "blocker"));
            Put(Stage, "MoistureLinkNeo.exe", "new exe"); Put(Stage, "a.dll", "new a"); Put(Stage, "added.txt", "added");
            // The staged file zz/blocker has the same path as the folder created above, so
            // replacing it fails.
            Put(Stage, Path.Combine("zz", "blocker"), "file");

            Assert.Equal(1, RunUpdater(Args()));

            var log = File.ReadAllText(LogPath);
            Assert.Contains("applied a.dll", log);
            Assert.Contains("restored a.dll", log);
            Assert.Contains("--- rollback done ---", log);
            Assert.Equal("old exe", Read("MoistureLinkNeo.exe"));
            Assert.Equal("old a", Read("a.dll"));
            Assert.False(File.Exists(Path.Combine(Target, "added.txt")));
            Assert.True(Directory.Exists(Path.Combine(Target, "zz", "blocker")));
            Assert.True(File.Exists(Path.Combine(Stage, "MoistureLinkNeo.exe")), "staging is kept after a failure");

            // The exe named by --exe missing after the apply is a failure too: all is undone.
            Put(Stage, Path.Combine("zz", "blocker"), "file");
            // Removing the blocker leaves the missing Other.exe as the only cause of failure in
            // the second run.
            Directory.Delete(Path.Combine(Target, "zz"), true);
            Assert.Equal(1, RunUpdater(Args("Other.exe")));
            Assert.Equal("old exe", Read("MoistureLinkNeo.exe"));
            // The zz/blocker file applied in the second run must be removed again by the rollback.
            Assert.False(File.Exists(Path.Combine(Target, "zz", "blocker")));
        }

        [Fact]
        public void RefusesBadArgumentsAndStagingWithoutTheProgram()
        {
            // With only --log given, the required arguments are missing.
            Assert.Equal(2, RunUpdater("--log", LogPath));
            // The target folder does not exist; in the next call, --exe has no value after it.
            Assert.Equal(2, RunUpdater("--target", Path.Combine(_root, "none"), "--stage", Stage, "--exe", "x", "--log", LogPath));
            Assert.Equal(2, RunUpdater("--target", Target, "--stage", Stage, "--log", LogPath, "--exe"));
            Put(Target, "MoistureLinkNeo.exe", "old exe");
            Put(Stage, "a.dll", "new a");
            // Staging has a.dll but no MoistureLinkNeo.exe, so the updater refuses before applying
            // anything.
            Assert.Equal(3, RunUpdater(Args()));
            Assert.Equal("old exe", Read("MoistureLinkNeo.exe"));
            Assert.False(File.Exists(Path.Combine(Target, "a.dll")));
            Assert.Contains("ERROR: staging missing MoistureLinkNeo.exe", File.ReadAllText(LogPath));
        }
    }
}
