namespace CalnoTra.Launcher
{
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography;
	using System.Text.RegularExpressions;
	using System.Text;
	using System.Threading;
	using System.Web.Script.Serialization;
	using System.Windows;
	using System.Windows.Controls;
	#line hidden
	#line 1 "GameClient.cs"
	#line default
	internal static class GameClient
	{
		internal static List<Process> OlderWindows(string directory)
		{
			List<Process> result = new List<Process>();
			// The trailing separator is trimmed so the folder compares equal to the host directory
			// of a running client, which never ends in one.
			string folder = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
			string parent = Path.GetDirectoryName(folder) + Path.DirectorySeparatorChar;
			foreach (Process process in Process.GetProcessesByName("CalnoTra Game"))
			{
				bool keep = false;
				try
				{
					if (process.SessionId != Process.GetCurrentProcess().SessionId ||
						process.MainWindowHandle == IntPtr.Zero)
					{
						continue;
					}
					string file = process.MainModule.FileName;
					string host = Path.GetDirectoryName(Path.GetFullPath(file));
					// Only clients in sibling folders of the same parent count; a client running
					// from this very folder is not older.
					if (!host.StartsWith(parent, StringComparison.OrdinalIgnoreCase) ||
						host.Equals(folder, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					Version running, current;
					// Sibling folder names start with a version before any dash; folders that do
					// not parse, or that hold a newer version, are skipped.
					if (!Version.TryParse(Path.GetFileName(host).Split('-')[0], out running) ||
						!Version.TryParse("1.2.0-29b9c20b0e2fe160".Split('-')[0], out current) ||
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
					// Processes that are returned are left for the caller to dispose; every other
					// one is disposed here.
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
				app[file] = Bytes("App." + file);
			}
			app["icon.ico"] = Bytes("Icon.ico");
			return new ClientPackage { Id = "1.2.0-29b9c20b0e2fe160", Runtime = RuntimeInfo.Spec, App = app };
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
			// The named mutex serialises preparation of the same package id across launcher
			// processes in this session; other ids proceed in parallel.
			using (Mutex active = new Mutex(false, @"Local\CalnoTraClient-" + package.Id))
			{
				bool owned = false;
				try
				{
					Stopwatch wait = Stopwatch.StartNew();
					while (!owned)
					{
						cancellation.ThrowIfCancellationRequested();
						// The wait is polled in 100 ms steps so cancellation is honoured while
						// another process holds the mutex, and it gives up after 60 seconds.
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
							// An abandoned mutex is still acquired, so a crashed holder does not
							// block preparation forever.
							owned = true;
						}
					}
					if (RuntimeStore.HasRuntime(destination, package.Runtime))
					{
						if (!RuntimeStore.HasApp(destination, package.App))
						{
							RuntimeStore.WriteApp(destination, package.App);
						}
						// The .ready marker is rewritten even when nothing changed so it always
						// names the package id that last confirmed this folder.
						File.WriteAllText(Path.Combine(destination, ".ready"), package.Id);
						RuntimeStore.RemoveOthers(parent, destination);
						return destination;
					}
					// The unique suffix keeps a crashed or concurrent attempt from colliding with
					// this one; leftovers are never mistaken for the destination.
					string temporary = destination + ".partial-" + Guid.NewGuid().ToString("N");
					string reusable = RuntimeStore.FindReusable(parent, destination, package.Runtime);
					bool moved = false;
					try
					{
						if (reusable != null && !RuntimeStore.InUse(reusable))
						{
							try
							{
								// Moving a reusable runtime is preferred over copying because it
								// is a rename within the same parent; if the move fails for any
								// reason, the copy path below runs instead.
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
								// Progress is tracked in thousandths so the callback fires at most
								// about a thousand times; for example 512 MB received of 1024 MB
								// gives 500, reported as 0.5. An unknown size of zero reports
								// complete at once.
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
								// The download cache is cleared only after extraction succeeded,
								// so a failed extract can reuse the downloaded parts next time.
								downloaded();
							}
						}
						if (!RuntimeStore.HasRuntime(temporary, package.Runtime))
						{
							throw new InvalidDataException("The game runtime is incomplete.");
						}
						RuntimeStore.WriteApp(temporary, package.App);
						File.WriteAllText(Path.Combine(temporary, ".ready"), package.Id);
						string retired = destination + ".old-" + Guid.NewGuid().ToString("N");
						// The current destination is renamed aside first so the final move is a
						// rename into a free name; the old copy is deleted only once the new one
						// is in place.
						if (Directory.Exists(destination))
						{
							Directory.Move(destination, retired);
						}
						try
						{
							Directory.Move(temporary, destination);
						}
						catch
						{
							// If the new folder could not take the destination name, the previous
							// folder is restored so the client is not left missing.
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
						// A runtime taken from another version's folder is given back if
						// preparation fails, so that version still works.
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
		/// <summary>
		/// Deletion is refused unless the folder lies inside the parent, and failures are ignored
		/// so a locked leftover does not abort preparation.
		/// </summary>
		static void DeleteOwnedDirectory(string directory, string parent)
		{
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
	#line 1
	#line 1 "LauncherInstance.cs"
	#line default
	/// <summary>
	/// Holds a per-user mutex for the launcher's lifetime; the name includes the user SID so
	/// different users on one machine each get their own launcher.
	/// </summary>
	internal sealed class LauncherInstance : IDisposable
	{
		Mutex mutex;
		[DllImport("user32.dll")]
		static extern bool ShowWindowAsync(IntPtr window, int command);
		[DllImport("user32.dll")]
		static extern bool SetForegroundWindow(IntPtr window);
		LauncherInstance(Mutex value)
		{
			mutex = value;
		}
		internal static string Name
		{
			get
			{
				using (System.Security.Principal.WindowsIdentity user =
					System.Security.Principal.WindowsIdentity.GetCurrent())
				{
					return @"Local\CalnoTra.Launcher." + user.User.Value;
				}
			}
		}
		internal static LauncherInstance TryCreate(string name)
		{
			Mutex value = new Mutex(false, name);
			bool owned;
			try
			{
				owned = value.WaitOne(0, false);
			}
			catch (AbandonedMutexException)
			{
				// An abandoned mutex means the previous launcher exited without releasing it, so
				// this instance takes ownership.
				owned = true;
			}
			if (!owned)
			{
				value.Dispose();
				return null;
			}
			return new LauncherInstance(value);
		}
		public void Dispose()
		{
			if (mutex == null)
			{
				return;
			}
			mutex.ReleaseMutex();
			mutex.Dispose();
			mutex = null;
		}
		internal static void ActivatePrevious()
		{
			using (Process process = Process.GetCurrentProcess())
			{
				foreach (Process other in Process.GetProcessesByName(process.ProcessName))
				{
					using (other)
					{
						try
						{
							if (other.Id == process.Id || other.MainWindowHandle == IntPtr.Zero)
							{
								continue;
							}
							// Command 9 restores a minimised window before bringing it forward;
							// only the first window found is activated.
							ShowWindowAsync(other.MainWindowHandle, 9);
							SetForegroundWindow(other.MainWindowHandle);
							return;
						}
						catch (InvalidOperationException) { }
						catch (System.ComponentModel.Win32Exception) { }
					}
				}
			}
		}
		internal static void CloseLegacyWindows()
		{
			using (Process current = Process.GetCurrentProcess())
			{
				foreach (Process other in Process.GetProcesses())
				{
					using (other)
					{
						try
						{
							if (other.Id == current.Id || other.SessionId != current.SessionId ||
								other.MainWindowHandle == IntPtr.Zero ||
								other.MainWindowTitle != "CalnoTra")
							{
								continue;
							}
							FileVersionInfo version =
								FileVersionInfo.GetVersionInfo(other.MainModule.FileName);
							// Only windows whose executable reports this company, product and a
							// 1.0 file version are asked to close; the title alone is not enough.
							if (version.CompanyName == "CalnoTra" &&
								version.ProductName == "CalnoTra Launcher" &&
								version.FileMajorPart == 1 && version.FileMinorPart == 0)
							{
								other.CloseMainWindow();
							}
						}
						catch (InvalidOperationException) { }
						catch (System.ComponentModel.Win32Exception) { }
						catch (IOException) { }
					}
				}
			}
		}
	}
	#line 1
	#line 1 "UpdateManifest.cs"
	#line default
	internal sealed class UpdateManifest
	{
		internal string VersionText { get; private set; }
		internal Version Version { get; private set; }
		internal Uri Url { get; private set; }
		internal long Bytes { get; private set; }
		internal string Sha256 { get; private set; }
		internal string Signature { get; private set; }
		internal string Json { get; private set; }
		internal bool IsNewerThan(Version current)
		{
			Version normalized = new Version(current.Major, current.Minor,
				Math.Max(0, current.Build), Math.Max(0, current.Revision));
			return Version.CompareTo(normalized) > 0;
		}
		internal static UpdateManifest ParseAndVerify(string json, string publicKeyXml)
		{
			try
			{
				if (String.IsNullOrWhiteSpace(json) || json.Length > 16384)
				{
					throw Invalid();
				}
				Dictionary<string, object> values = new JavaScriptSerializer
				{
					MaxJsonLength = 16384
				}.Deserialize<Dictionary<string, object>>(json);
				// Exactly six keys are required, so any unexpected extra field makes the metadata
				// invalid.
				if (values == null || values.Count != 6 || !values.ContainsKey("schema") ||
					!(values["schema"] is int) || (int)values["schema"] != 1)
				{
					throw Invalid();
				}
				string versionText = Text(values, "version");
				string url = Text(values, "url");
				string digest = Text(values, "sha256");
				string signature = Text(values, "signature");
				// The pattern forbids leading zeros and caps each part at five digits, so the text
				// has one spelling and the signed string cannot be varied.
				if (!Regex.IsMatch(versionText, @"^(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})$"))
				{
					throw Invalid();
				}
				Version release;
				if (!Version.TryParse(versionText, out release) || release.Major > 65534 ||
					release.Minor > 65534 || release.Build > 65534)
				{
					throw Invalid();
				}
				if (!String.Equals(url, "https://calnotra.example/downloads/calnotra-launcher-" +
					versionText + ".exe", StringComparison.Ordinal))
				{
					throw Invalid();
				}
				if (!Regex.IsMatch(digest, "^[0-9a-f]{64}$"))
				{
					throw Invalid();
				}
				object rawBytes;
				if (!values.TryGetValue("bytes", out rawBytes) || !(rawBytes is int) && !(rawBytes is long))
				{
					throw Invalid();
				}
				long bytes = Convert.ToInt64(rawBytes, System.Globalization.CultureInfo.InvariantCulture);
				if (bytes < 4096 || bytes > 536870912)
				{
					throw Invalid();
				}
				byte[] rawSignature = Convert.FromBase64String(signature);
				// The signed text is rebuilt from the checked fields in a fixed order with newline
				// terminators; changing this format breaks every existing signature.
				string canonical = "CalnoTraLauncherUpdate\n1\n" + versionText + "\n" + url + "\n" +
					bytes.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + digest + "\n";
				using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider())
				{
					provider.PersistKeyInCsp = false;
					provider.FromXmlString(publicKeyXml);
					// A signature whose length differs from the key size is rejected before
					// verification.
					if (rawSignature.Length != provider.KeySize / 8 ||
						!provider.VerifyData(Encoding.UTF8.GetBytes(canonical),
							CryptoConfig.MapNameToOID("SHA256"), rawSignature))
					{
						throw Invalid();
					}
				}
				return new UpdateManifest
				{
					VersionText = versionText,
					Version = new Version(release.Major, release.Minor, release.Build, 0),
					Url = new Uri(url, UriKind.Absolute),
					Bytes = bytes,
					Sha256 = digest,
					Signature = signature,
					Json = json
				};
			}
			catch (InvalidDataException) { throw; }
			catch (Exception exception)
			{
				// Parsing and crypto failures are reported as invalid metadata; other exceptions
				// propagate unchanged.
				if (exception is ArgumentException || exception is InvalidOperationException ||
					exception is FormatException || exception is CryptographicException ||
					exception is OverflowException)
				{
					throw new InvalidDataException("The launcher update metadata is not valid.", exception);
				}
				throw;
			}
		}
		static string Text(Dictionary<string, object> values, string name)
		{
			object value;
			if (!values.TryGetValue(name, out value) || !(value is string) || ((string)value).Length == 0)
			{
				throw Invalid();
			}
			return (string)value;
		}
		static InvalidDataException Invalid()
		{
			return new InvalidDataException("The launcher update metadata is not valid.");
		}
	}
	#line 1
	#line 1 "UpdateFile.cs"
	#line default
	internal static class UpdateFile
	{
		internal static string Digest(string file)
		{
			using (Stream input = File.OpenRead(file))
			using (SHA256 hash = SHA256.Create())
			{
				// The hash is formatted as 64 lowercase hex digits to match the form the manifest
				// requires.
				return BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
			}
		}
		internal static void VerifyExecutable(string file, UpdateManifest release)
		{
			try
			{
				Version version = AssemblyName.GetAssemblyName(file).Version;
				if (version == null || version != release.Version)
				{
					throw new InvalidDataException("The update executable has a different version.");
				}
			}
			catch (BadImageFormatException exception)
			{
				throw new InvalidDataException("The update is not a valid launcher executable.", exception);
			}
			catch (IOException exception)
			{
				throw new InvalidDataException("The update executable could not be read.", exception);
			}
		}
		internal static void Verify(string file, UpdateManifest release)
		{
			try
			{
				using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					// The length is compared before hashing so a truncated download fails quickly
					// with a clearer message.
					if (input.Length != release.Bytes)
					{
						throw new InvalidDataException("The update download is incomplete.");
					}
					using (SHA256 hash = SHA256.Create())
					{
						string actual = BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
						if (!String.Equals(actual, release.Sha256, StringComparison.Ordinal))
						{
							throw new InvalidDataException("The update download could not be verified.");
						}
					}
				}
			}
			catch (InvalidDataException) { throw; }
			catch (IOException exception)
			{
				throw new InvalidDataException("The update download could not be read.", exception);
			}
		}
	}
}
