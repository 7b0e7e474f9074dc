using System.IO;
using System.Linq;
using System.Text;
using TorriZo;
using Xunit;

namespace Tests {
    public class UpdaterTests {
        static readonly string Config = "data/Config/config.pk";

        [Fact]
        public void EnableWritesTheUpdaterAndLauncherOnceAndRefusesOtherArguments() {
            Assert.Contains("Open Enable-Jalteto-Updates.cmd or Play-Jalteto.bat.", Game.Run("JaltetoUpdater.exe", "").Item2);
            Assert.Equal(1, Game.Run("JaltetoUpdater.exe", "").Item1);
            string game = Game.Copy();
            var first = Game.Run("JaltetoUpdater.exe", "--install " + game);
            Assert.Contains("Updates are enabled.", first.Item2);
            Assert.Equal(Game.Resource("enabled-play.bin"), File.ReadAllBytes(Path.Combine(game, "Play-Jalteto.bat")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Game.Bin, "JaltetoUpdater.exe")), File.ReadAllBytes(Path.Combine(game, "JaltetoUpdater.exe")));
            Assert.Equal(Game.Resource("marker.bin"), File.ReadAllBytes(Path.Combine(game, ".torrizo/enabled")));
            Assert.Equal(Game.Resource("old-play.bin"), File.ReadAllBytes(Path.Combine(game, ".torrizo/original-play.bat")));
            Assert.Contains("Updates are already enabled.", Game.Run("JaltetoUpdater.exe", "--install " + game).Item2);
        }

        [Fact]
        public void ReleaseRefusesChangedPayloadsUnsafePathsAndVersionZero() {
            string hash = Release.Hash(new byte[] { 1 });
            string payload = "{\"version\":2,\"files\":{\"data/a.pk\":{\"size\":1,\"sha256\":\"" + hash + "\"},\"old.pk\":null}}";
            Release release = Release.Read(Game.Envelope(payload));
            Assert.Equal(2, release.Version);
            Assert.Equal(hash, release.Plan["DATA/A.PK"].Hash);
            Assert.Null(release.Plan["old.pk"]);
            Assert.Throws<InvalidDataException>(() => Release.Read(Game.Envelope(payload.Replace("\"size\":1", "\"size\":2"), payload)));
            Assert.Throws<InvalidDataException>(() => Release.Read(Game.Envelope(payload.Replace("data/a.pk", "../a.pk"))));
            Assert.Throws<InvalidDataException>(() => Release.Read(Game.Envelope(payload.Replace("data/a.pk", "data\\\\a.pk"))));
            Assert.Throws<InvalidDataException>(() => Release.Read(Game.Envelope("{\"version\":0,\"files\":{}}")));
        }

        [Fact]
        public void VerifySuccessorRefusesOlderAndDifferentSameVersionReleases() {
            Release one = Release.Read(Game.Envelope("{\"version\":1,\"files\":{}}")), two = Release.Read(Game.Envelope("{\"version\":2,\"files\":{}}"));
            Release.VerifySuccessor(one, two);
            Assert.Throws<InvalidDataException>(() => Release.VerifySuccessor(two, one));
            Assert.Throws<InvalidDataException>(() => Release.VerifySuccessor(one, Release.Read(Game.Envelope("{\"files\":{},\"version\":1}"))));
        }
    }
}
