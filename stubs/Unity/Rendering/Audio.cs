// Stand-in for Unity's audio module (UnityEngine.AudioClip, AudioSource, Microphone): written from
// this project's callers, not Unity's code. Nothing is heard: a source only tracks what it would
// be playing. A looping clip plays until Stop; a single play or one-shot lasts the clip's length
// in Time.time. The host reads the last one-shot through LastOneShot and LastOneShotTime.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        [SerializeField] private int m_Samples;
        [SerializeField] private int m_Channels;
        [SerializeField] private int m_Frequency;
        [SerializeField] private float[] m_Data;

        private AudioClip() { }

        /// <summary>Length in seconds.</summary>
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

        /// <summary>A silent clip of lengthSamples samples per channel; the host makes clips with this too.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name,
                m_Samples = lengthSamples,
                m_Channels = channels,
                m_Frequency = frequency,
                m_Data = new float[lengthSamples * channels]
            };
        }

        /// <summary>Copies interleaved samples in, starting at the given sample frame; what does not fit is dropped.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= m_Samples) return false;
            int start = offsetSamples * m_Channels;
            Array.Copy(data, 0, m_Data, start, Math.Min(data.Length, m_Data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private bool m_Loop;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private float m_SpatialBlend;

        private bool _playing;
        private float _playStart;
        private float _oneShotEnd = float.NegativeInfinity;

        public AudioClip clip
        {
            get => m_Clip;
            set
            {
                if (value != m_Clip) _playing = false;
                m_Clip = value;
            }
        }

        public bool loop { get => m_Loop; set => m_Loop = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }

        /// <summary>Host-facing: the clip of the last PlayOneShot, or null.</summary>
        public AudioClip LastOneShot { get; private set; }

        /// <summary>Host-facing: Time.time at the last PlayOneShot.</summary>
        public float LastOneShotTime { get; private set; }

        /// <summary>
        /// True while the clip plays (a looping one until Stop, otherwise for its length) or a
        /// one-shot has not yet run its length.
        /// </summary>
        public bool isPlaying
        {
            get
            {
                if (this == null || !isActiveAndEnabled) return false;
                if (Time.time < _oneShotEnd) return true;
                if (!_playing || m_Clip == null) return false;
                return m_Loop || Time.time < _playStart + m_Clip.length;
            }
        }

        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            _playing = true;
            _playStart = Time.time;
        }

        public void Stop()
        {
            _playing = false;
            _oneShotEnd = float.NegativeInfinity;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null)
            {
                Debug.LogError("PlayOneShot was called with a null AudioClip.");
                return;
            }
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            LastOneShot = clip;
            LastOneShotTime = Time.time;
            _oneShotEnd = Math.Max(_oneShotEnd, Time.time + clip.length);
        }
    }

    public static class Microphone
    {
        /// <summary>One stand-in capture device.</summary>
        public static string[] devices => new[] { "Stand-in Microphone" };
    }
}
