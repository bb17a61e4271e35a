// Stand-in for UnityEngine's static services: Time, Debug, Application, Screen, Resources,
// PlayerPrefs (kept in memory, written to the host's file by Save) and SceneManager.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.Events;
using UnityStandIn;

namespace UnityEngine
{
    public static class Time
    {
        static bool inFixed;
        static float frameDelta = Host.FrameTime;

        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        /// <summary>
        /// This stub has no timeScale, so time and unscaledTime always advance by the same dt,
        /// whereas in Unity they drift apart whenever timeScale is not 1.
        /// </summary>
        public static float unscaledTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float deltaTime => inFixed ? fixedDeltaTime : frameDelta;
        public static float unscaledDeltaTime => inFixed ? fixedDeltaTime : frameDelta;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            frameDelta = dt;
            time += dt;
            unscaledTime += dt;
        }

        internal static void BeginFixed()
        {
            inFixed = true;
            fixedTime += fixedDeltaTime;
        }

        internal static void EndFixed() => inFixed = false;

        internal static void Reset()
        {
            frameCount = 0;
            time = unscaledTime = fixedTime = 0f;
            inFixed = false;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write("", message, null);
        public static void LogWarning(object message) => Write("Warning: ", message, null);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message, context);
        public static void LogError(object message) => Error("Error: ", message, null);
        public static void LogError(object message, Object context) => Error("Error: ", message, context);
        public static void LogException(Exception exception) => Error("Exception: ", exception, null);

        static void Error(string kind, object message, Object context)
        {
            Host.Errors++;
            Write(kind, message, context);
        }

        static void Write(string kind, object message, Object context) =>
            Console.Error.WriteLine(kind + message + (context is null ? "" : " (" + context.name + ")"));
    }

    public static class Application
    {
        public static bool isEditor => false;
        /// <summary>
        /// In this stub this is the host's base directory without a trailing slash, whereas in a
        /// Unity player it is the build's own data folder.
        /// </summary>
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/');
        public static bool CanStreamedLevelBeLoaded(string levelName) => Host.HasScene(levelName);

        // Ends the player: the host stops at once.
        public static void Quit()
        {
            Host.Shutdown();
            Host.HasQuit = true;
        }
    }

    public static class Screen
    {
        static bool current;
        static bool? requested;

        // A change shows from the next frame on, as in Unity.
        public static bool fullScreen
        {
            get { return current; }
            set { requested = value; }
        }

        internal static void Apply()
        {
            if (requested.HasValue) current = requested.Value;
            requested = null;
        }

        internal static void Reset()
        {
            current = false;
            requested = null;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object =>
            Host.assets.TryGetValue(path, out var asset) ? asset as T : null;

        /// <summary>
        /// Unity hands back the asset it ships with, whereas this stub makes one empty T per path,
        /// named after the file without its extension, and returns that same object on later calls.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!builtin.TryGetValue(path, out var found))
            {
                found = (Object)Activator.CreateInstance(typeof(T), true);
                found.name = Path.GetFileNameWithoutExtension(path);
                builtin[path] = found;
            }
            return (T)found;
        }

        internal static void Reset() => builtin.Clear();
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => values[key] = value;
        public static void SetFloat(string key, float value) => values[key] = value;
        public static void SetString(string key, string value) => values[key] = value;

        // One line a key: key, type letter and value, separated by tabs.
        public static void Save()
        {
            if (string.IsNullOrEmpty(Host.PrefsPath)) return;
            var lines = values.Select(p => p.Key + "\t" + Code(p.Value) + "\t" + Escape(Convert.ToString(p.Value, CultureInfo.InvariantCulture)));
            File.WriteAllLines(Host.PrefsPath, lines);
        }

        internal static void Load()
        {
            values.Clear();
            if (string.IsNullOrEmpty(Host.PrefsPath) || !File.Exists(Host.PrefsPath)) return;
            foreach (var line in File.ReadAllLines(Host.PrefsPath))
            {
                var parts = line.Split('\t');
                if (parts.Length != 3) continue;
                var text = parts[2].Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\\", "\\");
                values[parts[0]] = parts[1] == "i" ? int.Parse(text, CultureInfo.InvariantCulture)
                    : parts[1] == "f" ? float.Parse(text, CultureInfo.InvariantCulture) : (object)text;
            }
        }

        internal static void Clear() => values.Clear();

        static string Code(object value) => value is int ? "i" : value is float ? "f" : "s";

        static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n");
    }

    public sealed class AsyncOperation : YieldInstruction
    {
        internal readonly string scene;
        public bool allowSceneActivation = true;
        public float progress { get; private set; }
        public bool isDone { get; private set; }

        internal AsyncOperation(string scene) { this.scene = scene; }

        // Loading takes a few frames, then waits at 0.9 until activation is allowed.
        internal void Advance() => progress = Mathf.Min(0.9f, progress + 0.3f);

        internal void Finish()
        {
            progress = 1f;
            isDone = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; }
        internal Scene(string name) { this.name = name; }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(Host.activeScene);

        // Swaps at the end of the frame.
        public static void LoadScene(string sceneName) => Host.RequestScene(sceneName);

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            if (!Host.Loadable(sceneName)) return null;
            var operation = new AsyncOperation(sceneName);
            Host.loads.Add(operation);
            return operation;
        }

        /// <summary>
        /// This stub has no additive loading, so it always reports Single, whereas Unity passes
        /// Additive for additive loads.
        /// </summary>
        internal static void RaiseLoaded(string scene) => sceneLoaded?.Invoke(new Scene(scene), LoadSceneMode.Single);

        internal static void Reset() => sceneLoaded = null;
    }
}
