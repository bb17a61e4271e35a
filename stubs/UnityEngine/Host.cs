// Stand-in for Unity's player: the frame loop (1/60 s frames, 0.02 s fixed steps), its
// SynchronizationContext, the start of the player and the scene swaps. The host (the example or a
// test) registers the scenes and assets Unity would load, then drives frames.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UnityStandIn
{
    public static class Host
    {
        public const float FrameTime = 1f / 60f;

        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static readonly Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>();
        internal static readonly List<Action> EveryFrame = new List<Action>();
        internal static readonly List<Action> ResetHooks = new List<Action>();
        internal static readonly LoopContext Context = new LoopContext();
        internal static string activeScene = "";
        internal static string nextScene;
        internal static readonly List<AsyncOperation> loads = new List<AsyncOperation>();

        /// <summary>Where PlayerPrefs are read at start and written by Save.</summary>
        public static string PrefsPath;

        /// <summary>Set once Application.Quit was called: the player has ended.</summary>
        public static bool HasQuit { get; internal set; }

        /// <summary>Errors and exceptions logged so far.</summary>
        public static int Errors { get; internal set; }

        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        public static void RegisterAsset(string name, UnityEngine.Object asset) => assets[name] = asset;

        internal static bool HasScene(string name) => name != null && scenes.ContainsKey(name);

        /// <summary>Starts the player as Unity does: initialisers by load type around the first scene.</summary>
        public static void Start(string scene, Assembly game)
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            PlayerPrefs.Load();
            RunInitializers(game, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            Swap(scene);
            RunInitializers(game, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void RunInitializers(Assembly game, RuntimeInitializeLoadType type)
        {
            var methods = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == type);
            foreach (var method in methods) method.Invoke(null, null);
        }

        /// <summary>One frame of 1/60 s.</summary>
        public static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            Time.BeginFrame(FrameTime);
            World.RunStarts();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                Time.BeginFixed();
                World.Broadcast("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                Time.EndFixed();
            }
            World.Broadcast("Update");
            World.RunCoroutines();
            foreach (var hook in EveryFrame.ToArray()) hook();
            Context.Drain();
            World.Broadcast("LateUpdate");
            EndOfFrame();
        }

        static void EndOfFrame()
        {
            Screen.Apply();
            World.DestroyPending();
            foreach (var load in loads.ToArray())
            {
                load.Advance();
                if (load.allowSceneActivation && load.progress >= 0.9f && nextScene == null)
                {
                    nextScene = load.scene;
                    loads.Remove(load);
                    load.Finish();
                }
            }
            if (nextScene != null)
            {
                var scene = nextScene;
                nextScene = null;
                Swap(scene);
            }
        }

        // Unloads the old scene (all but the objects kept across loads), then builds the new one.
        static void Swap(string scene)
        {
            foreach (var go in World.objects.ToArray())
            {
                if (!go.destroyed && go.transform.parent == null && !go.kept) World.DestroyNow(go);
            }
            activeScene = scene;
            World.suspended++;
            try
            {
                scenes[scene]();
            }
            finally
            {
                World.suspended--;
            }
            foreach (var go in World.objects.ToArray())
            {
                if (!go.destroyed && go.transform.parent == null) World.RefreshTree(go);
            }
            SceneManager.RaiseLoaded(scene);
        }

        /// <summary>Ends the player: the prefs are written, as Unity does when it quits.</summary>
        public static void Shutdown() => PlayerPrefs.Save();

        /// <summary>Clears the whole engine, for the next test.</summary>
        public static void Reset()
        {
            foreach (var hook in ResetHooks.ToArray()) hook();
            World.Clear();
            scenes.Clear();
            assets.Clear();
            EveryFrame.Clear();
            loads.Clear();
            Context.Clear();
            nextScene = null;
            activeScene = "";
            PrefsPath = null;
            HasQuit = false;
            Errors = 0;
            Time.Reset();
            PlayerPrefs.Clear();
            Screen.Reset();
            SceneManager.Reset();
            Resources.Reset();
        }

        internal static void RequestScene(string scene)
        {
            if (Loadable(scene)) nextScene = scene;
        }

        // False, with Unity's error, for a scene that is not registered.
        internal static bool Loadable(string scene)
        {
            if (HasScene(scene)) return true;
            Debug.LogError("Scene '" + scene + "' couldn't be loaded because it has not been added to the build settings.");
            return false;
        }
    }

    // The loop's SynchronizationContext: awaits resume on the game's thread, within the frame.
    internal sealed class LoopContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state) => d(state);

        public override SynchronizationContext CreateCopy() => this;

        internal void Drain()
        {
            int count = queue.Count;
            for (int i = 0; i < count && queue.TryDequeue(out var item); i++)
            {
                try
                {
                    item.Item1(item.Item2);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal void Clear() => queue.Clear();
    }
}
