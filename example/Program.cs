// Starts the game on the scene named on the command line (default MainMenu), then reads commands,
// one a line, from standard input until `quit` or its end.
// Usage: dotnet run --project example [-- SCENE] [--prefs FILE]
using System;
using CaddiesBattle;
using UnityStandIn;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string scene = "MainMenu";
            Host.PrefsPath = "joueur.prefs";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--prefs" && i + 1 < args.Length) Host.PrefsPath = args[++i];
                else scene = args[i];
            }
            Scenes.Register();
            Host.Start(scene, typeof(MainMenu).Assembly);
            // The first frame (Start, Update) runs before anything shows, as in Unity.
            Host.Frame();
            var commands = new Commands(Console.Out, true);
            string line;
            while (!Host.HasQuit && (line = Console.ReadLine()) != null)
            {
                if (!commands.Execute(line)) break;
            }
            Host.Shutdown();
            return 0;
        }
    }
}
