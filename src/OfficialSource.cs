/*
 * Downloads a launcher's release feed and release packages over HTTP, with size limits on both.
 * The constructor builds one feed URI from an allowed channel name and an optional environment
 * override. Feed reads that URI into memory under a 20-second limit. Package streams a given URL
 * into a new file whose length must match the expected byte count exactly, reporting progress
 * after each write. Both share one HttpClient that follows no redirects and sends no cookies, and
 * Release and ReleaseFile are plain field holders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http;
namespace IxlaLix.Launcher
{
    internal sealed class OfficialSource : IReleaseSource, IDisposable
    {
        private readonly HttpClient http;
        private readonly Uri feed;
        internal OfficialSource(string channel)
        {
            // Only "stable" and "preview" are accepted; any other value, including null, throws
            // before the client is created.
            if (channel != "stable" && channel != "preview") throw new InvalidDataException();
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }); http.Timeout = TimeSpan.FromMinutes(8);
            // The override is joined to the path by plain concatenation, so it needs its own
            // trailing slash.
            feed = new Uri((Environment.GetEnvironmentVariable("IXLALIX_FEED") ?? "https://api.release-feed.example/") + "downloads/alpha-windows-" + channel + "-v1.json");
        }
        public async Task<byte[]> Feed(CancellationToken token)
        {
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The linked source cancels on the caller's token or after 20 seconds, whichever
                // comes first, well inside the 8-minute client timeout.
                cancel.CancelAfter(TimeSpan.FromSeconds(20));
                using (var response = await http.GetAsync(feed, HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false))
                {
                    // A missing Content-Length passes here because comparing null with a number is
                    // false, so the read loop also enforces the 2097152-byte limit.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count != 0 || response.Content.Headers.ContentLength > 2097152) throw new IOException("Não foi possível consultar a versão oficial.");
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using (var data = new MemoryStream())
                    {
                        var chunk = new byte[8192]; int count;
                        while ((count = await stream.ReadAsync(chunk, 0, chunk.Length, cancel.Token).ConfigureAwait(false)) > 0)
                        {
                            // Checked before writing, so the buffer never grows past the limit.
                            if (data.Length + count > 2097152) throw new InvalidDataException();
                            data.Write(chunk, 0, count);
                        }
                        return data.ToArray();
                    }
                }
            }
        }
        public async Task Package(Uri url, string file, long maximum, Action<long> progress, CancellationToken token)
        {
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                // A missing Content-Length fails here, since null never equals maximum.
                if (response.StatusCode != System.Net.HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count != 0 || response.Content.Headers.ContentLength != maximum) throw new IOException("O arquivo oficial não está disponível. Tente novamente.");
                // The output opens with FileMode.CreateNew, so an existing file at that path makes
                // the download throw instead of overwriting it.
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                {
                    var buffer = new byte[65536]; long total = 0; int count;
                    while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        // Stops a body that runs longer than its declared length.
                        total += count; if (total > maximum) throw new InvalidDataException();
                        await output.WriteAsync(buffer, 0, count, token).ConfigureAwait(false); progress(total);
                    }
                    // Flush(true) pushes the data to disk before the length check, and a short
                    // body throws without the method deleting the partial file.
                    output.Flush(true); if (total != maximum) throw new IOException("Download interrompido. A versão instalada foi preservada.");
                }
            }
        }
        public void Dispose() { http.Dispose(); }
    }
    internal sealed class ReleaseFile { public string Path; public string Hash; public long Bytes; }
    internal sealed class Release { public string Version; public string Channel; public string Hash; public string Notes; public Uri Download; public long Bytes; public long Sequence; public byte[] Envelope; public List<ReleaseFile> Files; }
}
