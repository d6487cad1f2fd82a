/*
 * Checks the mod's slow-motion music by starting the example host in a throwaway game folder
 * holding the given audio files, driving it with text commands and BoneMenu paths, then reading
 * the captured log and the AudioSource the mod creates. Tests cover choosing a track, fading it in
 * and out, loading nothing for Off, not retrying a failed file, and a separate dotnet process that
 * runs without AudioImportLib.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using UnityEngine;
using Xunit;

namespace SandevistanAfterimage.Tests
{
    public class MusicTests
    {
        [Fact]
        public void Music_ChosenTrackPlaysInSlowMotionFadingInAndOut()
        {
            using (TestGame game = new TestGame(null, "01 - Test Tone.mp3", "02 - Second Tone.mp3"))
            {
                // The root holds a single page, and the last page under it holds the single songs
                // page, so a change in menu order breaks this lookup.
                Page songs = BoneLib.BoneMenu.Page.Root.Elements.OfType<Page>().Single().Elements.OfType<Page>().Last().Elements.OfType<Page>().Single();
                Assert.Equal(new[] { "Off", "Random", "Test Tone", "Second Tone" }, songs.Elements.Select(e => e.ElementName));

                // Time scale 0.5 is what the tests use to enter slow motion.
                game.Run("menu Music/Songs/Test Tone", "menu Music/Volume 0.8", "time 0.5", "frames 15");
                // The file holds 1.1 s of sound (the encoder pads the 1 s tone).
                Assert.Contains("Music ready: track 01 length=1.1s", game.Log);
                AudioSource source = UnityEngine.Object.FindAll<AudioSource>().Single();
                Assert.True(source.isPlaying);
                Assert.Equal("01 - Test Tone", source.clip.name);
                // Halfway through the fade-in, after 15 of 30 frames, the volume is 0.4, half of
                // the 0.8 target.
                Assert.Equal(0.4f, source.volume, 2);
                game.Run("frames 15");
                Assert.Equal(0.8f, source.volume, 3);

                // Time scale 1 leaves slow motion: the volume is at half after 30 frames and the
                // source has stopped by 61.
                game.Run("time 1", "frames 30");
                Assert.Equal(0.4f, source.volume, 2);
                Assert.True(source.isPlaying);
                game.Run("frames 31");
                Assert.False(source.isPlaying);

                // Another track loads while the first is still on the source; the swap frees it.
                AudioClip first = source.clip;
                game.Run("menu Music/Songs/Second Tone", "time 0.5", "frames 2");
                Assert.Equal("02 - Second Tone", source.clip.name);
                // Unity's overloaded equality makes a destroyed clip compare equal to null.
                Assert.True(first == null);
            }
        }

        [Fact]
        public void Music_OffLoadsAndPlaysNothing()
        {
            using (TestGame game = new TestGame(null, "01 - Test Tone.mp3"))
            {
                // Choosing Off before slow motion starts keeps any load from happening at all.
                game.Run("menu Music/Songs/Off", "time 0.5", "frames 30");
                Assert.DoesNotContain("Loading music", game.Log);
                Assert.Empty(UnityEngine.Object.FindAll<AudioSource>());
            }
        }

        [Fact]
        public void Music_TrackThatFailsIsNotRetriedUntilANewChoice()
        {
            using (TestGame game = new TestGame(null, "Broken.mp3"))
            {
                // With only a broken file present, 30 slow-motion frames produce a single load
                // attempt and a single failure, not a retry every frame.
                game.Run("time 0.5", "frames 30");
                Assert.Equal(1, TestGame.Count(game.Log, "Loading music: Broken.mp3"));
                Assert.Equal(1, TestGame.Count(game.Log, "Music load failed"));
                Assert.Empty(UnityEngine.Object.FindAll<AudioSource>());

                // Choosing the same track again from the menu counts as a new choice and allows a
                // second load.
                game.Run("menu Music/Songs/Broken", "frames 30");
                Assert.Equal(2, TestGame.Count(game.Log, "Loading music: Broken.mp3"));
            }
        }

        [Fact]
        public void Music_WithoutAudioImportLibAWarningSaysSo()
        {
            // Run as its own process: once loaded, AudioImportLib stays in a process for good.
            string folder = TestGame.MakeGameFolder(null, new[] { "01 - Test Tone.mp3" });
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ExampleHost.dll"));
            start.ArgumentList.Add("SandevistanAfterimage.dll");
            // Closing standard input ends the command stream, so ReadToEnd returns once the host
            // exits.
            using (Process process = Process.Start(start))
            {
                process.StandardInput.WriteLine("frames 2");
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Contains("[Warning] AudioImportLib was not found", output);
                Assert.Contains("could not be loaded", output);
            }
            // No TestGame owns this folder, so the test deletes it here, after the process has
            // exited.
            Directory.Delete(folder, true);
        }
    }
}
