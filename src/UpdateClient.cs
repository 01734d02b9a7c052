/*
 * Fetches update metadata, checks it with a stored key, then downloads the package it names,
 * checking size and content before returning the file path. CheckAsync reads at most 16384 bytes
 * under a 12-second deadline and passes them to UpdateManifest.ParseAndVerify. DownloadAsync takes
 * that manifest, reuses an existing file that still verifies, or streams into a uniquely named
 * temp file that is verified and then moved into place. Both methods share one HttpClient, which
 * Dispose releases.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace CalnoTra.Launcher
{
    internal sealed class UpdateClient : IDisposable
    {
        // The signed endpoint is the launcher's only network authority. Redirects and
        // negotiated response filters are rejected so the manifest and package remain exact.
        private readonly HttpClient transport;
        private readonly string publicKey;

        internal UpdateClient() : this(CreateTransport(), UpdateTrust.PublicKeyXml) { }
        internal UpdateClient(HttpClient client, string verificationKey)
        {
            transport = client;
            publicKey = verificationKey;
            // Deadlines come from per-call cancellation tokens, so the client's own timeout is
            // disabled to keep long downloads from being cut off; HttpClient rejects this setter
            // once it has sent a request, so an injected client must be unused.
            transport.Timeout = Timeout.InfiniteTimeSpan;
        }
        private static HttpClient CreateTransport()
        {
            // With redirects off, a 3xx response reaches RequireSuccess and fails instead of being
            // followed.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None, UseCookies = false };
            return new HttpClient(handler)
            {
                DefaultRequestHeaders =
                {
                    CacheControl = new CacheControlHeaderValue { NoCache = true },
                    AcceptEncoding = { new StringWithQualityHeaderValue("identity") }
                }
            };
        }
        internal async Task<UpdateManifest> CheckAsync(CancellationToken token)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // One token covers the request and the body read, so 12 seconds bounds the whole
                // check.
                linked.CancelAfter(TimeSpan.FromSeconds(12));
                using (var response = await transport.GetAsync("https://game.example/portal/launcher-update.json", HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                {
                    RequireSuccess(response);
                    // A declared length is rejected early; without one, BoundedText applies the
                    // same 16384-byte cap while reading.
                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value > 16384)
                        throw new InvalidDataException("The update metadata is too large.");
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        var document = await BoundedText.ReadAsync(stream, 16384, linked.Token).ConfigureAwait(false);
                        return UpdateManifest.ParseAndVerify(document, publicKey);
                    }
                }
            }
        }
        internal async Task<string> DownloadAsync(UpdateManifest release, string directory, IProgress<double> progress, CancellationToken token)
        {
            Directory.CreateDirectory(directory);
            // Version "2.1.0" and a hash starting "abcdef0123456789" give
            // "launcher-2.1.0-abcdef0123456789.exe".
            var final = Path.Combine(directory, "launcher-" + release.VersionText + "-" + release.Sha256.Substring(0, 16) + ".exe");
            if (File.Exists(final))
            {
                // Only InvalidDataException from verification falls through to a fresh download;
                // other exceptions propagate.
                try
                {
                    UpdateFile.Verify(final, release);
                    UpdateFile.VerifyExecutable(final, release);
                    if (progress != null) progress.Report(1);
                    return final;
                }
                catch (InvalidDataException)
                {
                }
            }
            // A random name plus FileMode.CreateNew keeps concurrent downloads in one directory
            // from sharing a temp file.
            var temp = Path.Combine(directory, ".download-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    linked.CancelAfter(TimeSpan.FromSeconds(12));
                    using (var response = await transport.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                    {
                        RequireSuccess(response);
                        // The 12-second limit covers only reaching the headers; the body is
                        // governed by the idle and total timers below.
                        linked.CancelAfter(Timeout.InfiniteTimeSpan);
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != release.Bytes)
                            throw new InvalidDataException("The update download has a different size.");
                        // Three cancellation sources apply together: the caller's token, a
                        // 30-second idle timer and a 15-minute overall limit. The registration
                        // disposes the input stream so that a read which ignores its token still
                        // ends.
                        using (var idle = new CancellationTokenSource())
                        using (var total = new CancellationTokenSource(TimeSpan.FromMinutes(15)))
                        using (var composite = CancellationTokenSource.CreateLinkedTokenSource(token, idle.Token, total.Token))
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                        using (composite.Token.Register(() => { try { input.Dispose(); } catch (IOException) { } }))
                        {
                            var buffer = new byte[65536];
                            long written = 0;
                            try
                            {
                                while (true)
                                {
                                    // Rearmed before each read, so only a single stalled read
                                    // trips the idle limit.
                                    idle.CancelAfter(TimeSpan.FromSeconds(30));
                                    var read = await input.ReadAsync(buffer, 0, buffer.Length, composite.Token).ConfigureAwait(false);
                                    // A read cut short by cancellation can return 0, which would
                                    // otherwise look like end of stream.
                                    composite.Token.ThrowIfCancellationRequested();
                                    if (read == 0) break;
                                    written += read;
                                    // Checked before writing, so the file never exceeds the
                                    // declared size: with 100000 bytes declared, reads of 65536
                                    // and 65536 reach 131072 and throw before the second write.
                                    if (written > release.Bytes) throw new InvalidDataException("The update download exceeded its declared size.");
                                    await output.WriteAsync(buffer, 0, read, composite.Token).ConfigureAwait(false);
                                    // Capped at 0.99 so that 1 is reported only after verification
                                    // and the move.
                                    if (progress != null) progress.Report(Math.Min(0.99, (double)written / release.Bytes));
                                }
                                if (written != release.Bytes) throw new InvalidDataException("The update download is incomplete.");
                                await output.FlushAsync(composite.Token).ConfigureAwait(false);
                            }
                            catch (ObjectDisposedException)
                            {
                                // Disposal by the cancellation registration surfaces as
                                // ObjectDisposedException or IOException; this turns it into
                                // OperationCanceledException when cancellation caused it.
                                composite.Token.ThrowIfCancellationRequested();
                                throw;
                            }
                            catch (IOException)
                            {
                                composite.Token.ThrowIfCancellationRequested();
                                throw;
                            }
                        }
                    }
                }
                token.ThrowIfCancellationRequested();
                UpdateFile.Verify(temp, release);
                UpdateFile.VerifyExecutable(temp, release);
                // File.Move fails if the destination exists, such as a cached copy that failed
                // verification above.
                if (File.Exists(final)) File.Delete(final);
                File.Move(temp, final);
                if (progress != null) progress.Report(1);
                return final;
            }
            finally
            {
                // After a successful move the temp file is gone; otherwise it is removed here,
                // ignoring IOException so cleanup does not replace the original exception.
                try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
            }
        }
        private static void RequireSuccess(HttpResponseMessage response)
        {
            // Only 200 is accepted, so redirects and partial-content responses also fail.
            if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("The official update could not be retrieved.");
        }

        public void Dispose() { transport.Dispose(); }
    }
}
