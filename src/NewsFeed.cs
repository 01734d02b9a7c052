/*
 * Turns JSON text into launcher data: a localized news list, an overall realm status, and
 * persisted launcher settings. Each parser uses JavaScriptSerializer with size caps, checks every
 * field's type before use, and on the exceptions it catches falls back to an empty list, null or
 * default settings. Language codes all pass through Languages.Normalize. Settings are read with
 * Load, completed by Resolve from arguments and the system language, and written back with Save.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CalnoTra.Launcher {
    internal sealed class NewsItem {
        internal const int MaxFeedLength = 8 * 1024 * 1024;

        /// <summary>
        /// Returns the single entry ParseAll keeps with limit 1: the valid entry named by "latest"
        /// if there is one, else the first valid entry in feed order, or null when none is usable.
        /// </summary>
        internal static NewsItem Parse(string json, string language) {
            List<NewsItem> items = ParseAll(json, language, 1);
            return items.Count != 0 ? items[0] : null;
        }

        /// <summary>
        /// Needs an object with integer schema 1 and an entries array; entries without an object
        /// shape, a valid id or a non-blank title are skipped, while a missing summary just becomes
        /// empty. Trimming to limit happens after the latest entry is moved to the front, so it
        /// survives even when it appears late in the feed.
        /// </summary>
        internal static List<NewsItem> ParseAll(string json, string language, int limit) {
            var items = new List<NewsItem>();
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaxFeedLength || limit < 1) return items;
            try {
                var serializer = new JavaScriptSerializer { MaxJsonLength = MaxFeedLength, RecursionLimit = 24 };
                var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
                object schema;
                object rawEntries;
                if (root == null || !root.TryGetValue("schema", out schema) ||
                    !(schema is int) || (int)schema != 1 ||
                    !root.TryGetValue("entries", out rawEntries)) {
                    return items;
                }

                var entries = rawEntries as object[];
                if (entries == null) return items;
                object latest;
                root.TryGetValue("latest", out latest);

                foreach (object article in entries) {
                    var entry = article as Dictionary<string, object>;
                    object id;
                    if (entry == null || !entry.TryGetValue("id", out id)) continue;
                    string articleId = id as string;
                    if (!OfficialLinks.IsArticleId(articleId)) continue;

                    object title;
                    entry.TryGetValue("title", out title);
                    string value = LocalText(title, language, 120);
                    if (string.IsNullOrWhiteSpace(value)) continue;

                    object summary;
                    entry.TryGetValue("summary", out summary);
                    var item = new NewsItem { Id = articleId, Title = value,
                        Summary = LocalText(summary, language, 200) };
                    // If several entries share the latest id, each is inserted at index 0, so the
                    // last of them ends up first.
                    if (string.Equals(articleId, latest as string, StringComparison.Ordinal)) {
                        items.Insert(0, item);
                    } else {
                        items.Add(item);
                    }
                }
                if (items.Count > limit) items.RemoveRange(limit, items.Count - limit);
                return items;
            } catch (ArgumentException) {
            } catch (InvalidOperationException) {
            } catch (FormatException) {
            } catch (OverflowException) {
            }
            items.Clear();
            return items;
        }

        /// <summary>
        /// Reads a map of language code to text, trying the normalized requested language, then en,
        /// pt-BR and es; a candidate that is missing, not a string, or blank once runs of control
        /// characters, separators and whitespace are collapsed to single spaces falls through to
        /// the next. Returns "" when the value is not a map or nothing qualifies.
        /// </summary>
        private static string LocalText(object value, string language, int limit) {
            var translations = value as Dictionary<string, object>;
            if (translations == null) return "";
            string[] languages = {
                Languages.Normalize(language), "en", "pt-BR", "es"
            };
            foreach (string candidate in languages) {
                object raw;
                if (!translations.TryGetValue(candidate, out raw) || !(raw is string)) continue;

                string text = Regex.Replace((string)raw, "[\\p{Cc}\\p{Z}\\s]+", " ").Trim();
                if (text.Length == 0) continue;
                if (text.Length <= limit) return text;
                // Longer text keeps limit-1 characters plus an ellipsis, so at 120 a 150-character
                // title becomes 119 characters and "…". If the last kept character is a high
                // surrogate, one more is dropped so a surrogate pair is not split.
                int cut = limit - 1;
                if (char.IsHighSurrogate(text[cut - 1])) cut--;
                return text.Substring(0, cut).TrimEnd() + "…";
            }
            return "";
        }

        internal string Id { get; private set; }
        internal string Title { get; private set; }
        internal string Summary { get; private set; }
    }

    internal static class RealmStatus {
        /// <summary>
        /// Returns "online" when every realm has status "online", "maintenance" as soon as one
        /// realm has another string status, and null for oversized, malformed or empty input or for
        /// a realm lacking a string status met before any non-online one; realms after the first
        /// non-online one are not inspected.
        /// </summary>
        internal static string Parse(string json) {
            if (string.IsNullOrWhiteSpace(json) || json.Length > 64 * 1024) return null;
            try {
                var serializer = new JavaScriptSerializer { MaxJsonLength = 64 * 1024,
                    RecursionLimit = 16 };
                var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
                object rawRealms;
                if (root == null || !root.TryGetValue("realms", out rawRealms)) return null;
                var realms = rawRealms as object[];
                if (realms == null || realms.Length == 0) return null;
                Dictionary<string, object> realm;
                object status;
                foreach (object rawRealm in realms) {
                    realm = rawRealm as Dictionary<string, object>;
                    if (realm == null || !realm.TryGetValue("status", out status) || !(status is string)) return null;
                    if ((string)status != "online") return "maintenance";
                }
                return "online";
            } catch (ArgumentException) {
            } catch (InvalidOperationException) {
            }
            return null;
        }
    }

    internal sealed class LauncherSettings {
        internal static string DefaultFile {
            get {
                return System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "CalnoTra", "launcher-settings.json");
            }
        }

        /// <summary>
        /// Returns defaults with Saved false when the file is missing, over 4096 bytes, unreadable,
        /// not a JSON object, or lacks a string language; only then are display and animations
        /// read. Display becomes fullscreen only for that exact string and animations change only
        /// for a boolean, otherwise defaults stay.
        /// </summary>
        internal static LauncherSettings Load(string file) {
            var settings = new LauncherSettings();
            try {
                var stored = new System.IO.FileInfo(file);
                if (!stored.Exists || stored.Length > 4096) return settings;

                var root = new JavaScriptSerializer { MaxJsonLength = 4096 }.DeserializeObject(
                    System.IO.File.ReadAllText(file, System.Text.Encoding.UTF8)) as Dictionary<string, object>;
                object rawLanguage;
                if (root == null || !root.TryGetValue("language", out rawLanguage) ||
                    !(rawLanguage is string)) return settings;

                settings.Language = Languages.Normalize((string)rawLanguage);
                object rawDisplay;
                if (root.TryGetValue("display", out rawDisplay) && (rawDisplay as string) == "fullscreen") settings.Display = "fullscreen";
                object rawAnimations;
                if (root.TryGetValue("animations", out rawAnimations) && rawAnimations is bool) settings.Animations = (bool)rawAnimations;
                settings.Saved = true;
            } catch (System.IO.IOException) {
            } catch (System.UnauthorizedAccessException) {
            } catch (ArgumentException) {
            } catch (InvalidOperationException) {
            }
            return settings;
        }

        /// <summary>
        /// A saved file wins outright. Otherwise a language argument that normalizes to anything
        /// but en is used, and en or a missing argument falls back to the system language: argument
        /// "fr" with system "es-MX" gives "es". Display comes only from the argument.
        /// </summary>
        internal static LauncherSettings Resolve(LauncherSettings stored, string argumentLanguage,
            string argumentDisplay, string systemLanguage) {
            if (stored.Saved) return stored;
            string normalized = argumentLanguage == null ? "en" : Languages.Normalize(argumentLanguage);
            string language = normalized != "en" ? normalized : Languages.Normalize(systemLanguage);
            return new LauncherSettings {
                Language = language,
                Display = argumentDisplay == "fullscreen" ? "fullscreen" : "windowed",
                Animations = stored.Animations
            };
        }

        /// <summary>
        /// Writes normalized values to a .tmp file as UTF-8 without BOM, then deletes the old file
        /// before the move, since File.Move fails when the destination exists. Returns false on IO
        /// or access errors; Saved becomes true only on success.
        /// </summary>
        internal bool Save(string file) {
            try {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                    { "language", Languages.Normalize(Language) },
                    { "display", Display == "fullscreen" ? "fullscreen" : "windowed" },
                    { "animations", Animations }
                });
                string temp = file + ".tmp";
                System.IO.File.WriteAllText(temp, json, new System.Text.UTF8Encoding(false));
                if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
                System.IO.File.Move(temp, file);
                Saved = true;
                return true;
            } catch (System.IO.IOException) {
            } catch (System.UnauthorizedAccessException) {
            }
            return false;
        }

        internal string Language = "en";
        internal string Display = "windowed";
        internal bool Animations = true;
        /// <summary>
        /// True only after Load read a file with a string language or after a successful Save;
        /// Resolve uses it to decide whether stored values override arguments.
        /// </summary>
        internal bool Saved;
    }
}
