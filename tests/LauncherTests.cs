/*
 * Runs the engine against a local HttpListener that serves in-memory bytes and writes into a fresh
 * temporary folder. Each test instance has its own port, RSA key and folder. Publish builds a
 * one-file package and signs its release with that key, and each call replaces the previous
 * release. Engine injects started.Add in place of a process launch, so Play can be observed.
 * Installed chains Publish, Check and Install to reach a known installed state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace IxlaLix.Launcher {
    public class LauncherTests : IDisposable {
        /// <summary>
        /// Plays the publisher's key. The engine receives only its public half.
        /// </summary>
        readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
        readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
        readonly HttpListener listener = new HttpListener();
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), address;
        readonly List<string> started = new List<string>();
        readonly OfficialSource source;

        public LauncherTests() {
            // Binding to port 0 lets the system pick a free port. The probe is stopped so the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
            listener.Prefixes.Add(address); listener.Start();
            Task.Run(() => {
                while (true) {
                    // Each request is answered with the bytes last published under its path.
                    HttpListenerContext context = listener.GetContext(); byte[] body = served[context.Request.Url.AbsolutePath];
                    context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close();
                }
            });
            Environment.SetEnvironmentVariable("IXLALIX_FEED", address);
            source = new OfficialSource(LauncherConfiguration.Channel);
        }

        public void Dispose() { listener.Close(); source.Dispose(); Directory.Delete(folder, true); }

        LauncherEngine Engine() { return new LauncherEngine(folder, LauncherConfiguration.Channel, key.ToXmlString(false), source, started.Add); }

        static string Hex(byte[] data) { return BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

        void Publish(long sequence, string channel = "stable", long extra = 0, RSA signer = null) {
            // The game content "jogo N" lets tests tell installed versions apart by reading the
            // file.
            byte[] game = Encoding.UTF8.GetBytes("jogo " + sequence), package;
            using (var zip = new MemoryStream()) {
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create)) using (Stream entry = archive.CreateEntry(LauncherEngine.Executable).Open()) entry.Write(game, 0, game.Length);
                package = zip.ToArray();
            }
            served["/jogo.zip"] = package;
            var serializer = new JavaScriptSerializer();
            // extra inflates the declared size without changing the package, so the download no
            // longer matches it.
            byte[] release = Encoding.UTF8.GetBytes(serializer.Serialize(new { Version = "0." + sequence, Channel = channel, Hash = Hex(package), Notes = "Notas", Download = address + "jogo.zip", Bytes = package.Length + extra, Sequence = sequence, Files = new[] { new { Path = LauncherEngine.Executable, Hash = Hex(game), Bytes = game.Length } } }));
            // Passing a different signer produces a signature the engine's key rejects.
            byte[] signature = (signer ?? key).SignData(release, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            served["/downloads/alpha-windows-stable-v1.json"] = Encoding.UTF8.GetBytes(serializer.Serialize(new { release = Convert.ToBase64String(release), signature = Convert.ToBase64String(signature) }));
        }

        async Task<LauncherEngine> Installed(long sequence) {
            Publish(sequence);
            LauncherEngine engine = Engine();
            await engine.Install(await engine.Check(default), bytes => { }, default);
            return engine;
        }

        string Game() { return File.ReadAllText(Path.Combine(folder, "current", "game", LauncherEngine.Executable)); }

        [Fact]
        public async Task CheckReadsTheSignedRelease() {
            Publish(1);
            Release release = await Engine().Check(default);
            Assert.Equal("0.1", release.Version);
            Assert.Equal(served["/downloads/alpha-windows-stable-v1.json"], release.Envelope);
        }

        [Fact]
        public async Task InstallPutsTheGameInPlaceAndRecordsIt() {
            await Installed(1);
            Assert.Equal("jogo 1", Game());
            // A new engine reads the record from disk, so this proves the install was persisted
            // and not just held in memory.
            Assert.Equal(1, Engine().Installed.Sequence);
        }

        [Fact]
        public async Task PlayStartsTheInstalledExecutable() {
            (await Installed(1)).Play();
            Assert.Equal(new[] { Path.Combine(folder, "current", "game", LauncherEngine.Executable) }, started);
        }

        [Fact]
        public async Task RefusesAndKeepsTheInstalledVersion() {
            // Each refusal below must leave version 2 in place.
            LauncherEngine engine = await Installed(2);
            // Signed by an unknown key.
            Publish(3, signer: new RSACryptoServiceProvider(2048));
            await Assert.ThrowsAsync<InvalidDataException>(() => engine.Check(default));
            // Right key and sequence, but the wrong channel.
            Publish(3, "preview");
            await Assert.ThrowsAsync<InvalidDataException>(() => engine.Check(default));
            // Older than the installed sequence.
            Publish(1);
            await Assert.ThrowsAsync<InvalidDataException>(() => engine.Check(default));
            Publish(3, extra: 1);
            Release release = await engine.Check(default);
            // The size claims one byte more than is served, and the download step is expected to
            // throw IOException.
            await Assert.ThrowsAsync<IOException>(() => engine.Install(release, bytes => { }, default));
            Publish(3);
            release = await engine.Check(default);
            served["/jogo.zip"][10] ^= 1; // the entry's time: the zip stays readable
            // The corrupted package fails the package hash check.
            await Assert.ThrowsAsync<InvalidDataException>(() => engine.Install(release, bytes => { }, default));
            Assert.Equal(2, Engine().Installed.Sequence);
            Assert.Equal("jogo 2", Game());
            // Only current remains, so every failure above left no package, next or previous
            // behind.
            Assert.Equal(new[] { Path.Combine(folder, "current") }, Directory.GetFileSystemEntries(folder));
        }
    }
}
