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
            Folder = Path.Combine(Path.GetTempPath(), "sandevistan-" + Guid.NewGuid().ToString("N"));
            string music = Path.Combine(Folder, "UserData", "SandevistanAfterimage", "Music");
            Directory.CreateDirectory(music);
            if (settings != null) File.WriteAllText(SettingsFile, "[SandevistanAfterimage]\n" + settings + "\n");
            foreach (string song in songs) File.Copy(Path.Combine(AppContext.BaseDirectory, "data", song), Path.Combine(music, song));
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(log);
            Host.Start(GameHost.DefaultMods);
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
