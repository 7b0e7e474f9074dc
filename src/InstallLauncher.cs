/*
 * Installs or rolls back a game launcher in a chosen folder by swapping a fixed set of files for
 * bytes embedded as resources. Main reads the mode and folder, Run takes a named mutex for that
 * folder, and RunLocked learns the folder's starting state either from a saved record or by
 * comparing files with known contents. Changes lists each file's before and after bytes for that
 * state. CheckKnown requires every file to hold one of the two, and Apply moves each file to the
 * target side, in forward order for install and reversed for restore. Each write goes through a
 * temp file and is then read back.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TorriZo {
    internal static class InstallLauncher {
        /// <summary>
        /// One managed file: its path relative to the game folder and its exact contents before and
        /// after install, where null means the file must not exist.
        /// </summary>
        private sealed class Change {
            internal readonly string Relative;
            internal readonly byte[] Before;
            internal readonly byte[] After;
            internal Change(string relative, byte[] before, byte[] after) {
                Relative = relative;
                Before = before;
                After = after;
            }
        }
        /// <summary>
        /// Loaded from embedded resources when the class is initialized; Resource throws
        /// IOException if any one is missing.
        /// </summary>
        private static readonly byte[] OldUpdater = Resource("old-updater.bin");
        private static readonly byte[] NewUpdater = Resource("new-updater.bin");
        private static readonly byte[] OldStart = Resource("old-start.bin");
        private static readonly byte[] NewStart = Resource("new-start.bin");
        private static readonly byte[] OldPlay = Resource("old-play.bin");
        private static readonly byte[] EnabledPlay = Resource("enabled-play.bin");
        private static readonly byte[] Marker = Resource("marker.bin");
        private const string Work = ".torrizo";
        private const string History = ".jalteto-launcher-progress-20261116";
        [STAThread]
        private static int Main(string[] args) {
            try {
                // Only "--install" or "--rollback" is accepted, optionally followed by a folder
                // path; anything else lands in the catch and exits with 1.
                if (args.Length < 1 || args.Length > 2 || (args[0] != "--install" && args[0] != "--rollback"))
                    throw new ArgumentException("Open Install-Jalteto-Launcher.cmd or Restore-Jalteto-Launcher.cmd.");
                bool restore = args[0] == "--rollback";
                // With no path argument the user picks one, and a null result means they
                // cancelled, which ends with exit code 0.
                string selected = args.Length == 2 ? args[1] : Select(restore);
                if (selected == null) return 0;
                // Trailing separators are trimmed so "X\" and "X" give the same root string and
                // therefore the same mutex name in Run.
                Run(Path.GetFullPath(selected).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), restore);
                return 0;
            } catch (Exception exception) {
                Console.Error.WriteLine("Launcher setup stopped. " + exception.Message);
                return 1;
            }
        }
        /// <summary>
        /// Returns the chosen path only when both the folder dialog and the confirmation box end
        /// with OK; otherwise it returns null.
        /// </summary>
        private static string Select(bool restore) {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.Description = "Select your existing official Jalteto V41 Third Job folder containing Play-Jalteto.bat.";
                dialog.ShowNewFolderButton = false;
                if (dialog.ShowDialog() != DialogResult.OK) return null;
                return MessageBox.Show((restore ? "Restore the previous launcher in" : "Install the updated launcher in") + " this folder?\n\n" + dialog.SelectedPath, "Jalteto Launcher Setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
        private static byte[] Resource(string name) {
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (MemoryStream copy = new MemoryStream()) {
                if (source == null) throw new IOException("Missing installer resource " + name);
                source.CopyTo(copy);
                return copy.ToArray();
            }
        }
        /// <summary>
        /// A null expected value means the file must be absent. Otherwise the file must exist, have
        /// exactly expected.Length bytes and match them, and the length check fails fast before any
        /// read.
        /// </summary>
        private static bool Match(string path, byte[] expected) {
            if (!UpdateStore.Inspect(path, false)) return expected == null;
            if (expected == null || new FileInfo(path).Length != expected.Length) return false;
            return UpdateStore.ReadBound(path, expected.Length).SequenceEqual(expected);
        }
        private static void WriteNew(string path, byte[] data) {
            using (FileStream file = UpdateStore.Create(path)) {
                file.Write(data, 0, data.Length);
                file.Flush(true);
            }
        }
        /// <summary>
        /// The temp file sits in the target's directory so the following Replace or Move stays on
        /// one volume.
        /// </summary>
        private static void Save(string path, byte[] data, byte[] expected) {
            string temp = Path.Combine(Path.GetDirectoryName(path), ".launcher-swap-" + Guid.NewGuid().ToString("N"));
            try {
                WriteNew(temp, data);
                // The target is checked again just before the swap. Move is used only when the
                // file must not exist yet, and the finally block removes a leftover temp file
                // after any failure.
                if (!Match(path, expected)) throw new IOException("A setup file changed before replacement. " + path);
                if (expected != null) File.Replace(temp, path, null); else File.Move(temp, path);
            } finally { if (UpdateStore.Inspect(temp, false)) File.Delete(temp); }
        }
        /// <summary>
        /// Classifies the folder by exact contents. Without the work directory only the untouched
        /// "stock" layout is accepted. With it, the enabled Play script must be present, and the
        /// updater and Start script pick "current", "bootstrap" or "full".
        /// </summary>
        private static string Detect(string root, bool initialized) {
            string play = Path.Combine(root, "Play-Jalteto.bat");
            string start = Path.Combine(root, "Start-Jalteto.bat");
            string updater = Path.Combine(root, "JaltetoUpdater.exe");
            if (!initialized && Match(play, OldPlay) && Match(start, null) && Match(updater, null)) return "stock";
            if (initialized && Match(play, EnabledPlay)) {
                if (Match(updater, NewUpdater) && Match(start, NewStart)) return "current";
                if (Match(updater, OldUpdater) && Match(start, null)) return "bootstrap";
                if (Match(updater, OldUpdater) && Match(start, OldStart)) return "full";
            }
            throw new IOException("This folder has a launcher that does not match an official supported Third Job release.");
        }
        /// <summary>
        /// For "full" this yields two entries: updater OldUpdater to NewUpdater and Start OldStart
        /// to NewStart. "stock" adds the two work files and the Play script, for five entries in
        /// all.
        /// </summary>
        private static List<Change> Changes(string lane) {
            List<Change> changes = new List<Change>();
            if (lane == "stock") {
                changes.Add(new Change(Path.Combine(Work, "original-play.bat"), null, OldPlay));
                changes.Add(new Change(Path.Combine(Work, "enabled"), null, Marker));
            }
            changes.Add(new Change("JaltetoUpdater.exe", lane == "stock" ? null : OldUpdater, NewUpdater));
            if (lane == "stock") changes.Add(new Change("Play-Jalteto.bat", OldPlay, EnabledPlay));
            changes.Add(new Change("Start-Jalteto.bat", lane == "full" ? OldStart : null, NewStart));
            return changes;
        }
        private static void CheckTransaction(string work) {
            if (UpdateStore.Inspect(Path.Combine(work, "transaction"), true)) throw new IOException("An in-game update is pending. Finish that update in the current launcher before changing launchers.");
        }
        /// <summary>
        /// Accepting either end lets a run that stopped partway be resumed or reversed, while any
        /// third content stops setup before anything is written.
        /// </summary>
        private static void CheckKnown(string root, List<Change> changes) {
            foreach (Change change in changes) {
                string path = Path.Combine(root, change.Relative);
                if (!Match(path, change.Before) && !Match(path, change.After)) throw new IOException("A launcher file is outside its admitted before/after pair. " + path);
            }
        }
        private static void Apply(string root, List<Change> changes, bool restore, UpdateStore store) {
            foreach (Change change in changes) {
                string path = Path.Combine(root, change.Relative);
                // Restore swaps the roles of the pair, so a file whose Before is null is deleted.
                byte[] wanted = restore ? change.Before : change.After, replaced = restore ? change.After : change.Before;
                // Files already at the target are skipped, which makes a repeated run cheap.
                if (Match(path, wanted)) continue;
                store.DemandGameClosed();
                // Each file is checked against its expected old content right before it is
                // written, and read back afterwards.
                if (!Match(path, replaced)) throw new IOException("A launcher file changed while setup was running. " + path);
                if (wanted == null) File.Delete(path); else Save(path, wanted, replaced);
                if (!Match(path, wanted)) throw new IOException("Launcher file readback differs. " + path);
            }
        }
        private static void Run(string root, bool restore) {
            UpdateStore store = new UpdateStore(root, Release.Read);
            // The mutex name hashes the upper-cased root, so paths that differ only in letter case
            // share one lock.
            using (Mutex mutex = new Mutex(false, "Local\\JaltetoLauncherProgress-" + Release.Hash(Encoding.UTF8.GetBytes(root.ToUpperInvariant())))) {
                bool acquired;
                // WaitOne(0) does not wait. An abandoned mutex still passes ownership to this
                // thread, so it counts as acquired.
                try { acquired = mutex.WaitOne(0); } catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) throw new IOException("Another launcher setup is running for this folder.");
                try { RunLocked(root, restore, store); } finally { mutex.ReleaseMutex(); }
            }
        }
        private static void RunLocked(string root, bool restore, UpdateStore store) {
            string work = Path.Combine(root, Work), directory = Path.Combine(root, History), record = Path.Combine(directory, "preimage-v1.txt");
            bool initialized = UpdateStore.Inspect(work, true);
            bool hasPrevious = UpdateStore.Inspect(directory, true) && UpdateStore.Inspect(record, false);
            if (restore && !hasPrevious) throw new IOException("This folder has no previous-launcher record from this setup.");
            store.DemandGameClosed();
            CheckTransaction(work);
            // An existing record takes priority over detection, so a restore returns to the state
            // seen before the first install. The read is capped at 16 bytes.
            string current = hasPrevious ? Encoding.ASCII.GetString(UpdateStore.ReadBound(record, 16)) : Detect(root, initialized);
            if (current != "stock" && current != "bootstrap" && current != "full" && current != "current") throw new IOException("The previous-launcher record is invalid.");
            if (current != "stock") store.VerifyMarker();
            Release releaseReceipt = store.Installed();
            // Going back to stock is refused once the receipt shows a nonzero release version.
            if (restore && current == "stock" && releaseReceipt.Version != 0) throw new IOException("This installation has received a signed game update. Keep automatic updates enabled so its game files stay intact.");
            Console.WriteLine("Verifying the official game files. Please keep this window open.");
            store.VerifyUpgradeBaseline(releaseReceipt);
            if (current == "current") {
                Console.WriteLine("The updated launcher is already installed. Open Start-Jalteto.bat in your game folder.");
                return;
            }
            List<Change> changes = Changes(current);
            CheckKnown(root, changes);
            // The record is written once, before any launcher file changes, so a later restore
            // knows the starting state even if Apply stops partway.
            if (!hasPrevious) { Directory.CreateDirectory(directory); UpdateStore.Inspect(directory, true); Save(record, Encoding.ASCII.GetBytes(current), null); }
            Console.WriteLine(restore ? "Restoring the previous launcher..." : "Installing the updated launcher...");
            // The checks are repeated while holding the store, because the game, a transaction or
            // the files may have changed since the earlier checks.
            using (store.Acquire(current == "stock")) {
                store.DemandGameClosed();
                CheckTransaction(work);
                Release before = store.Installed();
                if (before.Version != releaseReceipt.Version || before.PayloadHash != releaseReceipt.PayloadHash)
                    throw new IOException("The game updated during launcher setup. Close it completely, then run this setup again.");
                store.VerifyCoherent(before);
                if (current != "stock") store.VerifyMarker();
                CheckKnown(root, changes);
                // Reversed order undoes the steps from last to first, so for stock the work-folder
                // files are deleted only after the scripts and updater are back.
                if (restore) changes.Reverse();
                Apply(root, changes, restore, store);
                Release after = store.Installed();
                if (after.Version != before.Version || after.PayloadHash != before.PayloadHash) throw new IOException("The signed game update receipt changed during launcher setup.");
                // The marker is checked only after an install, since a restore to stock deletes
                // the enabled marker.
                if (!restore) store.VerifyMarker();
                Console.WriteLine(restore ? "Previous launcher restored. Use your previous game shortcut." : "Launcher installed. Open Start-Jalteto.bat in your game folder.");
            }
        }
    }
}
