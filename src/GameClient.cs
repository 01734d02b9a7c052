/*
 * Prepares a versioned game client folder on disk and lists client windows from sibling version
 * folders that are not newer than this build. The public Prepare builds the package from embedded
 * resources and hands runtime download and cache clearing to the inner Prepare. The inner Prepare
 * runs under a per-version named mutex. It builds a uniquely named partial folder from a reused,
 * copied or downloaded runtime plus the app files, then swaps that folder into place.
 */
namespace CalnoTra.Launcher
{
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Threading;
	internal static class GameClient
	{
		internal static List<Process> OlderWindows(string directory)
		{
			List<Process> result = new List<Process>();
			// Trimming the separator makes GetDirectoryName return the real parent: "C:\c\1.2\"
			// becomes "C:\c\1.2", so parent is "C:\c\".
			string folder = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
			string parent = Path.GetDirectoryName(folder) + Path.DirectorySeparatorChar;
			foreach (Process process in Process.GetProcessesByName("CalnoTra Game"))
			{
				bool keep = false;
				try
				{
					// Only windowed processes in the caller's session are considered.
					if (process.SessionId != Process.GetCurrentProcess().SessionId ||
						process.MainWindowHandle == IntPtr.Zero)
					{
						continue;
					}
					string file = process.MainModule.FileName;
					string host = Path.GetDirectoryName(Path.GetFullPath(file));
					// The executable's folder must lie under the same parent but not be this
					// client's own folder.
					if (!host.StartsWith(parent, StringComparison.OrdinalIgnoreCase) ||
						host.Equals(folder, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					Version running, current;
					// The version is read from the folder name before any '-', so "1.4-beta" gives
					// 1.4. The process is kept when that version is at most the current one, and
					// unparseable names are skipped.
					if (!Version.TryParse(Path.GetFileName(host).Split('-')[0], out running) ||
						!Version.TryParse(ClientVersion.Id.Split('-')[0], out current) ||
						running > current)
					{
						continue;
					}
					result.Add(process);
					keep = true;
				}
				catch (InvalidOperationException) { }
				catch (System.ComponentModel.Win32Exception) { }
				finally
				{
					// Processes left out of the result are disposed here, so the caller owns and
					// must dispose those it receives.
					if (!keep)
					{
						process.Dispose();
					}
				}
			}
			return result;
		}
		static ClientPackage Included()
		{
			Dictionary<string, byte[]> app =
				new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
			foreach (string file in ClientVersion.AppFiles)
			{
				// Keys are case-insensitive, so names differing only by case overwrite each other.
				app[file] = Bytes("App." + file);
			}
			// The icon is added last and replaces any app file with the same name.
			app["icon.ico"] = Bytes("Icon.ico");
			return new ClientPackage { Id = ClientVersion.Id, Runtime = RuntimeInfo.Spec, App = app };
		}
		static byte[] Bytes(string resource)
		{
			using (Stream input = App.Resource(resource))
			using (MemoryStream output = new MemoryStream())
			{
				input.CopyTo(output);
				return output.ToArray();
			}
		}
		internal static string Prepare(CancellationToken cancellation, Action<string, double> progress)
		{
			string parent = Path.Combine(Environment.GetFolderPath(
				Environment.SpecialFolder.LocalApplicationData), "CalnoTra", "client");
			using (System.Net.Http.HttpClient transport = RuntimeDownload.CreateTransport())
			{
				// The download delegate blocks on EnsureAsync. The cache is cleared only after the
				// inner Prepare has extracted a downloaded runtime.
				return Prepare(parent, Included(), (received, token) =>
					RuntimeDownload.EnsureAsync(transport, RuntimeInfo.Spec,
					RuntimeDownload.CacheDirectory, received, token, 6).GetAwaiter().GetResult(),
					() => RuntimeDownload.Clear(RuntimeDownload.CacheDirectory),
					cancellation, progress);
			}
		}
		internal static string Prepare(string parent, ClientPackage package,
			Func<Action<long>, CancellationToken, string[]> download, Action downloaded,
			CancellationToken cancellation, Action<string, double> progress)
		{
			string destination = Path.Combine(parent, package.Id);
			Directory.CreateDirectory(parent);
			// A Local named mutex serializes preparation of the same version across processes in
			// this session.
			using (Mutex active = new Mutex(false, @"Local\CalnoTraClient-" + package.Id))
			{
				bool owned = false;
				try
				{
					Stopwatch wait = Stopwatch.StartNew();
					// Waiting in 100 ms slices lets cancellation be seen. After 60 seconds an
					// IOException is thrown.
					while (!owned)
					{
						cancellation.ThrowIfCancellationRequested();
						if (wait.Elapsed > TimeSpan.FromSeconds(60))
						{
							throw new IOException("Another game client is still being prepared.");
						}
						try
						{
							owned = active.WaitOne(100);
						}
						catch (AbandonedMutexException)
						{
							// An abandoned mutex is still acquired by this thread.
							owned = true;
						}
					}
					// Fast path: the runtime is already present, so only the app files are
					// refreshed, marked ready, and other folders pruned.
					if (RuntimeStore.HasRuntime(destination, package.Runtime))
					{
						if (!RuntimeStore.HasApp(destination, package.App))
						{
							RuntimeStore.WriteApp(destination, package.App);
						}
						File.WriteAllText(Path.Combine(destination, ".ready"), package.Id);
						RuntimeStore.RemoveOthers(parent, destination);
						return destination;
					}
					string temporary = destination + ".partial-" + Guid.NewGuid().ToString("N");
					string reusable = RuntimeStore.FindReusable(parent, destination, package.Runtime);
					bool moved = false;
					try
					{
						// An unused reusable runtime is moved rather than copied. If the move
						// fails, it is copied instead.
						if (reusable != null && !RuntimeStore.InUse(reusable))
						{
							try
							{
								Directory.Move(reusable, temporary);
								moved = true;
							}
							catch (IOException) { }
							catch (UnauthorizedAccessException) { }
						}
						if (!moved && reusable != null)
						{
							RuntimeStore.CopyRuntime(reusable, temporary, package.Runtime,
								cancellation, value => { if (progress != null) { progress("install", value); } });
						}
						else if (!moved)
						{
							long bytes = package.Runtime.Bytes;
							long reported = -1;
							string[] parts = download(received =>
							{
								// Progress is kept in thousandths. For example, 500,000 of
								// 2,000,000 bytes gives 250 and reports 0.25. A callback fires
								// only when that value changes, and a zero size reports 1.0.
								long value = bytes == 0 ? 1000 : received * 1000 / bytes;
								if (value != reported)
								{
									reported = value;
									if (progress != null)
									{
										progress("download", value / 1000.0);
									}
								}
							}, cancellation);
							using (PartsStream input = new PartsStream(parts))
							{
								ClientArchive.Extract(input, temporary, cancellation,
									value => { if (progress != null) { progress("install", value); } });
							}
							if (downloaded != null)
							{
								downloaded();
							}
						}
						// This check covers the moved, copied and extracted runtimes alike.
						if (!RuntimeStore.HasRuntime(temporary, package.Runtime))
						{
							throw new InvalidDataException("The game runtime is incomplete.");
						}
						RuntimeStore.WriteApp(temporary, package.App);
						File.WriteAllText(Path.Combine(temporary, ".ready"), package.Id);
						string retired = destination + ".old-" + Guid.NewGuid().ToString("N");
						if (Directory.Exists(destination))
						{
							// The old destination is moved aside rather than deleted, so it can be
							// restored.
							Directory.Move(destination, retired);
						}
						try
						{
							Directory.Move(temporary, destination);
						}
						catch
						{
							// If the swap fails, the retired folder is put back when nothing took
							// its place.
							if (Directory.Exists(retired) && !Directory.Exists(destination))
							{
								Directory.Move(retired, destination);
							}
							throw;
						}
						DeleteOwnedDirectory(retired, parent);
						RuntimeStore.RemoveOthers(parent, destination);
						return destination;
					}
					catch
					{
						// A runtime taken from a reusable folder is returned there, so a failure
						// does not lose it.
						if (moved && Directory.Exists(temporary) && !Directory.Exists(reusable))
						{
							try { Directory.Move(temporary, reusable); }
							catch (IOException) { }
							catch (UnauthorizedAccessException) { }
						}
						DeleteOwnedDirectory(temporary, parent);
						throw;
					}
				}
				finally
				{
					if (owned)
					{
						active.ReleaseMutex();
					}
				}
			}
		}
		static void DeleteOwnedDirectory(string directory, string parent)
		{
			// Deletion is limited to paths under parent. Delete errors are ignored and leave the
			// folder behind.
			string folder = Path.GetFullPath(directory);
			string owner = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			if (folder.StartsWith(owner, StringComparison.OrdinalIgnoreCase) &&
				Directory.Exists(folder))
			{
				try
				{
					Directory.Delete(folder, true);
				}
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
			}
		}
	}
}
