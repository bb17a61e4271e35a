/*
 * Base class for the game tests. Tests run one at a time, because Host and the engine world are
 * shared statics. Each test gets its own temporary prefs file, and the host is reset and started
 * on a scene. Commands write into one StringWriter. Dispose resets the host and deletes the prefs
 * file.
 */
using System;
using System.IO;
using CaddiesBattle;
using Example;
using UnityStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Starts the game as the example does, on a fresh engine and prefs file, and drives it with the
    // example's commands in game time.
    public abstract class GameTest : IDisposable
    {
        protected readonly StringWriter output = new StringWriter();
        protected readonly Commands commands;
        protected readonly string prefs = Path.GetTempFileName();

        protected GameTest() : this("MainMenu") { }

        protected GameTest(string scene)
        {
            commands = new Commands(output, false);
            Start(scene);
        }

        protected void Start(string scene)
        {
            Host.Reset();
            Host.PrefsPath = prefs;
            Scenes.Register();
            Host.Start(scene, typeof(MainMenu).Assembly);
        }

        protected void Run(params string[] lines)
        {
            foreach (var line in lines) commands.Execute(line);
        }

        protected string Screen()
        {
            // The output is emptied first, so this returns only the screen dump. Anything earlier
            // commands wrote is dropped with it.
            output.GetStringBuilder().Clear();
            commands.Execute("screen");
            return output.ToString();
        }

        public virtual void Dispose()
        {
            Host.Reset();
            File.Delete(prefs);
        }
    }
}
