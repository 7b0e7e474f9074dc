/*
 * Tests TorriZo's Release parsing and ordering directly, and the installed JaltetoUpdater.exe end
 * to end against a local update server: --install enables it, --play updates then starts the stub
 * engine, and --update only updates. Releases come from PublishEdited, which edits a copy of the
 * stub game. The updater keeps the manifest it applied as .torrizo/verified.json and journals
 * replacements in .torrizo/transaction. The tests check both printed messages and resulting bytes:
 * refused or unreachable updates must leave files unchanged, and an interrupted journal is undone
 * or completed on the next run.
 */
using System.IO;
using System.Linq;
using System.Text;
using TorriZo;
using Xunit;

namespace Tests {
    public class UpdaterTests {
        /// <summary>
        /// Every published release rewrites this file, so its text tells which release is
        /// installed.
        /// </summary>
        static readonly string Config = "data/Config/config.pk";

        [Fact]
        public void EnableWritesTheUpdaterAndLauncherOnceAndRefusesOtherArguments() {
            // With no arguments the updater only prints where to start and exits with code 1.
            Assert.Contains("Open Enable-Jalteto-Updates.cmd or Play-Jalteto.bat.", Game.Run("JaltetoUpdater.exe", "").Item2);
            Assert.Equal(1, Game.Run("JaltetoUpdater.exe", "").Item1);
            string game = Game.Copy();
            var first = Game.Run("JaltetoUpdater.exe", "--install " + game);
            Assert.Contains("Updates are enabled.", first.Item2);
            Assert.Equal(Game.Resource("enabled-play.bin"), File.ReadAllBytes(Path.Combine(game, "Play-Jalteto.bat")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Game.Bin, "JaltetoUpdater.exe")), File.ReadAllBytes(Path.Combine(game, "JaltetoUpdater.exe")));
            Assert.Equal(Game.Resource("marker.bin"), File.ReadAllBytes(Path.Combine(game, ".torrizo/enabled")));
            Assert.Equal(Game.Resource("old-play.bin"), File.ReadAllBytes(Path.Combine(game, ".torrizo/original-play.bat")));
            // A second install on the same folder is detected and reported, not repeated.
            Assert.Contains("Updates are already enabled.", Game.Run("JaltetoUpdater.exe", "--install " + game).Item2);
        }

        [Fact]
        public void ReleaseRefusesChangedPayloadsUnsafePathsAndVersionZero() {
            // The expected sha256 is produced by Release.Hash itself, so the test depends on no
            // fixed digest string.
            string hash = Release.Hash(new byte[] { 1 });
            // A null file entry means the release removes that file.
            string payload = "{\"version\":2,\"files\":{\"data/a.pk\":{\"size\":1,\"sha256\":\"" + hash + "\"},\"old.pk\":null}}";
            Release release = Release.Read(Game.Envelope(payload));
            Assert.Equal(2, release.Version);
            // Looking up "DATA/A.PK" finds "data/a.pk", so Plan keys compare without regard to
            // case.
            Assert.Equal(hash, release.Plan["DATA/A.PK"].Hash);
            Assert.Null(release.Plan["old.pk"]);
            // The signature covers the original payload while the served payload says size 2, so
            // verification must fail.
            Assert.Throws<InvalidDataException>(() => Release.Read(Game.Envelope(payload.Replace("\"size\":1", "\"size\":2"), payload)));
            // A parent-directory step, a backslash separator (the JSON escape decodes to one
            // backslash) and version 0 are each refused even when correctly signed.
            Assert.Throws<InvalidDataException>(() => Release.Read(Game.Envelope(payload.Replace("data/a.pk", "../a.pk"))));
            Assert.Throws<InvalidDataException>(() => Release.Read(Game.Envelope(payload.Replace("data/a.pk", "data\\\\a.pk"))));
            Assert.Throws<InvalidDataException>(() => Release.Read(Game.Envelope("{\"version\":0,\"files\":{}}")));
        }

