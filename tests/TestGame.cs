using System;
using System.Collections.Generic;
using System.IO;
using ExampleHost;
using UnityEngine;
using Xunit;

// The games share the engine's static world, the console and the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SandevistanAfterimage.Tests
{
    // Starts the mod through the example host in a game folder of its own, with the given lines
    // in the settings file and the given files from data/ in the music folder, and keeps the log.
    internal sealed class TestGame : IDisposable
    {
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly TextWriter previousOut = Console.Out;
        private readonly StringWriter log = new StringWriter();
        private bool stopped;

        public TestGame(string settings = null, params string[] songs)
        {
            Folder = MakeGameFolder(settings, songs);
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(log);
            Host.Start(GameHost.DefaultMods);
        }

        public static string MakeGameFolder(string settings, string[] songs)
        {
            string folder = Path.Combine(Path.GetTempPath(), "sandevistan-" + Guid.NewGuid().ToString("N"));
            string music = Path.Combine(folder, "UserData", "SandevistanAfterimage", "Music");
            Directory.CreateDirectory(music);
            if (settings != null) File.WriteAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"), "[SandevistanAfterimage]\n" + settings + "\n");
            foreach (string song in songs) File.Copy(Path.Combine(AppContext.BaseDirectory, "data", song), Path.Combine(music, song));
            return folder;
        }

        public GameHost Host { get; } = new GameHost();

        public string Folder { get; }

        public string SettingsFile
        {
            get { return Path.Combine(Folder, "UserData", "MelonPreferences.cfg"); }
        }

        public string Log
        {
            get { return log.ToString(); }
        }

        public void Run(params string[] commands)
        {
            foreach (string command in commands) Host.Execute(command);
        }

        // Enters slow motion and lets the mod find the avatar and the camera.
        public void EnterSlowMotion()
        {
            Run("time 0.5", "frames 1");
        }

        // One step of 1 m along +x and one frame, which spawns a ghost in slow motion.
        public void Step()
        {
            Run("move 1 0", "frames 1");
        }

        // The avatar's skinned renderers: 0 is the body, 1 the visor.
        public SkinnedMeshRenderer[] AvatarRenderers()
        {
            return Host.Avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        }

        public static List<GameObject> Alive(string name)
        {
            return UnityEngine.Object.FindAll<GameObject>().FindAll(g => g.name == name);
        }

        // The ghost materials of one name, oldest first.
        public static List<Material> Materials(string name)
        {
            return UnityEngine.Object.FindAll<Material>().FindAll(m => m.name == name);
        }

        public static int Count(string text, string part)
        {
            return text.Split(part).Length - 1;
        }

        public static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.True(Vector3.Distance(expected, actual) < 1e-4f, "expected " + expected.ToString("F4") + ", got " + actual.ToString("F4"));
        }

        // Compares red, green and blue.
        public static void AssertColor(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 3);
            Assert.Equal(expected.g, actual.g, 3);
            Assert.Equal(expected.b, actual.b, 3);
        }

        public void Stop()
        {
            if (!stopped) Host.Stop();
            stopped = true;
        }

        public void Dispose()
        {
            Stop();
            Console.SetOut(previousOut);
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(Folder, true);
        }
    }
}
