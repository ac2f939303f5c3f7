// Stand-in for the Unity engine: audio sources and clips (a played clip is recorded; nothing is heard).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public partial class AudioClip : Object
    {
        private float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive.");
            }
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels],
                loadState = AudioDataLoadState.Loaded
            };
        }

        // Writes interleaved samples starting at the given sample frame; the data wraps at the end of the clip.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < data.Length; i++)
            {
                _data[(offsetSamples * channels + i) % _data.Length] = data[i];
            }
            return true;
        }

        public bool LoadAudioData()
        {
            // The state becomes Loaded at once, so a caller never sees a Loading phase, as it can
            // in Unity when the clip loads in the background.
            loadState = AudioDataLoadState.Loaded;
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        // Stand-in hook: every clip this source played (Play, PlayDelayed, PlayOneShot), in order.
        public readonly List<AudioClip> PlayedClips = new List<AudioClip>();

        private AnimationCurve[] _curves = new AnimationCurve[4];
        private bool _playing;
        private float _startTime;
        private float _startOffset;
        private float _seek;
        private float _oneShotEnd = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        private float Rate => Math.Max(Math.Abs(pitch), 0.0001f);

        private bool ClipRunning
        {
            get
            {
                if (!_playing)
                {
                    return false;
                }
                if (loop || Time.time < _startTime)
                {
                    return true;
                }
                float clipLength = clip != null ? clip.length : 0f;
                return _startOffset + (Time.time - _startTime) * Rate < clipLength;
            }
        }

        // True while the clip has not run its length in game time (or loops), or while a one-shot still sounds.
        public bool isPlaying => ClipRunning || Time.time < _oneShotEnd;

        public float time
        {
            get
            {
                if (!ClipRunning)
                {
                    return _seek;
                }
                float position = _startOffset + Math.Max(0f, Time.time - _startTime) * Rate;
                float clipLength = clip != null ? clip.length : 0f;
                return loop && clipLength > 0f ? position % clipLength : position;
            }
            set
            {
                if (ClipRunning)
                {
                    _startOffset = Math.Max(0f, value);
                    _startTime = Time.time;
                }
                else
                {
                    _seek = Math.Max(0f, value);
                }
            }
        }

        public void Play()
        {
            Start(0f);
        }

        public void PlayDelayed(float delay)
        {
            Start(Math.Max(0f, delay));
        }

        private void Start(float delay)
        {
            if (clip == null)
            {
                return;
            }
            PlayedClips.Add(clip);
            _startOffset = _seek;
            _seek = 0f;
            _playing = true;
            _startTime = Time.time + delay;
        }

        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }

        /// <summary>
        /// volumeScale is ignored, whereas Unity scales the one-shot's volume by it; only the clip
        /// and its end in game time are recorded.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                return;
            }
            PlayedClips.Add(clip);
            _oneShotEnd = Math.Max(_oneShotEnd, Time.time + clip.length / Rate);
        }

        public void Stop()
        {
            _playing = false;
            _seek = 0f;
            _oneShotEnd = float.NegativeInfinity;
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            _curves[(int)type] = curve;
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        {
            return _curves[(int)type];
        }
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
    }
}