        [Fact]
        public void VerifySuccessorRefusesOlderAndDifferentSameVersionReleases() {
            Release one = Release.Read(Game.Envelope("{\"version\":1,\"files\":{}}")), two = Release.Read(Game.Envelope("{\"version\":2,\"files\":{}}"));
            Release.VerifySuccessor(one, two);
            Assert.Throws<InvalidDataException>(() => Release.VerifySuccessor(two, one));
            // Reordering the same fields at the same version counts as a different release, so the
            // same-version check does not compare the parsed content.
            Assert.Throws<InvalidDataException>(() => Release.VerifySuccessor(one, Release.Read(Game.Envelope("{\"files\":{},\"version\":1}"))));
        }

        /// <summary>
        /// The exit code is dropped, and callers check only the combined text.
        /// </summary>
        static string Updater(string game, string mode, string server) { return Game.Run(Path.Combine(game, "JaltetoUpdater.exe"), mode, server).Item2; }

        /// <summary>A release that changes config.pk, adds data/new.pk and removes e.pk.</summary>
        static void PublishEdited(Server server, int version) {
            string tree = Game.Copy();
            File.WriteAllText(Path.Combine(tree, Config), "config of release " + version);
            File.WriteAllText(Path.Combine(tree, "data/new.pk"), "added");
            File.Delete(Path.Combine(tree, "data/HyperText/e/e.pk"));
            server.Publish(tree, version);
        }

        [Fact]
        public void PlayAppliesANewerReleaseAndStartsTheGameThenFindsNothingNewer() {
            string game = Game.Enabled();
            using (Server server = new Server()) {
                PublishEdited(server, 1);
                // On a newly enabled folder, --play downloads and applies release 1, then the stub
                // engine prints the arguments it was started with.
                string output = Updater(game, "--play", server.Address);
                Assert.Contains("Downloading changed game files...", output);
                Assert.Contains("Verified update version 1.", output);
                Assert.Contains("engine.exe started with: /load english", output);
                Assert.Equal("config of release 1", File.ReadAllText(Path.Combine(game, Config)));
                Assert.Equal("added", File.ReadAllText(Path.Combine(game, "data/new.pk")));
                Assert.False(File.Exists(Path.Combine(game, "data/HyperText/e/e.pk")));
                // The receipt is a byte-for-byte copy of the server's signed manifest.
                Assert.Equal(File.ReadAllBytes(Path.Combine(server.Folder, "windows.json")), File.ReadAllBytes(Path.Combine(game, ".torrizo/verified.json")));
                // The second run finds the same version and applies nothing, but still starts the
                // game.
                output = Updater(game, "--play", server.Address);
                Assert.DoesNotContain("Applying", output);
                Assert.Contains("engine.exe started with: /load english", output);
            }
        }

        [Fact]
        public void AnUnreachableServerStartsTheGameOnPlayAndFailsUpdate() {
            // No server is started on the free port, so connections are refused.
            string game = Game.Enabled(), server = "http://127.0.0.1:" + Game.FreePort() + "/";
            string output = Updater(game, "--play", server);
            Assert.Contains("Update unavailable. Continuing with the last verified files.", output);
            Assert.Contains("engine.exe started with: /load english", output);
            // --play carries on without the update, but --update reports the failure with exit
            // code 1 after confirming the installed files.
            var update = Game.Run(Path.Combine(game, "JaltetoUpdater.exe"), "--update", server);
            Assert.Equal(1, update.Item1);
            Assert.Contains("Installed files are coherent.", update.Item2);
        }

