/*
 * Verifies a signed release record, downloads and checks its package, and swaps the result into
 * place as the installed game. Check reads the feed, verifies the RSA signature and refuses a
 * release from another channel or with a lower sequence. Install takes a release from Check,
 * downloads it, then checks the package hash and every listed file. It stages everything in next
 * and swaps it in by folder moves. Installed is loaded from disk by the constructor and updated
 * only after a successful swap, so it always matches what current holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace IxlaLix.Launcher {
    sealed class LauncherEngine {
        /// <summary>
        /// The game's executable, at the top of the release package.
        /// </summary>
        internal const string Executable = "IxlaLixTactics.exe";
        readonly string installation, channel;
        readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider();
        readonly IReleaseSource source;
        readonly Action<string> start;
        internal Release Installed { get; private set; }

        // The installed game lives in current\game, its envelope in current\release.json, so
        // one folder move swaps both.
        internal LauncherEngine(string installation, string channel, string publicKey, IReleaseSource source, Action<string> start) {
            this.installation = installation; this.channel = channel; this.source = source;
            // Without an injected starter, the game is launched with its own folder as working
            // directory.
            this.start = start ?? (path => Process.Start(new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path) }));
            Directory.CreateDirectory(installation);
            key.FromXmlString(publicKey);
            string record = Path.Combine(installation, "current", "release.json");
            // The stored envelope is verified again on every start, so a tampered record makes the
            // constructor throw instead of reporting a version.
            if (File.Exists(record)) Installed = Read(File.ReadAllBytes(record));
        }

        internal async Task<Release> Check(CancellationToken token) {
            Release release = Read(await source.Feed(token).ConfigureAwait(false));
            if (release.Channel != channel) throw new InvalidDataException("A versão oficial é de outro canal.");
            // Only a lower sequence is refused: with 2 installed, a feed at 1 throws while a feed
            // at 2 is returned.
            if (Installed != null && release.Sequence < Installed.Sequence) throw new InvalidDataException("A versão oficial é anterior à instalada.");
            return release;
        }

        internal async Task Install(Release release, Action<long> progress, CancellationToken token) {
            string file = Path.Combine(installation, "package.zip"), next = Path.Combine(installation, "next"), current = Path.Combine(installation, "current"), previous = Path.Combine(installation, "previous");
            // Leftovers from an interrupted run are removed first, so extraction never meets
            // existing files; the same cleanup in finally deletes previous after a swap or next
            // after a failure.
            Clean(file, next, previous);
            try {
                await source.Package(release.Download, file, release.Bytes, progress, token).ConfigureAwait(false);
                // Hash returns lowercase hex, so release.Hash must be the lowercase SHA-256 of the
                // package for this to match.
                if (Hash(file) != release.Hash) throw new InvalidDataException("O arquivo baixado está corrompido. A versão instalada foi preservada.");
                ZipFile.ExtractToDirectory(file, Path.Combine(next, "game"));
                foreach (ReleaseFile entry in release.Files) {
                    string path = Path.Combine(next, "game", entry.Path);
                    // Length is compared before hashing. Files in the package that the release
                    // does not list are not checked.
                    if (!File.Exists(path) || new FileInfo(path).Length != entry.Bytes || Hash(path) != entry.Hash) throw new InvalidDataException("A instalação está incompleta. A versão instalada foi preservada.");
                }
                // The envelope goes inside next so the game and its record move together.
                File.WriteAllBytes(Path.Combine(next, "release.json"), release.Envelope);
                // This is the last point where cancellation is honoured; after it the swap runs to
                // the end.
                token.ThrowIfCancellationRequested();
                if (Directory.Exists(current)) Directory.Move(current, previous);
                // If the new folder cannot be moved in, the old one is moved back before the error
                // propagates.
                try { Directory.Move(next, current); } catch { if (Directory.Exists(previous)) Directory.Move(previous, current); throw; }
                Installed = release;
            } finally { Clean(file, next, previous); }
        }

        internal void Play() { start(Path.Combine(installation, "current", "game", Executable)); }

        /// <summary>
        /// Any parse failure leaves json or signature null, so malformed input and bad signatures
        /// give the same error. The release is only deserialized after its exact bytes verify. The
        /// raw envelope is kept so Install can write it byte for byte.
        /// </summary>
        Release Read(byte[] envelope) {
            var serializer = new JavaScriptSerializer();
            byte[] json = null, signature = null;
            try {
                var parts = serializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(envelope));
                json = Convert.FromBase64String(parts["release"]); signature = Convert.FromBase64String(parts["signature"]);
            } catch (Exception) { }
            if (json == null || signature == null || !key.VerifyData(json, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("A assinatura da versão oficial não confere.");
            Release release = serializer.Deserialize<Release>(Encoding.UTF8.GetString(json));
            release.Envelope = envelope;
            return release;
        }

        static string Hash(string file) {
            // Bytes AB 01 become "AB-01" and then "ab01".
            using (var stream = File.OpenRead(file)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        static void Clean(string file, params string[] folders) {
            File.Delete(file);
            foreach (string folder in folders) if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
