/*
 * Runs the game-client preparation end to end against an in-memory HTTP handler. The constructor
 * builds a small runtime zip, cuts it into three parts and serves them by address. Prepare wires
 * GameClient.Prepare to RuntimeDownload over that handler, with a download cache and a client
 * parent under a temporary folder for each test. The tests cover a fresh install, resuming after a
 * failed part, a zip with a backslash folder entry, and reusing an earlier version's runtime with
 * no download. Served counts requests, so tests can tell which parts were fetched again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace CalnoTra.Launcher.Tests
{
    public sealed class PlayTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "calnotra-play-" + Guid.NewGuid().ToString("N"));
        private readonly Served served = new Served();
        private readonly RuntimeSpec spec;
        /// <summary>
        /// The zip cut in order, so joining the parts gives the whole archive back.
        /// </summary>
        private readonly byte[][] parts;
        /// <summary>
        /// Two app files whose exact bytes HasApp later compares.
        /// </summary>
        private readonly Dictionary<string, byte[]> app = new Dictionary<string, byte[]>
        {
            { "main.cjs", new byte[] { 1, 2, 3 } },
            { "icon.ico", new byte[] { 4 } }
        };

        private string Parent { get { return Path.Combine(root, "client"); } }
        private string Cache { get { return Path.Combine(root, "runtime-download"); } }

        public PlayTests()
        {
            // A runtime zip of the test's own, cut into three parts of at most 200 bytes.
            byte[] executable = Enumerable.Range(0, 300).Select(value => (byte)value).ToArray();
            // The entries are stored with no compression, so their sizes of 300 and 120 bytes are
            // both the FileBytes values and the bytes actually written.
            byte[] locale = Enumerable.Repeat((byte)7, 120).ToArray();
            byte[] zip;
            using (MemoryStream buffer = new MemoryStream())
            {
                // leaveOpen keeps buffer usable after the archive is disposed. Disposing the
                // archive writes the zip's central directory, so ToArray runs only afterwards.
                using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    foreach (KeyValuePair<string, byte[]> file in new Dictionary<string, byte[]> { { "electron.exe", executable }, { "locales/en-US.pak", locale } })
                    {
                        using (Stream output = archive.CreateEntry(file.Key, CompressionLevel.NoCompression).Open())
                            output.Write(file.Value, 0, file.Value.Length);
                    }
                }
                zip = buffer.ToArray();
            }
            parts = Enumerable.Range(0, 3).Select(index => zip.Skip(index * 200).Take(200).ToArray()).ToArray();
            // PartBytes and PartSha256 are computed from the same slices that are served, and
            // FileNames with FileBytes list the two entries at their real sizes for HasRuntime and
            // CopyRuntime to check.
            spec = new RuntimeSpec
            {
                Version = "test",
                Bytes = zip.Length,
                PartUrls = Enumerable.Range(1, 3).Select(index => "https://game-portal.example/assets/test/part-0" + index + ".bin").ToArray(),
                PartBytes = parts.Select(part => (long)part.Length).ToArray(),
                PartSha256 = parts.Select(Hex).ToArray(),
                FileNames = new[] { "electron.exe", "locales/en-US.pak" },
                FileBytes = new long[] { executable.Length, locale.Length }
            };
            // Maps each part's address to its bytes in the handler.
            for (int index = 0; index < 3; index++) served.Files[spec.PartUrls[index]] = parts[index];
        }

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        private static string Hex(byte[] data)
        {
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// GameClient.Prepare joined as the parameterless Prepare joins it, over the test's
        /// transport, runtime and folders.
        /// </summary>
        private string Prepare(string id, Action<string, double> progress = null)
        {
            // The download delegate blocks on EnsureAsync, so every request finishes before the
            // HttpClient is disposed.
            using (HttpClient transport = new HttpClient(served))
            {
                // The cleanup delegate clears the download cache, which the fresh-install test
                // expects to be gone afterwards.
                return GameClient.Prepare(Parent, new ClientPackage { Id = id, Runtime = spec, App = app },
                    (received, token) => RuntimeDownload.EnsureAsync(transport, spec, Cache, received, token, 6).GetAwaiter().GetResult(),
                    () => RuntimeDownload.Clear(Cache), CancellationToken.None, progress);
            }
        }

        [Fact]
        public void PlayDownloadsInstallsAndStartsTheClient()
        {
            List<string> stages = new List<string>();
            // Each progress report is recorded as the stage name plus its value, so stages can be
            // checked as text.
            string directory = Prepare("1.2.0-test", (stage, value) => stages.Add(stage + " " + value));

            Assert.Equal(Path.Combine(Parent, "1.2.0-test"), directory);
            // electron.exe from the zip is expected under the game executable's name, at its
            // original size.
            Assert.Equal(spec.FileBytes[0], new FileInfo(Path.Combine(directory, "CalnoTra Game.exe")).Length);
            Assert.Equal(spec.FileBytes[1], new FileInfo(Path.Combine(directory, "locales", "en-US.pak")).Length);
            Assert.Equal(app["main.cjs"], File.ReadAllBytes(Path.Combine(directory, "resources", "app", "main.cjs")));
            // .ready is expected to hold the package id once installation completes.
            Assert.Equal("1.2.0-test", File.ReadAllText(Path.Combine(directory, ".ready")));
            Assert.False(Directory.Exists(Cache));
            // The download stage reaches 1 at some point, and the install stage reaching 1 is the
            // final report.
            Assert.Contains("download 1", stages);
            Assert.Equal("install 1", stages.Last());

            // pt-PT is expected to reach the game as pt-BR.
            System.Diagnostics.ProcessStartInfo start = ClientCommand.For(directory, "pt-PT", "fullscreen");
            Assert.Equal(Path.Combine(directory, "CalnoTra Game.exe"), start.FileName);
            Assert.Equal("--lang=pt-BR --display=fullscreen", start.Arguments);
        }

        [Fact]
        public void AFailedPartEndsInRuntimeDownloadExceptionAndTheNextPlayFetchesOnlyWhatIsMissing()
        {
            // Part 2 arrives with one byte changed and part 3 is not served at all.
            byte[] changed = (byte[])parts[1].Clone();
            // Flipping one byte keeps part 2's length but breaks its SHA-256.
            changed[10] ^= 0xFF;
            served.Files[spec.PartUrls[1]] = changed;
            byte[] third;
            served.Files.TryRemove(spec.PartUrls[2], out third);

            // The failure is expected to arrive as RuntimeDownloadException with
            // InvalidDataException inside, and no version folder may be left behind.
            RuntimeDownloadException error = Assert.Throws<RuntimeDownloadException>(() => Prepare("1.2.0-test"));
            Assert.IsType<InvalidDataException>(error.InnerException);
            Assert.False(Directory.Exists(Path.Combine(Parent, "1.2.0-test")));

            served.Files[spec.PartUrls[1]] = parts[1];
            served.Files[spec.PartUrls[2]] = third;
            Prepare("1.2.0-test");
            // Counts of 1, 2, 2: part 1 passed the first time and is not fetched again, part 2 is
            // fetched twice, and part 3 is requested once as a 404 and once when served.
            Assert.Equal(new[] { 1, 2, 2 }, spec.PartUrls.Select(served.Count).ToArray());
        }

        [Fact]
        public void AFolderEntryWrittenWithABackslashDoesNotMakeTheInstallIncomplete()
        {
            using (MemoryStream zip = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    // A folder entry ending in a backslash sits beside a file under the same
                    // folder written with a forward slash.
                    archive.CreateEntry("locales\\");
                    using (Stream output = archive.CreateEntry("locales/en-US.pak").Open()) output.WriteByte(7);
                }
                zip.Position = 0;
                ClientArchive.Extract(zip, Parent, CancellationToken.None, null);
                // The stream is rewound so that IsComplete reads the archive from the start, as
                // Extract did.
                zip.Position = 0;
                Assert.True(ClientArchive.IsComplete(zip, Parent));
            }
        }

        [Fact]
        public void ANewVersionTakesThePreviousRuntimeWithoutDownloading()
        {
            string previous = Prepare("1.2.0-test");

            // The download delegate throws, so the test fails if the runtime is fetched instead of
            // copied from the previous folder. No cleanup delegate is passed.
            string directory = GameClient.Prepare(Parent, new ClientPackage { Id = "1.3.0-next", Runtime = spec, App = app },
                (received, token) => { throw new InvalidOperationException("Nothing should be downloaded."); },
                null, CancellationToken.None, null);

            Assert.True(RuntimeStore.HasRuntime(directory, spec));
            Assert.True(RuntimeStore.HasApp(directory, app));
            Assert.Equal("1.3.0-next", File.ReadAllText(Path.Combine(directory, ".ready")));
            // The earlier version's folder is expected to be removed once the new one is ready.
            Assert.False(Directory.Exists(previous));
            // Each part is still counted once, from the first install only.
            Assert.Equal(new[] { 1, 1, 1 }, spec.PartUrls.Select(served.Count).ToArray());
        }
    }
}
