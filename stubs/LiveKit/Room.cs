// Stand-in for the LiveKit Unity SDK's Room, participants and yield instructions: written from this
// project's callers, not LiveKit's code. There is no LiveKit server: Connect accepts any ws/wss URL
// with a token and takes its identity and room from the token's JWT payload; the local participant
// is the only one, reported as the active speaker while its published track is unmuted.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading;
using UnityEngine;

namespace LiveKit
{
    /// <summary>Finishes on a later frame; yield it from a coroutine.</summary>
    public abstract class PendingInstruction : CustomYieldInstruction
    {
        private bool _done;

        public bool IsError { get; private set; }
        public override bool keepWaiting => !_done;

        internal void Done(bool error)
        {
            IsError = error;
            _done = true;
        }

        /// <summary>Runs the action on the caller's (main-thread) context in a later frame.</summary>
        internal static void Later(Action action)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            if (context != null) context.Post(_ => action(), null);
            else action();
        }
    }

    public sealed class ConnectInstruction : PendingInstruction { }

    public sealed class PublishTrackInstruction : PendingInstruction { }

    public class RoomOptions
    {
        public bool AutoSubscribe { get; set; } = true;
    }

    public class Room
    {
        private bool _closed;
        private bool _speaking;

        /// <summary>Host: the last room that connected, until it disconnects.</summary>
        public static Room Current { get; private set; }

        /// <summary>The room name from the token (video.room); "" if the token has none.</summary>
        public string Name { get; private set; } = "";
        public bool IsConnected { get; private set; }
        public LocalParticipant LocalParticipant { get; private set; }

        public event Action<IRemoteTrack, RemoteTrackPublication, RemoteParticipant> TrackSubscribed;
        public event Action<IRemoteTrack, RemoteTrackPublication, RemoteParticipant> TrackUnsubscribed;
        public event Action<List<Participant>> ActiveSpeakersChanged;
        public event Action<Room> Disconnected;

        public ConnectInstruction Connect(string url, string token, RoomOptions options)
        {
            var instruction = new ConnectInstruction();
            bool ok = !string.IsNullOrEmpty(token) && Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == "ws" || uri.Scheme == "wss");
            PendingInstruction.Later(() =>
            {
                if (ok && !_closed && !IsConnected)
                {
                    ReadToken(token, out string identity, out string room);
                    Name = room;
                    LocalParticipant = new LocalParticipant(this, identity);
                    IsConnected = true;
                    Current = this;
                }
                instruction.Done(!IsConnected);
            });
            return instruction;
        }

        /// <summary>Leaves the room; raises no events.</summary>
        public void Disconnect()
        {
            _closed = true;
            IsConnected = false;
            _speaking = false;
            if (Current == this) Current = null;
        }

        /// <summary>Reports the local participant as speaking while its published track is unmuted.</summary>
        internal void UpdateSpeaking()
        {
            LocalAudioTrack track = LocalParticipant?.PublishedAudio;
            bool speaking = IsConnected && track != null && !track.Muted;
            if (speaking == _speaking) return;
            _speaking = speaking;
            var speakers = new List<Participant>();
            if (speaking) speakers.Add(LocalParticipant);
            ActiveSpeakersChanged?.Invoke(speakers);
        }

        /// <summary>A LiveKit token is a JWT: the payload's "sub" is the identity and "video.room" the room.</summary>
        private static void ReadToken(string token, out string identity, out string room)
        {
            identity = "";
            room = "";
            string[] parts = token.Split('.');
            if (parts.Length != 3) return;
            try
            {
                string b64 = parts[1].Replace('-', '+').Replace('_', '/');
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                using JsonDocument doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return;
                if (root.TryGetProperty("sub", out JsonElement sub) && sub.ValueKind == JsonValueKind.String)
                    identity = sub.GetString();
                if (root.TryGetProperty("video", out JsonElement video) && video.ValueKind == JsonValueKind.Object
                    && video.TryGetProperty("room", out JsonElement r) && r.ValueKind == JsonValueKind.String)
                    room = r.GetString();
            }
            catch (FormatException) { }
            catch (JsonException) { }
        }
    }

    public class Participant
    {
        internal Participant(string identity) { Identity = identity ?? ""; }

        public string Identity { get; }
    }

    public sealed class RemoteParticipant : Participant
    {
        internal RemoteParticipant(string identity) : base(identity) { }
    }

    public sealed class LocalParticipant : Participant
    {
        private readonly Room _room;

        internal LocalParticipant(Room room, string identity) : base(identity) { _room = room; }

        /// <summary>Host: the published microphone track, or null.</summary>
        public LocalAudioTrack PublishedAudio { get; private set; }

        /// <summary>Succeeds on a later frame if the room is still connected then.</summary>
        public PublishTrackInstruction PublishTrack(LocalAudioTrack track, LiveKit.Proto.TrackPublishOptions options)
        {
            var instruction = new PublishTrackInstruction();
            PendingInstruction.Later(() =>
            {
                bool ok = _room.IsConnected && track != null;
                if (ok) PublishedAudio = track;
                instruction.Done(!ok);
            });
            return instruction;
        }

        public void UnpublishTrack(LocalAudioTrack track, bool stopOnUnpublish)
        {
            if (track == null || PublishedAudio != track) return;
            PublishedAudio = null;
            _room.UpdateSpeaking();
        }
    }
}
