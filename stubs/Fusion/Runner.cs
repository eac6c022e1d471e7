// Stands in for Photon Fusion 2's NetworkRunner, its callbacks, scene manager and prefab refs:
// written from this project's callers, not Fusion's code. There is no Photon cloud: a runner
// hosts its session in this process, simulates every object itself at 60 ticks a second, and the
// host program plays the remote peers through ConnectPeer, Disconnect and InvokeRpc.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fusion
{
    public interface INetworkRunnerCallbacks
    {
        void OnInput(NetworkRunner runner, NetworkInput input);
        void OnPlayerJoined(NetworkRunner runner, PlayerRef player);
        void OnPlayerLeft(NetworkRunner runner, PlayerRef player);
        void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input);
        void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason);
        void OnConnectedToServer(NetworkRunner runner);
        void OnDisconnectedFromServer(NetworkRunner runner, Fusion.Sockets.NetDisconnectReason reason);
        void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token);
        void OnConnectFailed(NetworkRunner runner, Fusion.Sockets.NetAddress remoteAddress, Fusion.Sockets.NetConnectFailedReason reason);
        void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message);
        void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList);
        void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data);
        void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken);
        void OnSceneLoadDone(NetworkRunner runner);
        void OnSceneLoadStart(NetworkRunner runner);
        void OnObjectExitAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player);
        void OnObjectEnterAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player);
        void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, Fusion.Sockets.ReliableKey key, ReadOnlySpan<byte> data);
        void OnReliableDataProgress(NetworkRunner runner, PlayerRef player, Fusion.Sockets.ReliableKey key, float progress);
    }

    /// <summary>
    /// Empty in this stub. Fusion's INetworkSceneManager declares the members a runner calls to
    /// load and track scenes.
    /// </summary>
    public interface INetworkSceneManager { }

    /// <summary>The runner loads scenes through Unity's SceneManager itself; this only marks the choice.</summary>
    public class NetworkSceneManagerDefault : MonoBehaviour, INetworkSceneManager { }

    /// <summary>A prefab registered in the NetworkPrefabTable; default is invalid.</summary>
    [Serializable]
    public struct NetworkPrefabRef
    {
        [SerializeField] private int _raw; // table index + 1

        internal NetworkPrefabRef(int raw) { _raw = raw; }

        public bool IsValid => NetworkPrefabTable.Get(_raw) != null;
        internal GameObject Prefab => NetworkPrefabTable.Get(_raw);
        public override string ToString() => "[Prefab:" + _raw + "]";
    }

    /// <summary>Host-facing: the prefabs NetworkPrefabRefs stand for (Fusion's build-time prefab table).</summary>
    public static class NetworkPrefabTable
    {
        private static readonly List<GameObject> s_prefabs = new List<GameObject>();

        /// <summary>Registers a prefab (it must carry a NetworkObject) and returns its ref.</summary>
        public static NetworkPrefabRef Add(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (prefab.GetComponent<NetworkObject>() == null) throw new ArgumentException("Prefab " + prefab.name + " has no NetworkObject.");
            s_prefabs.Add(prefab);
            return new NetworkPrefabRef(s_prefabs.Count);
        }

        /// <summary>Forgets every prefab: refs handed out before become invalid.</summary>
        public static void Clear() => s_prefabs.Clear();

        internal static GameObject Get(int raw) => raw > 0 && raw <= s_prefabs.Count && s_prefabs[raw - 1] != null ? s_prefabs[raw - 1] : null;
    }

    public sealed class NetworkRunner : MonoBehaviour
    {
        public delegate void OnBeforeSpawned(NetworkRunner runner, NetworkObject obj);

        private const int MaxTicksPerFrame = 5;
        private static readonly List<NetworkRunner> s_running = new List<NetworkRunner>();

        private readonly List<INetworkRunnerCallbacks> _callbacks = new List<INetworkRunnerCallbacks>();
        private readonly List<PlayerRef> _players = new List<PlayerRef>();
        private readonly Dictionary<PlayerRef, byte[]> _tokens = new Dictionary<PlayerRef, byte[]>();
        private readonly List<NetworkObject> _objects = new List<NetworkObject>();
        private TaskCompletionSource<bool> _startGate;
        private bool _gone;
        private bool _startCancelled;
        private bool _isServer;
        private int _nextPlayer = 2;
        private float _accumulator;
        private NetworkInput _input;

        public bool ProvideInput { get; set; }
        public bool IsRunning { get; private set; }
        public bool IsServer => _isServer;
        public bool IsResume { get; private set; }
        public PlayerRef LocalPlayer { get; private set; }
        public IEnumerable<PlayerRef> ActivePlayers => _players.ToArray();
        public SessionInfo SessionInfo { get; private set; } = new SessionInfo();
        public int Tick { get; private set; }
        /// <summary>
        /// Fixed at 60 here, with DeltaTime as its inverse. In Fusion the tick rate comes from the
        /// project's network config.
        /// </summary>
        public int TickRate => 60;
        public float DeltaTime => 1f / 60f;
        public bool IsForward => true;
        public float LocalAlpha { get; private set; }

        public void AddCallbacks(params INetworkRunnerCallbacks[] callbacks)
        {
            foreach (INetworkRunnerCallbacks c in callbacks)
                if (c != null && !_callbacks.Contains(c)) _callbacks.Add(c);
        }

        public byte[] GetPlayerConnectionToken(PlayerRef player) => _tokens.TryGetValue(player, out byte[] t) ? t : null;

        /// <summary>
        /// Empty in this stub. In Fusion this yields the objects held in the host migration
        /// snapshot, so a HostMigrationResume handler here finds nothing to restore.
        /// </summary>
        public IEnumerable<NetworkObject> GetResumeSnapshotNetworkObjects() => Array.Empty<NetworkObject>();

        /// <summary>
        /// Also empty here, where Fusion pairs each scene object in the migration snapshot with its
        /// header for CopyStateFrom.
        /// </summary>
        public IEnumerable<(NetworkObject, NetworkObjectHeaderPtr)> GetResumeSnapshotNetworkSceneObjects() => Array.Empty<(NetworkObject, NetworkObjectHeaderPtr)>();

        // ---------- session ----------

        /// <summary>
        /// Completes in the runner's next Update (so on the main thread, whatever thread or context
        /// it was called from; the runner's object must be active). Host, Server, AutoHostOrClient
        /// and Single open the session here; Client (and Shared) fail, as no Photon cloud is reachable.
        /// </summary>
        public async Task<StartGameResult> StartGame(StartGameArgs args)
        {
            if (args == null) throw new ArgumentNullException(nameof(args));
            if (IsRunning || _startGate != null) return new StartGameResult(ShutdownReason.Error, "This runner was already started.");
            _startGate = new TaskCompletionSource<bool>();
            await _startGate.Task;
            if (this == null || _gone) return new StartGameResult(ShutdownReason.Error, "The runner was destroyed before the game started.");
            if (_startCancelled)
            {
                _startCancelled = false;
                return new StartGameResult(ShutdownReason.Error, "The runner was shut down before the game started.");
            }
            string name = string.IsNullOrEmpty(args.SessionName) ? Guid.NewGuid().ToString("N") : args.SessionName;
            if (args.GameMode == GameMode.Client)
                return new StartGameResult(ShutdownReason.GameNotFound, "No session named '" + name + "' was found: this stand-in reaches no Photon cloud, so only a host in this process has sessions.");
            if (args.GameMode == GameMode.Shared)
                return new StartGameResult(ShutdownReason.Error, "Shared mode needs the Photon cloud, which this stand-in does not reach.");
            foreach (NetworkRunner other in s_running)
            {
                if (other != this && other.IsRunning && other.SessionInfo.Name == name)
                    return new StartGameResult(ShutdownReason.GameIdAlreadyExists, "A session named '" + name + "' already exists.");
            }

            string region = args.CustomPhotonAppSettings?.FixedRegion;
            // With no FixedRegion the stub records "eu". Fusion instead connects to the best
            // region it measures.
            SessionInfo = new SessionInfo
            {
                IsValid = true,
                Name = name,
                Region = string.IsNullOrEmpty(region) ? "eu" : region,
                PlayerCount = 1,
                MaxPlayers = args.PlayerCount ?? 0,
                IsOpen = args.IsOpen ?? true
            };
            _isServer = true;
            IsRunning = true;
            s_running.Add(this);
            Tick = 0;
            _accumulator = 0f;
            LocalPlayer = PlayerRef.FromRaw(1);
            _players.Clear();
            _players.Add(LocalPlayer);
            _tokens.Clear();
            _tokens[LocalPlayer] = args.ConnectionToken;
            _nextPlayer = 2;
            if (args.HostMigrationToken != null && args.HostMigrationResume != null)
            {
                IsResume = true;
                try
                {
                    args.HostMigrationResume(this);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                finally
                {
                    IsResume = false;
                }
            }
            Fire(c => c.OnPlayerJoined(this, LocalPlayer));
            return new StartGameResult(ShutdownReason.Ok, null);
        }

        /// <summary>
        /// Here the whole teardown, OnShutdown included, runs before the call returns, and the task
        /// is already complete. Fusion's Shutdown tears down asynchronously, so awaiting its task
        /// is what waits for the end.
        /// </summary>
        public Task Shutdown(bool destroyGameObject = true, ShutdownReason reason = ShutdownReason.Ok)
        {
            if (_startGate != null)
            {
                _startCancelled = true;
                OpenStartGate();
            }
            if (IsRunning)
            {
                Stop();
                Fire(c => c.OnShutdown(this, reason));
                ClearSession();
            }
            if (destroyGameObject && this != null) Destroy(gameObject);
            return Task.CompletedTask;
        }

        private void OnDestroy()
        {
            _gone = true;
            OpenStartGate();
            if (!IsRunning) return;
            Stop();
            ClearSession();
        }

        private void Stop()
        {
            IsRunning = false;
            s_running.Remove(this);
            foreach (NetworkObject obj in _objects.ToArray()) DespawnCore(obj, obj != null && obj.Instantiated);
            _objects.Clear();
        }

        private void ClearSession()
        {
            _isServer = false;
            _players.Clear();
            _tokens.Clear();
            _input = null;
            LocalPlayer = PlayerRef.None;
            SessionInfo = new SessionInfo();
        }

        // ---------- remote peers (host-facing) ----------

        /// <summary>
        /// Host-facing: a remote peer connects with this token. OnConnectRequest decides; a refused
        /// peer gets PlayerRef.None, an accepted one the next PlayerRef (2, 3, …) and OnPlayerJoined.
        /// A full or closed session refuses without asking.
        /// </summary>
        public PlayerRef ConnectPeer(byte[] connectionToken)
        {
            if (!IsRunning || !_isServer) throw new InvalidOperationException("ConnectPeer needs a running host.");
            if (!SessionInfo.IsOpen || (SessionInfo.MaxPlayers > 0 && _players.Count >= SessionInfo.MaxPlayers)) return PlayerRef.None;
            var request = new NetworkRunnerCallbackArgs.ConnectRequest();
            Fire(c => c.OnConnectRequest(this, request, connectionToken));
            if (request.Accepted == false || !IsRunning) return PlayerRef.None;
            PlayerRef player = PlayerRef.FromRaw(_nextPlayer++);
            _players.Add(player);
            _tokens[player] = connectionToken;
            SessionInfo.PlayerCount = _players.Count;
            Fire(c => c.OnPlayerJoined(this, player));
            return player;
        }

        /// <summary>Drops a remote peer: it leaves ActivePlayers and OnPlayerLeft fires. The local player stays.</summary>
        public void Disconnect(PlayerRef player)
        {
            if (!IsRunning || player == LocalPlayer || !_players.Remove(player)) return;
            _tokens.Remove(player);
            SessionInfo.PlayerCount = _players.Count;
            Fire(c => c.OnPlayerLeft(this, player));
        }

        /// <summary>
        /// Host-facing: delivers a peer's RPC. The [Rpc] method runs on the state authority (this
        /// host) with RpcInfo.Source = source; plain arguments convert through implicit operators
        /// (bool → NetworkBool, string → NetworkString).
        /// </summary>
        public void InvokeRpc(PlayerRef source, NetworkBehaviour target, string methodName, params object[] args)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (!IsRunning) throw new InvalidOperationException("InvokeRpc needs a running host.");
            if (target.Object == null || !target.Object.IsValid || target.Object.Runner != this)
                throw new InvalidOperationException(target.GetType().Name + " is not spawned on this runner.");
            if (!_players.Contains(source)) throw new InvalidOperationException(source + " is not connected.");
            args = args ?? Array.Empty<object>();
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != methodName || !m.IsDefined(typeof(RpcAttribute), true)) continue;
                    object[] call = BindRpc(m.GetParameters(), args, source);
                    if (call == null) continue;
                    try
                    {
                        m.Invoke(target, call);
                    }
                    catch (TargetInvocationException e) when (e.InnerException != null)
                    {
                        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    return;
                }
            }
            throw new MissingMethodException(target.GetType().Name + " has no [Rpc] " + methodName + " taking these arguments.");
        }

        private static object[] BindRpc(ParameterInfo[] ps, object[] args, PlayerRef source)
        {
            var call = new object[ps.Length];
            int next = 0;
            for (int i = 0; i < ps.Length; i++)
            {
                Type type = ps[i].ParameterType;
                if (type == typeof(RpcInfo)) call[i] = new RpcInfo { Source = source };
                else if (next < args.Length)
                {
                    if (!TryConvert(args[next++], type, out call[i])) return null;
                }
                else if (ps[i].HasDefaultValue) call[i] = ps[i].DefaultValue;
                else return null;
            }
            return next == args.Length ? call : null;
        }

        private static bool TryConvert(object value, Type type, out object result)
        {
            result = value;
            if (value == null) return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
            if (type.IsInstanceOfType(value)) return true;
            foreach (Type owner in new[] { type, value.GetType() })
            {
                foreach (MethodInfo op in owner.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (op.Name != "op_Implicit" || op.ReturnType != type) continue;
                    if (!op.GetParameters()[0].ParameterType.IsInstanceOfType(value)) continue;
                    result = op.Invoke(null, new[] { value });
                    return true;
                }
            }
            return false;
        }

        // ---------- simulation ----------

        private void OpenStartGate()
        {
            TaskCompletionSource<bool> gate = _startGate;
            _startGate = null;
            gate?.SetResult(true);
        }

        private void Update()
        {
            OpenStartGate();
            if (!IsRunning) return;
            _accumulator += Time.deltaTime;
            int ticks = 0;
            while (_accumulator >= DeltaTime && IsRunning)
            {
                _accumulator -= DeltaTime;
                Step();
                if (++ticks == MaxTicksPerFrame && _accumulator >= DeltaTime) _accumulator = 0f;
            }
            LocalAlpha = Mathf.Clamp01(_accumulator / DeltaTime);
            if (!IsRunning) return;
            foreach (NetworkBehaviour b in LiveBehaviours()) Call(b.Render);
        }

        private void Step()
        {
            Tick++;
            _input = null;
            if (ProvideInput)
            {
                var input = new NetworkInput();
                Fire(c => c.OnInput(this, input));
                _input = input;
            }
            foreach (NetworkBehaviour b in LiveBehaviours())
            {
                if (!IsRunning) return;
                if (b != null && b.isActiveAndEnabled && b.Object != null && b.Object.IsValid) Call(b.FixedUpdateNetwork);
            }
        }

        private List<NetworkBehaviour> LiveBehaviours()
        {
            _objects.RemoveAll(o => o == null);
            var list = new List<NetworkBehaviour>();
            foreach (NetworkObject obj in _objects)
            {
                if (!obj.Valid || !obj.gameObject.activeInHierarchy) continue;
                foreach (NetworkBehaviour b in obj.Behaviours)
                    if (b != null && b.isActiveAndEnabled) list.Add(b);
            }
            return list;
        }

        internal bool TryGetInput<T>(PlayerRef player, out T input)
        {
            input = default;
            // Only the local player's input is ever returned. A Fusion host also holds the input
            // each client sends, so GetInput on an object whose input authority is a remote peer
            // succeeds there but gives false here.
            if (player == PlayerRef.None || player != LocalPlayer || !(_input?.Value is T value)) return false;
            input = value;
            return true;
        }

        // ---------- objects ----------

        public NetworkObject Spawn(NetworkPrefabRef prefabRef, Vector3? position = null, Quaternion? rotation = null,
            PlayerRef? inputAuthority = null, OnBeforeSpawned onBeforeSpawned = null)
        {
            GameObject prefab = prefabRef.Prefab;
            if (prefab == null) throw new ArgumentException("NetworkPrefabRef " + prefabRef + " is not in the NetworkPrefabTable.");
            return Spawn(prefab.GetComponent<NetworkObject>(), position, rotation, inputAuthority, onBeforeSpawned);
        }

        public NetworkObject Spawn(NetworkObject prefab, Vector3? position = null, Quaternion? rotation = null,
            PlayerRef? inputAuthority = null, OnBeforeSpawned onBeforeSpawned = null)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (!IsRunning || !_isServer) throw new InvalidOperationException("Spawn needs a running host.");
            NetworkObject obj = Instantiate(prefab, position ?? prefab.transform.position, rotation ?? prefab.transform.rotation);
            obj.Instantiated = true;
            Attach(obj, inputAuthority ?? PlayerRef.None, onBeforeSpawned);
            return obj;
        }

        private void Attach(NetworkObject obj, PlayerRef inputAuthority, OnBeforeSpawned onBeforeSpawned)
        {
            obj.Runner = this;
            obj.StateAuthority = LocalPlayer;
            obj.InputAuthority = inputAuthority;
            obj.Behaviours.Clear();
            obj.Behaviours.AddRange(obj.GetComponentsInChildren<NetworkBehaviour>(true));
            foreach (NetworkBehaviour b in obj.Behaviours)
            {
                b.Runner = this;
                b.Object = obj;
            }
            onBeforeSpawned?.Invoke(this, obj);
            obj.Valid = true;
            _objects.Add(obj);
            foreach (NetworkBehaviour b in obj.Behaviours.ToArray())
                if (b != null && obj.Valid) Call(b.Spawned);
        }

        public void Despawn(NetworkObject obj)
        {
            if (obj == null || !obj.Valid || obj.Runner != this) return;
            DespawnCore(obj, true);
        }

        private void DespawnCore(NetworkObject obj, bool destroy)
        {
            _objects.Remove(obj);
            if (obj == null || !obj.Valid) return;
            foreach (NetworkBehaviour b in obj.Behaviours.ToArray())
                if (b != null) Call(() => b.Despawned(this, false));
            obj.Valid = false;
            if (destroy && obj != null) Destroy(obj.gameObject);
        }

        // ---------- scenes ----------

        /// <summary>
        /// Loads a build scene as a coroutine: OnSceneLoadStart, (Single) despawn of what the switch
        /// destroys, the load, then the new scene's NetworkObjects are spawned and OnSceneLoadDone fires.
        /// </summary>
        public void LoadScene(SceneRef scene, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // Returns nothing in this stub, whereas Fusion's LoadScene returns an operation the
            // caller can await. Here the end of the load is known only through OnSceneLoadDone.
            if (!IsRunning || !_isServer) throw new InvalidOperationException("LoadScene needs a running host.");
            StartCoroutine(LoadSceneRoutine(scene.AsIndex, mode));
        }

        private IEnumerator LoadSceneRoutine(int index, LoadSceneMode mode)
        {
            Fire(c => c.OnSceneLoadStart(this));
            if (mode == LoadSceneMode.Single)
            {
                foreach (NetworkObject obj in _objects.ToArray())
                    if (obj == null || obj.gameObject.scene.name != "DontDestroyOnLoad") DespawnCore(obj, false);
            }
            AsyncOperation op = SceneManager.LoadSceneAsync(index, mode);
            yield return op;
            if (!IsRunning) yield break;
            Scene loaded = SceneManager.sceneCount > 0 ? SceneManager.GetSceneAt(SceneManager.sceneCount - 1) : default;
            if (loaded.IsValid() && loaded.buildIndex == index)
            {
                foreach (NetworkObject obj in FindObjectsByType<NetworkObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (!obj.Valid && obj.gameObject.scene == loaded) Attach(obj, PlayerRef.None, null);
            }
            Fire(c => c.OnSceneLoadDone(this));
        }

        // ---------- helpers ----------

        private void Fire(Action<INetworkRunnerCallbacks> call)
        {
            foreach (INetworkRunnerCallbacks c in _callbacks.ToArray())
            {
                if (c is UnityEngine.Object o && o == null) continue;
                try
                {
                    call(c);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void Call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
