using UnityEngine;
using UnityEngine.SceneManagement;

namespace CaddiesBattle
{
    /// <summary>
    /// La musique du jeu : une ambiance par écran, qui passe en fondu de l'une à l'autre.
    /// </summary>
    public class MusicPlayer : MonoBehaviour
    {
        private const float FadeDuration = 0.6f;

        private static MusicPlayer instance;

        private MusicLibrary library;
        private AudioSource[] sources;
        private int active;

        // Présent dès le premier écran, sans avoir à le poser dans chaque scène.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Create()
        {
            // Makes sure only one music player exists, even if this runs again.
            if (instance != null) return;
            new GameObject("Musique").AddComponent<MusicPlayer>();
        }

        /// <summary>Change l'ambiance en cours.</summary>
        public static void Play(MusicTrack track)
        {
            // Does nothing until the player exists.
            if (instance != null) instance.Switch(track);
        }

        private void Awake()
        {
            // A second copy destroys itself, so the first instance and its sources stay the only
            // ones.
            if (instance != null)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            DontDestroyOnLoad(gameObject);

            // With no library found, Switch never starts a clip and the game stays silent.
            library = Resources.Load<MusicLibrary>(MusicLibrary.ResourceName);

            // Deux sources en fondu croisé : celle qui sort et celle qui entre.
            foreach (AudioSource existing in GetComponents<AudioSource>()) Destroy(existing);
            sources = new[] { NewSource(), NewSource() };

            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            // Only the registered instance unsubscribes and clears the static field.
            if (instance != this) return;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            instance = null;
        }

        private AudioSource NewSource()
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.loop = true;
            source.playOnAwake = false;
            source.volume = 0f;
            return source;
        }

        // Le titre et le salon ont l'ambiance du menu ; toute autre scène a celle de la partie.
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            bool menu = scene.name == ReturnToLobby.TitleScene || scene.name == ReturnToLobby.LobbyScene;
            Switch(menu ? MusicTrack.Menu : MusicTrack.Game);
        }

        private void Switch(MusicTrack track)
        {
            AudioClip clip = library != null ? library.Get(track) : null;
            // Asking for the clip already playing does nothing, so the music does not restart when
            // a scene reloads.
            if (clip == null || (sources[active].clip == clip && sources[active].isPlaying)) return;

            // The source that was playing becomes the one fading out, and the other one takes the
            // new clip.
            active = 1 - active;
            sources[active].clip = clip;
            sources[active].Play();
        }

        private void Update()
        {
            // A full fade from 0 to 1 takes 0.6 seconds; a lower target volume is reached sooner.
            float step = Time.unscaledDeltaTime / FadeDuration;
            float target = GameSettings.MusicVolume;
            AudioSource fadingIn = sources[active];
            AudioSource fadingOut = sources[1 - active];

            fadingIn.volume = Mathf.MoveTowards(fadingIn.volume, target, step);
            fadingOut.volume = Mathf.MoveTowards(fadingOut.volume, 0f, step);
            // The silent source is stopped so it does not go on playing at zero volume.
            if (fadingOut.volume <= 0f && fadingOut.isPlaying) fadingOut.Stop();
        }
    }
}
