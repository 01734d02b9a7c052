/*
 * Holds everything the update helper needs to finish an update, and round-trips it through a small
 * JSON file in the per-user cache directory. Save writes nine keys once, using CreateNew. Read
 * accepts a file only from the cache directory with the expected name, size and keys, then
 * re-parses the manifest against the given public key. It then applies ValidatePaths, the same
 * path and value rules Prepare checks before saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CalnoTra.Launcher
{
    sealed class UpdatePlan
    {
        /// <summary>
        /// Full path of the plan's own JSON file; it is not written into the JSON, and Read sets it
        /// from the path it was given.
        /// </summary>
        internal string File;
        internal string Target;
        internal string Package;
        internal string Stage;
        internal string PreviousHash;
        internal string Language;
        internal string Display;
        /// <summary>
        /// Id of the launcher process that must exit before the swap.
        /// </summary>
        internal int ParentId;
        internal UpdateManifest Release;

        /// <summary>
        /// Per-user folder under local application data that holds downloaded packages and plan
        /// files.
        /// </summary>
        internal static string CacheDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CalnoTra",
                    "launcher-updates"
                );
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively after trimming a trailing separator, so C:\a\ and
        /// C:\a count as equal.
        /// </summary>
        internal static bool SameDirectory(string first, string second)
        {
            string firstPath = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(firstPath, Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        internal void Save()
        {
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "schema", 1 }, { "target", Target }, { "package", Package }, { "stage", Stage },
                { "previousHash", PreviousHash }, { "manifest", Release.Json }, { "parent", ParentId },
                { "language", Language }, { "display", Display }
            });
            // CreateNew fails if the file already exists, and the JSON is written as UTF-8 without
            // a byte order mark.
            using (FileStream stream = new FileStream(File, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(json);
        }

        internal static UpdatePlan Read(string file, string publicKey, string cache)
        {
            try
            {
                string plan = Path.GetFullPath(file);
                // Only files named apply- plus 32 lowercase hex characters plus .json, lying
                // directly in the cache directory, are read.
                if (!SameDirectory(Path.GetDirectoryName(plan), cache) ||
                    !Regex.IsMatch(Path.GetFileName(plan), @"^apply-[a-f0-9]{32}\.json$")) throw Invalid();
                string json;
                using (FileStream stream = new FileStream(plan, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Files over 32768 bytes are refused before reading, and the serializer
                    // applies the same limit.
                    if (stream.Length > 32768) throw Invalid();
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) json = reader.ReadToEnd();
                }
                var data = new JavaScriptSerializer { MaxJsonLength = 32768 }
                    .Deserialize<Dictionary<string, object>>(json);
                // Save writes exactly nine keys, so a plan with any extra or missing key fails;
                // schema must be the integer 1 and parent must be positive. Reading a missing key
                // throws KeyNotFoundException, which the catch below converts.
                if (data == null || data.Count != 9 || !(data["schema"] is int) || (int)data["schema"] != 1 ||
                    !(data["parent"] is int) || (int)data["parent"] <= 0) throw Invalid();
                UpdatePlan value = new UpdatePlan {
                    File = plan, Target = Text(data, "target"), Package = Text(data, "package"),
                    Stage = Text(data, "stage"), PreviousHash = Text(data, "previousHash"),
                    ParentId = (int)data["parent"], Language = Text(data, "language"),
                    Display = Text(data, "display"), Release = UpdateManifest.ParseAndVerify(Text(data, "manifest"), publicKey)
                };
                // Paths and values are checked before the package is verified against the
                // re-parsed manifest.
                value.ValidatePaths(cache);
                UpdateFile.Verify(value.Package, value.Release);
                UpdateFile.VerifyExecutable(value.Package, value.Release);
                return value;
            }
            catch (InvalidDataException) { throw; }
            catch (Exception caught)
            {
                // IO, argument, missing-key and invalid-operation errors become
                // InvalidDataException, and every other exception propagates unchanged.
                if (!(caught is IOException) && !(caught is ArgumentException) && !(caught is KeyNotFoundException) &&
                    !(caught is InvalidOperationException)) throw;
                throw new InvalidDataException("The launcher update plan is not valid.", caught);
            }
        }

        /// <summary>
        /// Throws unless all three paths are rooted and the target ends in .exe. The package must
        /// lie in the cache and be named launcher-, the version text, a dash, the first 16
        /// characters of the release Sha256, then .exe. The stage must sit beside the target under
        /// the stage name pattern. PreviousHash must be 64 lowercase hex characters, language and
        /// display must come from the allowed sets, and target and package must differ.
        /// </summary>
        internal void ValidatePaths(string cache)
        {
            if (!Path.IsPathRooted(Target) || !Path.IsPathRooted(Package) || !Path.IsPathRooted(Stage) ||
                !string.Equals(Path.GetExtension(Target), ".exe", StringComparison.OrdinalIgnoreCase) ||
                !SameDirectory(Path.GetDirectoryName(Package), cache) ||
                !SameDirectory(Path.GetDirectoryName(Stage), Path.GetDirectoryName(Target)) ||
                !Regex.IsMatch(Path.GetFileName(Stage), @"^\.som-update-[a-f0-9]{32}\.tmp$") ||
                Path.GetFileName(Package) != "launcher-" + Release.VersionText + "-" +
                    Release.Sha256.Substring(0, 16) + ".exe" ||
                !Regex.IsMatch(PreviousHash, "^[a-f0-9]{64}$") ||
                (Language != "en" && Language != "pt-BR" && Language != "es") ||
                (Display != "windowed" && Display != "fullscreen") ||
                string.Equals(Path.GetFullPath(Target), Path.GetFullPath(Package), StringComparison.OrdinalIgnoreCase)) throw Invalid();
        }

        static string Text(Dictionary<string, object> value, string name)
        {
            // Each value must be a non-empty string, and anything else makes the plan invalid.
            object item; if (!value.TryGetValue(name, out item) || !(item is string) || ((string)item).Length == 0) throw Invalid();
            return (string)item;
        }

        static InvalidDataException Invalid()
        {
            return new InvalidDataException("The launcher update plan is not valid.");
        }
    }
}
