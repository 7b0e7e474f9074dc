using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TorriZo {
    /// <summary>
    /// A file's size and lowercase hex SHA-256.
    /// </summary>
    internal sealed class Pin {
        internal readonly long Size;
        internal readonly string Hash;
        internal Pin(long size, string hash) { Size = size; Hash = hash; }
        internal static bool Same(Pin a, Pin b) { return a == null || b == null ? a == b : a.Size == b.Size && a.Hash == b.Hash; }
    }

    /// <summary>
    /// A signed release manifest: {"payload": base64, "signature": base64}, where the payload is
    /// {"version": N, "files": {"relative/path": {"size": N, "sha256": hex} or null}} and a null
    /// entry marks a file that the release removes. new Release() is the bundled baseline alone.
    /// </summary>
    internal sealed class Release {
        // The release public key. The maker's key is not available, so this is the public half of
        // the stand-in key in stubs/release-key.xml.
        const string PublicKey = "<RSAKeyValue><Modulus>rr5JaL9Y2x02L/R8bBrve+RynaZW0+JQ93CwwNxJAKS/MC4jvJVjJKaEhtqO+slSoYzVvJsXCSgP44uDkD44/vIOo3bM/QJJOK5nDTBLrkc28SCoZQjxwRn439fdTZOY+VWh5dw3OD6dtPvJDNZ0RnblyGCNd6IYncZ+InoIuLsoKbcZLFmqZ6LbWhUqhJcMEYcnRz8wcC8XTnBsuCFx+7m0kKpamoWjBHCwYQBL8LP0z8KtIAFkVGMGZzYmhDQAKkaZ+X1sFFQgNRWAiY9EDWHxWBEpxUWnzPyn4MZHvASe1bI55yAMN2sz01u1PCFYc+yYlGob6qmhjy9SFqTVcw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        internal static readonly Regex HashFormat = new Regex(@"\A[0-9a-f]{64}\z");
        internal int Version { get; private set; }
        internal Dictionary<string, Pin> Plan { get; } = new Dictionary<string, Pin>(StringComparer.OrdinalIgnoreCase);
        internal string PayloadHash { get; private set; }
        internal byte[] Envelope { get; private set; }

        internal static Release Read(byte[] envelope) {
            Release release = new Release { Envelope = envelope };
            try {
                JavaScriptSerializer json = new JavaScriptSerializer();
                Dictionary<string, object> signed = (Dictionary<string, object>)json.DeserializeObject(Encoding.UTF8.GetString(envelope));
                byte[] payload = Convert.FromBase64String((string)signed["payload"]);
                using (RSACryptoServiceProvider key = new RSACryptoServiceProvider()) {
                    key.FromXmlString(PublicKey);
                    if (!key.VerifyData(payload, Convert.FromBase64String((string)signed["signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("The update manifest signature is invalid.");
                }
                release.PayloadHash = Hash(payload);
                Dictionary<string, object> body = (Dictionary<string, object>)json.DeserializeObject(Encoding.UTF8.GetString(payload));
                release.Version = (int)body["version"];
                if (release.Version < 1) throw new InvalidDataException("The update manifest version is invalid.");
                foreach (KeyValuePair<string, object> file in (Dictionary<string, object>)body["files"]) {
                    Dictionary<string, object> pin = (Dictionary<string, object>)file.Value;
                    Pin parsed = pin == null ? null : new Pin(pin["size"] is int ? (int)pin["size"] : (long)pin["size"], (string)pin["sha256"]);
                    if (!SafePath(file.Key) || (parsed != null && (parsed.Size < 0 || !HashFormat.IsMatch(parsed.Hash)))) throw new InvalidDataException("The update manifest has an invalid entry. " + file.Key);
                    // A path repeated ignoring case makes Add throw.
                    release.Plan.Add(file.Key, parsed);
                }
            } catch (Exception error) when (!(error is InvalidDataException)) {
                throw new InvalidDataException("The update manifest is malformed.", error);
            }
            return release;
        }

        internal static void VerifySuccessor(Release installed, Release next) {
            if (next.Version < installed.Version) throw new InvalidDataException("The offered release is older than the installed one.");
            if (next.Version == installed.Version && next.PayloadHash != installed.PayloadHash) throw new InvalidDataException("The offered release differs from the installed one of the same version.");
        }

        internal static string Hash(byte[] bytes) {
            using (SHA256 sha = SHA256.Create()) return RenderHash(sha.ComputeHash(bytes));
        }

        internal static string RenderHash(byte[] digest) { return BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Admits only a relative path of '/'-separated names that Windows can hold, so GamePath
        /// always joins it under the game folder.
        /// </summary>
        internal static bool SafePath(string path) {
            return path != null && path.Split('/').All(leaf => leaf.Length > 0 && leaf != "." && leaf != ".." && leaf.All(c => c >= ' ' && "<>:\"\\|?*".IndexOf(c) < 0));
        }
    }
}
