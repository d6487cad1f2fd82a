// Starts the example host in the working directory, which plays the game's folder. The mods to
// load are named on the command line (both when none are named); the commands come one a line
// on standard input.
using System;

namespace ExampleHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string[] mods = args.Length > 0 ? args : GameHost.DefaultMods;
            GameHost host = new GameHost();
            host.Start(mods);
            string line;
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }
            host.Stop();
        }
    }
}
