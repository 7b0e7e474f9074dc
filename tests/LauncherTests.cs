/*
 * Drives InstallLauncher.exe with --install and --rollback over copies of the stub game folder,
 * and checks the five launcher files byte for byte against resources. Install writes which
 * starting state it found (stock, bootstrap or full) into a record file, and rollback must bring
 * back exactly the files present before install. The tests also cover a folder whose install
 * stopped after writing its record, a folder already current, and refusals for an edited launcher,
 * a missing record, and a folder that has received a signed game update.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests {
    public class LauncherTests {
        /// <summary>
        /// Tests read this record's text to see which lane install took, and delete its folder to
        /// leave only the installed files behind.
        /// </summary>
        const string Record = ".jalteto-launcher-progress-20261116/preimage-v1.txt";
        /// <summary>
        /// The order here is the order of Files' result, and the expected array in
        /// InstallThenRestoreGivesBackTheStockFolder follows it.
        /// </summary>
        static readonly string[] Launcher = { "Play-Jalteto.bat", "Start-Jalteto.bat", "JaltetoUpdater.exe", ".torrizo/enabled", ".torrizo/original-play.bat" };

        static Tuple<int, string> Setup(string mode, string game) { return Game.Run("InstallLauncher.exe", mode + " " + game); }

        /// <summary>The launcher files of a folder, null where absent.</summary>
        static byte[][] Files(string game) { return Launcher.Select(x => File.Exists(Path.Combine(game, x)) ? File.ReadAllBytes(Path.Combine(game, x)) : null).ToArray(); }

        static void Write(string game, string relative, string resource) { File.WriteAllBytes(Path.Combine(game, relative), Game.Resource(resource)); }

        [Fact]
        public void InstallThenRestoreGivesBackTheStockFolder() {
            string game = Game.Copy();
            byte[][] stock = Files(game);
            Assert.Contains("Launcher installed.", Setup("--install", game).Item2);
            // After install, the updater in the folder is an exact copy of the built one, and the
            // other four files match their resources.
            Assert.Equal(new[] { Game.Resource("enabled-play.bin"), Game.Resource("new-start.bin"), File.ReadAllBytes(Path.Combine(Game.Bin, "JaltetoUpdater.exe")), Game.Resource("marker.bin"), Game.Resource("old-play.bin") }, Files(game));
            Assert.Equal("stock", File.ReadAllText(Path.Combine(game, Record)));
            Assert.Contains("Previous launcher restored.", Setup("--rollback", game).Item2);
            Assert.Equal(stock, Files(game));
        }

        [Fact]
        public void BootstrapAndFullLanesGoToCurrentAndBack() {
            // The bootstrap lane has no Start-Jalteto.bat, and the full lane has an old one. Both
            // start from the earlier updater files written from resources.
            foreach (bool full in new[] { false, true }) {
                string game = Game.Copy();
                Directory.CreateDirectory(Path.Combine(game, ".torrizo"));
                Write(game, ".torrizo/enabled", "marker.bin");
                Write(game, ".torrizo/original-play.bat", "old-play.bin");
                Write(game, "Play-Jalteto.bat", "enabled-play.bin");
                Write(game, "JaltetoUpdater.exe", "old-updater.bin");
                if (full) Write(game, "Start-Jalteto.bat", "old-start.bin");
                // Captured after setup, so rollback must return to this pre-install state and not
                // to the stock folder.
                byte[][] before = Files(game);
                Assert.Equal(0, Setup("--install", game).Item1);
                Assert.Equal(Game.Resource("new-start.bin"), File.ReadAllBytes(Path.Combine(game, "Start-Jalteto.bat")));
                Assert.Equal(full ? "full" : "bootstrap", File.ReadAllText(Path.Combine(game, Record)));
                Assert.Equal(0, Setup("--rollback", game).Item1);
                Assert.Equal(before, Files(game));
            }
        }

        [Fact]
        public void ACurrentFolderIsReportedAsInstalledAndAStoppedRunFinishes() {
            string game = Game.Copy();
            Directory.CreateDirectory(Path.Combine(game, ".torrizo"));
            // The record and markers exist while Play-Jalteto.bat is still stock, as if an earlier
            // install had stopped midway; install finishes it.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, Record)));
            File.WriteAllText(Path.Combine(game, Record), "stock");
            Write(game, ".torrizo/original-play.bat", "old-play.bin");
            Write(game, ".torrizo/enabled", "marker.bin");
            Assert.Contains("Launcher installed.", Setup("--install", game).Item2);
            Assert.Equal(Game.Resource("enabled-play.bin"), File.ReadAllBytes(Path.Combine(game, "Play-Jalteto.bat")));
            // With the record gone and every file current, a second install reports the launcher
            // as already installed instead of refusing the folder.
            Directory.Delete(Path.GetDirectoryName(Path.Combine(game, Record)), true);
            Assert.Contains("The updated launcher is already installed.", Setup("--install", game).Item2);
        }

        [Fact]
        public void UnknownFoldersMissingRecordsAndUpdatedStockFoldersAreRefused() {
            string game = Game.Copy();
            // One appended line makes the launcher unknown.
            File.AppendAllText(Path.Combine(game, "Play-Jalteto.bat"), "rem edited\r\n");
            var run = Setup("--install", game);
            Assert.Equal(1, run.Item1);
            Assert.Contains("does not match an official supported Third Job release", run.Item2);
            // Only the stock entries remain, so a refused install created nothing. Ordinal order
            // puts the capital P before lowercase data.
            Assert.Equal(new[] { "Play-Jalteto.bat", "data", "engine.exe" }, Directory.GetFileSystemEntries(game).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            game = Game.Copy();
            // A copy never installed has no record, so rollback cannot proceed.
            Assert.Contains("no previous-launcher record", Setup("--rollback", game).Item2);
            Assert.Equal(0, Setup("--install", game).Item1);
            // A signed verified.json, even for version 1 with no files, counts as a received game
            // update and blocks rollback with exit code 1.
            File.WriteAllBytes(Path.Combine(game, ".torrizo/verified.json"), Game.Envelope("{\"version\":1,\"files\":{}}"));
            run = Setup("--rollback", game);
            Assert.Equal(1, run.Item1);
            Assert.Contains("has received a signed game update", run.Item2);
        }
    }
}
