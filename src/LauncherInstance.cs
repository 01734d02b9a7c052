namespace CalnoTra.Launcher
{
	using System;
	using System.IO;
	using System.Diagnostics;
	using System.Runtime.InteropServices;
	using System.Threading;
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
}
