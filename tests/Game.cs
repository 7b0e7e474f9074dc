/*
 * Test helpers that make throwaway copies of the stub game folder, run the built programs under
 * mono through the stubs/on-ntfs wrapper, sign release envelopes with the stubs key, and start
 * stubs/update-server.py on a free loopback port. A test usually calls Copy or Enabled first. It
 * then calls Run on the game folder's updater, passing a Server's Address, which reaches the child
 * through the JALTETO_UPDATE_SERVER environment variable. Copied folders and server folders are
 * never deleted, so they stay in the temp directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests {
    /// <summary>
    /// Copies of stubs/game, the two programs run under mono through the NTFS stand-in, and the
    /// stand-in update server.
    /// </summary>
    static class Game {
        /// <summary>
        /// Climbs four levels from the test output directory to the repository root, and stubs and
        /// resources are resolved against it, so the depth of the build output folder matters.
        /// </summary>
        internal static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        internal static string Copy() {
            // A fresh GUID in the name keeps every copy apart, so no two tests share a folder.
            string folder = Path.Combine(Path.GetTempPath(), "jalteto-" + Guid.NewGuid().ToString("N"));
            // The target does not exist yet, so cp -r creates it as a copy of stubs/game rather
            // than nesting stubs/game inside it.
            using (Process copy = Process.Start(Info("cp", "-r " + Path.Combine(Repo, "stubs/game") + " " + folder))) copy.WaitForExit();
            return folder;
        }

        /// <summary>
        /// The assertion fails the calling test outright if enabling the updater exits with a
        /// nonzero code.
        /// </summary>
        internal static string Enabled() {
            string folder = Copy();
            Assert.Equal(0, Run("JaltetoUpdater.exe", "--install " + folder).Item1);
            return folder;
        }

        /// <summary>Runs a program of the test's folder, or of a game folder, and gives its exit code and output.</summary>
        internal static Tuple<int, string> Run(string program, string arguments, string server = null) {
            // The command is always "stubs/on-ntfs mono <Bin>/<program> <arguments>". Path.Combine
            // returns program unchanged when it is already rooted, which is how tests run the copy
            // of JaltetoUpdater.exe inside a game folder.
            ProcessStartInfo start = Info(Path.Combine(Repo, "stubs/on-ntfs"), "mono " + Path.Combine(Bin, program) + " " + arguments);
            // With no server, the variable is whatever the test process itself inherited.
            if (server != null) start.EnvironmentVariables["JALTETO_UPDATE_SERVER"] = server;
            using (Process process = Process.Start(start)) {
                string error = null;
                // Standard error is drained on its own thread while standard output is read here,
                // because reading one pipe to the end while the child blocks on the other, full
                // pipe would hang both processes.
                Thread reader = new Thread(() => error = process.StandardError.ReadToEnd());
                reader.Start();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Join makes sure error has been assigned before use. Output and error are joined,
                // stdout first, so tests search one text without caring which stream carried a
                // message.
                reader.Join();
                return Tuple.Create(process.ExitCode, output + error);
            }
        }

        static ProcessStartInfo Info(string file, string arguments) {
            return new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        }

        /// <summary>
        /// Resources hold the expected byte images of launcher files, and tests compare them whole
        /// against what the programs wrote.
        /// </summary>
        internal static byte[] Resource(string name) { return File.ReadAllBytes(Path.Combine(Repo, "resources", name)); }

        /// <summary>A release envelope whose signature, by the stand-in key, is over signed rather than payload when given.</summary>
        internal static byte[] Envelope(string payload, string signed = null) {
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider()) {
                // Only the second line of stubs/release-key.xml is parsed as the RSA key XML.
                key.FromXmlString(File.ReadAllLines(Path.Combine(Repo, "stubs/release-key.xml"))[1]);
                // The signature is PKCS#1 v1.5 over SHA-256 of the UTF-8 bytes of signed, or of
                // payload when signed is null. Passing a different signed text is how tests
                // produce a payload that does not match its signature.
                byte[] signature = key.SignData(Encoding.UTF8.GetBytes(signed ?? payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Both fields are base64, so building the JSON by concatenation needs no escaping.
                return Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}");
            }
        }

        /// <summary>
        /// Port 0 makes the system pick a free port, which is released again at once. Tests also
        /// use it with no server started to get an address where nothing listens.
        /// </summary>
        internal static int FreePort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>stubs/update-server.py publishing into a folder of its own and serving it on 127.0.0.1.</summary>
    sealed class Server : IDisposable {
        /// <summary>
        /// Publish writes releases here and the server serves this folder, which tests inspect
        /// directly for windows.json and the files blobs.
        /// </summary>
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "jalteto-server-" + Guid.NewGuid().ToString("N"));
        internal readonly string Address;
        readonly Process process;

        internal Server() {
            int port = Game.FreePort();
            Address = "http://127.0.0.1:" + port + "/";
            Directory.CreateDirectory(Folder);
            process = Process.Start(new ProcessStartInfo("python3", Script + " serve " + Folder + " " + port) { UseShellExecute = false });
            for (int tries = 0; ; tries++) {
                // Polls with a TCP connect every 100 ms until the server accepts. After 100 caught
                // failures the filter turns false and the eleventh-second SocketException
                // propagates out of the constructor.
                try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            }
        }

        static string Script { get { return Path.Combine(Game.Repo, "stubs/update-server.py"); } }

        /// <summary>Publishes the game folder tree, less its launcher, as the given release.</summary>
        internal void Publish(string tree, int version) {
            // Deletes the launcher from the tree passed in, so callers must hand in a throwaway
            // copy.
            File.Delete(Path.Combine(tree, "Play-Jalteto.bat"));
            using (Process publish = Process.Start(new ProcessStartInfo("python3", Script + " publish " + tree + " " + version + " " + Folder) { UseShellExecute = false })) {
                publish.WaitForExit();
                // A failed publish throws here instead of leaving a test to fail later against a
                // stale release.
                if (publish.ExitCode != 0) throw new Exception("publish failed");
            }
        }

        /// <summary>
        /// Kills only the server process. Folder stays on disk.
        /// </summary>
        public void Dispose() { process.Kill(); process.Dispose(); }
    }
}
