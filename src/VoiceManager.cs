/*
 * Manages a single voice-chat connection to a LiveKit room: it fetches a token, joins the room,
 * optionally publishes the first microphone, and plays each remote audio track through its own
 * AudioSource. Connect starts ConnectRoutine, which chains into PublishMicrophoneRoutine. Room
 * callbacks then add or remove remote streams and update the speaking set. A generation counter,
 * bumped on every Connect and Disconnect, lets stale coroutines notice they were superseded and
 * abandon their work. Mute, mic mode and output volume persist in PlayerPrefs. ApplyTransmitState
 * mutes or unmutes the published track and raises EffectiveTransmitChanged.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using LiveKit;
using LiveKit.Proto;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using TMPro;
using InputField = UnityEngine.UI.InputField;

public enum VoiceMicMode
{
    OpenMic = 0,
    PushToTalk = 1
}

/// <summary>
/// LiveKit sesli sohbet yöneticisi.
/// </summary>
public class VoiceManager : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs keys for the three persisted user settings, read in Awake and written by the
    /// matching setters.
    /// </summary>
    private const string PrefMicMode = "pp_voice_mic_mode";
    private const string PrefMuted = "pp_voice_muted";
    private const string PrefVolume = "pp_voice_volume";
    private const string LocalAudioTrackName = "voice-mic";
    /// <summary>
    /// Upper limit on the encoder bitrate for the published microphone track, passed through
    /// TrackPublishOptions.
    /// </summary>
    private const int MaxAudioBitrate = 48_000;

    public static VoiceManager Instance { get; private set; }

    [Header("Ses İşleme")]
    [SerializeField] private bool _echoCancellation = true;
    [SerializeField] private bool _noiseSuppression = true;
    [SerializeField] private bool _autoGainControl = true;

    [Header("Kontrol")]
    [SerializeField] private Key _pushToTalkKey = Key.V;

    private Room _room;
    private Coroutine _connectCo;
    private Transform _audioRoot;

    private GameObject _localMicObj;
    private MicrophoneSource _localMicSource;
    private LocalAudioTrack _localAudioTrack;

    /// <summary>
    /// These three maps are keyed by the same remote track sid and are added to and removed from
    /// together. _remoteSources exists so SetOutputVolume can reach every playing source.
    /// </summary>
    private readonly Dictionary<string, AudioStream> _remoteStreams = new Dictionary<string, AudioStream>();
    private readonly Dictionary<string, GameObject> _remoteObjects = new Dictionary<string, GameObject>();
    private readonly Dictionary<string, AudioSource> _remoteSources = new Dictionary<string, AudioSource>();
    /// <summary>
    /// Case-insensitive, so "Alice" and "alice" count as one speaker, matching the set built in
    /// OnActiveSpeakersChanged.
    /// </summary>
    private readonly HashSet<string> _speakingIdentities = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    private string _roomName = "";
    private bool _listenOnly;
    private bool _canPublish;
    private bool _connecting;
    private bool _userMuted;
    private VoiceMicMode _micMode;
    private float _outputVolume = 1f;
    private bool _pttHeld;
    private bool _lastTransmitting;
    /// <summary>
    /// Incremented by Connect and DisconnectInternal. Each coroutine captures the value at start
    /// and compares after every yield, so a routine started before a newer Connect or Disconnect
    /// stops instead of touching the current state.
    /// </summary>
    private int _connectGen;
    /// <summary>
    /// Set in OnApplicationQuit so OnDestroy does not run a second disconnect during shutdown.
    /// </summary>
    private bool _quitting;

    public bool IsConnected => _room != null && _room.IsConnected;
    public bool IsConnecting => _connecting;
    public string CurrentRoomName => _roomName;
    public bool CanPublish => _canPublish;
    public bool UserMuted => _userMuted;
    public VoiceMicMode MicMode => _micMode;
    public float OutputVolume => _outputVolume;
    public bool IsTransmitting => _lastTransmitting;
    public Key PushToTalkKey => _pushToTalkKey;

    public event System.Action<bool> ConnectionStateChanged;
    public event System.Action<bool> EffectiveTransmitChanged;
    public event System.Action<string, bool> ParticipantSpeakingChanged;
    public event System.Action<IReadOnlyCollection<string>> ActiveSpeakersChanged;

    /// <summary>
    /// Returns the registered instance, adopts one already in the scene, or creates a new
    /// GameObject. The new component's Awake registers itself as Instance.
    /// </summary>
    public static VoiceManager EnsureInstance()
    {
        if (Instance != null)
            return Instance;

        var existing = FindAnyObjectByType<VoiceManager>();
        if (existing != null)
        {
            Instance = existing;
            return existing;
        }

        var go = new GameObject("VoiceManager");
        return go.AddComponent<VoiceManager>();
    }

    private void Awake()
    {
        // A second VoiceManager destroys its own GameObject, so only the first survives across
        // scene loads.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        _userMuted = PlayerPrefs.GetInt(PrefMuted, 0) != 0;
        // Any stored value other than PushToTalk falls back to OpenMic. For example, a stored 5
        // yields OpenMic.
        int modeVal = PlayerPrefs.GetInt(PrefMicMode, (int)VoiceMicMode.OpenMic);
        _micMode = modeVal == (int)VoiceMicMode.PushToTalk ? VoiceMicMode.PushToTalk : VoiceMicMode.OpenMic;
        // A stored volume outside 0..1 is clamped, so 1.5 becomes 1.
        _outputVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(PrefVolume, 1f));

        // Parent for the local mic object and all remote voice objects, so they share this
        // object's lifetime.
        var rootGo = new GameObject("VoiceAudioTracks");
        rootGo.transform.SetParent(transform, false);
        _audioRoot = rootGo.transform;
    }

    private void Update()
    {
        // Push-to-talk is polled only while connected with publish rights. Otherwise the held flag
        // is left as it is.
        if (_room == null || !_room.IsConnected || !_canPublish)
            return;

        // In OpenMic mode pttDown is always false, so _pttHeld settles to false.
        // ApplyTransmitState runs only on an edge, not every frame.
        bool pttDown = _micMode == VoiceMicMode.PushToTalk && IsPushToTalkKeyPressed();
        if (pttDown != _pttHeld)
        {
            _pttHeld = pttDown;
            ApplyTransmitState();
        }
    }

    private void OnApplicationQuit()
    {
        _quitting = true;
        Disconnect();
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;

        if (!_quitting)
            Disconnect();
    }

    /// <summary>
    /// Ignores calls with an empty sanitized room name or token. A repeat call for the same room
    /// and listen mode while connecting or connected is a no-op. Any other call tears down the
    /// current session silently and starts a fresh generation.
    /// </summary>
    public void Connect(string seriesApiUrl, string roomName, string authToken, bool listenOnly)
    {
        var safeRoom = VoiceApi.SanitizeRoomName(roomName);
        if (string.IsNullOrEmpty(safeRoom) || string.IsNullOrEmpty(authToken))
            return;

        if (_connecting || IsConnected)
        {
            if (_roomName == safeRoom && _listenOnly == listenOnly)
                return;
        }

        DisconnectInternal(notify: false);

        _connectGen++;
        int gen = _connectGen;
        _roomName = safeRoom;
        _listenOnly = listenOnly;
        // Provisional value. ConnectRoutine narrows it once the token result reports server-side
        // publish rights.
        _canPublish = !listenOnly;
        _connecting = true;

        string voiceUrl = VoiceApi.UrlFromSeriesApi(seriesApiUrl);
        _connectCo = StartCoroutine(ConnectRoutine(gen, voiceUrl, safeRoom, authToken, listenOnly));
    }

    public void Disconnect()
    {
        DisconnectInternal(notify: true);
    }

    /// <summary>
    /// Persists immediately and reapplies the transmit state. Setting the current value again does
    /// nothing.
    /// </summary>
    public void SetMuted(bool muted)
    {
        if (_userMuted == muted)
            return;

        _userMuted = muted;
        PlayerPrefs.SetInt(PrefMuted, muted ? 1 : 0);
        PlayerPrefs.Save();
        ApplyTransmitState();
    }

    public void ToggleMuted()
    {
        SetMuted(!_userMuted);
    }

    public void SetMicMode(VoiceMicMode mode)
    {
        if (_micMode == mode)
            return;

        _micMode = mode;
        // Clears the held flag so a key held under push-to-talk does not carry over into the new
        // mode. Update re-reads the key on the next frame.
        _pttHeld = false;
        PlayerPrefs.SetInt(PrefMicMode, (int)mode);
        PlayerPrefs.Save();
        ApplyTransmitState();
    }

    public void SetOutputVolume(float volume)
    {
        // Clamped before it is stored, so an input of -2 saves and applies 0.
        _outputVolume = Mathf.Clamp01(volume);
        PlayerPrefs.SetFloat(PrefVolume, _outputVolume);
        PlayerPrefs.Save();

        // Volume is applied only to sources created so far. Sources created later read
        // _outputVolume in OnTrackSubscribed.
        foreach (var src in _remoteSources.Values)
        {
            if (src != null)
                src.volume = _outputVolume;
        }
    }

    public bool IsParticipantSpeaking(string identity)
    {
        return !string.IsNullOrEmpty(identity) && _speakingIdentities.Contains(identity);
    }

    /// <summary>
    /// The token Task is polled once per frame rather than awaited, so everything after it runs on
    /// Unity's main thread inside the coroutine.
    /// </summary>
    private IEnumerator ConnectRoutine(int gen, string voiceApiUrl, string roomName, string authToken, bool listenOnly)
    {
        Task<VoiceTokenResult> tokenTask = VoiceApi.FetchToken(voiceApiUrl, roomName, authToken, listenOnly);
        while (!tokenTask.IsCompleted)
            yield return null;

        // The gen check catches a newer Connect or a Disconnect. `this == null` catches a
        // destroyed component through Unity's overloaded equality.
        if (gen != _connectGen || this == null)
            yield break;

        var tokenResult = tokenTask.Result;
        if (tokenResult == null || !tokenResult.Ok || string.IsNullOrEmpty(tokenResult.Url) || string.IsNullOrEmpty(tokenResult.Token))
        {
            Debug.LogWarning("VoiceManager: token alınamadı: " + (tokenResult != null ? tokenResult.Error : "null"));
            _connecting = false;
            _roomName = "";
            ConnectionStateChanged?.Invoke(false);
            yield break;
        }

        // Publishing requires both server permission and a caller that did not ask for
        // listen-only.
        _canPublish = tokenResult.CanPublish && !listenOnly;

        var room = new Room();
        // Handlers are attached before connecting so no track or speaker event is missed. Every
        // failure path below detaches them before calling room.Disconnect.
        room.TrackSubscribed += OnTrackSubscribed;
        room.TrackUnsubscribed += OnTrackUnsubscribed;
        room.ActiveSpeakersChanged += OnActiveSpeakersChanged;
        room.Disconnected += OnRoomDisconnected;

        var roomOptions = new RoomOptions
        {
            AutoSubscribe = true
        };

        var connectOp = room.Connect(tokenResult.Url, tokenResult.Token, roomOptions);
        yield return connectOp;

        // A superseded attempt closes its own room, because _room was never assigned and
        // DisconnectInternal cannot reach it.
        if (gen != _connectGen || this == null)
        {
            UnsubscribeRoomEvents(room);
            room.Disconnect();
            yield break;
        }

        if (connectOp.IsError)
        {
            Debug.LogWarning("VoiceManager: LiveKit odasına bağlanılamadı.");
            UnsubscribeRoomEvents(room);
            room.Disconnect();
            _connecting = false;
            _roomName = "";
            ConnectionStateChanged?.Invoke(false);
            yield break;
        }

        // _room is assigned only after a successful connect, so IsConnected stays false throughout
        // the attempt.
        _room = room;
        _connecting = false;
        Debug.Log($"VoiceManager: ses odasına bağlandı room={roomName} canPublish={_canPublish}");
        ConnectionStateChanged?.Invoke(true);

        if (_canPublish)
            yield return PublishMicrophoneRoutine(gen);
        else
            ApplyTransmitState(forceNotify: true);
    }

    private IEnumerator PublishMicrophoneRoutine(int gen)
    {
        if (_room == null || !_room.IsConnected || !_canPublish)
            yield break;

        if (!Application.HasUserAuthorization(UserAuthorization.Microphone))
        {
            // Waits for the OS permission prompt. The connection may change meanwhile, hence the
            // recheck right after.
            yield return Application.RequestUserAuthorization(UserAuthorization.Microphone);
        }

        if (gen != _connectGen || this == null || _room == null || !_room.IsConnected)
            yield break;

        // Permission denied or no microphone both downgrade the session to listen-only, not to a
        // disconnect.
        if (!Application.HasUserAuthorization(UserAuthorization.Microphone))
        {
            Debug.LogWarning("VoiceManager: mikrofon izni verilmedi, sadece dinleme modunda devam ediliyor.");
            _canPublish = false;
            ApplyTransmitState(forceNotify: true);
            yield break;
        }

        if (Microphone.devices == null || Microphone.devices.Length == 0)
        {
            Debug.LogWarning("VoiceManager: mikrofon cihazı bulunamadı, sadece dinleme modunda devam ediliyor.");
            _canPublish = false;
            ApplyTransmitState(forceNotify: true);
            yield break;
        }

        // Always uses the first listed capture device.
        string deviceName = Microphone.devices[0];
        var micObj = new GameObject("LocalVoiceMic");
        micObj.transform.SetParent(_audioRoot, false);

        var apmOptions = new AudioProcessingOptions
        {
            EchoCancellation = _echoCancellation,
            NoiseSuppression = _noiseSuppression,
            AutoGainControl = _autoGainControl
        };

        var micSource = new MicrophoneSource(deviceName, micObj, apmOptions);
        // The track exists before publishing but is stored in a field only on success, so a failed
        // or stale publish leaves no dangling references.
        var track = LocalAudioTrack.CreateAudioTrack(LocalAudioTrackName, micSource, _room);

        var trackOptions = new TrackPublishOptions
        {
            Source = TrackSource.SourceMicrophone,
            AudioEncoding = new AudioEncoding
            {
                MaxBitrate = MaxAudioBitrate
            }
        };

        var publishOp = _room.LocalParticipant.PublishTrack(track, trackOptions);
        yield return publishOp;

        if (gen != _connectGen || this == null || _room == null || !_room.IsConnected || publishOp.IsError)
        {
            if (publishOp.IsError)
                Debug.LogWarning("VoiceManager: mikrofon yayını başlatılamadı.");

            // On any abort the mic source and its GameObject are released here, because
            // CleanupTracksAndRoom only knows about stored fields.
            micSource.Dispose();
            if (micObj != null)
                Destroy(micObj);
            yield break;
        }

        _localMicObj = micObj;
        _localMicSource = micSource;
        _localAudioTrack = track;
        // Capture starts only after the publish succeeds.
        _localMicSource.Start();
        Debug.Log($"VoiceManager: mikrofon yayını başladı device='{deviceName}' apm={_localMicSource.AudioProcessingEnabled}");
        ApplyTransmitState(forceNotify: true);
    }

    /// <summary>
    /// The result comes from VoiceStateLogic.ComputeShouldTransmit over publish rights, mute, mode
    /// and the held key. With no published track only the notification part applies. The event
    /// fires on change, or always when forceNotify is set.
    /// </summary>
    private void ApplyTransmitState(bool forceNotify = false)
    {
        bool shouldTransmit = VoiceStateLogic.ComputeShouldTransmit(
            _canPublish, _userMuted, _micMode, _pttHeld);

        if (_localAudioTrack != null)
            _localAudioTrack.SetMute(!shouldTransmit);

        if (forceNotify || shouldTransmit != _lastTransmitting)
        {
            _lastTransmitting = shouldTransmit;
            EffectiveTransmitChanged?.Invoke(shouldTransmit);
        }
    }

    private void OnTrackSubscribed(IRemoteTrack track, RemoteTrackPublication publication, RemoteParticipant participant)
    {
        if (!(track is RemoteAudioTrack audioTrack))
            return;

        string sid = audioTrack.Sid;
        // A repeated subscription for an already tracked sid is ignored, so no second player
        // object is created.
        if (_remoteStreams.ContainsKey(sid))
            return;

        var go = new GameObject("RemoteVoice_" + participant.Identity);
        go.transform.SetParent(_audioRoot, false);
        var src = go.AddComponent<AudioSource>();
        // spatialBlend 0 plays the voice as non-positional 2D audio.
        src.spatialBlend = 0f;
        src.volume = _outputVolume;

        var stream = new AudioStream(audioTrack, src);
        _remoteStreams[sid] = stream;
        _remoteObjects[sid] = go;
        _remoteSources[sid] = src;
    }

    private void OnTrackUnsubscribed(IRemoteTrack track, RemoteTrackPublication publication, RemoteParticipant participant)
    {
        if (!(track is RemoteAudioTrack audioTrack))
            return;

        RemoveRemoteStream(audioTrack.Sid);
    }

    /// <summary>
    /// Diffs the new speaker list against the stored set. Example: stored {a, b} and new list [b,
    /// c] raise (a, false) and then (c, true), followed by ActiveSpeakersChanged with {b, c}. Null
    /// entries and empty identities are skipped.
    /// </summary>
    private void OnActiveSpeakersChanged(List<Participant> speakers)
    {
        var activeSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        if (speakers != null)
        {
            for (int i = 0; i < speakers.Count; i++)
            {
                if (speakers[i] != null && !string.IsNullOrEmpty(speakers[i].Identity))
                    activeSet.Add(speakers[i].Identity);
            }
        }

        // Stopped identities are collected first because the set cannot be modified while it is
        // being enumerated.
        var stopped = new List<string>();
        foreach (var id in _speakingIdentities)
        {
            if (!activeSet.Contains(id))
                stopped.Add(id);
        }

        for (int i = 0; i < stopped.Count; i++)
        {
            _speakingIdentities.Remove(stopped[i]);
            ParticipantSpeakingChanged?.Invoke(stopped[i], false);
        }

        foreach (var id in activeSet)
        {
            if (_speakingIdentities.Add(id))
                ParticipantSpeakingChanged?.Invoke(id, true);
        }

        ActiveSpeakersChanged?.Invoke(_speakingIdentities);
    }

    /// <summary>
    /// Clears local state on a server-side or network disconnect and reports it unconditionally.
    /// </summary>
    private void OnRoomDisconnected(Room room)
    {
        CleanupTracksAndRoom(clearRoomRef: true);
        ConnectionStateChanged?.Invoke(false);
    }

    private void DisconnectInternal(bool notify)
    {
        _connectGen++;
        if (_connectCo != null)
        {
            StopCoroutine(_connectCo);
            _connectCo = null;
        }

        _connecting = false;
        _roomName = "";
        _pttHeld = false;

        // Read before cleanup, because cleanup nulls _room and would make IsConnected false.
        bool wasConnected = IsConnected;
        var room = _room;
        // Cleanup runs while _room still points at the live room, so the local track can be
        // unpublished before the room is closed.
        CleanupTracksAndRoom(clearRoomRef: true);

        if (room != null)
        {
            UnsubscribeRoomEvents(room);
            room.Disconnect();
        }

        if (notify && wasConnected)
            ConnectionStateChanged?.Invoke(false);
    }

    /// <summary>
    /// Releases the local mic, unpublishes the local track if the room is still connected, and
    /// disposes every remote stream. It then reports any speakers as stopped and transmit as off,
    /// so listeners never keep stale indicators.
    /// </summary>
    private void CleanupTracksAndRoom(bool clearRoomRef)
    {
        if (_localMicSource != null)
        {
            _localMicSource.Stop();
            _localMicSource.Dispose();
            _localMicSource = null;
        }

        if (_localMicObj != null)
        {
            Destroy(_localMicObj);
            _localMicObj = null;
        }

        // Unpublishing needs a connected room. An exception here is swallowed so the rest of the
        // cleanup still runs.
        if (_localAudioTrack != null && _room != null && _room.IsConnected && _room.LocalParticipant != null)
        {
            try
            {
                _room.LocalParticipant.UnpublishTrack(_localAudioTrack, false);
            }
            catch (System.Exception)
            {
                // Bağlantı zaten kapandıysa yok sayılır.
            }
        }

        _localAudioTrack = null;

        foreach (var stream in _remoteStreams.Values)
            stream?.Dispose();
        _remoteStreams.Clear();

        foreach (var go in _remoteObjects.Values)
        {
            if (go != null)
                Destroy(go);
        }
        _remoteObjects.Clear();
        _remoteSources.Clear();

        // Reports each remaining speaker as stopped before clearing the set, then sends the
        // now-empty set once.
        if (_speakingIdentities.Count > 0)
        {
            foreach (var id in _speakingIdentities)
                ParticipantSpeakingChanged?.Invoke(id, false);
            _speakingIdentities.Clear();
            ActiveSpeakersChanged?.Invoke(_speakingIdentities);
        }

        if (_lastTransmitting)
        {
            _lastTransmitting = false;
            EffectiveTransmitChanged?.Invoke(false);
        }

        if (clearRoomRef)
            _room = null;
    }

    /// <summary>
    /// Removes the entries for one sid from all three maps. An unknown sid is harmless.
    /// </summary>
    private void RemoveRemoteStream(string sid)
    {
        if (_remoteStreams.TryGetValue(sid, out var stream))
        {
            stream?.Dispose();
            _remoteStreams.Remove(sid);
        }

        if (_remoteObjects.TryGetValue(sid, out var go))
        {
            if (go != null)
                Destroy(go);
            _remoteObjects.Remove(sid);
        }

        _remoteSources.Remove(sid);
    }

    /// <summary>
    /// Detaches exactly the four handlers attached in ConnectRoutine. A null room is ignored.
    /// </summary>
    private void UnsubscribeRoomEvents(Room room)
    {
        if (room == null)
            return;

        room.TrackSubscribed -= OnTrackSubscribed;
        room.TrackUnsubscribed -= OnTrackUnsubscribed;
        room.ActiveSpeakersChanged -= OnActiveSpeakersChanged;
        room.Disconnected -= OnRoomDisconnected;
    }

    private bool IsPushToTalkKeyPressed()
    {
        var kb = Keyboard.current;
        if (kb == null)
            return false;

        // While a text field has focus the key counts as released, so typing the push-to-talk
        // letter does not open the mic.
        if (IsTextInputFocused())
            return false;

        return kb[_pushToTalkKey].isPressed;
    }

    /// <summary>
    /// Checks both TextMeshPro and legacy UI input fields on the currently selected object.
    /// </summary>
    private static bool IsTextInputFocused()
    {
        var es = EventSystem.current;
        if (es == null || es.currentSelectedGameObject == null)
            return false;

        var go = es.currentSelectedGameObject;
        var tmp = go.GetComponent<TMP_InputField>();
        if (tmp != null && tmp.isFocused)
            return true;

        var legacy = go.GetComponent<InputField>();
        return legacy != null && legacy.isFocused;
    }
}
