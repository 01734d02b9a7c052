/*
 * Checks and maintains client folders that sit side by side under one parent. A folder counts as
 * holding the runtime when every listed file exists at the size the RuntimeSpec records, and as
 * holding the app when each app file matches byte for byte. FindReusable scans the sibling folders
 * for a complete runtime, which CopyRuntime can copy into a new folder instead of downloading it.
 * RemoveOthers then deletes every sibling except the destination and any folder a running game
 * process was started from. Paths are compared through UpdatePlan.SameDirectory and names are
 * mapped through ClientArchive.Destination, so the checks see the names extraction wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace CalnoTra.Launcher
{
    /// <summary>
    /// The client folders under %LocalAppData%\CalnoTra\client, one a package id: whether a
    /// folder holds the runtime and the app files, and moving runtimes between versions.
    /// </summary>
    internal static class RuntimeStore
    {
        /// <summary>
        /// Only sizes are compared, not contents, so the check stays cheap enough to run over every
        /// sibling folder. FileNames and FileBytes are paired by index, so the spec must keep them
        /// the same length. With an empty FileNames list, any existing folder counts as complete.
        /// </summary>
        internal static bool HasRuntime(string directory, RuntimeSpec spec)
        {
            if (!Directory.Exists(directory)) return false;
            string root = Root(directory);
            for (int index = 0; index < spec.FileNames.Length; index++)
            {
                // Stored names are the game's: electron.exe is checked as CalnoTra Game.exe.
                FileInfo file = new FileInfo(ClientArchive.Destination(root, spec.FileNames[index]));
                if (!file.Exists || file.Length != spec.FileBytes[index]) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads each file whole and compares its bytes, so a file of the right size but with other
        /// content fails. An empty dictionary returns true even when the folder is missing.
        /// </summary>
        internal static bool HasApp(string directory, Dictionary<string, byte[]> app)
        {
            foreach (KeyValuePair<string, byte[]> file in app)
            {
                string path = AppFile(directory, file.Key);
                if (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(file.Value)) return false;
            }
            return true;
        }

        internal static void WriteApp(string directory, Dictionary<string, byte[]> app)
        {
            // With an empty name, AppFile yields the resources\app folder itself, so that folder
            // exists before any write. Only that folder is created, so each key must name a file
            // directly inside it.
            Directory.CreateDirectory(AppFile(directory, ""));
            foreach (KeyValuePair<string, byte[]> file in app)
            {
                File.WriteAllBytes(AppFile(directory, file.Key), file.Value);
            }
        }

        /// <summary>
        /// Returns the first sibling whose runtime passes HasRuntime, in the order
        /// Directory.GetDirectories gives, or null when none does. The destination is skipped, so a
        /// folder is never offered as its own source.
        /// </summary>
        internal static string FindReusable(string parent, string destination, RuntimeSpec spec)
        {
            foreach (string folder in Directory.GetDirectories(parent))
            {
                // Leftovers of an interrupted preparation are never taken: their runtime may be
                // complete while the rest of the folder is not.
                string name = Path.GetFileName(folder);
                if (UpdatePlan.SameDirectory(folder, destination) || name.Contains(".partial-") || name.Contains(".old-"))
                {
                    continue;
                }
                if (HasRuntime(folder, spec)) return folder;
            }
            return null;
        }

        /// <summary>
        /// Matches on the folder of each game process's main module, so a folder is in use only
        /// while a game started from it runs. A process whose module path cannot be read is skipped
        /// and does not mark the folder as used.
        /// </summary>
        internal static bool InUse(string directory)
        {
            bool used = false;
            foreach (Process process in Process.GetProcessesByName("CalnoTra Game"))
            {
                using (process)
                {
                    try
                    {
                        // Using |= instead of returning early keeps the loop going, so every
                        // Process object is still disposed.
                        used |= UpdatePlan.SameDirectory(Path.GetDirectoryName(process.MainModule.FileName), directory);
                    }
                    catch (InvalidOperationException) { }
                    catch (System.ComponentModel.Win32Exception) { }
                }
            }
            return used;
        }

        /// <summary>
        /// Copies only the files the spec lists and overwrites any already at the target.
        /// Cancellation is checked before each file, so a cancelled copy leaves the files copied so
        /// far in place. For example, files of 300 and 120 bytes report 300/420 ≈ 0.714 and then
        /// 1.0.
        /// </summary>
        internal static void CopyRuntime(string source, string destination, RuntimeSpec spec,
            CancellationToken cancellation, Action<double> progress)
        {
            string from = Root(source);
            string to = Root(destination);
            long total = spec.FileBytes.Sum();
            long done = 0;
            for (int index = 0; index < spec.FileNames.Length; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                string target = ClientArchive.Destination(to, spec.FileNames[index]);
                // Creates subfolders such as locales before copying into them.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(ClientArchive.Destination(from, spec.FileNames[index]), target, true);
                done += spec.FileBytes[index];
                // The fraction is of bytes, not files: the 250 MB runtime library alone is most
                // of the copy.
                if (progress != null) progress(total == 0 ? 1 : (double)done / total);
            }
        }

        /// <summary>
        /// Deletes every other folder under parent, .partial- and .old- leftovers included, unless
        /// a running game uses it. A folder that is locked or denied is skipped and left for a
        /// later run.
        /// </summary>
        internal static void RemoveOthers(string parent, string destination)
        {
            foreach (string folder in Directory.GetDirectories(parent))
            {
                if (UpdatePlan.SameDirectory(folder, destination) || InUse(folder)) continue;
                try
                {
                    Directory.Delete(folder, true);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Normalises to a full path ending in exactly one separator, so ClientArchive.Destination
        /// gets the same form whether or not the caller passed a trailing separator.
        /// </summary>
        static string Root(string directory)
        {
            return Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        static string AppFile(string directory, string name)
        {
            // Electron loads an unpacked app from resources\app beside its executable.
            return Path.Combine(directory, "resources", "app", name);
        }
    }
}
