/*
 * xUnit checks for several launcher pieces: window sizing, portal links, news parsing, realm
 * status, bounded reads, saved settings and the failure log. Each test instance gets its own
 * temporary folder named with a new GUID, which Dispose deletes. The settings and log tests write
 * their files there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CalnoTra.Launcher.Tests
{
    public sealed class LauncherTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps tests from sharing files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "calnotra-launcher-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Only IOException is swallowed, which also covers a folder that was never created, so
            // Dispose ends quietly in that case.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        [Fact]
        public void TheWindowFitsTheWorkArea()
        {
            // A 1920 by 1040 work area at a scale of 1.25 is expected to give 1180 by about 699.4,
            // and a scale of zero must be refused.
            WindowSize size = WindowFit.ForWorkArea(1920, 1040, 1.25);
            Assert.Equal(1180, size.Width, 6);
            Assert.Equal(699.4, size.Height, 1);
            Assert.Throws<ArgumentOutOfRangeException>(() => WindowFit.ForWorkArea(1920, 1040, 0));
        }

        [Fact]
        public void LinksCarryTheLanguageAndTheArticleId()
        {
            // The language is normalised: pt becomes pt-BR, es-MX becomes es, and fr, which is not
            // offered, falls back to en.
            Assert.Equal("https://game-portal.example/conta?lang=pt-BR", OfficialLinks.For("account", "pt", null).AbsoluteUri);
            Assert.Equal("https://game-portal.example/atualizacoes?lang=es", OfficialLinks.For("news", "es-MX", null).AbsoluteUri);
            // An article id is appended as an id query value, and an id containing a newline must
            // throw.
            Assert.Equal("https://game-portal.example/atualizacoes?lang=en&id=a.b_c-1", OfficialLinks.For("news", "en", "a.b_c-1").AbsoluteUri);
            // The ranking link is a fragment on the site root rather than a path.
            Assert.Equal("https://game-portal.example/?lang=en#ranking", OfficialLinks.For("ranking", "fr", null).AbsoluteUri);
            Assert.Equal("https://game-portal.example/?lang=es", OfficialLinks.For("site", "es", null).AbsoluteUri);
            Assert.Throws<ArgumentException>(() => OfficialLinks.For("news", "en", "id\n"));
        }

        [Fact]
        public void NewsPutsTheLatestFirstFallsBackBetweenLanguagesSkipsBadIdsAndCutsLongTitles()
        {
            // Three entries: a 130-character title, an id starting with a hyphen that must be
            // skipped, and b, which latest puts first. Entry b has a Spanish title but a summary
            // only in pt-BR, so fallback between languages is exercised.
            string json = "{\"schema\":1,\"latest\":\"b\",\"entries\":[" +
                "{\"id\":\"a\",\"title\":{\"en\":\"" + new string('x', 130) + "\"}}," +
                "{\"id\":\"-bad\",\"title\":{\"en\":\"Bad\"}}," +
                "{\"id\":\"b\",\"title\":{\"en\":\"Second\",\"es\":\"Segunda\"},\"summary\":{\"pt-BR\":\"Resumo\"}}]}";

            List<NewsItem> items = NewsItem.ParseAll(json, "es", 3);

            Assert.Equal(new[] { "b", "a" }, items.Select(item => item.Id).ToArray());
            Assert.Equal("Segunda", items[0].Title);
            Assert.Equal("Resumo", items[0].Summary);
            // The 130-character title is cut to 119 characters plus an ellipsis, 120 characters in
            // all.
            Assert.Equal(new string('x', 119) + "…", items[1].Title);
            // The last argument caps the count, so 1 leaves only the latest entry.
            Assert.Single(NewsItem.ParseAll(json, "es", 1));
        }

        [Fact]
        public void ServerStatusIsOnlineMaintenanceOrUnknown()
        {
            // All realms online gives online, any realm in another state gives maintenance, and a
            // missing status or unparsable text gives null.
            Assert.Equal("online", RealmStatus.Parse("{\"realms\":[{\"status\":\"online\"},{\"status\":\"online\"}]}"));
            Assert.Equal("maintenance", RealmStatus.Parse("{\"realms\":[{\"status\":\"online\"},{\"status\":\"down\"}]}"));
            Assert.Null(RealmStatus.Parse("{\"realms\":[{\"name\":\"Aetheria\"}]}"));
            Assert.Null(RealmStatus.Parse("not json"));
        }

        [Fact]
        public async Task BoundedTextRefusesOneBytePastItsLimit()
        {
            // Exactly ten bytes against a limit of ten is accepted, and an eleventh byte makes the
            // read throw.
            Assert.Equal("0123456789", await BoundedText.ReadAsync(new MemoryStream(Encoding.UTF8.GetBytes("0123456789")), 10, CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() =>
                BoundedText.ReadAsync(new MemoryStream(Encoding.UTF8.GetBytes("0123456789A")), 10, CancellationToken.None));
        }

        [Fact]
        public void SavedSettingsComeBackAndWinOverTheArguments()
        {
            string file = Path.Combine(root, "launcher-settings.json");
            // The temporary folder is not created beforehand, so Save must create it in order to
            // return true.
            Assert.True(new LauncherSettings { Language = "es", Display = "fullscreen", Animations = false }.Save(file));

            LauncherSettings loaded = LauncherSettings.Load(file);
            // The saved values are expected to win over the language and display arguments and
            // over the system culture.
            LauncherSettings resolved = LauncherSettings.Resolve(loaded, "pt-BR", "windowed", "en-US");

            Assert.True(loaded.Saved);
            Assert.Equal(new object[] { "es", "fullscreen", false }, new object[] { resolved.Language, resolved.Display, resolved.Animations });
        }

        [Fact]
        public void WithoutSavedSettingsANonEnglishArgumentWinsOverTheSystemLanguage()
        {
            // A missing file loads defaults with Saved false instead of throwing.
            LauncherSettings none = LauncherSettings.Load(Path.Combine(root, "missing.json"));

            Assert.False(none.Saved);
            // pt is expected to become pt-BR, while an English argument, or no argument at all,
            // yields to a non-English system culture.
            LauncherSettings chosen = LauncherSettings.Resolve(none, "pt", "fullscreen", "es-MX");
            Assert.Equal(new[] { "pt-BR", "fullscreen" }, new[] { chosen.Language, chosen.Display });
            Assert.Equal("es", LauncherSettings.Resolve(none, "en", null, "es-MX").Language);
            Assert.Equal("es", LauncherSettings.Resolve(none, null, null, "es-MX").Language);
        }

        [Fact]
        public void FailuresAreWrittenToTheLauncherLog()
        {
            // Mono places LocalApplicationData under XDG_DATA_HOME, so the log lands in the
            // test's folder.
            string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The finally block restores the previous value, so later tests see the original
            // environment.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            try
            {
                // A fresh GUID as the message lets the assertion find this test's line even if the
                // log already holds others.
                string marker = Guid.NewGuid().ToString("N");
                Log.Write("play", new IOException(marker));
                string log = File.ReadAllText(Path.Combine(root, "CalnoTra", "launcher.log"));
                // The line is expected to hold 1.2.0 and the action name, then the exception's
                // type and message as Exception.ToString begins them.
                Assert.Contains(" 1.2.0 play: System.IO.IOException: " + marker, log);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            }
        }
    }
}
