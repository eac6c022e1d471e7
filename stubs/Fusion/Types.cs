// Stands in for Photon Fusion 2's value types, attributes, start arguments and session data:
// written from this project's callers, not Fusion's code.
using System;

namespace Fusion
{
    public struct PlayerRef : IEquatable<PlayerRef>
    {
        private readonly int _raw;

        private PlayerRef(int raw) { _raw = raw; }

        public static PlayerRef None => default;
        public static PlayerRef FromRaw(int raw) => new PlayerRef(raw);

        public int PlayerId => _raw;
        public int RawEncoded => _raw;

        public static bool operator ==(PlayerRef a, PlayerRef b) => a._raw == b._raw;
        public static bool operator !=(PlayerRef a, PlayerRef b) => a._raw != b._raw;
        public bool Equals(PlayerRef other) => _raw == other._raw;
        public override bool Equals(object obj) => obj is PlayerRef p && p._raw == _raw;
        public override int GetHashCode() => _raw;
        public override string ToString() => "[Player:" + _raw + "]";
    }

    public struct NetworkBool
    {
        private readonly bool _value;

        private NetworkBool(bool value) { _value = value; }

        public static implicit operator bool(NetworkBool b) => b._value;
        public static implicit operator NetworkBool(bool b) => new NetworkBool(b);
        public override string ToString() => _value.ToString();
    }

    /// <summary>Marks a fixed-size storage type that sets a NetworkString's capacity.</summary>
    public interface IFixedStorage { }

    /// <summary>Storage for up to 32 characters.</summary>
    public struct _32 : IFixedStorage { }

    /// <summary>Storage for up to 64 characters.</summary>
    public struct _64 : IFixedStorage { }

    public struct NetworkString<TSize> where TSize : unmanaged, IFixedStorage
    {
        private static readonly int s_capacity = typeof(TSize) == typeof(_32) ? 32 : typeof(TSize) == typeof(_64) ? 64 : int.MaxValue;
        private readonly string _value;

        public NetworkString(string value)
        {
            _value = value == null ? "" : value.Length > s_capacity ? value.Substring(0, s_capacity) : value;
        }

        public string Value => _value ?? "";

        public static implicit operator NetworkString<TSize>(string value) => new NetworkString<TSize>(value);
        public override string ToString() => Value;
    }

    /// <summary>
    /// A fixed-length networked array. Its storage comes from FusionWeaver, which rewrites each
    /// [Networked, Capacity(N)] NetworkArray property to hand out the object's own N elements.
    /// </summary>
    public struct NetworkArray<T>
    {
        private readonly T[] _array;

        public NetworkArray(T[] array) { _array = array; }

        private T[] Items => _array ?? throw new InvalidOperationException("NetworkArray not woven");

        public int Length => Items.Length;
        /// <summary>
        /// The indexer only reads here, unlike Fusion's NetworkArray, whose indexer also sets, so
        /// writes through this type must use Set.
        /// </summary>
        public T this[int index] => Items[index];
        public T Get(int index) => Items[index];
        public void Set(int index, T value) { Items[index] = value; }
    }

    public struct TickTimer
    {
        private readonly int _target;
        private readonly bool _running;

        private TickTimer(int target) { _target = target; _running = true; }

        public static TickTimer None => default;

        public static TickTimer CreateFromSeconds(NetworkRunner runner, float seconds)
        {
            if (runner == null) return None;
            return new TickTimer(runner.Tick + (int)Math.Ceiling(seconds * runner.TickRate));
        }

        public bool IsRunning => _running;

        public bool Expired(NetworkRunner runner) => _running && runner != null && runner.Tick >= _target;

