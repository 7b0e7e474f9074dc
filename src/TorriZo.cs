/*
 * Manages an update-enabled game folder and keeps its files matching signed release manifests;
 * Transfer downloads those manifests and content blobs over HTTP. UpdateStore checks that the
 * folder sits on a local NTFS drive with no links along its path, then loads a bundled baseline of
 * expected sizes and SHA-256 hashes. Install swaps the stock launcher for one that runs this
 * updater. Run takes an exclusive lock and rolls back or finishes any leftover journal. It then
 * downloads the next manifest, stages and backs up every changed file, turns the staging folder
 * into the journal, applies the changes, writes the receipt and retires the journal. Every step
 * checks files against their pins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;

namespace TorriZo {
    internal sealed class UpdateStore {
        /// <summary>
        /// Shared with other code: the updater's file name in the game folder, and the batch file
        /// that the new launcher content replaces.
        /// </summary>
        internal const string InstallerFile = "JaltetoUpdater.exe";
        internal const string PlayFile = "Play-Jalteto.bat";
        const string WorkName = ".torrizo";
        const string ReceiptName = "verified.json";
        const string JournalName = "transaction";
        /// <summary>
        /// Exact bytes written to .torrizo/enabled during Install; VerifyMarker later requires this
        /// file to match them byte for byte.
        /// </summary>
        static readonly byte[] Marker = Encoding.ASCII.GetBytes("jalteto.production-update.v1\r\nthird-job-v41-20261115\r\n");
        static readonly byte[] NewLauncher = Encoding.ASCII.GetBytes("@echo off\r\nsetlocal DisableDelayedExpansion\r\n\"%~dp0JaltetoUpdater.exe\" --play\r\nif errorlevel 1 (\r\necho Jalteto did not start. See the message above.\r\npause\r\nexit /b 1\r\n)\r\n");
        /// <summary>
        /// Size (169 bytes) and SHA-256 of the stock launcher; Install proceeds only from this
        /// exact file, and a copy of it is kept as original-play.bat.
        /// </summary>
        static readonly Pin OriginalLauncher = new Pin(169, "97ef80b9362c5c2732d4d15666a5b7ac1337b3cd9fb0a8535c1d9b0ddd65c3a0");
        /// <summary>
        /// Paths that every coherence check probes even when a manifest lists none, so an empty
        /// manifest still detects a foreign or damaged installation.
        /// </summary>
        static readonly string[] BaselineAnchors = { "engine.exe", "data/Config/config.pk", "data/HyperText/e/e.pk" };
        readonly string root;
        readonly string work;
        readonly string receipt;
        readonly string journal;
        readonly Func<byte[], Release> readRelease;
        /// <summary>
        /// Case-insensitive, like NTFS paths, so a manifest entry that differs only in case still
        /// finds its baseline pin.
        /// </summary>
        readonly Dictionary<string, Pin> baseline = new Dictionary<string, Pin>(StringComparer.OrdinalIgnoreCase);

        internal UpdateStore(string directory, Func<byte[], Release> parseRelease) {
            string full = Path.GetFullPath(directory);
            string driveRoot = Path.GetPathRoot(full);
            // Rejects UNC paths and a bare drive root; for "C:\" the trimmed full path "C:" equals
            // the trimmed root "C:", so it is refused.
            if (driveRoot == null || driveRoot.StartsWith(@"\\", StringComparison.Ordinal) || full.TrimEnd('\\') == driveRoot.TrimEnd('\\')) throw new IOException("Choose a game folder on a local drive.");
            this.root = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            DriveInfo drive = new DriveInfo(driveRoot);
            if ((drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable) || !String.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase)) throw new IOException("The game folder must be on a local NTFS drive.");
            // Walks from the game folder up to the drive root; Inspect throws on any reparse
            // point, so no ancestor may be a junction or symlink.
            for (DirectoryInfo item = new DirectoryInfo(this.root); item != null; item = item.Parent) if (!Inspect(item.FullName, true)) throw new IOException("Game folder does not exist.");
            work = Path.Combine(this.root, WorkName);
            receipt = Path.Combine(work, ReceiptName);
            journal = Path.Combine(work, JournalName);
            readRelease = parseRelease;
            // Each baseline line is hash, size and relative path separated by tabs; any malformed
            // line or duplicate path (Dictionary.Add throws) aborts construction.
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("baseline.gz")) using (GZipStream gzip = new GZipStream(resource, CompressionMode.Decompress)) using (StreamReader reader = new StreamReader(gzip, Encoding.ASCII)) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    string[] parts = line.Split('\t');
                    if (parts.Length != 3 || !Release.HashFormat.IsMatch(parts[0]) || !Release.SafePath(parts[2])) throw new InvalidDataException("Bundled baseline is invalid.");
                    baseline.Add(parts[2], new Pin(Int64.Parse(parts[1], CultureInfo.InvariantCulture), parts[0]));
                }
            }
            foreach (string path in BaselineAnchors) if (!baseline.ContainsKey(path)) throw new InvalidDataException("Bundled baseline is incomplete.");
        }

        /// <summary>
        /// Two outcomes: if the launcher already has the new content, it only confirms the marker
        /// and updater; otherwise it converts a stock launcher under the lock.
        /// </summary>
        internal void Install(string self) {
            string launcher = Path.Combine(root, PlayFile);
            string updater = Path.Combine(root, InstallerFile);
            Pin desiredLauncher = BytesPin(NewLauncher);
            Pin desiredUpdater = FilePin(self);
            Pin current = FilePin(launcher);
            // Already-enabled path: nothing is written, but a differing updater copy is still an
            // error rather than being silently kept.
            if (Pin.Same(current, desiredLauncher)) {
                using (Acquire(false)) {
                    VerifyMarker();
                    if (!Pin.Same(desiredUpdater, FilePin(updater))) throw new IOException("An existing updater differs from this installer.");
                }
                Console.WriteLine("Updates are already enabled. Open Play-Jalteto.bat to start the game.");
                return;
            }
            if (!Pin.Same(current, OriginalLauncher)) throw new IOException("This is not the released Third Job Windows launcher.");
            // The game-closed and coherence checks run once before the lock (so .torrizo is not
            // created for a wrong folder) and again inside it, because the folder could change in
            // between.
            DemandGameClosed();
            VerifyCoherent(new Release());
            using (Acquire(true)) {
                DemandGameClosed();
                VerifyCoherent(new Release());
                // A receipt or journal means a folder already managed by the updater, so a stock
                // launcher here is inconsistent and setup stops.
                if (!Pin.Same(FilePin(launcher), OriginalLauncher) || Inspect(receipt, false) || Inspect(journal, true)) throw new IOException("The selected game folder changed during setup.");
                Pin existingUpdater = FilePin(updater);
                if (existingUpdater != null && !Pin.Same(existingUpdater, desiredUpdater)) throw new IOException("An existing updater differs from this installer.");
                // Backup and marker are written before the launcher is replaced; if setup stops
                // midway, a rerun finds the stock launcher again and WriteOnceOrVerify accepts the
                // files already written.
                WriteOnceOrVerify(Path.Combine(work, "original-play.bat"), ReadBound(launcher, 1024));
                WriteOnceOrVerify(Path.Combine(work, "enabled"), Marker);
                if (existingUpdater == null) ReplaceFrom(self, updater, false, work);
                VerifyPin(updater, desiredUpdater);
                // Launcher replacement comes last, so the folder counts as enabled only after the
                // updater copy has been verified.
                WriteAtomic(launcher, NewLauncher, work);
                VerifyPin(launcher, desiredLauncher);
            }
            Console.WriteLine("Updates are enabled. From now on, open Play-Jalteto.bat in the game folder.");
        }

        /// <summary>
        /// receiveManifest and receiveBlob are normally Transfer.Manifest and Transfer.Blob; launch
        /// selects the play mode, where update failures are reported and the game still starts.
        /// </summary>
        internal void Run(Func<string, int, byte[]> receiveManifest, Action<string, string, Pin> receiveBlob, bool launch) {
            using (Acquire(false)) {
                VerifyMarker();
                DemandGameClosed();
                Release installed = Installed();
                // Any journal left by an interrupted run is resolved before the check, and the
                // receipt is reread because Recover may have completed it.
                Recover(installed);
                installed = Installed();
                VerifyCoherent(installed);
                try {
                    if (launch) Console.WriteLine("Checking for signed updates...");
                    // The manifest is capped at 2 MiB (2097152 bytes); readRelease and
                    // VerifySuccessor decide whether it may follow the installed release.
                    Release next = readRelease(receiveManifest("windows.json", 2097152));
                    Release.VerifySuccessor(installed, next);
                    // An equal version only re-confirms the current state; Prepare and
                    // ApplyPrepared run only for a newer one.
                    if (next.Version > installed.Version) {
                        Prepare(installed, next, receiveBlob, launch);
                        DemandGameClosed();
                        if (launch) Console.WriteLine("Applying the verified update...");
                        ApplyPrepared(installed, next);
                        installed = Installed();
                    }
                    Console.WriteLine("Verified update version " + installed.Version + ".");
                } catch (Exception error) {
                    // Only I/O, network, data-format, crypto, Win32 and security failures are
                    // handled here; any other exception propagates with the lock released by the
                    // using block.
                    if (!(error is IOException) && !(error is WebException) && !(error is UnauthorizedAccessException) && !(error is InvalidDataException) && !(error is FormatException) && !(error is CryptographicException) && !(error is System.ComponentModel.Win32Exception) && !(error is System.Security.SecurityException)) throw;
                    // After a failure the folder may hold a journal or partial changes, so
                    // recovery and the coherence check repeat before anything is reported.
                    installed = Installed();
                    Recover(installed);
                    installed = Installed();
                    VerifyCoherent(installed);
                    Console.WriteLine((launch ? "Update unavailable. Continuing with the last verified files. " : "Update unavailable. Installed files are coherent. ") + error.Message);
                    // Without launch the failure is rethrown after recovery; with launch the game
                    // starts on the last verified files.
                    if (!launch) throw;
                }
                VerifyCoherent(installed);
                if (launch) {
                    ProcessStartInfo start = new ProcessStartInfo(GamePath("engine.exe"), "/load english");
                    start.WorkingDirectory = root;
                    start.UseShellExecute = false;
                    Console.WriteLine("Starting Jalteto...");
                    // The process handle is released at once; the updater does not wait for the
                    // game to exit.
                    using (Process process = Process.Start(start)) if (process == null) throw new IOException("Windows did not start the game.");
                }
            }
        }

        /// <summary>
        /// Returns the open lock file; callers hold it in a using block, and FileShare.None makes a
        /// second updater instance fail to open it while the first runs.
        /// </summary>
        internal FileStream Acquire(bool create) {
            if (!Inspect(work, true)) {
                // Only Install passes create=true; Run needs the work folder from a prior Install.
                if (!create) throw new IOException("Run Enable-Jalteto-Updates.cmd first.");
                Directory.CreateDirectory(work);
                Inspect(work, true);
            }
            string lockPath = Path.Combine(work, "lock");
            Inspect(lockPath, false);
            return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        internal void VerifyMarker() {
            VerifyPin(Path.Combine(work, "enabled"), BytesPin(Marker));
            VerifyPin(Path.Combine(work, "original-play.bat"), OriginalLauncher);
            VerifyPin(Path.Combine(root, PlayFile), BytesPin(NewLauncher));
        }

        /// <summary>
        /// Compares the full image path of each "engine" process, so an engine.exe from another
        /// folder does not block this one.
        /// </summary>
        internal void DemandGameClosed() {
            string path = GamePath("engine.exe");
            foreach (Process process in Process.GetProcessesByName("engine")) using (process) {
                string actual;
                // InvalidOperationException means the process already exited; a Win32 error on a
                // live process leaves it unidentified, so the update is refused.
                try { actual = process.MainModule.FileName; } catch (InvalidOperationException) { continue; } catch (System.ComponentModel.Win32Exception) {
                    if (process.HasExited) continue;
                    throw new IOException("An engine process could not be identified. Close it before updating.");
                }
                if (String.Equals(actual, path, StringComparison.OrdinalIgnoreCase)) throw new IOException("Close the running Jalteto client before starting another.");
            }
        }

        /// <summary>
        /// With no receipt the installed release is a default Release, meaning only the bundled
        /// baseline applies.
        /// </summary>
        internal Release Installed() {
            return Inspect(receipt, false) ? readRelease(ReadBound(receipt, 2097152)) : new Release();
        }

        /// <summary>
        /// The manifest's pin wins over the baseline; a path in neither gives null, which must
        /// match a missing file, since FilePin returns null for one.
        /// </summary>
        Pin Effective(Release manifest, string path) {
            Pin pin;
            if (manifest.Plan.TryGetValue(path, out pin)) return pin;
            baseline.TryGetValue(path, out pin);
            return pin;
        }

        /// <summary>
        /// Probes only manifest paths plus the anchors, not the whole baseline, to keep routine
        /// checks short.
        /// </summary>
        internal void VerifyCoherent(Release manifest) {
            HashSet<string> probes = new HashSet<string>(manifest.Plan.Keys, StringComparer.OrdinalIgnoreCase);
            probes.UnionWith(BaselineAnchors);
            foreach (string relative in probes) VerifyPin(GamePath(relative), Effective(manifest, relative));
        }

        /// <summary>
        /// Probes every baseline path as well as the installed manifest's, the broader check of
        /// untouched files.
        /// </summary>
        internal void VerifyUpgradeBaseline(Release installed) {
            HashSet<string> probes = new HashSet<string>(baseline.Keys, StringComparer.OrdinalIgnoreCase);
            probes.UnionWith(installed.Plan.Keys);
            foreach (string relative in probes) VerifyPin(GamePath(relative), Effective(installed, relative));
        }

        /// <summary>
        /// Ordinal sorting plus a counter that advances only on real differences makes the
        /// before-N/after-N names a pure function of the two releases; Prepare, ApplyPrepared and
        /// Recover rebuild the same list and rely on the numbering agreeing.
        /// </summary>
        List<Change> Changes(Release previous, Release next, string directory) {
            List<Change> changes = new List<Change>();
            foreach (string relative in next.Plan.Keys.OrderBy(x => x, StringComparer.Ordinal)) {
                Pin before = Effective(previous, relative);
                Pin after = next.Plan[relative];
                if (!Pin.Same(before, after)) {
                    string ordinal = changes.Count.ToString(CultureInfo.InvariantCulture);
                    changes.Add(new Change { Relative = relative, Target = GamePath(relative), Before = before, After = after, Backup = Path.Combine(directory, "before-" + ordinal), Staged = Path.Combine(directory, "after-" + ordinal) });
                }
            }
            return changes;
        }

        void Prepare(Release previous, Release next, Action<string, string, Pin> fetch, bool showProgress) {
            // A random folder name keeps a half-built stage from being taken for the journal; it
            // becomes the journal only by the single Directory.Move below.
            string stage = Path.Combine(work, "prepare-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            try {
                List<Change> changes = Changes(previous, next, stage);
                long total = 0;
                foreach (Change change in changes) {
                    total += (change.Before == null ? 0L : change.Before.Size) + (change.After == null ? 0L : change.After.Size);
                    // Old plus new sizes are summed because both a backup and a staged copy are
                    // kept; the limit is 2L << 30 = 2147483648 bytes (2 GiB), and it is enforced
                    // before any download.
                    if (total > (2L << 30)) throw new InvalidDataException("The transaction exceeds the local staging limit.");
                    VerifyPin(change.Target, change.Before);
                }
                bool announcedDownload = false;
                foreach (Change change in changes) {
                    if (change.Before != null) {
                        // Backups come from the live files after their pins matched, and are
                        // re-hashed so a rollback can restore exactly the prior content.
                        CopyCreate(change.Target, change.Backup);
                        VerifyPin(change.Backup, change.Before);
                    }
                    if (change.After != null) {
                        if (showProgress && !announcedDownload) {
                            Console.WriteLine("Downloading changed game files...");
                            announcedDownload = true;
                        }
                        // Blobs are addressed by content hash; Transfer checks size and digest
                        // while streaming, and the staged file is hashed again from disk.
                        fetch("files/" + change.After.Hash, change.Staged, change.After);
                        VerifyPin(change.Staged, change.After);
                    }
                }
                WriteCreate(Path.Combine(stage, "next.json"), next.Envelope);
                if (previous.Version != 0) WriteCreate(Path.Combine(stage, "previous.json"), previous.Envelope);
                // Targets are checked again right before the stage is committed, catching changes
                // made while downloading.
                foreach (Change change in changes) VerifyPin(change.Target, change.Before);
                if (Inspect(journal, true)) throw new IOException("An update transaction already exists.");
                // From here Recover can see the transaction; the finally-block Retire then finds
                // no stage folder and returns.
                Directory.Move(stage, journal);
            } finally { Retire(stage); }
        }

        /// <summary>
        /// Applies changes in the same order as Changes; a crash partway leaves the journal, and
        /// Recover then finds each target at its before or after pin.
        /// </summary>
        void ApplyPrepared(Release previous, Release next) {
            foreach (Change change in Changes(previous, next, journal)) {
                VerifyPin(change.Target, change.Before);
                // A null After means the path is absent in the new release, so the file is
                // removed; VerifyPin below then expects it missing.
                if (change.After == null) File.Delete(change.Target);
                else {
                    VerifyPin(change.Staged, change.After);
                    EnsureParents(change.Relative);
                    // ReplaceFrom copies the staged file first, so journal/after-N stays intact
                    // for a retry.
                    ReplaceFrom(change.Staged, change.Target, change.Before != null, journal);
                }
                VerifyPin(change.Target, change.After);
            }
            VerifyCoherent(next);
            // The receipt is the commit point; once it holds the new envelope, Recover completes
            // rather than rolls back.
            WriteAtomic(receipt, next.Envelope, journal);
            // Reads the receipt back through readRelease and compares payload hashes so a bad
            // write is not left in place.
            if (Installed().PayloadHash != next.PayloadHash) throw new IOException("Update receipt readback failed.");
            CompleteJournal();
        }

        /// <summary>
        /// Either finishes a transaction whose receipt already names the journal's next release, or
        /// restores each target from its backup to the previous release.
        /// </summary>
        void Recover(Release current) {
            if (!Inspect(journal, true)) return;
            Release allegedNext = readRelease(ReadBound(Path.Combine(journal, "next.json"), 2097152));
            string previousEnvelope = Path.Combine(journal, "previous.json");
            Release allegedPrevious = Inspect(previousEnvelope, false) ? readRelease(ReadBound(previousEnvelope, 2097152)) : new Release();
            Release.VerifySuccessor(allegedPrevious, allegedNext);
            if (allegedNext.Version == allegedPrevious.Version) throw new IOException("Invalid recovery journal version.");
            // The receipt already names the next release, so every file was applied; only the
            // journal folder still needs retiring.
            if (current.Version == allegedNext.Version && current.PayloadHash == allegedNext.PayloadHash) {
                VerifyCoherent(allegedNext);
                CompleteJournal();
                return;
            }
            // A receipt naming neither release in the journal means the journal belongs to another
            // state, so nothing is touched.
            if (current.Version != allegedPrevious.Version || current.PayloadHash != allegedPrevious.PayloadHash) throw new IOException("The recovery journal does not match the installed update receipt.");
            List<Change> changes = Changes(allegedPrevious, allegedNext, journal);
            // The first pass only validates: every target must be at its before or after pin and
            // every needed backup intact, so no file changes unless all can be restored.
            foreach (Change change in changes) {
                Pin actual = FilePin(change.Target);
                if (!Pin.Same(actual, change.Before) && !Pin.Same(actual, change.After)) throw new IOException("Unexpected local file during recovery. " + change.Relative);
                if (change.Before != null) VerifyPin(change.Backup, change.Before);
            }
            foreach (Change change in changes) {
                Pin actual = FilePin(change.Target);
                if (!Pin.Same(actual, change.Before)) {
                    if (change.Before == null) {
                        File.Delete(change.Target);
                    } else {
                        EnsureParents(change.Relative);
                        // actual != null chooses File.Replace over File.Move, since the target may
                        // have been deleted by a change whose new pin is null.
                        ReplaceFrom(change.Backup, change.Target, actual != null, journal);
                    }
                    VerifyPin(change.Target, change.Before);
                }
            }
            VerifyCoherent(allegedPrevious);
            CompleteJournal();
        }

        /// <summary>
        /// Renaming to a unique done- folder first ends the transaction even if the deletion that
        /// follows is only partial.
        /// </summary>
        void CompleteJournal() {
            string done = Path.Combine(work, "done-" + Guid.NewGuid().ToString("N"));
            Directory.Move(journal, done);
            Retire(done);
        }

        /// <summary>
        /// Best-effort cleanup: I/O and access errors are ignored, and a nested folder makes
        /// Inspect throw, which leaves the folder in place.
        /// </summary>
        static void Retire(string directory) {
            try {
                if (!Inspect(directory, true)) return;
                foreach (string leaf in Directory.EnumerateFileSystemEntries(directory)) if (Inspect(leaf, false)) File.Delete(leaf);
                Directory.Delete(directory);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Checks every prefix of the path, so no parent may be a link or a file, and no prefix may
        /// pass 248 characters, the long-standing Windows directory path limit.
        /// </summary>
        string GamePath(string relative) {
            if (!Release.SafePath(relative)) throw new IOException("Unsafe game path.");
            string[] leaves = relative.Split('/');
            string current = root;
            for (int index = 0; index < leaves.Length; index++) {
                current = Path.Combine(current, leaves[index]);
                if (current.Length > 248) throw new IOException("Game installation path is too long for this update.");
                // Only the last leaf may be a file; a missing leaf is allowed, since targets may
                // not exist yet.
                Inspect(current, index < leaves.Length - 1);
            }
            return current;
        }

        void EnsureParents(string relative) {
            string current = root;
            string[] leaves = relative.Split('/');
            for (int index = 0; index < leaves.Length - 1; index++) {
                current = Path.Combine(current, leaves[index]);
                // The second Inspect confirms the new directory exists and is not a reparse point.
                if (!Inspect(current, true)) Directory.CreateDirectory(current);
                if (!Inspect(current, true)) throw new IOException("Update parent directory could not be created.");
            }
        }

        /// <summary>
        /// Returns false when the path is missing; throws when it is a reparse point or of the
        /// other kind (file versus directory).
        /// </summary>
        internal static bool Inspect(string path, bool directory) {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; }
            if ((attributes & FileAttributes.ReparsePoint) != 0 || ((attributes & FileAttributes.Directory) != 0) != directory) throw new IOException("Unexpected link or file type. " + path);
            return true;
        }

        internal static byte[] ReadBound(string path, int max) {
            if (!Inspect(path, false)) throw new FileNotFoundException("Required file is missing.", path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (stream.Length > max) throw new IOException("Local update file exceeds its limit.");
                // Reads exactly the length known at open and treats a short read as corrupt rather
                // than returning a partial buffer.
                byte[] bytes = new byte[(int)stream.Length];
                int read = 0;
                while (read < bytes.Length) {
                    int current = stream.Read(bytes, read, bytes.Length - read);
                    if (current == 0) throw new EndOfStreamException();
                    read += current;
                }
                return bytes;
            }
        }

        static Pin FilePin(string path) {
            if (!Inspect(path, false)) return null;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create()) return new Pin(stream.Length, Release.RenderHash(sha.ComputeHash(stream)));
        }

        static Pin BytesPin(byte[] bytes) { return new Pin(bytes.Length, Release.Hash(bytes)); }

        static void VerifyPin(string path, Pin pin) { if (!Pin.Same(FilePin(path), pin)) throw new IOException("File does not match its expected size and SHA-256. " + path); }

        /// <summary>
        /// Leaves an existing file as it is but demands its content match, so repeated Install runs
        /// stay consistent.
        /// </summary>
        static void WriteOnceOrVerify(string path, byte[] bytes) {
            if (!Inspect(path, false)) WriteAtomic(path, bytes, Path.GetDirectoryName(path));
            VerifyPin(path, BytesPin(bytes));
        }

        static void WriteCreate(string path, byte[] bytes) {
            using (FileStream output = Create(path)) {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
        }

        static void CopyCreate(string source, string destination) {
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream output = Create(destination)) { input.CopyTo(output); output.Flush(true); }
        }

        internal static FileStream Create(string path) {
            // CreateNew fails if the file exists, so stale backups, staged files or swap files are
            // never overwritten; WriteThrough and Flush(true) push the bytes to disk before the
            // next step.
            return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 << 10, FileOptions.WriteThrough);
        }

        /// <summary>
        /// The swap copy lives in the work or journal folder, which is on the same volume as the
        /// target, as File.Replace requires; the finally removes it if the swap did not happen.
        /// </summary>
        static void ReplaceFrom(string source, string target, bool exists, string folder) {
            string temporary = Path.Combine(folder, "swap-" + Guid.NewGuid().ToString("N"));
            try { CopyCreate(source, temporary); Replace(temporary, target, exists); }
            finally { if (Inspect(temporary, false)) File.Delete(temporary); }
        }

        static void WriteAtomic(string target, byte[] bytes, string folder) {
            string temporary = Path.Combine(folder, "swap-" + Guid.NewGuid().ToString("N"));
            try { WriteCreate(temporary, bytes); Replace(temporary, target, Inspect(target, false)); }
            finally { if (Inspect(temporary, false)) File.Delete(temporary); }
        }

        static void Replace(string temporary, string target, bool exists) {
            // File.Replace swaps an existing file in one step; File.Move is used only when the
            // target is absent.
            if (exists) File.Replace(temporary, target, null, false); else File.Move(temporary, target);
        }

        sealed class Change { internal string Relative; internal string Target; internal string Backup; internal string Staged; internal Pin Before; internal Pin After; }
    }

    internal sealed class Transfer {
        readonly Uri endpoint;

        internal Transfer(Uri root) { endpoint = root; }

        internal byte[] Manifest(string relative, int maximum) {
            using (MemoryStream body = new MemoryStream()) { Fetch(relative, body, maximum, null); return body.ToArray(); }
        }

        internal void Blob(string relative, string destination, Pin pin) {
            // Streams straight into a new file, bounded and checked against the expected pin, then
            // flushed before the caller re-hashes it.
            using (FileStream output = UpdateStore.Create(destination)) { Fetch(relative, output, pin.Size, pin); output.Flush(true); }
        }

        void Fetch(string relative, Stream output, long maximum, Pin pin) {
            // Only the manifest name or "files/" followed by a valid hash may be requested, so the
            // relative Uri cannot leave the endpoint.
            if (relative != "windows.json" && (!relative.StartsWith("files/", StringComparison.Ordinal) || !Release.HashFormat.IsMatch(relative.Substring(6)))) throw new InvalidDataException("Invalid update request.");
            Uri target = new Uri(endpoint, relative);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target);
            // Redirects, compression, credentials and caches are all disabled; the response must
            // come from exactly the requested URI.
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.Credentials = null;
            request.Timeout = 6000;
            request.ReadWriteTimeout = 6000;
            request.UserAgent = "Jalteto-Windows-Production-Updater/1";
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            Stopwatch clock = Stopwatch.StartNew();
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) using (Stream input = response.GetResponseStream()) using (SHA256 sha = SHA256.Create()) {
                // A declared Content-Length must fit the limit and, for blobs, equal the pinned
                // size; a missing length (-1) is allowed and checked after the body arrives.
                if (response.StatusCode != HttpStatusCode.OK || response.ResponseUri != target || !String.IsNullOrEmpty(response.ContentEncoding) || response.ContentLength > maximum || (pin != null && response.ContentLength >= 0 && response.ContentLength != pin.Size)) throw new InvalidDataException("Update HTTP response is invalid.");
                byte[] buffer = new byte[64 << 10];
                long received = 0;
                while (true) {
                    int read = input.Read(buffer, 0, buffer.Length);
                    if (read == 0) break;
                    received += read;
                    // Beyond the 6-second per-call timeouts, the whole transfer is cut off after
                    // 90 seconds or once bytes exceed the maximum.
                    if (received > maximum || clock.Elapsed > TimeSpan.FromSeconds(90)) throw new InvalidDataException("Update response exceeds its transfer limit.");
                    output.Write(buffer, 0, read);
                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // Manifests (null pin) are checked only for length; a blob must match its pinned
                // size and SHA-256 exactly.
                if ((pin != null && (received != pin.Size || Release.RenderHash(sha.Hash) != pin.Hash)) || (response.ContentLength >= 0 && response.ContentLength != received)) throw new InvalidDataException("Update response size or digest differs.");
            }
        }
    }
}
