// Stand-in for UnityEngine.Video's VideoPlayer: keeps its settings and plays through time in Update, raising its events (no picture, no sound).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Video
{
    public class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        private readonly Dictionary<ushort, bool> audioTracksEnabled = new Dictionary<ushort, bool>();
        private readonly Dictionary<ushort, AudioSource> targetAudioSources = new Dictionary<ushort, AudioSource>();
        private readonly Dictionary<ushort, bool> directAudioMuted = new Dictionary<ushort, bool>();
        private VideoClip clipValue;
        private string urlValue = string.Empty;
        private bool preparing;
        private bool startPending;
        private double timeValue;

        public bool playOnAwake { get; set; } = true;
        public VideoSource source { get; set; } = VideoSource.VideoClip;
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.CameraFarPlane;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public VideoTimeReference timeReference { get; set; } = VideoTimeReference.InternalTime;
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// This stub stores the value but never reads it, whereas Unity uses it to let the player
        /// skip frames to catch up with the current time.
        /// </summary>
        public bool skipOnDrop { get; set; } = true;
        public bool isLooping { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public bool sendFrameReadyEvents { get; set; }
        public ushort controlledAudioTrackCount { get; set; }

        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public long frame { get; private set; } = -1;
        public double length { get; private set; }

        public VideoClip clip
        {
            get => clipValue;
            set
            {
                if (clipValue != value)
                {
                    clipValue = value;
                    SourceChanged();
                }
            }
        }

        public string url
        {
            get => urlValue;
            set
            {
                value ??= string.Empty;
                if (urlValue != value)
                {
                    urlValue = value;
                    SourceChanged();
                }
            }
        }

        /// <summary>
        /// For a URL source, this stub reports a fixed 30 fps and a size of 0 by 0, where Unity
        /// reads these from the media once it is prepared.
        /// </summary>
        public float frameRate => isPrepared && source == VideoSource.VideoClip && clipValue != null ? (float)clipValue.frameRate : 30f;
        public ulong frameCount => (ulong)(length * frameRate);
        public uint width => isPrepared && source == VideoSource.VideoClip && clipValue != null ? clipValue.width : 0u;
        public uint height => isPrepared && source == VideoSource.VideoClip && clipValue != null ? clipValue.height : 0u;

        public double time
        {
            get => timeValue;
            set
            {
                timeValue = Math.Max(0.0, length > 0 ? Math.Min(value, length) : value);
                if (isPrepared)
                {
                    ShowFrame(FrameAt(timeValue));
                }
            }
        }

        public void Prepare()
        {
            if (!isPrepared)
            {
                // Unlike Unity, which opens and decodes the media in the background, this stub
                // reads no video data, and preparing finishes on the next Update.
                preparing = true;
            }
        }

        public void Play()
        {
            Prepare();
            isPlaying = true;
            isPaused = false;
            startPending = true;
        }

        public void Pause()
        {
            Prepare();
            isPlaying = false;
            isPaused = true;
        }

        public void Stop()
        {
            isPlaying = false;
            isPaused = false;
            isPrepared = false;
            preparing = false;
            startPending = false;
            timeValue = 0;
            frame = -1;
        }

        public void StepForward()
        {
            if (!isPrepared)
            {
                return;
            }

            isPlaying = false;
            isPaused = true;
            long last = Math.Max(0, (long)frameCount - 1);
            timeValue = Math.Min(length, timeValue + 1.0 / frameRate);
            ShowFrame(Math.Min(frame + 1, last));
        }

        public void EnableAudioTrack(ushort trackIndex, bool enabled)
        {
            audioTracksEnabled[trackIndex] = enabled;
        }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
            targetAudioSources[trackIndex] = source;
        }

        public void SetDirectAudioMute(ushort trackIndex, bool mute)
        {
            directAudioMuted[trackIndex] = mute;
        }

        private void Start()
        {
            if (playOnAwake && !isPlaying && (clipValue != null || urlValue.Length > 0))
            {
                Play();
            }
        }

        private void OnDisable()
        {
            Stop();
        }

        private void Update()
        {
            if (preparing)
            {
                preparing = false;
                string problem = FindSourceProblem();
                if (problem != null)
                {
                    isPlaying = false;
                    startPending = false;
                    errorReceived?.Invoke(this, problem);
                    return;
                }

                isPrepared = true;
                // A URL source gets a fixed length of 10 seconds here, so 300 frames at 30 fps,
                // where Unity takes the length from the media.
                length = source == VideoSource.VideoClip ? clipValue.length : 10.0;
                timeValue = 0;
                ShowFrame(0);
                prepareCompleted?.Invoke(this);
                return;
            }

            if (!isPlaying || !isPrepared)
            {
                return;
            }

            if (startPending)
            {
                startPending = false;
                started?.Invoke(this);
            }

            float delta = timeReference == VideoTimeReference.Freerun ? Time.unscaledDeltaTime : Time.deltaTime;
            timeValue += delta * playbackSpeed;
            if (timeValue >= length)
            {
                if (isLooping)
                {
                    timeValue = length > 0 ? timeValue % length : 0;
                }
                else
                {
                    timeValue = length;
                    isPlaying = false;
                }

                ShowFrame(FrameAt(timeValue));
                loopPointReached?.Invoke(this);
                return;
            }

            ShowFrame(FrameAt(timeValue));
        }

        private long FrameAt(double seconds)
        {
            return Math.Min((long)(seconds * frameRate), Math.Max(0, (long)frameCount - 1));
        }

        private void ShowFrame(long index)
        {
            if (index == frame)
            {
                return;
            }

            frame = index;
            if (sendFrameReadyEvents)
            {
                frameReady?.Invoke(this, index);
            }
        }

        private void SourceChanged()
        {
            bool wasPlaying = isPlaying;
            Stop();
            if (wasPlaying)
            {
                Play();
            }
        }

        // Null when the source can be played, else the error message.
        private string FindSourceProblem()
        {
            if (source == VideoSource.VideoClip)
            {
                return clipValue == null ? "No video clip to play." : null;
            }

            if (urlValue.Length == 0)
            {
                return "No URL to play.";
            }

            string path = null;
            if (Uri.TryCreate(urlValue, UriKind.Absolute, out Uri uri) && uri.IsFile)
            {
                path = uri.LocalPath;
            }
            else if (!urlValue.Contains("://"))
            {
                path = urlValue;
            }

            // Only local file paths are checked, so a web URL counts as playable without any
            // network access, unlike Unity, which raises errorReceived when it cannot open one.
            return path != null && !File.Exists(path) ? "Cannot read file: " + urlValue : null;
        }
    }
}
