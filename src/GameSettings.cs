/*
 * Exposes music volume, master volume and fullscreen as properties backed by PlayerPrefs or the
 * Screen API, raising Changed after each assignment so listeners can react.
 */
using System;
using UnityEngine;

namespace CaddiesBattle
{
    /// <summary>
    /// Réglages simples qui survivent aux rechargements de scène.
    /// </summary>
    public static class GameSettings
    {
        const string MusicKey = "cb.musicVolume";
        const string MasterKey = "cb.masterVolume";

        public static event Action Changed;

        public static float MusicVolume
        {
            // Falls back to 0.6 until a value has been saved; this class only stores it, and
            // applying it is left to Changed subscribers.
            get { return PlayerPrefs.GetFloat(MusicKey, 0.6f); }
            set
            {
                PlayerPrefs.SetFloat(MusicKey, Mathf.Clamp01(value));
                Changed?.Invoke();
            }
        }

        public static float MasterVolume
        {
            get { return PlayerPrefs.GetFloat(MasterKey, 1f); }
            set
            {
                PlayerPrefs.SetFloat(MasterKey, Mathf.Clamp01(value));
                // Reads back the clamped stored value, so setting 1.5 leaves both the preference
                // and the listener volume at 1.
                AudioListener.volume = MasterVolume;
                Changed?.Invoke();
            }
        }

        public static bool Fullscreen
        {
            get { return Screen.fullScreen; }
            set
            {
                Screen.fullScreen = value;
                Changed?.Invoke();
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Drops handlers left over from a previous play session when statics survive between
            // runs.
            Changed = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ApplyAtStartup()
        {
            // Applies the saved master volume before the first scene loads.
            AudioListener.volume = MasterVolume;
        }
    }
}
