// Stand-in for the LiveKit Unity SDK's tracks, microphone source, audio stream and publish options:
// written from this project's callers, not LiveKit's code. Nothing is captured or played; the
// stand-in only keeps the state the game sets (mute, publication).
using System;
using UnityEngine;

namespace LiveKit
{
    public class AudioProcessingOptions
    {
        public bool EchoCancellation { get; set; }
        public bool NoiseSuppression { get; set; }
        public bool AutoGainControl { get; set; }
    }

    /// <summary>The microphone feeding a local track; nothing is recorded.</summary>
    public sealed class MicrophoneSource : IDisposable
    {
        private readonly AudioProcessingOptions _options;

        public MicrophoneSource(string deviceName, GameObject owner, AudioProcessingOptions options) { _options = options; }

        public bool AudioProcessingEnabled => _options != null && (_options.EchoCancellation || _options.NoiseSuppression || _options.AutoGainControl);

        public void Start() { }
        public void Stop() { }
        public void Dispose() { }
    }

    public sealed class LocalAudioTrack
    {
        private Room _room;

        /// <summary>Host: true while the track is muted (not transmitting).</summary>
        public bool Muted { get; private set; }

        public static LocalAudioTrack CreateAudioTrack(string name, MicrophoneSource source, Room room) => new LocalAudioTrack { _room = room };

        public void SetMute(bool muted)
        {
            Muted = muted;
            _room?.UpdateSpeaking();
        }
    }

    public interface IRemoteTrack { }

    public sealed class RemoteAudioTrack : IRemoteTrack
    {
        internal RemoteAudioTrack(string sid) { Sid = sid; }

        public string Sid { get; }
    }

    public sealed class RemoteTrackPublication
    {
        internal RemoteTrackPublication() { }
    }

    /// <summary>Plays a remote track through an AudioSource; no remote audio exists here.</summary>
    public sealed class AudioStream : IDisposable
    {
        public AudioStream(RemoteAudioTrack track, AudioSource source) { }

        public void Dispose() { }
    }
}

namespace LiveKit.Proto
{
    public enum TrackSource { SourceUnknown = 0, SourceMicrophone = 2 }

    public class AudioEncoding
    {
        /// <summary>In bits per second.</summary>
        public ulong MaxBitrate { get; set; }
    }

    public class TrackPublishOptions
    {
        public TrackSource Source { get; set; }
        public AudioEncoding AudioEncoding { get; set; }
    }
}
