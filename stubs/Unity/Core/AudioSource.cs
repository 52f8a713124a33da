// Stand-in for UnityEngine's AudioSource (Unity does not run here): keeps its settings and its play position
// (time runs on the player loop's clock while playing, up to the clip's length); no sound is played, a one-shot prints its clip.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        private float m_Volume = 1f;

        public bool playOnAwake { get; set; } = true;

        public bool mute { get; set; }

        public bool loop { get; set; }

        public float volume
        {
            get => m_Volume;
            set => m_Volume = Mathf.Clamp01(value);
        }

        private float m_StartTime;
        private float m_PlayedFrom;
        private bool m_Playing;

        public AudioClip clip { get; set; }

        public float spatialBlend { get; set; }

        public bool isPlaying => m_Playing && CurrentTime() < (clip != null ? clip.length : 0f);

        public float time
        {
            get => m_Playing ? Mathf.Min(CurrentTime(), clip != null ? clip.length : 0f) : m_PlayedFrom;
            set
            {
                m_PlayedFrom = Mathf.Max(0f, value);
                m_StartTime = Time.time;
            }
        }

        public void Play()
        {
            if (!isPlaying)
            {
                m_PlayedFrom = clip != null && m_PlayedFrom >= clip.length ? 0f : m_PlayedFrom;
                m_StartTime = Time.time;
                m_Playing = clip != null;
            }
        }

        public void Pause()
        {
            m_PlayedFrom = time;
            m_Playing = false;
        }

        public void Stop()
        {
            m_Playing = false;
            m_PlayedFrom = 0f;
        }

        public void SetScheduledStartTime(double time)
        {
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) => UnityHost.Print("audio: " + (oneShot != null ? oneShot.name : "none"));

        private float CurrentTime() => m_PlayedFrom + (Time.time - m_StartTime);
    }
}
