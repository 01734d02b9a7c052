/*
 * Stages a downloaded launcher build next to the installed one, then swaps it in from a separate
 * helper process. Prepare checks the package, copies it to a stage file beside the target and
 * saves an UpdatePlan to a JSON file in the cache. StartHelper runs the package with
 * --apply-update and that plan path, the arguments Run accepts; Run reads the plan back and hands
 * it to Apply. Apply waits for the old launcher to exit, replaces it while holding the launcher
 * instance, starts the new build and restores the backup if any step fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace CalnoTra.Launcher
{
    static class UpdateApply
    {
        internal static UpdatePlan Prepare(string target, string package, UpdateManifest release, int parentId,
            string language, string display, string cache)
        {
            Directory.CreateDirectory(cache);
            // Any display value other than exactly "fullscreen" becomes "windowed", and the plan
            // file name carries a 32-character hex GUID so it matches the name pattern
            // UpdatePlan.Read requires.
            UpdatePlan value = new UpdatePlan {
                Target = Path.GetFullPath(target), Package = Path.GetFullPath(package), Release = release,
                ParentId = parentId, Language = Languages.Normalize(language), Display = display == "fullscreen" ? "fullscreen" : "windowed",
                File = Path.Combine(cache, "apply-" + Guid.NewGuid().ToString("N") + ".json")
            };
            // The stage file sits in the target's own directory, as ValidatePaths demands, so the
            // later replace or move stays inside that directory.
            value.Stage = Path.Combine(Path.GetDirectoryName(value.Target), ".som-update-" + Guid.NewGuid().ToString("N") + ".tmp");
            // The target's digest is recorded now so Apply can refuse to overwrite a launcher that
            // changed between preparing and applying.
            value.PreviousHash = UpdateFile.Digest(value.Target); value.ValidatePaths(cache);
            // A non-positive parent id, or a release no newer than the installed assembly version,
            // is rejected before anything is copied.
            if (parentId <= 0 || !release.IsNewerThan(AssemblyName.GetAssemblyName(value.Target).Version))
                throw new InvalidDataException("This launcher does not need that update.");
            if ((File.GetAttributes(value.Target) & FileAttributes.ReadOnly) != 0)
                throw new UnauthorizedAccessException("The launcher cannot be updated in this location.");
            UpdateFile.Verify(value.Package, release); UpdateFile.VerifyExecutable(value.Package, release);
            // On any failure the stage and the plan file are both deleted and the exception is
            // rethrown; DeleteOwned ignores files that were not created yet.
            try
            {
                // The copy never overwrites, and the flush with true pushes the copied bytes to
                // disk before the stage is checked again.
                File.Copy(value.Package, value.Stage, false);
                using (FileStream stream = new FileStream(value.Stage, FileMode.Open, FileAccess.Write, FileShare.None))
                    stream.Flush(true);
                UpdateFile.Verify(value.Stage, release);
                // The plan is saved only after the stage passes both checks, so a saved plan never
                // names a stage that failed them.
                UpdateFile.VerifyExecutable(value.Stage, release); value.Save(); return value;
            }
            catch { DeleteOwned(value.Stage); DeleteOwned(value.File); throw; }
        }

        /// <summary>
        /// Carries out a saved plan; start lets callers supply the process launcher and falls back
        /// to Process.Start when it is null.
        /// </summary>
        internal static void Apply(UpdatePlan plan, TimeSpan wait, string instanceName, Func<ProcessStartInfo, Process> start)
        {
            // Package and stage are checked again because time has passed since Prepare, and the
            // target must still match PreviousHash and still be older than the release.
            UpdateFile.Verify(plan.Package, plan.Release); UpdateFile.VerifyExecutable(plan.Package, plan.Release);
            UpdateFile.Verify(plan.Stage, plan.Release); UpdateFile.VerifyExecutable(plan.Stage, plan.Release);
            if (!string.Equals(UpdateFile.Digest(plan.Target), plan.PreviousHash, StringComparison.Ordinal))
                throw new InvalidDataException("The current launcher changed before the update.");
            if (!plan.Release.IsNewerThan(AssemblyName.GetAssemblyName(plan.Target).Version))
                throw new InvalidDataException("This launcher does not need that update.");
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which the
                // catch below treats as the parent having already exited. A live parent must be a
                // different process running the target executable, compared case-insensitively.
                using (Process parent = Process.GetProcessById(plan.ParentId))
                    if (!parent.HasExited)
                    {
                        if (parent.Id == Process.GetCurrentProcess().Id ||
                            !string.Equals(Path.GetFullPath(parent.MainModule.FileName), plan.Target, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("The launcher parent process is not valid.");
                        // The wait is clamped to int.MaxValue milliseconds; Run passes 30 seconds,
                        // which becomes 30000.
                        if (!parent.WaitForExit((int)Math.Min(int.MaxValue, wait.TotalMilliseconds)))
                            throw new TimeoutException("The launcher has not closed yet.");
                    }
            }
            catch (ArgumentException) { }
            // The backup name gets its own GUID so it cannot collide with an earlier backup.
            string backup = plan.Target + ".previous-" + Guid.NewGuid().ToString("N") + ".exe";
            bool replaced = false;
            try
            {
                // Holding the instance during the swap keeps another launcher from starting while
                // the file is replaced; a null result means one is already running. The digest is
                // checked again inside this window.
                using (LauncherInstance transition = LauncherInstance.TryCreate(instanceName))
                {
                    if (transition == null) throw new IOException("Another launcher is already running.");
                    if (!string.Equals(UpdateFile.Digest(plan.Target), plan.PreviousHash, StringComparison.Ordinal))
                        throw new InvalidDataException("The current launcher changed before the update.");
                    // File.Replace moves the stage over the target and keeps the old file as the
                    // backup; where it is unsupported, Swap does the same with two moves.
                    try { File.Replace(plan.Stage, plan.Target, backup, true); }
                    catch (PlatformNotSupportedException) { Swap(plan.Stage, plan.Target, backup); }
                    // Tells the catch block whether a backup exists to restore.
                    replaced = true;
                }
                ProcessStartInfo info = new ProcessStartInfo(plan.Target, "--lang=" + plan.Language + " --display=" + plan.Display) {
                    UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(plan.Target) };
                using (Process updated = (start ?? Process.Start).Invoke(info))
                {
                    if (updated == null) throw new InvalidOperationException("The updated launcher did not start.");
                    // A new launcher that exits within 1200 ms with a nonzero code counts as
                    // failed; one still running, or exiting with 0, counts as started and the
                    // backup is removed.
                    if (updated.WaitForExit(1200) && updated.ExitCode != 0)
                        throw new InvalidOperationException("The updated launcher could not open.");
                }
                DeleteOwned(backup);
            }
            catch
            {
                // Rollback copies the backup over the target and deletes it only if that copy
                // succeeded; IO errors are swallowed so the original exception is the one
                // rethrown.
                if (replaced && File.Exists(backup))
                    try { File.Copy(backup, plan.Target, true); DeleteOwned(backup); } catch (IOException) { }
                throw;
            } finally { DeleteOwned(plan.Stage); }
        }

        static void Swap(string source, string target, string backup)
        {
            // Moving the target aside first frees its name; if the second move fails and the
            // target is missing, the backup is moved back before rethrowing.
            File.Move(target, backup);
            try { File.Move(source, target); }
            catch { if (!File.Exists(target)) File.Move(backup, target); throw; }
        }

        internal static Process StartHelper(UpdatePlan plan)
        {
            // Runs the staged package itself, without a window, passing the flag and the quoted
            // plan path.
            return Process.Start(new ProcessStartInfo(plan.Package, "--apply-update \"" + plan.File + "\"") {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(plan.Package)
            });
        }

        internal static int Run(string[] args)
        {
            UpdatePlan plan = null;
            try
            {
                // Exit code 1 means bad arguments or a failed update, and 0 means a completed one.
                if (args.Length != 2 || args[0] != "--apply-update") return 1;
                // The plan is read with the built-in public key and the fixed cache directory, so
                // a plan path outside that directory is rejected.
                plan = UpdatePlan.Read(args[1], UpdateTrust.PublicKeyXml, UpdatePlan.CacheDirectory);
                Apply(plan, TimeSpan.FromSeconds(30), LauncherInstance.Name, null);
                return 0;
            }
            catch
            {
                if (plan != null)
                    try
                    {
                        // The old launcher is restarted only when the target still matches
                        // PreviousHash, meaning it was never replaced or was restored; any error
                        // while starting it is ignored.
                        if (File.Exists(plan.Target) && string.Equals(UpdateFile.Digest(plan.Target), plan.PreviousHash, StringComparison.Ordinal))
                            Process.Start(new ProcessStartInfo(plan.Target, "--update-recovery --lang=" + plan.Language + " --display=" + plan.Display) {
                                UseShellExecute = false,
                                WorkingDirectory = Path.GetDirectoryName(plan.Target)
                            });
                    }
                    catch (Exception) { }
                return 1;
            }
            finally { if (plan != null) { DeleteOwned(plan.File); DeleteOwned(plan.Stage); } }
        }

        /// <summary>
        /// Swallows IO and access errors, so a failed delete during cleanup never hides the
        /// exception being handled.
        /// </summary>
        internal static void DeleteOwned(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
