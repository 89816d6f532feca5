// Stand-in for the Unity engine (UnityEngine.Video): a video player that keeps real state and
// moves through its clip's frames as game time passes, raising frameReady and loopPointReached.
// Nothing is decoded or drawn.
using System;

namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode { None }

    public class VideoClip : Object
    {
        internal double length;
        internal const double frameRate = 30;

        /// <summary>Host side: a placeholder clip of that many seconds at 30 frames a second.</summary>
        public static VideoClip Placeholder(string name, double seconds) => new VideoClip { name = name, length = seconds };
    }

    public class VideoPlayer : Behaviour, IEngineTick
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event EventHandler loopPointReached;
        public event FrameReadyEventHandler frameReady;

        VideoClip videoClip;
        bool playing;

        public VideoClip clip { get => videoClip; set { if (videoClip != value) { videoClip = value; playing = false; isPrepared = false; time = 0; frame = -1; } } }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public bool waitForFirstFrame { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public bool skipOnDrop { get; set; } = true;
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying => playing;
        public double time { get; set; }
        public long frame { get; set; } = -1;

        public void Prepare()
        {
            // Preparation finishes at once in this stub, whereas Unity prepares asynchronously and
            // raises prepareCompleted when done.
            if (videoClip == null || isPrepared) return;
            isPrepared = true;
        }

        public void Play()
        {
            if (videoClip == null) return;
            Prepare();
            if (!playing) Console.WriteLine($"[video] {videoClip.name} on {name}");
            playing = true;
        }

        public void Stop()
        {
            playing = false;
            isPrepared = false;
            time = 0;
            frame = -1;
        }

        void IEngineTick.EngineTick()
        {
            if (!playing || videoClip == null) return;
            time += Time.deltaTime * playbackSpeed;
            if (time >= videoClip.length)
            {
                if (isLooping) time = videoClip.length > 0 ? time % videoClip.length : 0;
                else { time = videoClip.length; playing = false; }
                loopPointReached?.Invoke(this);
            }
            long now = (long)(time * VideoClip.frameRate);
            if (now != frame)
            {
                frame = now;
                if (sendFrameReadyEvents) frameReady?.Invoke(this, now);
            }
        }

        internal string PlayingClipName => playing && videoClip != null ? videoClip.name : null;
    }
}
