/*
 * Contract for fetching a release feed as bytes and downloading a package with progress.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaLix.Launcher {
    interface IReleaseSource {
        Task<byte[]> Feed(CancellationToken token);
        Task Package(Uri url, string file, long maximum, Action<long> progress, CancellationToken token);
    }
}
