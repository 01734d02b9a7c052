/*
 * Appends one UTF-8 line, without a BOM, per error to launcher.log in a CalnoTra folder under
 * local application data. Each line is stamped with UTC time and the three-part version. IO and
 * access errors are caught, so those failures do not reach the caller.
 */
using System;
using System.IO;
using System.Text;

namespace CalnoTra.Launcher
{
    internal static class Log
    {
        internal static void Write(string context, Exception error)
        {
            try
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CalnoTra");
                string file = Path.Combine(folder, "launcher.log");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                FileInfo info = new FileInfo(file);
                // A file larger than 256 KiB (262144 bytes) is deleted, and the new line starts a
                // fresh log.
                if (info.Exists && info.Length > 256 * 1024) info.Delete();
                File.AppendAllText(file, DateTime.UtcNow.ToString("u") + " " +
                    App.CurrentVersion.ToString(3) + " " + context + ": " + error +
                    Environment.NewLine, new UTF8Encoding(false));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
