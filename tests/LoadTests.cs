/*
 * A load test that starts a game with two settings already in the file and checks the written
 * settings file, the music folder, the log line and the page tree of the mod's menu.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using Xunit;

namespace SandevistanAfterimage.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Load_WritesTheSettingsKeepsFileValuesAndRegistersTheMenu()
        {
            using (TestGame game = new TestGame("GhostCountV3 = 3\nRimGlowV2 = true"))
            {
                string settings = File.ReadAllText(game.SettingsFile);
                Assert.StartsWith("[SandevistanAfterimage]", settings);
                // Counts the setting lines of the form name = at the start of a line: 24 keys are
                // written, and the two given values survive.
                Assert.Equal(24, Regex.Matches(settings, @"^\w+ = ", RegexOptions.Multiline).Count);
                Assert.Contains("GhostCountV3 = 3\n", settings);
                Assert.Contains("RimGlowV2 = true\n", settings);
                Assert.Contains("SlowMotionThreshold = 0.92\n", settings);
                Assert.True(Directory.Exists(Path.Combine(game.Folder, "UserData", "SandevistanAfterimage", "Music")));
                Assert.Contains("(0 tracks found)", game.Log);

                Page modPage = Page.Root.Elements.OfType<Page>().Single(p => p.ElementName == "Sandevistan Afterimage");
                // The mod's page holds four sub-pages in this order, and Music holds a single
                // Songs page.
                Assert.Equal(new[] { "Trail", "Look", "Effects", "Music" }, modPage.Elements.OfType<Page>().Select(p => p.ElementName));
                Page music = modPage.Elements.OfType<Page>().Last();
                Assert.Equal("Songs", music.Elements.OfType<Page>().Single().ElementName);
            }
        }
    }
}