        [Fact]
        public void RefusedReleasesLeaveTheFolderAsItWas() {
            string game = Game.Enabled();
            using (Server server = new Server()) {
                PublishEdited(server, 1);
                // Picks the largest served blob to corrupt.
                string manifest = Path.Combine(server.Folder, "windows.json"), blob = Directory.GetFiles(Path.Combine(server.Folder, "files")).OrderBy(x => new FileInfo(x).Length).Last();
                byte[] signed = File.ReadAllBytes(manifest), served = File.ReadAllBytes(blob);
                // Flipping the low bit of every byte keeps the size but breaks the content's hash,
                // so the update must fail.
                File.WriteAllBytes(blob, served.Select(x => (byte)(x ^ 1)).ToArray());
                Assert.Equal(1, Game.Run(Path.Combine(game, "JaltetoUpdater.exe"), "--update", server.Address).Item1);
                File.WriteAllBytes(blob, served);
                string text = Encoding.ASCII.GetString(signed);
                // 14 is the length of "signature": " in the server's output, which has a space
                // after the colon, so flip indexes the first base64 character of the signature.
                int flip = text.IndexOf("\"signature\": \"") + 14;
                File.WriteAllText(manifest, text.Substring(0, flip) + (text[flip] == 'A' ? 'B' : 'A') + text.Substring(flip + 1));
                Assert.Contains("signature", Updater(game, "--update", server.Address));
                Assert.Equal(File.ReadAllBytes(Path.Combine(Game.Repo, "stubs/game", Config)), File.ReadAllBytes(Path.Combine(game, Config)));
                // Neither refusal left a journal or any file of the release behind.
                Assert.False(Directory.Exists(Path.Combine(game, ".torrizo/transaction")) || File.Exists(Path.Combine(game, "data/new.pk")));
                PublishEdited(server, 2);
                Assert.Contains("Verified update version 2.", Updater(game, "--update", server.Address));
                // Republishing release 1 after 2 is applied must be refused as older, keeping
                // release 2's config.
                PublishEdited(server, 1);
                Assert.Contains("older", Updater(game, "--update", server.Address));
                Assert.Equal("config of release 2", File.ReadAllText(Path.Combine(game, Config)));
            }
        }

        /// <summary>
        /// The journal of an update to a release changing config.pk, stopped after its commit point
        /// with config.pk already replaced.
        /// </summary>
        static string Interrupted(out byte[] next) {
            // Builds by hand the state of a half-done update: before-0 holds the stub config,
            // after-0 and the live config hold the new bytes, and next.json holds the envelope
            // being applied.
            string game = Game.Enabled(), journal = Path.Combine(game, ".torrizo/transaction");
            byte[] after = Encoding.ASCII.GetBytes("config of release 1");
            // The envelope is version 1, and its one file is config.pk with the new bytes' size
            // and hash.
            next = Game.Envelope("{\"version\":1,\"files\":{\"" + Config + "\":{\"size\":" + after.Length + ",\"sha256\":\"" + Release.Hash(after) + "\"}}}");
            Directory.CreateDirectory(journal);
            File.Copy(Path.Combine(game, Config), Path.Combine(journal, "before-0"));
            File.WriteAllBytes(Path.Combine(journal, "after-0"), after);
            File.WriteAllBytes(Path.Combine(journal, "next.json"), next);
            File.WriteAllBytes(Path.Combine(game, Config), after);
            return game;
        }

        [Fact]
        public void AnInterruptedUpdateIsRolledBackOrCompletedWhenTheReceiptNamesIt() {
            byte[] next;
            string unreachable = "http://127.0.0.1:" + Game.FreePort() + "/", game = Interrupted(out next);
            // With the receipt not naming the journal's release, the update is undone even though
            // the server is unreachable, and the game still starts.
            Assert.Contains("engine.exe started with", Updater(game, "--play", unreachable));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Game.Repo, "stubs/game", Config)), File.ReadAllBytes(Path.Combine(game, Config)));
            Assert.False(Directory.Exists(Path.Combine(game, ".torrizo/transaction")));
            game = Interrupted(out next);
            // Once the receipt equals next.json, the same journal is completed instead, so
            // config.pk keeps release 1's text.
            File.WriteAllBytes(Path.Combine(game, ".torrizo/verified.json"), next);
            Assert.Contains("engine.exe started with", Updater(game, "--play", unreachable));
            Assert.Equal("config of release 1", File.ReadAllText(Path.Combine(game, Config)));
            Assert.False(Directory.Exists(Path.Combine(game, ".torrizo/transaction")));
        }

        [Fact]
        public void PlayInAFolderNeverEnabledIsRefused() {
            string game = Game.Copy();
            // The updater is copied in without --install, so the folder has no enabled marker.
            File.Copy(Path.Combine(Game.Bin, "JaltetoUpdater.exe"), Path.Combine(game, "JaltetoUpdater.exe"));
            // With no server argument, the child only sees whatever JALTETO_UPDATE_SERVER the test
            // process has.
            var run = Game.Run(Path.Combine(game, "JaltetoUpdater.exe"), "--play");
            Assert.Equal(1, run.Item1);
            Assert.Contains("Run Enable-Jalteto-Updates.cmd first.", run.Item2);
        }
    }
}
