// Stand-in for UnityEngine's audio: AudioSource, AudioListener and AudioClip. Nothing is heard:
// sources keep their clip, volume and playing state so the host can report what would be heard.
namespace UnityEngine
{
    public class AudioBehaviour : Behaviour
    {
    }

    public class AudioSource : AudioBehaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float volume = 1f;
        [System.NonSerialized] bool playing;

        public bool isPlaying => playing && isActiveAndEnabled;

        // Unity starts a playOnAwake source with a clip when it becomes enabled.
        void OnEnable()
        {
            if (playOnAwake && clip != null) playing = true;
        }

        public void Play()
        {
            playing = true;
        }

        public void Stop()
        {
            playing = false;
        }
    }

    public class AudioListener : AudioBehaviour
    {
        static AudioListener()
        {
            UnityStandIn.Host.ResetHooks.Add(() => volume = 1f);
        }

        public static float volume { get; set; } = 1f;
    }

    public class AudioClip : Object
    {
        // A blank clip: only its name is kept.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name };
    }
}
