/*
 * Fetches news and realm text over HTTPS with a time limit and byte caps, and prepares the game
 * client by extracting a zip package and building its start command. NewsClient.GetAsync opens one
 * request per call and passes the body stream to BoundedText.ReadAsync, which enforces the byte
 * cap. ClientArchive checks every entry path through Destination, so nothing lands outside the
 * client folder. IsComplete compares files on disk with the package, and Extract writes them with
 * count and size caps and reports progress.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace CalnoTra.Launcher {
  internal static class BoundedText {
    internal static async Task<string> ReadAsync(Stream input, int maxBytes, CancellationToken cancellation) {
      if (input == null) throw new ArgumentNullException("input");
      if (maxBytes < 1) throw new ArgumentOutOfRangeException("maxBytes");
      var buffer = new byte[8192]; using (var result = new MemoryStream())
      using (cancellation.Register(input.Dispose)) {
        for (;;) {
          cancellation.ThrowIfCancellationRequested();
          int read; try { read = await input.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false); }
          catch (ObjectDisposedException) { cancellation.ThrowIfCancellationRequested(); throw; }
          catch (IOException) { cancellation.ThrowIfCancellationRequested(); throw; }
          if (read == 0) break;
          // Written as a subtraction so the sum cannot overflow. With maxBytes 262144, 260000
          // bytes held and 8192 read, 260000 > 253952, so it throws before writing.
          if (result.Length > maxBytes - read) throw new InvalidDataException("News response exceeds its size limit.");
          result.Write(buffer, 0, read);
        }
        cancellation.ThrowIfCancellationRequested();
        // The decoder is built to throw on invalid UTF-8 rather than quietly replace the bad
        // bytes.
        return new UTF8Encoding(false, true).GetString(result.ToArray());
      }
    }
  }
  internal static class NewsClient {
    internal static async Task<string> LoadAsync(CancellationToken cancellation) {
      try {
        var payload = await GetAsync("https://portal.example/portal/updates-latest.json", 262144, cancellation).ConfigureAwait(false);
        // The latest feed is returned only when it parses for "en". HTTP, size and IO failures
        // fall through to the full feed, while cancellation and other errors propagate.
        if (NewsItem.Parse(payload, "en") != null) return payload;
      } catch (HttpRequestException) {} catch (InvalidDataException) {} catch (IOException) {}
      return await GetAsync("https://portal.example/portal/updates.json", NewsItem.MaxFeedLength, cancellation).ConfigureAwait(false);
    }
    internal static Task<string> LoadRealmsAsync(CancellationToken cancellation) {
      return GetAsync("https://portal.example/api/realms", 65536, cancellation);
    }
    static async Task<string> GetAsync(string address, int maxBytes, CancellationToken cancellation) {
      // Adds TLS 1.2 to the process-wide protocol set without removing the protocols already
      // enabled.
      System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
      using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
      using (var handler = new HttpClientHandler()) {
        // With redirects off, a 3xx answer is not a success, so EnsureSuccessStatusCode throws on
        // it.
        handler.AllowAutoRedirect = false; handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
        using (var client = new HttpClient(handler)) {
          // The eight-second limit covers the body read too, because linked.Token is passed to
          // BoundedText.
          linked.CancelAfter(TimeSpan.FromSeconds(8));
          client.DefaultRequestHeaders.UserAgent.ParseAdd("CalnoTraLauncher/" + App.CurrentVersion.ToString(3));
          using (var request = new HttpRequestMessage(HttpMethod.Get, address))
          using (var response = await client.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false)) {
            response.EnsureSuccessStatusCode();
            // A missing Content-Length makes this comparison false, so the streaming cap in
            // BoundedText is the only guard.
            if (response.Content.Headers.ContentLength > maxBytes) throw new InvalidDataException("The response exceeds its size limit.");
            using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) return await BoundedText.ReadAsync(input, maxBytes, linked.Token).ConfigureAwait(false);
          }
        }
      }
    }
  }
  internal static class ClientCommand {
    internal static System.Diagnostics.ProcessStartInfo For(string directory, string language, string display = "windowed") {
      // Any display value other than "fullscreen" becomes "windowed". Both paths are made
      // absolute, so the result does not depend on the launcher's current directory.
      var startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(Path.GetFullPath(directory), "CalnoTra Game.exe"), "--lang=" + Languages.Normalize(language) + " --display=" + (display == "fullscreen" ? "fullscreen" : "windowed")) {
        WorkingDirectory = Path.GetFullPath(directory), UseShellExecute = false
      };
      // EnvironmentVariables only takes effect with UseShellExecute false. Removing these two
      // keeps the launcher's Electron and Node settings from reaching the client.
      startInfo.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");
      startInfo.EnvironmentVariables.Remove("NODE_OPTIONS");
      return startInfo;
    }
  }
  internal static class ClientArchive {
    internal static string Destination(string root, string relative) {
      // The renames make the extracted executable match the file name that ClientCommand starts.
      if (string.Equals(relative, "electron.exe", StringComparison.OrdinalIgnoreCase)) relative = "CalnoTra Game.exe";
      if (string.Equals(relative, "electron_wer.dll", StringComparison.OrdinalIgnoreCase)) relative = "CalnoTra Game_wer.dll";
      var value = Path.GetFullPath(Path.Combine(root, relative));
      // This check needs root to end in a separator, as both callers ensure. Otherwise a sibling
      // folder like "client2" would pass for "client".
      if (!value.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A client package path escapes the client directory.");
      return value;
    }
    internal static bool IsComplete(Stream input, string destination) {
      var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      // leaveOpen is true, so the caller keeps ownership of the stream.
      using (var archive = new System.IO.Compression.ZipArchive(input, System.IO.Compression.ZipArchiveMode.Read, true))
        foreach (var entry in archive.Entries) if (!entry.FullName.EndsWith("/", StringComparison.Ordinal) && !entry.FullName.EndsWith("\\", StringComparison.Ordinal)) {
          var file = new FileInfo(Destination(root, entry.FullName));
          // Only sizes are compared, so a file of the right length but different content counts as
          // present.
          if (!file.Exists || file.Length != entry.Length) return false;
        }
      return true;
    }
    internal static void Extract(Stream input, string destination, CancellationToken cancellation, Action<double> progress) {
      var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; Directory.CreateDirectory(root);
      using (var archive = new System.IO.Compression.ZipArchive(input, System.IO.Compression.ZipArchiveMode.Read, true)) {
        // Both caps are checked before anything is written. 1610612736 bytes is 1.5 GiB.
        if (archive.Entries.Count > 4096) throw new InvalidDataException("The client package contains too many files.");
        long total = 0, written = 0; int last = -1;
        foreach (var entry in archive.Entries) { total += entry.Length; if (total > 1610612736) throw new InvalidDataException("The client package exceeds its size limit."); }
        var buffer = new byte[81920];
        foreach (var entry in archive.Entries) {
          cancellation.ThrowIfCancellationRequested();
          var name = entry.FullName; var target = Destination(root, name);
          if (name.EndsWith("/", StringComparison.Ordinal) || name.EndsWith("\\", StringComparison.Ordinal)) Directory.CreateDirectory(target);
          else {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var source = entry.Open())
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
              int read;
              while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                cancellation.ThrowIfCancellationRequested(); written += read;
                // The declared lengths are not trusted, so the bytes actually written are capped
                // as well.
                if (written > 1610612736) throw new InvalidDataException("The expanded client exceeds its size limit.");
                output.Write(buffer, 0, read);
                // For example, 50 MB written of a 200 MB total gives 25. A callback fires only
                // when the whole percent changes.
                var percent = total == 0 ? 100 : (int)(written * 100 / total);
                if (progress != null && percent != last) { last = percent; progress(percent / 100d); }
              }
            }
          }
        }
        // A final 1 is sent even when the last percent already reported 100.
        if (progress != null) progress(1);
      }
    }
  }
  /// <summary>
  /// A field-only holder with no constructor or checks, so the lengths of its parallel arrays are
  /// not enforced here.
  /// </summary>
  internal sealed class RuntimeSpec {
    internal string Version;
    internal string Sha256;
    internal long Bytes;
    internal string[] PartUrls;
    internal string[] PartSha256;
    internal string[] FileNames;
    internal long[] PartBytes;
    internal long[] FileBytes;
  }
  /// <summary>
  /// Keeps the original failure as the inner exception.
  /// </summary>
  internal sealed class RuntimeDownloadException : Exception {
    internal RuntimeDownloadException(string message, Exception inner) : base(message, inner) {}
  }
}
