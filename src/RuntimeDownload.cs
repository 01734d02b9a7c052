/*
 * Brings the game runtime's parts into a cache folder, keeping each part whose file already
 * matches its expected size and SHA-256 digest and downloading only the others. EnsureAsync checks
 * what is on disk and reports the bytes already held. It then starts FetchAsync for each missing
 * part, limited by a semaphore, and adds incoming bytes to a lock-guarded running total.
 * FetchAsync streams a part into its own temporary file and moves it to the part's path only after
 * verification. Network wraps every network step, so failures surface as a
 * RuntimeDownloadException naming the part number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CalnoTra.Launcher
{
    /// <summary>
    /// Downloads the game runtime in its parts and keeps every verified part, so a PLAY that
    /// failed half way continues from the parts already present.
    /// </summary>
    internal static class RuntimeDownload
    {
        internal static string CacheDirectory
        {
            get
            {
                // Beside the client folder, not inside it: RuntimeStore.RemoveOthers empties
                // that folder once a client is in place.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CalnoTra", "runtime-download");
            }
        }

        internal static HttpClient CreateTransport()
        {
            // Redirects are not followed, as in UpdateClient, so only the named host serves parts.
            HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            client.DefaultRequestHeaders.UserAgent.ParseAdd("CalnoTraLauncher/" + App.CurrentVersion.ToString(3));
            return client;
        }

        /// <summary>
        /// Returns one path per part in part order once every missing part is in place; parallel
        /// needs to be at least one, since with zero each missing part waits for a slot until
        /// cancelled.
        /// </summary>
        internal static async Task<string[]> EnsureAsync(HttpClient transport, RuntimeSpec spec, string directory,
            Action<long> received, CancellationToken cancellation, int parallel)
        {
            Directory.CreateDirectory(directory);
            string[] paths = new string[spec.PartUrls.Length];
            List<int> missing = new List<int>();
            long total = 0;
            object gate = new object();
            for (int index = 0; index < paths.Length; index++)
            {
                // Part 1 is kept as part-01.bin, so the same spec always finds its own files.
                paths[index] = Path.Combine(directory, "part-" + (index + 1).ToString("00") + ".bin");
                // For parts of 100 and 50 bytes where only the first verifies, total starts at 100
                // and missing holds index 1.
                if (Verified(paths[index], spec, index)) total += spec.PartBytes[index];
                else missing.Add(index);
            }
            // The first report comes before any fetch, so a resumed download shows the bytes it
            // already has at once.
            if (received != null) received(total);
            Action<long> add = count =>
            {
                // Several fetches call add at the same time; the lock keeps total consistent and
                // hands received one increasing value at a time.
                lock (gate)
                {
                    total += count;
                    if (received != null) received(total);
                }
            };
            using (SemaphoreSlim slots = new SemaphoreSlim(parallel))
            {
                // WhenAll waits for every part, so the parts that did arrive are kept even when
                // another one failed.
                await Task.WhenAll(missing.Select(async index =>
                {
                    // The wait sits outside the try, so a part cancelled before it gets a slot
                    // never reaches Release.
                    await slots.WaitAsync(cancellation).ConfigureAwait(false);
                    try
                    {
                        await FetchAsync(transport, spec, index, paths[index], add, cancellation).ConfigureAwait(false);
                    }
                    finally
                    {
                        slots.Release();
                    }
                })).ConfigureAwait(false);
            }
            return paths;
        }

        internal static void Clear(string directory)
        {
            try
            {
                // Failures are ignored, so a locked cache file does not turn a prepared client
                // into an error.
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        static bool Verified(string file, RuntimeSpec spec, int index)
        {
            FileInfo info = new FileInfo(file);
            // Length is checked first, so a file of the wrong size is rejected without hashing it.
            return info.Exists && info.Length == spec.PartBytes[index] &&
                string.Equals(UpdateFile.Digest(file), spec.PartSha256[index], StringComparison.OrdinalIgnoreCase);
        }

        static async Task FetchAsync(HttpClient transport, RuntimeSpec spec, int index, string path,
            Action<long> add, CancellationToken cancellation)
        {
            // A fresh name per attempt lets FileMode.CreateNew succeed even beside a leftover file
            // from an earlier attempt.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (HttpResponseMessage response = await Network(() => transport.GetAsync(spec.PartUrls[index],
                    HttpCompletionOption.ResponseHeadersRead, cancellation), index, cancellation).ConfigureAwait(false))
                {
                    // Only 200 is accepted; because redirects are not followed, a 3xx answer fails
                    // here too.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw Failed(index, new InvalidDataException("The server answered " + (int)response.StatusCode + "."));
                    }
                    using (Stream input = await Network(() => response.Content.ReadAsStreamAsync(), index, cancellation).ConfigureAwait(false))
                    using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        byte[] buffer = new byte[81920];
                        long length = 0;
                        while (true)
                        {
                            // Each read goes through Network, so a connection that drops mid-part
                            // becomes a failure of this part.
                            int read = await Network(() => input.ReadAsync(buffer, 0, buffer.Length, cancellation), index, cancellation).ConfigureAwait(false);
                            if (read == 0) break;
                            length += read;
                            // Checked before writing, so a server sending more than the part's
                            // size never fills the disk.
                            if (length > spec.PartBytes[index]) throw Failed(index, new InvalidDataException("The part is larger than expected."));
                            await output.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
                            add(read);
                        }
                    }
                }
                // A body shorter than the part passes the loop's size check but fails here, as
                // does a wrong hash.
                if (!Verified(temporary, spec, index))
                {
                    throw Failed(index, new InvalidDataException("The part does not match its size or hash."));
                }
                // An older file that failed verification is removed first, because File.Move does
                // not overwrite.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temporary, path);
            }
            finally
            {
                // After a successful move the temporary name no longer exists, so this only clears
                // failed attempts.
                UpdateApply.DeleteOwned(temporary);
            }
        }

        /// <summary>
        /// Runs one network step; its failures, a timeout among them, become a
        /// RuntimeDownloadException, while the caller's own cancellation passes through.
        /// </summary>
        static async Task<T> Network<T>(Func<Task<T>> step, int index, CancellationToken cancellation)
        {
            try
            {
                return await step().ConfigureAwait(false);
            }
            catch (Exception error) when (error is OperationCanceledException || error is HttpRequestException ||
                error is IOException || error is WebException)
            {
                // Only the caller's token rethrows as cancellation; an HttpClient timeout, which
                // also throws OperationCanceledException, becomes a part failure.
                cancellation.ThrowIfCancellationRequested();
                throw Failed(index, error);
            }
        }

        static RuntimeDownloadException Failed(int index, Exception cause)
        {
            // Part numbers are one-based, so index 0 is reported as Part 1.
            return new RuntimeDownloadException("Part " + (index + 1) + " of the game runtime could not be downloaded.", cause);
        }
    }
}
