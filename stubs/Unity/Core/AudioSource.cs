// Stand-in for UnityEngine's AudioSource (Unity does not run here): keeps its settings; no sound is played, a one-shot prints its clip.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        private float m_Volume = 1f;

        public bool playOnAwake { get; set; } = true;

        public bool mute { get; set; }

        public float volume
        {
            get => m_Volume;
            set => m_Volume = Mathf.Clamp01(value);
        }

        public AudioClip clip { get; set; }

        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;

        public void Stop() => isPlaying = false;

        public void PlayOneShot(AudioClip oneShot) => UnityHost.Print("audio: " + (oneShot != null ? oneShot.name : "none"));
    }
}
