using System;
using System.IO;
using System.Reflection;

namespace TorriZo {
    /// <summary>
    /// The start of JaltetoUpdater.exe. Enable-Jalteto-Updates.cmd runs --install, and the enabled
    /// Play-Jalteto.bat runs --play, in the game folder that the program sits in.
    /// </summary>
    internal static class JaltetoUpdater {
        // The production update server. The environment variable JALTETO_UPDATE_SERVER points the
        // updater at another one.
        private const string Server = "https://updates.jalteto.invalid/third-job/";
        private static int Main(string[] args) {
            try {
                string self = Assembly.GetExecutingAssembly().Location;
                if (args.Length == 2 && args[0] == "--install") {
                    new UpdateStore(args[1], Release.Read).Install(self);
                    return 0;
                }
                if (args.Length != 1 || (args[0] != "--play" && args[0] != "--update"))
                    throw new ArgumentException("Open Enable-Jalteto-Updates.cmd or Play-Jalteto.bat.");
                Transfer transfer = new Transfer(new Uri(Environment.GetEnvironmentVariable("JALTETO_UPDATE_SERVER") ?? Server));
                new UpdateStore(Path.GetDirectoryName(self), Release.Read).Run(transfer.Manifest, transfer.Blob, args[0] == "--play");
                return 0;
            } catch (Exception exception) {
                Console.Error.WriteLine("Jalteto updater stopped. " + exception.Message);
                return 1;
            }
        }
    }
}