        public float? RemainingTime(NetworkRunner runner)
        {
            if (!_running || runner == null) return null;
            return Math.Max(0f, (_target - runner.Tick) * runner.DeltaTime);
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NetworkedAttribute : Attribute { }

    /// <summary>Element count of a [Networked] NetworkArray; FusionWeaver reads it.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class CapacityAttribute : Attribute
    {
        /// <summary>
        /// The length is dropped in this stub, unlike Fusion's attribute, which keeps it as a
        /// Length property; FusionWeaver takes the count from the attribute's constructor argument
        /// in the assembly metadata instead.
        /// </summary>
        public CapacityAttribute(int length) { }
    }

    public enum RpcSources { StateAuthority, InputAuthority, Proxies, All }

    public enum RpcTargets { StateAuthority, InputAuthority, Proxies, All }

    /// <summary>
    /// Marks an RPC. Nothing is woven: a local call runs the body with a default RpcInfo, and the
    /// host delivers a remote peer's call with NetworkRunner.InvokeRpc.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RpcAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored here, unlike Fusion, whose attribute keeps them as its
        /// Sources and Targets and whose weaver uses them to route the call.
        /// </summary>
        public RpcAttribute(RpcSources sources, RpcTargets targets) { }
    }

    public struct RpcInfo
    {
        public PlayerRef Source { get; internal set; }
    }

    public interface INetworkInput { }

    /// <summary>The input a peer provides for one tick.</summary>
    public sealed class NetworkInput
    {
        internal object Value;

        public void Set<T>(T input) where T : unmanaged, INetworkInput { Value = input; }
    }

    public enum GameMode { Single, Shared, Server, Host, Client, AutoHostOrClient }

    public enum ShutdownReason
    {
        Ok, Error, GameClosed, GameNotFound, GameIsFull, GameIdAlreadyExists, ServerInRoom,
        ConnectionRefused, DisconnectedByPluginLogic, HostMigration
    }

    public sealed class StartGameArgs
    {
        public GameMode GameMode;
        public string SessionName;
        public int? PlayerCount;
        public INetworkSceneManager SceneManager;
        public bool? IsOpen;
        public bool EnableClientSessionCreation;
        public Fusion.Photon.Realtime.FusionAppSettings CustomPhotonAppSettings;
        public byte[] ConnectionToken;
        public global::Photon.Realtime.AuthenticationValues AuthValues;
        public HostMigrationToken HostMigrationToken;
        public Action<NetworkRunner> HostMigrationResume;
    }

    public sealed class StartGameResult
    {
        internal StartGameResult(ShutdownReason reason, string error)
        {
            ShutdownReason = reason;
            ErrorMessage = error;
        }

        public bool Ok => ShutdownReason == ShutdownReason.Ok;
        public ShutdownReason ShutdownReason { get; }
        public string ErrorMessage { get; }
    }

    public sealed class SessionInfo
    {
        public bool IsValid { get; internal set; }
        public string Name { get; internal set; }
        public string Region { get; internal set; }
        public int PlayerCount { get; internal set; }
        public int MaxPlayers { get; internal set; }
        public bool IsOpen { get; internal set; }
    }

    /// <summary>What a new host resumes a session from. This stand-in's tokens carry no snapshot.</summary>
    public sealed class HostMigrationToken
    {
        public GameMode GameMode { get; set; } = GameMode.Host;
    }

    public struct SceneRef
    {
        private readonly int _raw; // build index + 1; 0 is no scene

        private SceneRef(int raw) { _raw = raw; }

        public static SceneRef FromIndex(int index) => new SceneRef(index + 1);
        public int AsIndex => _raw - 1;
        public bool IsValid => _raw > 0;
    }

    public struct SimulationMessagePtr { }

    public struct NetworkObjectHeaderPtr { }

    public static class NetworkRunnerCallbackArgs
    {
        public sealed class ConnectRequest
        {
            internal bool? Accepted;

            public void Accept() { Accepted = true; }
            public void Refuse() { Accepted = false; }
        }
    }
}

namespace Fusion.Sockets
{
    public enum NetDisconnectReason { }

    public enum NetConnectFailedReason { }

    public struct NetAddress { }

    public struct ReliableKey { }
}
