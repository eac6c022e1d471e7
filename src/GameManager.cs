/*
 * Runs the whole client flow of a networked minigame series as one long-lived singleton. The flow
 * covers the startup update check, login against an HTTP auth service, content download, and a
 * series menu with live rooms. From there it joins or hosts a Photon Fusion session, runs the
 * shared lobby, and plays stage by stage: intro, timed round, between-round results and series
 * end. A single FlowPhase field decides what Update ticks and what the HUD shows. Networked truth
 * such as stage index, intro and hold timers, result rows and names lives on a LobbySession object
 * that the host writes and clients read. Most async void flows re-check `this == null` and
 * `_returning` after each await, because the manager can be destroyed or sent back to the menu
 * meanwhile.
 */
using System.Collections.Generic;
using System.IO;
using Fusion;
using Fusion.Photon.Realtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

[RequireComponent(typeof(GameAudio))]
public partial class GameManager : MonoBehaviour, INetworkRunnerCallbacks, IPublicFacingInterface
{
    /// <summary>
    /// Set by the first instance in Awake; any later copy destroys its own GameObject instead.
    /// OnDestroy clears it only while it still points at this object, so a dying duplicate cannot
    /// null out the live manager.
    /// </summary>
    public static GameManager Instance { get; private set; }

    /// <summary>
    /// Coarse flow state that Update, RefreshHud and the network callbacks branch on. It normally
    /// runs Auth, Updating, Menu, Lobby, Playing, Finished. ReturnToMenu, KickDuplicateSession and
    /// StartAuthFlow move it back to Menu or Auth. Editor runs skip Updating.
    /// </summary>
    private enum FlowPhase
    {
        Auth,
        Updating,
        Menu,
        Lobby,
        Playing,
        Finished
    }

    [Tooltip("Input System Player/Move. Boşsa klavye WASD (yine Input System) kullanılır.")]
    [SerializeField] private InputActionReference _moveAction;
    [Tooltip("Input System Player/Jump. Boşsa Space.")]
    [SerializeField] private InputActionReference _jumpAction;
    [Tooltip("Seri API. Liste ve ?id= detay.")]
    [SerializeField] private string _apiUrl = "https://api.minigames.example/api/series.php";
    [Tooltip("Harita bitince sonuç ekranı kaç saniye kalsın, sonra sıradaki yüklenir.")]
    [Min(1f)]
    [SerializeField] private float _roundEndWaitSn = 10f;
    [Header("Lobi Metinleri")]
    [SerializeField] private string _lobbyCodePrefix = "Kod: ";
    [SerializeField] private string _lobbyReadyPrompt = "Oyuncu Hazır'a bassın";
    [SerializeField] private string _lobbyWatchSuffix = " izliyor";

    /// <summary>
    /// Id of the series being joined or played, set in JoinSeries. It is the default session name,
    /// the key for live pings and the last fallback for the title.
    /// </summary>
    private string _seriesId;
    [SerializeField] private NetworkPrefabRef _playerPrefab;
    [SerializeField] private NetworkPrefabRef _lobbyPrefab;
    [SerializeField] private GameHudView _hud;
    [Tooltip("BAŞLA sesi, geri sayım bitmeden kaç saniye önce çalsın. 0 = 1 kaybolunca. Ses uzunsa (ör. 0.4) buraya o süreyi yaz.")]
    [Min(0f)]
    [SerializeField] private float _baslaSesErkenSn;

    /// <summary>
    /// The runner lives on its own persistent GameObject made by CreateFreshRunner. Destroying that
    /// object therefore discards the whole Fusion session without touching this manager.
    /// </summary>
    private NetworkRunner _runner;
    private GameObject _runnerHost;
    private bool _sceneReady;
    /// <summary>
    /// Stage list of the joined series. LoadCurrentSeries replaces the whole list instance, so
    /// other code reaches stages through _stageIndex and CurrentStage instead of holding
    /// references.
    /// </summary>
    private List<SeriesStage> _stages = new List<SeriesStage>();
    /// <summary>
    /// Avatars keyed by owning player, filled by TrySpawn on the host and rebuilt after host
    /// migration. TrySpawn refuses a player already in the map, and the map's Count selects the
    /// next spawn point.
    /// </summary>
    private readonly Dictionary<PlayerRef, NetworkObject> _spawned = new Dictionary<PlayerRef, NetworkObject>();
    /// <summary>
    /// Last known raw score per player. It is set to 0 on first spawn, updated when a player leaves
    /// and rebuilt after host migration.
    /// </summary>
    private readonly Dictionary<PlayerRef, int> _rawScores = new Dictionary<PlayerRef, int>();
    /// <summary>
    /// Running series totals per player, cleared when a series begins. PublishBetweenResults reads
    /// it for the total column and uses the round's points when a player has no entry yet.
    /// </summary>
    private readonly Dictionary<PlayerRef, int> _seriesPoints = new Dictionary<PlayerRef, int>();
    private string _seriesName = "";
    private string _playerName = "";
    /// <summary>
    /// Menu data: the series catalogue with map-error and live flags merged in, and the snapshot of
    /// live rooms. FillSeriesList renders both, and the live parts are refreshed every 5 seconds
    /// while in the menu.
    /// </summary>
    private readonly List<SeriesListItem> _seriesList = new List<SeriesListItem>();
    private readonly List<LiveRoomInfo> _liveRooms = new List<LiveRoomInfo>();
    private IMinigame _minigame;
    /// <summary>
    /// Ranked round results. PublishBetweenResults pairs entry i with the i-th filtered raw score
    /// and falls back to that score and position i+1 when the array is shorter.
    /// </summary>
    private RankResult[] _results;
    /// <summary>
    /// Set once a round's results are taken in BeginBetweenHold. While it is set, Update does not
    /// call FinishRound again and OnStageTimeUp does not finish the round a second time.
    /// StartStageClock clears it for the next stage.
    /// </summary>
    private bool _roundEnded;
    /// <summary>
    /// Blocks a second join while one is awaiting. It also makes OnShutdown ignore runner shutdowns
    /// caused by failed start attempts or by the migration restart.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// True while a bare room code is being looked up through the live API; every join entry point
    /// returns early during it.
    /// </summary>
    private bool _findingRoom;
    /// <summary>
    /// Re-entrancy guard for ReturnToMenu. Async flows check it after each await and drop their
    /// work once a return to the menu has begun.
    /// </summary>
    private bool _returning;
    /// <summary>
    /// Whether this peer has already asked the lobby to set its display name. It is reset whenever
    /// the lobby reference is dropped, so TryBindLobby sends the name exactly once per lobby.
    /// </summary>
    private bool _nameSent;
    private int _stageIndex;
    /// <summary>
    /// Local stage deadline in unscaled time. When _stageTimed is false, StopStageClock sets the
    /// deadline to +infinity so Update never times the stage out.
    /// </summary>
    private float _stageEndUnscaled;
    private bool _stageTimed;
    private bool _seriesFinished;
    /// <summary>
    /// _advancing is set by GoNextStage and cleared once the next map has loaded; _mapLoading is
    /// held by LoadCurrentMap. While either is set, Update only refreshes the HUD.
    /// </summary>
    private bool _advancing;
    private bool _mapLoading;
    private string _mapLoadStatus = "";
    /// <summary>
    /// The intro or loading cover keeps movement off and hides the round HUD. FinishIntro sets
    /// _gameplayStarted, and AllowsPlayerMove needs gameplay started with no intro playing.
    /// </summary>
    private bool _introPlaying;
    private bool _gameplayStarted;
    /// <summary>
    /// One-shot guards so the start sound and the map's end sound play at most once per stage; both
    /// are reset when a stage intro begins.
    /// </summary>
    private bool _baslaPlayed;
    private bool _roundEndSfxPlayed;
    /// <summary>
    /// Makes OnShutdown ignore the shutdown of the old runner during host migration. It is cleared
    /// after the migration attempt and on every scene-load completion.
    /// </summary>
    private bool _ignoreRunnerShutdown;
    private FlowPhase _phase = FlowPhase.Auth;
    /// <summary>
    /// Networked lobby and session state. The host spawns it and clients find it in the scene.
    /// Reads of networked properties go through LobbySpawned, because the object can exist before
    /// its NetworkObject is valid.
    /// </summary>
    private LobbySession _lobby;
    private string _authUser = "";
    private string _authToken = "";
    private string _authEmail = "";
    private string _authForgotLogin = "";
    private bool _authed;
    private bool _isAdmin;
    /// <summary>
    /// Account permission returned by the auth service. It switches the menu between code-based
    /// player rooms and open public rooms, and enables the code entry box.
    /// </summary>
    private bool _canRoomCode;
    /// <summary>
    /// True for an admin spectator join. No avatar is spawned, the ready button is not used, no
    /// player name is sent, and the spectator camera and watch HUD replace the player view.
    /// </summary>
    private bool _watching;
    private string _liveRegion = "";
    private bool _watchHudDefaultApplied;
    /// <summary>
    /// 0 means free spectator camera; a value n from 1 to 4 follows the avatar in lobby slot n-1.
    /// </summary>
    private int _watchSlot;
    private string _pendingMenuStatus = "";
    /// <summary>
    /// Held for the whole of BeginStagePlayBody. It stops the scene-load callback, the lobby poll
    /// and the client stage tick from starting two stage entries at once.
    /// </summary>
    private bool _enteringStage;
    /// <summary>
    /// Next unscaled times for the host's live ping (every 8 s) and the menu's live-list refresh
    /// (every 5 s). Setting _livePingAt to 0 makes the next tick ping at once.
    /// </summary>
    private float _livePingAt;
    private float _liveListAt;
    /// <summary>
    /// Seconds spent with the lobby's intro off but not yet marked done; TickIntro forces
    /// FinishIntro once this reaches 5.
    /// </summary>
    private float _introWait;
    /// <summary>
    /// Bumped on every Fusion scene-load completion. LoadCurrentMap reads it before and after an
    /// await to notice that the scene changed under a map load.
    /// </summary>
    private int _sceneGen;
    /// <summary>
    /// TickMissingMap retries a missing map at most once every 2 seconds.
    /// </summary>
    private float _mapRetryAt;
    /// <summary>
    /// Set once content download succeeds, or immediately in the editor. Every room-join entry
    /// point refuses while it is false, and KickDuplicateSession clears it so the next login
    /// downloads again.
    /// </summary>
    private bool _contentReady;
    /// <summary>
    /// While logged in, TickAuthSession re-checks the token every 20 s. _authBeating keeps a second
    /// request from starting while one is in flight.
    /// </summary>
    private float _authBeatAt;
    private bool _authBeating;
    private string _sessionName = "";
    private string _roomCode = "";
    private bool _isPublicRoom;
    /// <summary>
    /// Whether this peer asks to create the room as host. After a migration it is recomputed from
    /// the new runner's IsServer.
    /// </summary>
    private bool _playerHost;
    private bool _hostMigrating;
    /// <summary>
    /// Notice about a new host shown for 4 s after migration. It replaces the lobby info line or is
    /// appended to the round timer text.
    /// </summary>
    private string _hostNotice = "";
    private float _hostNoticeUntil;

    /// <summary>
    /// True only in Playing, after FinishIntro started gameplay, with no intro running and no
    /// between-round hold active; each check returns false early.
    /// </summary>
    public bool AllowsPlayerMove
    {
        get
        {
            if (_phase != FlowPhase.Playing) return false;
            if (!_gameplayStarted) return false;
            if (_introPlaying) return false;
            if (BetweenActive) return false;
            return true;
        }
    }

    /// <summary>
    /// Maps the 2D move input onto the ground plane: x stays x and y becomes z. The length is at
    /// most 1 because ReadMove clamps it.
    /// </summary>
    public Vector3 GetLocalMoveDir()
    {
        Vector2 raw = ReadMove();
        return new Vector3(raw.x, 0f, raw.y);
    }

    /// <summary>
    /// Enables the action if needed, because a disabled action never reports a press. If the action
    /// is unset or not pressed, the Space key on the current keyboard still counts.
    /// </summary>
    public bool ReadJumpHeld()
    {
        if (_jumpAction != null && _jumpAction.action != null)
        {
            if (!_jumpAction.action.enabled) _jumpAction.action.Enable();
            if (_jumpAction.action.IsPressed()) return true;
        }
        Keyboard kb = Keyboard.current;
        return kb != null && kb.spaceKey.isPressed;
    }

    /// <summary>
    /// A finished series gives a fixed text. Otherwise the stage's map id is used when present,
    /// then the normalised mode name. An index outside the list gives an empty string.
    /// </summary>
    public string CurrentStageTitle
    {
        get
        {
            if (_seriesFinished || _phase == FlowPhase.Finished) return "Bitti";
            if (_stageIndex < 0 || _stageIndex >= _stages.Count) return "";
            SeriesStage stage = _stages[_stageIndex];
            string map = stage.config != null ? stage.config.mapId : "";
            if (!string.IsNullOrEmpty(map)) return map;
            return GameModes.Normalize(stage.modeId, stage.stageType);
        }
    }

    /// <summary>
    /// With a timer but no local clock running, the timed minigame's own display seconds are shown
    /// while its round is active. Otherwise the local clock's remaining whole seconds are shown. A
    /// stage without a timer gives an empty string.
    /// </summary>
    public string CurrentStageTimeText
    {
        get
        {
            if (_seriesFinished || _phase == FlowPhase.Finished) return "Bitti";
            if (!StageHasTimer()) return "";
            if (!_stageTimed)
            {
                CollectTimedMinigame ct = _minigame as CollectTimedMinigame;
                if (ct != null && ct.Object != null && ct.Object.IsValid && ct.IsRoundActive)
                    return ct.DisplaySeconds.ToString();
                return "";
            }
            return StageRemaining().ToString();
        }
    }

    private void OnEnable()
    {
        EnableInputActions();
    }

    /// <summary>
    /// A duplicate being destroyed right after Awake shares the same action assets, so it returns
    /// early to avoid disabling the live instance's move action.
    /// </summary>
    private void OnDisable()
    {
        if (Instance != null && Instance != this) return;
        if (_moveAction != null && _moveAction.action != null) _moveAction.action.Disable();
    }

    private void EnableInputActions()
    {
        if (_moveAction != null && _moveAction.action != null) _moveAction.action.Enable();
        if (_jumpAction != null && _jumpAction.action != null) _jumpAction.action.Enable();
    }

    /// <summary>
    /// Unhooks the Menu scene-loaded handler so a destroyed manager is not called back, and clears
    /// any map the loader still holds.
    /// </summary>
    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnUnitySceneLoaded;
        MapLoader map = GetComponent<MapLoader>();
        if (map != null) map.Clear();
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Enforces one manager. A second copy destroys itself before touching audio or the HUD, for
    /// example when the Menu scene is loaded again.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        GameAudio.Ensure(transform);
        BindHud();
    }

    /// <summary>
    /// Phase is Auth only before any login, so only the first launch starts the startup flow here.
    /// </summary>
    private void Start()
    {
        if (_phase == FlowPhase.Auth)
            StartStartupFlow();
    }

    /// <summary>
    /// Finds the HUD if none is bound and wires every button to this manager. RemoveAllListeners
    /// before each AddListener means repeated calls after the Menu scene reloads never stack
    /// duplicate handlers.
    /// </summary>
    private void BindHud()
    {
        DedupHud();
        if (_hud == null) _hud = FindFirstObjectByType<GameHudView>();
        if (_hud == null) return;
        if (_hud.leaveButton != null)
        {
            _hud.leaveButton.onClick.RemoveAllListeners();
            _hud.leaveButton.onClick.AddListener(OnLeaveClicked);
        }
        if (_hud.startButton != null)
        {
            _hud.startButton.onClick.RemoveAllListeners();
            _hud.startButton.onClick.AddListener(OnStartClicked);
        }
        if (_hud.returnToListButton != null)
        {
            _hud.returnToListButton.onClick.RemoveAllListeners();
            _hud.returnToListButton.onClick.AddListener(OnLeaveClicked);
        }
        _hud.BindSessionActions(OnLeaveClicked, QuitApp);
        _hud.BindWatchLeave(OnLeaveClicked);
        _hud.BindCodeJoin(OnJoinCodeClicked);
        _hud.BindCodeWatch(OnWatchCodeClicked);

        _hud.BindAuthActions(OnAuthLogin, OnAuthRegister, OnAuthVerify, OnAuthResend,
            OnAuthShowRegister, OnAuthShowLogin, OnAuthLogout);
        _hud.BindResetActions(OnAuthForgot, OnAuthReset, OnAuthResendReset, OnAuthShowForgot);
        if (_hud.lobbyReadyButtons != null)
        {
            for (int i = 0; i < _hud.lobbyReadyButtons.Length; i++)
            {
                Button b = _hud.lobbyReadyButtons[i];
                if (b == null) continue;
                b.onClick.RemoveAllListeners();
                b.onClick.AddListener(OnReadyClicked);
            }
        }
        // Restores the panel that matches the current phase, which matters when BindHud runs again
        // after a scene reload.
        if (_phase == FlowPhase.Auth)
        {
            _hud.ShowAuth();
        }
        else if (_phase == FlowPhase.Updating)
        {
            _hud.SetLoggedInUser(_authUser, _isAdmin, _authEmail);
            _hud.ShowUpdate("Güncellemeler kontrol ediliyor...");
        }
        else if (_phase == FlowPhase.Menu)
        {
            _hud.SetLoggedInUser(_authUser, _isAdmin, _authEmail);
            _hud.SetMenuStatus("Seri yükleniyor...");
            _hud.ShowSeriesList();
        }
    }

    private string AuthUrl()
    {
        return AuthApi.UrlFromSeriesApi(_apiUrl);
    }

    private string ReleasesUrl()
    {
        return AppUpdater.ReleasesUrlFromApi(_apiUrl);
    }

    /// <summary>
    /// The update check runs only outside the editor and for installs the updater manages. If it
    /// reports that the app is going away, nothing else starts. The progress callback checks `this
    /// != null` because it can fire after this object was destroyed.
    /// </summary>
    private async void StartStartupFlow()
    {
        if (!Application.isEditor && AppUpdater.IsVelopackManaged())
        {
            if (_hud != null) _hud.ShowUpdate("Oyun sürümü kontrol ediliyor...");
            bool gone = await AppUpdater.CheckAndApplyAsync(ReleasesUrl(),
                delegate (string msg)
                {
                    if (this != null && _hud != null) _hud.ShowUpdate(msg);
                });
            if (this == null || gone) return;
            if (_hud != null) _hud.HideUpdate();
        }
        StartAuthFlow();
    }

    /// <summary>
    /// Tries a silent login with the stored token. A kicked session clears storage and shows login
    /// with the server's message. A verified account enters the menu, and an unverified one opens
    /// the code screen. Any other reply drops the token and shows the login form with any pending
    /// status text, which is then consumed.
    /// </summary>
    private async void StartAuthFlow()
    {
        _authed = false;
        _phase = FlowPhase.Auth;
        if (_hud != null)
        {
            _hud.ShowAuth();
            _hud.SetAuthBusy(true);
            _hud.SetAuthStatus("Oturum kontrol...");
        }
        string token = AuthApi.SavedToken();
        if (!string.IsNullOrEmpty(token))
        {
            AuthResult me = await AuthApi.Me(AuthUrl(), token);
            if (this == null || _returning) return;
            if (me.Kicked)
            {
                AuthApi.ClearSession();
                _hud.ShowLogin();
                _hud.SetAuthStatus(string.IsNullOrEmpty(me.Error) ? "Bu hesap zaten açık" : me.Error);
                _hud.SetAuthBusy(false);
                return;
            }
            if (me.Ok && !me.NeedVerify)
            {
                EnterMenuAfterAuth(me.Username, me.Email, me.Admin, me.RoomCode, token);
                return;
            }
            if (me.NeedVerify)
            {
                _authUser = me.Username;
                _authEmail = me.Email;
                _hud.ShowVerify(_authEmail);
                _hud.SetAuthStatus("E-postandaki kodu yaz");
                _hud.SetAuthBusy(false);
                return;
            }
            AuthApi.ClearSession();
        }
        if (_hud != null)
        {
            _hud.ShowLogin();
            _hud.SetAuthStatus(_pendingMenuStatus ?? "");
            _hud.SetAuthBusy(false);
        }
        _pendingMenuStatus = "";
    }

    /// <summary>
    /// Prefers the token from the latest login held in memory and falls back to the stored one.
    /// </summary>
    private string CurrentToken()
    {
        if (string.IsNullOrEmpty(_authToken)) return AuthApi.SavedToken();
        return _authToken;
    }

    /// <summary>
    /// The one place where a successful auth becomes session state. The display name is the
    /// sanitised username, and the passed token wins over the stored one. Content update follows,
    /// and it leads to the series menu.
    /// </summary>
    private void EnterMenuAfterAuth(string username, string email, bool admin, bool canRoomCode, string token = "")
    {
        _authed = true;
        _isAdmin = admin;
        _canRoomCode = canRoomCode;
        _authUser = username ?? "";
        _authToken = !string.IsNullOrEmpty(token) ? token : AuthApi.SavedToken();
        _authEmail = email ?? "";
        _playerName = LobbySession.SanitizeName(_authUser);
        if (_hud != null)
        {
            _hud.SetLoggedInUser(_authUser, _isAdmin, _authEmail);
            _hud.SetAuthBusy(false);
        }
        StartContentUpdate();
    }

    /// <summary>
    /// Editor runs skip the download. Otherwise up to 5 attempts are made, each failure followed by
    /// about 3 unscaled seconds of waiting. After the fifth failure the update panel keeps an error
    /// message and the flow stops there.
    /// </summary>
    private async void StartContentUpdate()
    {
        if (Application.isEditor)
        {
            _contentReady = true;
            EnterSeriesMenu();
            return;
        }
        _phase = FlowPhase.Updating;
        if (_hud != null) _hud.ShowUpdate("Güncellemeler kontrol ediliyor...\nLütfen bekleyin.");
        for (int attempt = 0; attempt < 5; attempt++)
        {
            if (this == null || _returning) return;
            bool ok = await MapLoader.UpdateAllContent(OnContentStatus);
            if (this == null || _returning) return;
            if (ok)
            {
                _contentReady = true;
                EnterSeriesMenu();
                return;
            }
            if (_hud != null)
                _hud.ShowUpdate("İndirilemedi. İnterneti kontrol et.\nTekrar deneniyor (" + (attempt + 1) + "/5)...");
            // Each Task.Yield resumes on a later frame, so adding unscaledDeltaTime until it
            // reaches 3 waits about three real seconds even when timeScale is 0.
            for (float wait = 0f; wait < 3f; wait += Time.unscaledDeltaTime)
                await System.Threading.Tasks.Task.Yield();
        }
        if (_hud != null)
            _hud.ShowUpdate("Güncelleme alınamadı.\nOyunu kapatıp internetle tekrar aç.");
    }

    /// <summary>
    /// Ignored once the phase has left Updating, so late progress text cannot overwrite another
    /// panel.
    /// </summary>
    private void OnContentStatus(string text)
    {
        if (_hud != null && _phase == FlowPhase.Updating) _hud.ShowUpdate(text);
    }

    private void EnterSeriesMenu()
    {
        _phase = FlowPhase.Menu;
        if (_hud != null)
        {
            _hud.HideUpdate();
            _hud.ShowSeriesList();
        }
        LoadMenuSeries();
    }

    /// <summary>
    /// Locally it only rejects empty fields; every other outcome comes back from the server through
    /// HandleAuthResult.
    /// </summary>
    private async void OnAuthLogin()
    {
        if (_hud == null || _phase != FlowPhase.Auth) return;
        string u = _hud.GetAuthLoginUser();
        string p = _hud.GetAuthLoginPass();
        if (u.Length == 0 || p.Length == 0)
        {
            _hud.SetAuthStatus("Ad/e-posta ve şifre yaz");
            return;
        }
        _hud.SetAuthBusy(true);
        _hud.SetAuthStatus("Giriş...");
        AuthResult r = await AuthApi.Login(AuthUrl(), u, p);
        if (this == null) return;
        HandleAuthResult(r);
    }

    /// <summary>
    /// Local checks are a name of at least 3 characters, an '@' in the email and a password of at
    /// least 8. On success the server's spelling of name and email is kept, falling back to what
    /// was typed, because OnAuthVerify and OnAuthResend send both.
    /// </summary>
    private async void OnAuthRegister()
    {
        if (_hud == null || _phase != FlowPhase.Auth) return;
        string user = _hud.GetAuthRegUser();
        string email = _hud.GetAuthRegEmail();
        string pass = _hud.GetAuthRegPass();
        if (user.Length < 3)
        {
            _hud.SetAuthStatus("Kullanıcı adı 3-24, a-z 0-9 _");
            return;
        }
        if (email.IndexOf('@') < 0)
        {
            _hud.SetAuthStatus("E-posta yaz");
            return;
        }
        if (pass.Length < 8)
        {
            _hud.SetAuthStatus("Şifre en az 8 karakter");
            return;
        }
        _hud.SetAuthBusy(true);
        _hud.SetAuthStatus("Kayıt...");
        AuthResult r = await AuthApi.Register(AuthUrl(), user, email, pass);
        if (this == null) return;
        if (r.Ok)
        {
            _authUser = string.IsNullOrEmpty(r.Username) ? user : r.Username;
            _authEmail = string.IsNullOrEmpty(r.Email) ? email : r.Email;
        }
        HandleAuthResult(r);
    }

    /// <summary>
    /// The code must be exactly 6 characters. The email and username stored from registration or a
    /// NeedVerify reply identify the account.
    /// </summary>
    private async void OnAuthVerify()
    {
        if (_hud == null || _phase != FlowPhase.Auth) return;
        string code = _hud.GetAuthCode();
        if (code.Length != 6)
        {
            _hud.SetAuthStatus("Kod 6 hane");
            return;
        }
        _hud.SetAuthBusy(true);
        _hud.SetAuthStatus("Doğrulanıyor...");
        AuthResult r = await AuthApi.Verify(AuthUrl(), _authEmail, _authUser, code);
        if (this == null) return;
        HandleAuthResult(r);
    }

    /// <summary>
    /// Shows the server's error text when there is one. Any other reply, including a failure
    /// without text, shows the sent message.
    /// </summary>
    private async void OnAuthResend()
    {
        if (_hud == null || _phase != FlowPhase.Auth) return;
        _hud.SetAuthBusy(true);
        _hud.SetAuthStatus("Kod gönderiliyor...");
        AuthResult r = await AuthApi.Resend(AuthUrl(), _authEmail, _authUser);
        if (this == null) return;
        _hud.SetAuthBusy(false);
        if (!r.Ok && !string.IsNullOrEmpty(r.Error))
            _hud.SetAuthStatus(r.Error);
        else
            _hud.SetAuthStatus("Yeni kod gönderildi");
    }

    private void OnAuthShowRegister()
    {
        if (_hud == null) return;
        _hud.ShowRegister();
        _hud.SetAuthStatus("");
    }

    private void OnAuthShowLogin()
    {
        if (_hud == null) return;
        _hud.ShowLogin();
        _hud.SetAuthStatus("");
    }

    /// <summary>
    /// Copies whatever is in the login box into the forgot form before showing it.
    /// </summary>
    private void OnAuthShowForgot()
    {
        if (_hud == null) return;
        string typed = _hud.GetAuthLoginUser();
        if (typed.Length > 0) _hud.SetAuthForgotUser(typed);
        _hud.ShowForgot();
        _hud.SetAuthStatus("");
    }

    /// <summary>
    /// Remembers the login used, so a later resend or reset targets the same account even if the
    /// field is edited.
    /// </summary>
    private async void OnAuthForgot()
    {
        if (_hud == null || _phase != FlowPhase.Auth) return;
        string login = _hud.GetAuthForgotUser();
        if (login.Length == 0)
        {
            _hud.SetAuthStatus("E-posta veya ad yaz");
            return;
        }
        _authForgotLogin = login;
        _hud.SetAuthBusy(true);
        _hud.SetAuthStatus("Kod gönderiliyor...");
        AuthResult r = await AuthApi.Forgot(AuthUrl(), login);
        if (this == null) return;
        HandleAuthResult(r);
    }

    /// <summary>
    /// Uses the remembered login first and the form field second. A successful resend also switches
    /// to the reset form.
    /// </summary>
    private async void OnAuthResendReset()
    {
        if (_hud == null || _phase != FlowPhase.Auth) return;
        string login = _authForgotLogin;
        if (login.Length == 0) login = _hud.GetAuthForgotUser();
        if (login.Length == 0)
        {
            _hud.SetAuthStatus("E-posta veya ad yaz");
            return;
        }
        _hud.SetAuthBusy(true);
        _hud.SetAuthStatus("Kod gönderiliyor...");
        AuthResult r = await AuthApi.Forgot(AuthUrl(), login);
        if (this == null) return;
        _hud.SetAuthBusy(false);
        if (!r.Ok && !string.IsNullOrEmpty(r.Error))
            _hud.SetAuthStatus(r.Error);
        else
        {
            _hud.ShowReset();
            _hud.SetAuthStatus("Yeni kod gönderildi");
        }
    }

    /// <summary>
    /// Uses the same 6-character code and 8-character password rules as elsewhere. A plain success
    /// reply logs the user straight in through HandleAuthResult.
    /// </summary>
    private async void OnAuthReset()
    {
        if (_hud == null || _phase != FlowPhase.Auth) return;
        string login = _authForgotLogin;
        if (login.Length == 0) login = _hud.GetAuthForgotUser();
        string code = _hud.GetAuthResetCode();
        string pass = _hud.GetAuthResetPass();
        if (code.Length != 6)
        {
            _hud.SetAuthStatus("Kod 6 hane");
            return;
        }
        if (pass.Length < 8)
        {
            _hud.SetAuthStatus("Şifre en az 8 karakter");
            return;
        }
        _hud.SetAuthBusy(true);
        _hud.SetAuthStatus("Kaydediliyor...");
        AuthResult r = await AuthApi.ResetPassword(AuthUrl(), login, code, pass);
        if (this == null) return;
        HandleAuthResult(r);
    }

    /// <summary>
    /// The token is read before ClearSession removes the stored copy. Local state is wiped before
    /// the server logout is awaited, and the auth flow then restarts with no token.
    /// </summary>
    private async void OnAuthLogout()
    {
        string token = CurrentToken();
        AuthApi.ClearSession();
        _authed = false;
        _isAdmin = false;
        _canRoomCode = false;
        _authUser = "";
        _authToken = "";
        _authEmail = "";
        _playerName = "";
        _seriesList.Clear();
        if (!string.IsNullOrEmpty(token)) await AuthApi.Logout(AuthUrl(), token);
        if (this == null) return;
        StartAuthFlow();
    }

    /// <summary>
    /// Shared outcome handler for login, register, verify, forgot and reset. Order matters: a null
    /// reply or failure comes first, and storage is cleared when the server marks the session as
    /// kicked. Next come the verify and reset screens. Only a plain success enters the menu, with
    /// the reply's username, email, admin and room-code flags and token.
    /// </summary>
    private void HandleAuthResult(AuthResult r)
    {
        if (_hud == null) return;
        if (r == null)
        {
            _hud.SetAuthBusy(false);
            _hud.SetAuthStatus("Sunucu yanıtı yok");
            return;
        }
        if (!r.Ok)
        {
            if (r.Kicked) AuthApi.ClearSession();
            _hud.SetAuthBusy(false);
            _hud.SetAuthStatus(string.IsNullOrEmpty(r.Error) ? "Olmadı" : r.Error);
            return;
        }
        if (r.NeedVerify)
        {
            if (!string.IsNullOrEmpty(r.Username)) _authUser = r.Username;
            if (!string.IsNullOrEmpty(r.Email)) _authEmail = r.Email;
            _hud.ShowVerify(_authEmail);
            _hud.SetAuthStatus(string.IsNullOrEmpty(r.Error) ? "E-postandaki kodu yaz" : r.Error);
            _hud.SetAuthBusy(false);
            return;
        }
        if (r.NeedReset)
        {
            _hud.ShowReset();
            _hud.SetAuthStatus(string.IsNullOrEmpty(r.Error) ? "E-postandaki kodu ve yeni şifreyi yaz" : r.Error);
            _hud.SetAuthBusy(false);
            return;
        }
        EnterMenuAfterAuth(r.Username, r.Email, r.Admin, r.RoomCode, r.Token);
    }

    /// <summary>
    /// Keeps one HUD and one EventSystem after scene loads. Every HUD other than the bound one is
    /// destroyed with its whole root, and every EventSystem after the first found is removed. With
    /// no HUD bound yet, extra HUDs are left in place.
    /// </summary>
    private void DedupHud()
    {
        GameHudView[] all = FindObjectsByType<GameHudView>(FindObjectsSortMode.None);
        if (_hud != null)
        {
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i] != _hud)
                    Destroy(all[i].transform.root.gameObject);
            }
        }
        EventSystem[] systems = FindObjectsByType<EventSystem>(FindObjectsSortMode.None);
        if (systems.Length > 1)
        {
            for (int i = 1; i < systems.Length; i++)
            {
                if (systems[i] != null) Destroy(systems[i].gameObject);
            }
        }
    }

    /// <summary>
    /// Builds the menu in order: fetch the list, prepare the map catalogue, and flag series with
    /// missing maps one series at a time. It then merges live flags and renders. The destroyed and
    /// returning check follows each await.
    /// </summary>
    private async void LoadMenuSeries()
    {
        _seriesList.Clear();
        if (_hud != null) _hud.SetMenuStatus("Seri yükleniyor...");
        if (!string.IsNullOrEmpty(_apiUrl))
        {
            _seriesList.AddRange(await SeriesApi.FetchList(_apiUrl));
        }
        if (this == null || _returning) return;
        await MapLoader.PrepareCatalog();
        if (this == null || _returning) return;
        for (int i = 0; i < _seriesList.Count; i++)
            await MarkSeriesMapErrors(_seriesList[i]);
        if (this == null || _returning) return;
        await ApplyLiveFlags();
        if (this == null || _returning) return;
        FillSeriesList();
        if (_seriesList.Count == 0 && _hud != null)
            _hud.SetMenuStatus("Seri listesi yok (API)");
        else if (_hud != null) _hud.SetMenuStatus("");
    }

    /// <summary>
    /// A series is flagged when any stage names a map the loader cannot find; stages without a map
    /// id are skipped. The flag is reset first, so a map that now exists clears it on the next menu
    /// load.
    /// </summary>
    private async System.Threading.Tasks.Task MarkSeriesMapErrors(SeriesListItem item)
    {
        if (item == null || string.IsNullOrEmpty(item.Id) || string.IsNullOrEmpty(_apiUrl)) return;
        item.LoadError = false;
        List<SeriesStage> stages = await SeriesApi.FetchStages(_apiUrl, item.Id);
        for (int i = 0; i < stages.Count; i++)
        {
            string mapId = stages[i] != null && stages[i].config != null ? stages[i].config.mapId : "";
            if (string.IsNullOrEmpty(mapId)) continue;
            bool ok = await MapLoader.Exists(mapId);
            if (!ok)
            {
                item.LoadError = true;
                Debug.LogWarning("GameManager: seri '" + item.Id + "' harita yok: " + mapId);
            }
        }
    }

    /// <summary>
    /// Each series row is followed by indented rows for its live rooms. With room-code rights a
    /// player may open rooms only where player rooms are allowed. Without them, either broadcast or
    /// player rooms allows opening a public room. Only admins get the watch button and the live or
    /// in-game suffix.
    /// </summary>
    private void FillSeriesList()
    {
        if (_hud == null) return;
        _hud.ClearSeriesRows();
        for (int i = 0; i < _seriesList.Count; i++)
        {
            SeriesListItem s = _seriesList[i];
            string title = s.Name;
            if (s.LoadError)
                title = s.Name + " (YÜKLEME HATASI)";
            bool playerOpen = !s.LoadError
                && (_canRoomCode ? s.AllowPlayerRooms : (s.AllowBroadcast || s.AllowPlayerRooms));
            if (_isAdmin)
            {
                if (s.AllowBroadcast && !s.LoadError && s.Live)
                    title = s.Name + (s.Started ? " (oyunda)" : " (canlı)");
                bool watchOpen = s.AllowBroadcast && !s.LoadError;
                _hud.AddSeriesRow(s.Id, title, null, false, watchOpen, OnWatchClicked, OnOpenRoomClicked, playerOpen, "");
            }
            else
                _hud.AddSeriesRow(s.Id, title, null, false, false, null, OnOpenRoomClicked, playerOpen, "");
            for (int k = 0; k < _liveRooms.Count; k++)
            {
                LiveRoomInfo room = _liveRooms[k];
                if (room == null || room.SeriesId != s.Id) continue;
                if (!_isAdmin && !room.IsPublic) continue;
                string hostLabel = string.IsNullOrEmpty(room.HostName) ? "Oda" : room.HostName;
                if (hostLabel.Length > 12) hostLabel = hostLabel.Substring(0, 12);
                string rowLabel = "  • " + hostLabel + "  (" + room.Players + "/4)"
                    + (_isAdmin && room.HasAdmin ? " [yayında]" : "");
                // A room row can be joined only when it is public, its series map loaded, it has
                // not started and it has fewer players than the slot count; lockInfo gives the
                // reason otherwise. Admins can watch any room of a loaded series.
                bool joinable = room.IsPublic && !s.LoadError && !room.Started && room.Players < LobbySession.SlotCount;
                string lockInfo = room.Started ? "Oyun devam ediyor"
                    : (room.Players >= LobbySession.SlotCount ? "Dolu" : "");
                bool canAdminJoinRoom = _isAdmin && !s.LoadError;
                _hud.AddSeriesRow(room.SessionName, rowLabel,
                    joinable ? OnJoinLiveRoomClicked : (System.Action<string>)null, joinable,
                    canAdminJoinRoom,
                    _isAdmin ? OnWatchLiveRoomClicked : (System.Action<string>)null,
                    null, false, lockInfo);
            }
        }
        _hud.SetMenuInteractable(true);
        _hud.SetCodeJoinVisible(_canRoomCode, _isAdmin && _canRoomCode);
    }

    /// <summary>
    /// Two independent timers. The host pings the live API while in lobby or play, and the menu
    /// re-fetches live flags every 5 seconds.
    /// </summary>
    private void TickLive()
    {
        if (_runner != null && _runner.IsServer)
        {
            if (_phase == FlowPhase.Lobby || _phase == FlowPhase.Playing)
            {
                if (Time.unscaledTime >= _livePingAt) SendLivePingNow();
            }
        }
        if (_phase == FlowPhase.Menu && Time.unscaledTime >= _liveListAt)
        {
            _liveListAt = Time.unscaledTime + 5f;
            RefreshLiveFlags();
        }
    }

    /// <summary>
    /// Reports this room to the live service and schedules the next ping 8 s later. Occupancy and
    /// started come from the lobby object when it is spawned, and started is also true in Playing
    /// or Finished. The admin flag counts this host watching. The region comes from the session, so
    /// a client can connect to the same region.
    /// </summary>
    private void SendLivePingNow()
    {
        if (_runner == null || !_runner.IsServer || string.IsNullOrEmpty(_seriesId)) return;
        _livePingAt = Time.unscaledTime + 8f;
        int occ = LobbySpawned ? _lobby.OccupiedCount() : 0;
        bool hasAdmin = _watching || (LobbySpawned && _lobby.HasAdmin);
        bool started = _phase == FlowPhase.Playing || _phase == FlowPhase.Finished
            || (LobbySpawned && _lobby.Started);
        string region = "";
        if (_runner.SessionInfo.IsValid)
            region = _runner.SessionInfo.Region ?? "";
        LiveApi.Ping(LiveApi.UrlFromSeriesApi(_apiUrl), _seriesId, occ, CurrentToken(), region,
            _roomCode, hasAdmin, started, _sessionName, _isPublicRoom);
    }

    /// <summary>
    /// Runs only while logged in and outside Auth. The next time is set before the request starts.
    /// </summary>
    private void TickAuthSession()
    {
        if (!_authed || _phase == FlowPhase.Auth) return;
        if (_authBeating) return;
        if (Time.unscaledTime < _authBeatAt) return;
        _authBeatAt = Time.unscaledTime + 20f;
        BeatAuthSession();
    }

    /// <summary>
    /// A missing or non-OK reply is treated as the session having been taken elsewhere and forces a
    /// logout. The server's error text is used when present.
    /// </summary>
    private async void BeatAuthSession()
    {
        string token = CurrentToken();
        if (string.IsNullOrEmpty(token)) return;
        _authBeating = true;
        AuthResult r = await AuthApi.Me(AuthUrl(), token);
        _authBeating = false;
        if (this == null) return;
        if (r != null && r.Ok) return;
        KickDuplicateSession(r != null && !string.IsNullOrEmpty(r.Error) ? r.Error : "Oturum kapandı");
    }

    /// <summary>
    /// Wipes auth state and forces a new content update at the next login. In lobby, play or update
    /// it goes through ReturnToMenu; FinishReturnToMenu then sees _authed false and starts the auth
    /// flow, which shows the pending message. In the menu the login form is shown directly.
    /// </summary>
    private void KickDuplicateSession(string msg)
    {
        AuthApi.ClearSession();
        _authed = false;
        _isAdmin = false;
        _canRoomCode = false;
        _authToken = "";
        _contentReady = false;
        _pendingMenuStatus = msg ?? "Bu hesap zaten açık";
        if (_phase == FlowPhase.Lobby || _phase == FlowPhase.Playing || _phase == FlowPhase.Updating)
        {
            ReturnToMenu();
            return;
        }
        _phase = FlowPhase.Auth;
        if (_hud != null)
        {
            _hud.ShowLogin();
            _hud.SetAuthStatus(_pendingMenuStatus);
            _hud.SetAuthBusy(false);
        }
        _pendingMenuStatus = "";
    }

    /// <summary>
    /// Menu only. The list is redrawn only when ApplyLiveFlags reports a change, and the result is
    /// dropped if the phase moved on during the request.
    /// </summary>
    private async void RefreshLiveFlags()
    {
        if (_phase != FlowPhase.Menu) return;
        bool changed = await ApplyLiveFlags();
        if (this == null || _phase != FlowPhase.Menu) return;
        if (changed) FillSeriesList();
    }

    /// <summary>
    /// Admins send their token; non-public rooms are filtered out locally for everyone else. A
    /// series is overwritten only when a field differs, and LiveRegion is cleared when the series
    /// is not live. The return value says whether anything in the list changed.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ApplyLiveFlags()
    {
        string listToken = _isAdmin ? CurrentToken() : "";
        LiveSnapshot snap = await LiveApi.FetchSnapshot(LiveApi.UrlFromSeriesApi(_apiUrl), listToken);
        if (this == null) return false;
        bool changed = false;
        for (int i = 0; i < _seriesList.Count; i++)
        {
            bool newLive = snap.Lives.TryGetValue(_seriesList[i].Id, out string region);
            bool newStarted = false;
            if (newLive) snap.LiveStarted.TryGetValue(_seriesList[i].Id, out newStarted);
            int openPub = 0;
            int playingPub = 0;
            snap.OpenPublicRooms.TryGetValue(_seriesList[i].Id, out openPub);
            snap.PlayingPublicRooms.TryGetValue(_seriesList[i].Id, out playingPub);
            if (_seriesList[i].Live != newLive || _seriesList[i].Started != newStarted
                || _seriesList[i].OpenPublicRooms != openPub
                || _seriesList[i].PlayingPublicRooms != playingPub
                || _seriesList[i].LiveRegion != region)
            {
                _seriesList[i].Live = newLive;
                _seriesList[i].Started = newStarted;
                _seriesList[i].OpenPublicRooms = openPub;
                _seriesList[i].PlayingPublicRooms = playingPub;
                _seriesList[i].LiveRegion = newLive ? region : "";
                changed = true;
            }
        }
        List<LiveRoomInfo> newRooms = new List<LiveRoomInfo>();
        if (snap.Rooms != null)
        {
            for (int i = 0; i < snap.Rooms.Count; i++)
            {
                LiveRoomInfo room = snap.Rooms[i];
                if (room == null) continue;
                if (!_isAdmin && !room.IsPublic) continue;
                newRooms.Add(room);
            }
        }
        if (LiveRoomsDiffer(_liveRooms, newRooms))
        {
            _liveRooms.Clear();
            _liveRooms.AddRange(newRooms);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Order-sensitive comparison of the fields shown in room rows, so a reordered but otherwise
    /// equal list also counts as changed.
    /// </summary>
    private static bool LiveRoomsDiffer(List<LiveRoomInfo> a, List<LiveRoomInfo> b)
    {
        if (a.Count != b.Count) return true;
        for (int i = 0; i < a.Count; i++)
        {
            LiveRoomInfo x = a[i];
            LiveRoomInfo y = b[i];
            if (x.SessionName != y.SessionName || x.Players != y.Players || x.Started != y.Started
                || x.HasAdmin != y.HasAdmin || x.HostName != y.HostName || x.Region != y.Region)
                return true;
        }
        return false;
    }

    private string SelectedSeriesName()
    {
        if (!string.IsNullOrEmpty(_seriesName)) return _seriesName;
        for (int i = 0; i < _seriesList.Count; i++)
        {
            if (_seriesList[i].Id == _seriesId) return _seriesList[i].Name;
        }
        return _seriesId;
    }

    /// <summary>
    /// Needs content ready and no join in progress. With room-code rights it hosts a private room
    /// named '&lt;series&gt;-&lt;code&gt;' that others join by code. Without them it hosts a public
    /// room with a fresh random suffix, allowed if the series permits broadcast or player rooms.
    /// </summary>
    public void OnOpenRoomClicked(string seriesId)
    {
        if (!_contentReady) return;
        if (_runner != null || _starting || _findingRoom) return;
        if (_canRoomCode)
        {
            if (!SeriesAllows(seriesId, false, true))
            {
                if (_hud != null) _hud.SetMenuStatus("Bu seride oyuncu odası kapalı");
                return;
            }
            BeginJoin(seriesId, false, true, NewRoomCode());
            return;
        }
        // Oyuncu: yayın da kapalı olsa herkese açık yeni oda oluştur
        if (!SeriesAllows(seriesId, true, false) && !SeriesAllows(seriesId, false, true))
        {
            if (_hud != null) _hud.SetMenuStatus("Bu seri şu an kapalı");
            return;
        }
        string session = seriesId + "-" + NewRoomCode();
        BeginJoinSession(seriesId, false, true, session, "", "", true);
    }

    /// <summary>
    /// Re-checks the cached room for start and capacity, then joins it as a client of a public room
    /// in the room's own region. If the session is not in the cache, it shows a not-found message
    /// and refreshes the live list.
    /// </summary>
    private void OnJoinLiveRoomClicked(string sessionName)
    {
        if (!_contentReady || _hud == null || _runner != null || _starting || _findingRoom) return;
        if (string.IsNullOrEmpty(sessionName)) return;
        for (int i = 0; i < _liveRooms.Count; i++)
        {
            LiveRoomInfo room = _liveRooms[i];
            if (room == null || room.SessionName != sessionName) continue;
            if (!room.IsPublic) continue;
            if (room.Started)
            {
                _hud.SetMenuStatus("Oyun devam ediyor");
                return;
            }
            if (room.Players >= LobbySession.SlotCount)
            {
                _hud.SetMenuStatus("Lobi dolu (4/4)");
                return;
            }
            BeginJoinSession(room.SeriesId, false, false, room.SessionName, "", room.Region, true);
            return;
        }
        _hud.SetMenuStatus("Oda bulunamadı");
        RefreshLiveFlags();
    }

    private void OnJoinCodeClicked()
    {
        if (!_canRoomCode) return;
        TryBeginCodeJoin(false);
    }

    private void OnWatchCodeClicked()
    {
        if (!_isAdmin || !_canRoomCode) return;
        TryBeginCodeJoin(true);
    }

    /// <summary>
    /// Accepts a full '&lt;series&gt;-&lt;code&gt;' form, which is joined directly after the series
    /// permission check. A bare code is resolved to series, code and region through the live API.
    /// Menu input is disabled during the lookup and enabled again on each failure path; a phase
    /// change meanwhile drops the result.
    /// </summary>
    private async void TryBeginCodeJoin(bool watch)
    {
        if (!_canRoomCode || !_contentReady || _hud == null || _runner != null || _starting || _findingRoom) return;
        string raw = _hud.GetRoomCodeInput();
        if (TryParseRoomInput(raw, out string slug, out string code))
        {
            string denyFull = PlayerRoomDenyReason(slug);
            if (!string.IsNullOrEmpty(denyFull))
            {
                _hud.SetMenuStatus(denyFull);
                return;
            }
            BeginJoin(slug, watch, false, code);
            return;
        }
        if (!TryParseShortRoomCode(raw, out code))
        {
            _hud.SetMenuStatus("Kod yaz (ör. K7M2 veya seker-yagmuru-K7M2)");
            return;
        }
        _findingRoom = true;
        _hud.SetMenuInteractable(false);
        _hud.SetMenuStatus("Oda aranıyor...");
        LiveRoomInfo found = await LiveApi.FindRoom(LiveApi.UrlFromSeriesApi(_apiUrl), code, CurrentToken());
        if (this == null) return;
        _findingRoom = false;
        if (_returning || _phase != FlowPhase.Menu) return;
        if (found == null || string.IsNullOrEmpty(found.SeriesId))
        {
            _hud.SetMenuInteractable(true);
            _hud.SetMenuStatus("Oda bulunamadı (tam kod: seri-" + code + ")");
            return;
        }
        string denyShort = PlayerRoomDenyReason(found.SeriesId);
        if (!string.IsNullOrEmpty(denyShort))
        {
            _hud.SetMenuInteractable(true);
            _hud.SetMenuStatus(denyShort);
            return;
        }
        BeginJoin(found.SeriesId, watch, false, found.RoomCode, found.Region);
    }

    /// <summary>
    /// Empty string means allowed. A series missing from the cached list, one with a map error, or
    /// one with player rooms disabled gives a message instead.
    /// </summary>
    private string PlayerRoomDenyReason(string seriesId)
    {
        for (int i = 0; i < _seriesList.Count; i++)
        {
            SeriesListItem s = _seriesList[i];
            if (s.Id != seriesId) continue;
            if (s.LoadError) return "Bu serinin haritası yüklenemedi";
            if (!s.AllowPlayerRooms) return "Bu seride oyuncu odası kapalı";
            return "";
        }
        return "Seri bulunamadı: " + seriesId;
    }

    /// <summary>
    /// The session name is the series id alone when there is no code, otherwise
    /// '&lt;series&gt;-&lt;code&gt;'; for example series 'abc' with code 'K7M2' gives 'abc-K7M2'.
    /// </summary>
    private void BeginJoin(string seriesId, bool watch, bool playerHost, string roomCode, string regionOverride = "")
    {
        string session = string.IsNullOrEmpty(roomCode) ? seriesId : (seriesId + "-" + roomCode);
        BeginJoinSession(seriesId, watch, playerHost, session, roomCode, regionOverride, false);
    }

    /// <summary>
    /// Records every per-join setting before JoinSeries starts the async work. Without an explicit
    /// region it uses the region last reported live for that series. StartRunner falls back to a
    /// fixed default region if this stays empty.
    /// </summary>
    private void BeginJoinSession(string seriesId, bool watch, bool playerHost, string sessionName,
        string roomCode, string regionOverride, bool isPublicRoom)
    {
        _watching = watch;
        _watchHudDefaultApplied = false;
        _playerHost = playerHost;
        _isPublicRoom = isPublicRoom;
        _roomCode = roomCode ?? "";
        _sessionName = string.IsNullOrEmpty(sessionName)
            ? (string.IsNullOrEmpty(_roomCode) ? seriesId : (seriesId + "-" + _roomCode))
            : sessionName;
        _livePingAt = 0f;
        _liveRegion = regionOverride ?? "";
        if (string.IsNullOrEmpty(_liveRegion))
        {
            for (int i = 0; i < _seriesList.Count; i++)
            {
                if (_seriesList[i].Id == seriesId)
                    _liveRegion = _seriesList[i].LiveRegion ?? "";
            }
        }
        JoinSeries(seriesId);
    }

    /// <summary>
    /// Admin watch of one listed room. Its room code, region and public flag are kept, so the
    /// session name and later pings match the host's room.
    /// </summary>
    private void OnWatchLiveRoomClicked(string sessionName)
    {
        if (!_isAdmin || !_contentReady || string.IsNullOrEmpty(sessionName)) return;
        for (int i = 0; i < _liveRooms.Count; i++)
        {
            LiveRoomInfo room = _liveRooms[i];
            if (room == null || room.SessionName != sessionName) continue;
            if (!SeriesAllows(room.SeriesId, false, false)) return;
            BeginJoinSession(room.SeriesId, true, false, room.SessionName, room.RoomCode, room.Region, room.IsPublic);
            return;
        }
    }

    /// <summary>
    /// True only for a listed, live series whose maps loaded. StartLobbyRunner uses it to choose
    /// between joining an existing broadcast host and becoming that host.
    /// </summary>
    private bool SeriesIsLive(string seriesId)
    {
        for (int i = 0; i < _seriesList.Count; i++)
        {
            if (_seriesList[i].Id == seriesId) return _seriesList[i].Live && !_seriesList[i].LoadError;
        }
        return false;
    }

    private bool SeriesIsStarted(string seriesId)
    {
        for (int i = 0; i < _seriesList.Count; i++)
        {
            if (_seriesList[i].Id == seriesId)
                return _seriesList[i].Live && _seriesList[i].Started && !_seriesList[i].LoadError;
        }
        return false;
    }

    /// <summary>
    /// broadcast is checked before playerRoom. With both false it only requires the series to exist
    /// without a map error, and an unknown series is refused.
    /// </summary>
    private bool SeriesAllows(string seriesId, bool broadcast, bool playerRoom)
    {
        for (int i = 0; i < _seriesList.Count; i++)
        {
            if (_seriesList[i].Id != seriesId) continue;
            if (_seriesList[i].LoadError) return false;
            if (broadcast) return _seriesList[i].AllowBroadcast;
            if (playerRoom) return _seriesList[i].AllowPlayerRooms;
            return true;
        }
        return false;
    }

    private static string NewRoomCode()
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        char[] r = new char[4];
        for (int i = 0; i < 4; i++)
            r[i] = chars[Random.Range(0, chars.Length)];
        return new string(r);
    }

    /// <summary>
    /// Strips a code prefix, upper-cases, turns spaces into hyphens and splits at the last hyphen.
    /// For example 'my series k7m2' becomes 'MY-SERIES-K7M2', giving slug 'my-series' and code
    /// 'K7M2'. It fails when there is no hyphen, when the hyphen is the first or last character,
    /// when the code is not 3 to 6 letters or digits, or when the slug is shorter than 2.
    /// </summary>
    public static bool TryParseRoomInput(string raw, out string slug, out string code)
    {
        slug = "";
        code = "";
        raw = StripCodePrefix(raw);
        if (string.IsNullOrEmpty(raw)) return false;
        raw = raw.ToUpperInvariant().Replace(' ', '-');
        int idx = raw.LastIndexOf('-');
        if (idx <= 0 || idx >= raw.Length - 1) return false;
        code = raw.Substring(idx + 1);
        slug = raw.Substring(0, idx).ToLowerInvariant();
        if (!IsValidRoomCode(code) || slug.Length < 2)
        {
            slug = "";
            code = "";
            return false;
        }
        return true;
    }

    /// <summary>
    /// A bare code after prefix stripping and upper-casing. Any hyphen or other symbol fails the
    /// character check.
    /// </summary>
    public static bool TryParseShortRoomCode(string raw, out string code)
    {
        code = StripCodePrefix(raw).ToUpperInvariant();
        if (!IsValidRoomCode(code))
        {
            code = "";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Removes a leading 'KOD:' or 'KOD ' in any letter case, which covers the default lobby code
    /// prefix when a displayed label is pasted back in.
    /// </summary>
    private static string StripCodePrefix(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        string t = raw.Trim();
        if (t.StartsWith("KOD:", System.StringComparison.OrdinalIgnoreCase))
            t = t.Substring(4).Trim();
        else if (t.StartsWith("KOD ", System.StringComparison.OrdinalIgnoreCase))
            t = t.Substring(4).Trim();
        return t;
    }

    /// <summary>
    /// Only upper-case ASCII letters and digits pass, so callers upper-case first. The 3 to 6
    /// length also admits codes that NewRoomCode would never produce.
    /// </summary>
    private static bool IsValidRoomCode(string code)
    {
        if (string.IsNullOrEmpty(code) || code.Length < 3 || code.Length > 6) return false;
        for (int i = 0; i < code.Length; i++)
        {
            char c = code[i];
            if (!(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9')) return false;
        }
        return true;
    }

    /// <summary>
    /// Admin broadcast watch with no room code, so the session is named after the series.
    /// StartLobbyRunner then decides host or client from the live flag.
    /// </summary>
    public void OnWatchClicked(string seriesId)
    {
        if (!_isAdmin) return;
        if (!SeriesAllows(seriesId, true, false)) return;
        BeginJoin(seriesId, true, false, "");
    }

    /// <summary>
    /// Main join pipeline. It checks login and map state, resolves the display name and loads the
    /// stages, then preloads intro images and map audio. After that it starts the runner through
    /// StartLobby, and shows the lobby or goes straight into play when the lobby has already
    /// started. _starting is cleared on every exit so the menu can retry.
    /// </summary>
    private async void JoinSeries(string seriesId)
    {
        if (_runner != null || _starting) return;
        if (_hud == null) return;
        if (!_authed)
        {
            _watching = false;
            StartAuthFlow();
            return;
        }
        for (int i = 0; i < _seriesList.Count; i++)
        {
            if (_seriesList[i].Id == seriesId && _seriesList[i].LoadError)
            {
                _watching = false;
                return;
            }
        }
        _playerName = LobbySession.SanitizeName(_authUser);
        if (string.IsNullOrEmpty(_playerName)) _playerName = LobbySession.SanitizeName(AuthApi.SavedUsername());
        if (string.IsNullOrEmpty(_playerName))
        {
            _watching = false;
            _hud.SetMenuStatus("Oturum adı bulunamadı");
            return;
        }
        _starting = true;
        _seriesId = seriesId;
        _seriesName = "";
        for (int i = 0; i < _seriesList.Count; i++)
        {
            if (_seriesList[i].Id == seriesId) _seriesName = _seriesList[i].Name;
        }
        if (string.IsNullOrEmpty(_seriesName)) _seriesName = seriesId;
        _hud.SetMenuInteractable(false);
        _hud.SetMenuStatus("Seri yükleniyor...");
        await LoadCurrentSeries();
        if (this == null || _returning) { _starting = false; return; }
        if (_stages.Count == 0)
        {
            _watching = false;
            _hud.SetMenuStatus("Seri yüklenemedi");
            _hud.SetMenuInteractable(true);
            _starting = false;
            return;
        }
        PreloadStageShots();
        _hud.SetMenuStatus("Bağlanılıyor...");
        bool ok = false;
        try
        {
            ok = await StartLobby();
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("GameManager: lobi bağlanamadı: " + ex.Message);
            ok = false;
        }
        if (this == null || _returning) { _starting = false; return; }
        if (!ok)
        {
            _starting = false;
            _watching = false;
            _playerHost = false;
            if (_hud != null)
            {
                _hud.SetMenuInteractable(true);
                _hud.ShowSeriesList();
            }
            return;
        }
        _hud.SetMenuStatus("");
        _hud.EnsureVisible();
        // A late joiner into a lobby that has already started enters stage play here, and the
        // lobby panel is shown only if that did not happen.
        TryEnterPlayIfStarted();
        if (_phase != FlowPhase.Playing)
        {
            _hud.ShowLobby();
            _hud.SetLobbyTitle(LobbyTitleText());
        }
        _starting = false;
    }

    /// <summary>
    /// Leaves _stages empty on any failure; JoinSeries treats zero stages as a load error.
    /// </summary>
    private async System.Threading.Tasks.Task LoadCurrentSeries()
    {
        _stages.Clear();
        if (!string.IsNullOrEmpty(_apiUrl))
        {
            _stages = await SeriesApi.FetchStages(_apiUrl, _seriesId);
            if (_stages.Count > 0)
            {
                Debug.Log("GameManager: API seri '" + _seriesId + "' stage=" + _stages.Count);
                return;
            }
            Debug.LogWarning("GameManager: API'de seri yok veya istek düştü: " + _seriesId);
        }
    }

    /// <summary>
    /// The phase becomes Lobby before starting, so callbacks fired during StartGame take the lobby
    /// paths. On failure it maps the reason to a menu message, shuts the runner down and shows the
    /// list again. On success the host spawns the lobby object and pings the live API at once, and
    /// every peer connects to voice.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> StartLobby()
    {
        _phase = FlowPhase.Lobby;
        _nameSent = false;
        _lobby = null;
        EnsureDontDestroy();
        var startResult = await StartLobbyRunner();
        StartGameResult r = startResult.Result;
        bool asHost = startResult.AsHost;
        if (this == null || _returning) return false;
        if (!r.Ok)
        {
            string msg = MessageForStartFail(r.ShutdownReason, asHost);
            Debug.LogWarning("GameManager: StartGame başarısız: " + r.ShutdownReason + " " + r.ErrorMessage);
            _phase = FlowPhase.Menu;
            await ShutdownRunner();
            if (this == null) return false;
            if (_hud != null)
            {
                _hud.SetMenuStatus(msg);
                _hud.SetMenuInteractable(true);
                _hud.ShowSeriesList();
            }
            _starting = false;
            return false;
        }
        if (_runner != null && _runner.IsServer)
        {
            SpawnLobbyObject();
            SendLivePingNow();
        }
        StartVoiceSession();
        return true;
    }

    /// <summary>
    /// Picks host or client and allows one retry. In a public room, a host whose session name is
    /// taken retries as host under a new random name. A broadcast watch hosts when the series is
    /// not live and joins otherwise. From there a failed host that finds the game existing retries
    /// as client, and a client that finds no game retries as host in the default region. Other
    /// joins try once.
    /// </summary>
    private async System.Threading.Tasks.Task<(StartGameResult Result, bool AsHost)> StartLobbyRunner()
    {
        if (_isPublicRoom)
        {
            bool publicHost = _playerHost;
            StartGameResult pubResult = await StartRunner(publicHost ? GameMode.Host : GameMode.Client);
            if (this == null || _returning || pubResult.Ok)
                return (pubResult, publicHost);
            if (publicHost && (pubResult.ShutdownReason == ShutdownReason.GameIdAlreadyExists
                || pubResult.ShutdownReason == ShutdownReason.ServerInRoom))
            {
                await ShutdownRunner();
                if (this == null || _returning) return (pubResult, publicHost);
                _playerHost = true;
                _liveRegion = "";
                _sessionName = _seriesId + "-" + NewRoomCode();
                pubResult = await StartRunner(GameMode.Host);
                return (pubResult, true);
            }
            if (!publicHost) RefreshLiveFlags();
            return (pubResult, publicHost);
        }
        bool broadcastWatch = _watching && string.IsNullOrEmpty(_roomCode);
        bool live = broadcastWatch && SeriesIsLive(_seriesId);
        bool asHost = broadcastWatch ? !live : _playerHost;
        StartGameResult result = await StartRunner(asHost ? GameMode.Host : GameMode.Client);
        if (this == null || _returning) return (result, asHost);
        if (result.Ok) return (result, asHost);
        if (!broadcastWatch) return (result, asHost);
        bool tryHost = asHost && (result.ShutdownReason == ShutdownReason.GameIdAlreadyExists || result.ShutdownReason == ShutdownReason.ServerInRoom);
        bool tryClient = !asHost && result.ShutdownReason == ShutdownReason.GameNotFound;
        if (!tryHost && !tryClient) return (result, asHost);
        await ShutdownRunner();
        if (this == null || _returning) return (result, asHost);
        if (tryClient) _liveRegion = "";
        asHost = tryClient;
        result = await StartRunner(asHost ? GameMode.Host : GameMode.Client);
        return (result, asHost);
    }

    /// <summary>
    /// The voice room follows the actual Fusion session name when known, then _sessionName, then
    /// the series id, so all peers of one session share a voice room. Admin voice mode is used only
    /// by a watching admin.
    /// </summary>
    private void StartVoiceSession()
    {
        string session = _runner != null && _runner.SessionInfo != null && !string.IsNullOrEmpty(_runner.SessionInfo.Name)
            ? _runner.SessionInfo.Name
            : (string.IsNullOrEmpty(_sessionName) ? _seriesId : _sessionName);
        if (string.IsNullOrEmpty(session)) return;
        bool asAdmin = _isAdmin && _watching;
        VoiceManager.EnsureInstance().Connect(_apiUrl, session, CurrentToken(), asAdmin);
    }

    /// <summary>
    /// Creates a runner if none exists, copies the global Photon app settings and pins the region
    /// to the live region or 'eu'. Client session creation is off, so a client whose room does not
    /// exist gets a failed result instead of a new empty room. The connection token carries the
    /// admin flag and auth token, and the user id is the username or a random GUID.
    /// </summary>
    private async System.Threading.Tasks.Task<StartGameResult> StartRunner(GameMode mode, HostMigrationToken migration = null)
    {
        if (_runner == null) CreateFreshRunner();
        if (_runner == null)
        {
            Debug.LogError("GameManager: NetworkRunner yok.");
            return null;
        }
        _runner.ProvideInput = true;
        NetworkSceneManagerDefault scene = _runnerHost != null
            ? _runnerHost.GetComponent<NetworkSceneManagerDefault>()
            : GetComponent<NetworkSceneManagerDefault>();
        if (scene == null && _runnerHost != null)
            scene = _runnerHost.AddComponent<NetworkSceneManagerDefault>();
        string region = !string.IsNullOrEmpty(_liveRegion) ? _liveRegion : "eu";
        FusionAppSettings custom = new FusionAppSettings();
        PhotonAppSettings.Global.AppSettings.CopyTo(custom);
        custom.FixedRegion = region;
        string session = string.IsNullOrEmpty(_sessionName) ? _seriesId : _sessionName;
        GameMode startMode = migration != null ? migration.GameMode : mode;
        Debug.Log("GameManager: StartGame mode=" + startMode + " session=" + session
            + " region=" + region + " watch=" + _watching + " playerHost=" + _playerHost
            + " migrate=" + (migration != null));
        var args = new StartGameArgs
        {
            GameMode = startMode,
            SessionName = session,
            PlayerCount = 5,
            SceneManager = scene,
            IsOpen = true,
            EnableClientSessionCreation = false,
            CustomPhotonAppSettings = custom,
            ConnectionToken = AuthConnectToken.Build(_isAdmin && _watching, CurrentToken()),
            AuthValues = new Photon.Realtime.AuthenticationValues(string.IsNullOrEmpty(_authUser) ? System.Guid.NewGuid().ToString("N") : _authUser)
        };
        if (migration != null)
        {
            args.HostMigrationToken = migration;
            args.HostMigrationResume = HostMigrationResume;
        }
        StartGameResult result = await _runner.StartGame(args);
        if (_runner != null) _runner.ProvideInput = true;
        return result;
    }

    /// <summary>
    /// Removes any previous runner host and any runner or scene manager left on this object, then
    /// builds a new persistent GameObject with a fresh runner and scene manager. AddCallbacks
    /// routes every network event to this class's INetworkRunnerCallbacks methods.
    /// </summary>
    private void CreateFreshRunner()
    {
        DestroyRunnerHost();
        NetworkRunner old = GetComponent<NetworkRunner>();
        if (old != null) Destroy(old);
        NetworkSceneManagerDefault oldScene = GetComponent<NetworkSceneManagerDefault>();
        if (oldScene != null) Destroy(oldScene);
        _runnerHost = new GameObject("FusionRunner");
        DontDestroyOnLoad(_runnerHost);
        _runner = _runnerHost.AddComponent<NetworkRunner>();
        _runner.AddCallbacks(this);
        _runnerHost.AddComponent<NetworkSceneManagerDefault>();
    }

    private void DestroyRunnerHost()
    {
        if (_runnerHost != null)
        {
            Destroy(_runnerHost);
            _runnerHost = null;
        }
        _runner = null;
    }

    /// <summary>
    /// Fallback texts for start failures not covered by MessageForStartFail; unknown reasons are
    /// shown by name.
    /// </summary>
    private static string MessageFor(ShutdownReason reason)
    {
        switch (reason)
        {
            case ShutdownReason.GameClosed: return "Oyun başlamış";
            case ShutdownReason.GameIsFull: return "Lobi dolu (4)";
            case ShutdownReason.GameNotFound: return "Oyun bulunamadı (bitti veya farklı Photon bölgesi)";
            default: return "Bağlanamadı (" + reason + ")";
        }
    }

    /// <summary>
    /// For a host, an existing session name means the series or the code is taken. For a client,
    /// ConnectionRefused matches the host's OnConnectRequest refusals, worded for a spectator or a
    /// player. GameNotFound wording depends on whether a coded or public room was targeted.
    /// </summary>
    private string MessageForStartFail(ShutdownReason reason, bool asHost)
    {
        bool privateRoom = !string.IsNullOrEmpty(_roomCode);
        bool publicRoom = _isPublicRoom;
        if (asHost)
        {
            if (reason == ShutdownReason.GameIdAlreadyExists || reason == ShutdownReason.ServerInRoom)
            {
                if (!privateRoom) return "Bu seri zaten açık";
                return "Bu kod alınmış, tekrar dene";
            }
        }
        else
        {
            if (reason == ShutdownReason.ConnectionRefused)
            {
                if (!_watching) return "Oyun başlamış veya lobi dolu";
                return "Odada zaten yayıncı var";
            }
            if (reason == ShutdownReason.GameNotFound)
            {
                if (!privateRoom && !publicRoom) return "Oyun bulunamadı";
                return "Oda bulunamadı";
            }
        }
        return MessageFor(reason);
    }

    private string LobbyTitleText()
    {
        string title = _seriesName;
        if (LobbySpawned)
        {
            string s = _lobby.SeriesName.ToString();
            if (!string.IsNullOrEmpty(s)) title = s;
        }
        return title;
    }

    /// <summary>
    /// Example: prefix 'Kod: ', series 'abc' and code 'K7M2' give 'Kod: K7M2  (abc-K7M2)'. The
    /// second part is the full form that TryParseRoomInput accepts.
    /// </summary>
    private string LobbyCodeText()
    {
        if (string.IsNullOrEmpty(_roomCode)) return "";
        if (!string.IsNullOrEmpty(_seriesId))
            return _lobbyCodePrefix + _roomCode + "  (" + _seriesId + "-" + _roomCode + ")";
        return _lobbyCodePrefix + _roomCode;
    }

    /// <summary>
    /// Priority: an active host notice comes first. Next is the ready prompt for a host who has
    /// players but cannot start yet, then the watching admin's name with the watch suffix.
    /// Otherwise the line is empty.
    /// </summary>
    private string LobbyInfoText(bool host, int filled)
    {
        if (HostNoticeActive()) return _hostNotice;
        if (host && filled > 0 && !CanStartSeries()) return _lobbyReadyPrompt;
        if (_watching && LobbySpawned && _lobby.HasAdmin)
        {
            string n = _lobby.AdminName.ToString();
            if (string.IsNullOrEmpty(n)) n = "yönetici";
            return n + _lobbyWatchSuffix;
        }
        return "";
    }

    /// <summary>
    /// Host only, once per session. It configures series and host name, seats the host as admin
    /// when watching, and adds players who connected earlier. A watching host never requests a
    /// player name; a playing host requests its own at once.
    /// </summary>
    private void SpawnLobbyObject()
    {
        if (_runner == null || !_runner.IsServer) return;
        if (_lobby != null) return;
        if (!_lobbyPrefab.IsValid)
        {
            Debug.LogError("GameManager: LobbySession prefab atanmamış.");
            return;
        }
        NetworkObject lobbyObj = _runner.Spawn(_lobbyPrefab, default, null, null);
        _lobby = lobbyObj.GetComponent<LobbySession>();
        if (_lobby == null)
        {
            Debug.LogError("GameManager: LobbySession component yok.");
            return;
        }
        _lobby.Configure(_seriesId, _seriesName, _playerName);
        if (_watching) _lobby.SetAdmin(_runner.LocalPlayer, _playerName);
        BindExistingPlayers();
        if (_watching) { _nameSent = true; return; }
        if (!string.IsNullOrEmpty(_playerName))
        {
            _lobby.RequestSetName(_playerName);
            _nameSent = true;
            return;
        }
        _nameSent = false;
    }

    /// <summary>
    /// Covers players who connected before the lobby object existed. Admin connections are bound to
    /// the admin seat instead of a player slot, and player slots are added only while in Lobby.
    /// </summary>
    private void BindExistingPlayers()
    {
        if (_runner == null || !_runner.IsServer) return;
        foreach (PlayerRef pr in _runner.ActivePlayers)
        {
            if (TryBindAdminJoin(_runner, pr)) continue;
            if (_phase == FlowPhase.Lobby) _lobby.AddPlayer(pr);
        }
    }

    /// <summary>
    /// Clients find the host's lobby object in the scene and send their name once it is valid. It
    /// is polled every frame until the name has been sent; watchers only mark it sent.
    /// </summary>
    private void TryBindLobby()
    {
        if (_phase != FlowPhase.Lobby && _phase != FlowPhase.Playing && _phase != FlowPhase.Finished) return;
        if (_lobby == null)
        {
            _lobby = FindFirstObjectByType<LobbySession>();
        }
        if (_lobby == null || _lobby.Object == null || !_lobby.Object.IsValid) return;
        if (_watching) { _nameSent = true; return; }
        if (_nameSent) return;
        if (string.IsNullOrEmpty(_playerName)) return;
        _lobby.RequestSetName(_playerName);
        _nameSent = true;
    }

    public bool CanStartSeries()
    {
        if (_runner == null || !_runner.IsServer) return false;
        if (_phase != FlowPhase.Lobby) return false;
        if (!LobbySpawned || _lobby.Started) return false;
        return _lobby.AllReady;
    }

    public bool IsWatching { get { return _watching; } }

    public bool IsSpectatorFreeMoveAllowed
    {
        get
        {
            if (!_watching) return false;
            if (_phase != FlowPhase.Playing && _phase != FlowPhase.Finished) return false;
            if (_introPlaying || _mapLoading) return false;
            if (_hud != null && _hud.HasSpectatorBlockingPanel) return false;
            return true;
        }
    }

    /// <summary>
    /// A watching admin counts as admin at once; otherwise the lobby's admin seat decides for the
    /// local player.
    /// </summary>
    private bool LocalIsAdmin()
    {
        if (_isAdmin && _watching) return true;
        if (_runner == null || !LobbySpawned) return false;
        return _lobby.IsAdmin(_runner.LocalPlayer);
    }

    private bool LobbySpawned
    {
        get { return _lobby != null && _lobby.Object != null && _lobby.Object.IsValid; }
    }

    /// <summary>
    /// Admins have no ready state. Players toggle their networked ready flag only in Lobby and only
    /// once the lobby object is valid.
    /// </summary>
    private void OnReadyClicked()
    {
        if (LocalIsAdmin()) return;
        if (_lobby == null || _phase != FlowPhase.Lobby) return;
        if (_lobby.Object == null || !_lobby.Object.IsValid) return;
        _lobby.RequestSetReady(!_lobby.IsLocalReady());
    }

    private void OnStartClicked()
    {
        BeginSeries();
    }

    private void OnLeaveClicked()
    {
        ReturnToMenu();
    }

    private void QuitApp()
    {
        Debug.Log("GameManager: Oyundan çıkılıyor (QuitApp).");
        Application.Quit();
    }

    /// <summary>
    /// Host only, once all players are ready. Marking the lobby started makes OnConnectRequest
    /// refuse new players. It then publishes stage 0 and its map, resets round state and series
    /// points, covers the screen and loads the play scene for all peers through the runner.
    /// OnSceneLoadDone carries on from there.
    /// </summary>
    private void BeginSeries()
    {
        if (!CanStartSeries()) return;
        if (_lobby != null) _lobby.MarkStarted();
        EnsureDontDestroy();
        _phase = FlowPhase.Playing;
        _stageIndex = 0;
        if (LobbySpawned) _lobby.HostSetStage(0, ResolveMapId(CurrentStage()));
        SendLivePingNow();
        _seriesFinished = false;
        _roundEndSfxPlayed = false;
        _advancing = false;
        _roundEnded = false;
        _sceneReady = false;
        _gameplayStarted = false;
        _seriesPoints.Clear();
        if (GameAudio.Instance != null) GameAudio.Instance.FadeOutMenu();
        ShowLoadingCover();
        if (_runner != null && _runner.IsServer)
            _runner.LoadScene(ResolveStageScene(), LoadSceneMode.Single);
    }

    /// <summary>
    /// Keeps this manager, the HUD root and one EventSystem alive across the runner's single-mode
    /// scene loads.
    /// </summary>
    private void EnsureDontDestroy()
    {
        DontDestroyOnLoad(gameObject);
        if (_hud != null) DontDestroyOnLoad(_hud.transform.root.gameObject);
        EventSystem eventSystem = FindFirstObjectByType<EventSystem>();
        if (eventSystem != null) DontDestroyOnLoad(eventSystem.gameObject);
    }

    /// <summary>
    /// The single exit path from a session. The host tells the live API the room is gone, avatars
    /// are despawned and the runner shutdown is awaited. All session state is then reset and the
    /// Menu scene loaded if needed. FinishReturnToMenu runs now when Menu is already active,
    /// otherwise from the sceneLoaded hook. _returning blocks re-entry and makes async work in
    /// flight drop itself.
    /// </summary>
    private async void ReturnToMenu()
    {
        if (_returning) return;
        _returning = true;
        _starting = false;
        _findingRoom = false;
        _phase = FlowPhase.Menu;
        AdminSpectatorCamera.Stop();
        if (_runner != null && _runner.IsServer && !string.IsNullOrEmpty(_seriesId))
            LiveApi.Stop(LiveApi.UrlFromSeriesApi(_apiUrl), _seriesId, CurrentToken(),
                _roomCode, _sessionName, _isPublicRoom);
        _watching = false;
        _watchHudDefaultApplied = false;
        _watchSlot = 0;
        _livePingAt = 0f;
        _ignoreRunnerShutdown = false;
        if (_runner != null) ClearSpawned();
        await ShutdownRunner();
        if (this == null) return;
        ResetSessionState();
        EnsureMenuLoaded();
        if (SceneManager.GetActiveScene().name == "Menu") FinishReturnToMenu();
        _returning = false;
    }

    /// <summary>
    /// The handler is removed before it is added, so repeated calls register it only once.
    /// </summary>
    private void EnsureMenuLoaded()
    {
        if (SceneManager.GetActiveScene().name == "Menu") return;
        SceneManager.sceneLoaded -= OnUnitySceneLoaded;
        SceneManager.sceneLoaded += OnUnitySceneLoaded;
        SceneManager.LoadScene("Menu", LoadSceneMode.Single);
    }

    private void OnUnitySceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name != "Menu") return;
        SceneManager.sceneLoaded -= OnUnitySceneLoaded;
        FinishReturnToMenu();
    }

    /// <summary>
    /// Rebinds the HUD in the fresh Menu scene. It restarts auth if the session was dropped and
    /// content update if that was reset. Otherwise it shows the list, reusing the cached series and
    /// refreshing live flags, or fetches the list when it is empty.
    /// </summary>
    private void FinishReturnToMenu()
    {
        DedupHud();
        BindHud();
        if (!_authed)
        {
            StartAuthFlow();
            return;
        }
        if (_hud != null)
        {
            _hud.SetLoggedInUser(_authUser, _isAdmin, _authEmail);
            _hud.SetMenuStatus(_pendingMenuStatus);
        }
        _pendingMenuStatus = "";
        if (GameAudio.Instance != null) GameAudio.Instance.PlayMenu();
        EnableInputActions();
        if (!_contentReady)
        {
            StartContentUpdate();
            return;
        }
        if (_hud != null)
        {
            _hud.ShowSeriesList();
            _hud.SetMenuInteractable(true);
        }
        if (_seriesList.Count == 0) LoadMenuSeries();
        else
        {
            FillSeriesList();
            RefreshLiveFlags();
        }
    }

    /// <summary>
    /// Finds whichever runner exists: the field, the host object, or one left on this object. Its
    /// shutdown is awaited with errors only logged, and the runner objects are destroyed. Destroy
    /// takes effect at end of frame, so it polls up to 30 frames until GameObject.Find and
    /// GetComponent no longer see them. It then drops lobby and minigame references and removes
    /// leftover lobby and player objects.
    /// </summary>
    private async System.Threading.Tasks.Task ShutdownRunner()
    {
        NetworkRunner r = _runner;
        if (r == null && _runnerHost != null) r = _runnerHost.GetComponent<NetworkRunner>();
        if (r == null && this != null) r = GetComponent<NetworkRunner>();
        if (r != null)
        {
            try { await r.Shutdown(false); }
            catch (System.Exception ex) { Debug.LogWarning("GameManager: shutdown: " + ex.Message); }
        }
        if (this == null) return;
        DestroyRunnerHost();
        NetworkRunner leftover = GetComponent<NetworkRunner>();
        if (leftover != null) Destroy(leftover);
        NetworkSceneManagerDefault leftoverScene = GetComponent<NetworkSceneManagerDefault>();
        if (leftoverScene != null) Destroy(leftoverScene);
        int wait = 0;
        while (wait < 30)
        {
            if (this == null) return;
            bool hostGone = GameObject.Find("FusionRunner") == null;
            bool runnerGone = GetComponent<NetworkRunner>() == null;
            if (hostGone && runnerGone) break;
            wait++;
            await System.Threading.Tasks.Task.Yield();
        }
        _lobby = null;
        _nameSent = false;
        _sceneReady = false;
        _minigame = null;
        DestroyOrphans();
    }

    private void ResetSessionState()
    {
        ClearSpawned();
        _spawned.Clear();
        _rawScores.Clear();
        _seriesPoints.Clear();
        _stages.Clear();
        _results = null;
        _roundEnded = false;
        _seriesFinished = false;
        _roundEndSfxPlayed = false;
        _advancing = false;
        _stageTimed = false;
        _stageIndex = 0;
        _mapLoading = false;
        _mapLoadStatus = "";
        _introPlaying = false;
        _gameplayStarted = false;
        _enteringStage = false;
        if (_hud != null) _hud.HideIntro();
        _sessionName = "";
        _roomCode = "";
        _isPublicRoom = false;
        _playerHost = false;
        _hostMigrating = false;
        _watching = false;
        _liveRegion = "";
        _findingRoom = false;
        _watchHudDefaultApplied = false;
        _watchSlot = 0;
        _livePingAt = 0f;
        _ignoreRunnerShutdown = false;
        _hostNotice = "";
        _hostNoticeUntil = 0f;
        if (VoiceManager.Instance != null) VoiceManager.Instance.Disconnect();
        DestroyOrphans();
        MapLoader map = GetComponent<MapLoader>();
        if (map != null) map.Clear();
    }

    /// <summary>
    /// Finds the play scene's build index by file name. If it is missing, it logs an error and
    /// loads the active scene's index instead.
    /// </summary>
    private Fusion.SceneRef ResolveStageScene()
    {
        int buildIndex = BuildIndexOf(GameModes.PlayScene);
        if (buildIndex >= 0)
        {
            Debug.Log("GameManager: sahne yükleniyor 'Oyun' index=" + buildIndex);
            return SceneRef.FromIndex(buildIndex);
        }
        Debug.LogError("GameManager: 'Oyun' Build Settings'te yok.");
        return SceneRef.FromIndex(SceneManager.GetActiveScene().buildIndex);
    }

    /// <summary>
    /// Compares file names without extension against every scene in the build settings; -1 when
    /// none matches.
    /// </summary>
    private static int BuildIndexOf(string sceneName)
    {
        int count = SceneManager.sceneCountInBuildSettings;
        for (int i = 0; i < count; i++)
        {
            string path = SceneUtility.GetScenePathByBuildIndex(i);
            if (Path.GetFileNameWithoutExtension(path) == sceneName) return i;
        }
        return -1;
    }

    /// <summary>
    /// Per-frame driver. Background ticks always run first; then the phase decides. In Lobby it
    /// polls for the lobby object and the host's start, and Menu and Finished only refresh the HUD.
    /// In play it handles, in this order, map load or stage advance, intro, between-round hold,
    /// then the minigame tick with the host's round finish and the stage clock. Each branch returns
    /// early, so only one runs per frame.
    /// </summary>
    private void Update()
    {
        if (_hud == null) _hud = FindFirstObjectByType<GameHudView>();
        TickLive();
        TickAuthSession();
        TickClientStage();
        TickWatchCamera();
        TickWatchingHostIntro();
        TickMissingMap();
        if (_phase == FlowPhase.Lobby)
        {
            TryBindLobby();
            // TryEnterPlayIfStarted can switch the phase to Playing, so the phase is checked again
            // before taking the lobby path.
            TryEnterPlayIfStarted();
            if (_phase == FlowPhase.Lobby)
            {
                RefreshHud();
                return;
            }
        }
        if (_phase == FlowPhase.Auth) return;
        if (_phase == FlowPhase.Menu || _phase == FlowPhase.Finished)
        {
            RefreshHud();
            return;
        }
        if (_runner == null) return;
        TryBindLobby();
        if (_mapLoading || _advancing)
        {
            RefreshHud();
            return;
        }
        if (_introPlaying)
        {
            TickIntro();
            return;
        }
        if (BetweenActive)
        {
            TickBetween();
            return;
        }
        // The minigame reference is dropped on stages that play none, and looked up lazily while
        // it is null on stages that do.
        SeriesStage stageNow = CurrentStage();
        if (stageNow == null || !stageNow.PlaysMinigame)
            _minigame = null;
        else if (_minigame == null)
            _minigame = FindMinigame();
        if (_minigame != null)
        {
            _minigame.Tick();
            if (_runner.IsServer && !_roundEnded && _minigame.IsFinished)
            {
                FinishRound();
            }
        }
        // A time-out needs a timed stage, a loaded scene and at least one stage. Because an
        // untimed stage's deadline is +infinity, the comparison alone never fires for it.
        if (_stageTimed && !_seriesFinished && !_advancing && _stages.Count > 0 && _sceneReady
            && Time.unscaledTime >= _stageEndUnscaled)
        {
            OnStageTimeUp();
        }
        RefreshHud();
    }

    /// <summary>
    /// Chooses the panel by priority: lobby, intro cover (the HUD is left untouched), between-round
    /// results, series-finished results, then the round HUD once gameplay has started. When no
    /// stages are loaded, a fallback reads results or the timer straight from a timed minigame in
    /// the scene.
    /// </summary>
    private void RefreshHud()
    {
        if (_hud == null) return;
        if (_phase == FlowPhase.Auth || _phase == FlowPhase.Updating) return;
        if (_phase == FlowPhase.Menu)
        {
            _hud.ShowSeriesList();
            return;
        }
        if (_phase == FlowPhase.Lobby)
        {
            _hud.ShowLobby();
            RefreshLobbyHud();
            return;
        }
        if (_introPlaying || (_hud.introRoot != null && _hud.introRoot.activeSelf))
        {
            return;
        }
        ApplyDefaultWatchHudMode();
        if (BetweenActive)
        {
            ShowBetweenHud();
            return;
        }
        // A finished flag on the networked lobby also moves clients into Finished and keeps the
        // published rows on screen.
        if (_phase == FlowPhase.Finished || _seriesFinished || (LobbySpawned && _lobby.SeriesFinished))
        {
            _seriesFinished = true;
            _phase = FlowPhase.Finished;
            _hud.ShowResults(_watching, "Yayın");
            if (LobbySpawned && _lobby.BetweenCount > 0)
                RenderBetweenResultRows();
            _hud.SetResultsCountdown(FormatResultsCountdown(false, 0));
            RefreshScoreboard();
            return;
        }
        if (_runner != null && _stages.Count > 0)
        {
            if (!_gameplayStarted || _introPlaying || _mapLoading)
            {
                if (_watching) _hud.ShowWatch("Yayın");
                return;
            }
            _hud.HideIntro();
            _hud.ShowRound(_watching, "Yayın");
            _hud.SetTime(HostNoticeTime(CurrentStageTimeText));
            RefreshScoreboard();
            return;
        }
        CollectTimedMinigame ct = _minigame as CollectTimedMinigame;
        if (ct == null) ct = FindFirstObjectByType<CollectTimedMinigame>();
        // DisplayPhase 2 draws the minigame's own result arrays; phase 0 shows the seconds with a
        // prefix, and any other phase shows them bare.
        if (ct != null && ct.Object != null && ct.Object.IsValid && ct.DisplayPhase == 2)
        {
            _hud.ShowResults(_watching, "Yayın");
            for (int i = 0; i < LobbySession.SlotCount; i++)
            {
                if (i < ct.ResultCount)
                {
                    _hud.SetResultRow(i, ct.ResultRank[i] + ".", "P" + ct.ResultPlayerIndex[i],
                        FormatRoundScore(ct.ResultRaw[i], true), ct.ResultPoints[i].ToString(), true);
                }
                else
                    _hud.SetResultRow(i, "", "", "", "", false);
            }
            return;
        }
        if (ct != null && ct.IsRoundActive)
        {
            _hud.ShowRound(_watching, "Yayın");
            string timeLine = ct.DisplayPhase == 0 ? "Başla: " + ct.DisplaySeconds : "" + ct.DisplaySeconds;
            _hud.SetTime(HostNoticeTime(timeLine));
            RefreshScoreboard();
        }
        else if (_watching)
        {
            _hud.ShowWatch("Yayın");
        }
    }

    /// <summary>
    /// Before any slot is occupied, a player sees itself provisionally in slot 0 with a disabled
    /// button, while an admin sees empty slots. After that every networked slot is shown, and the
    /// local one gets a ready toggle whose label follows its state. Only the host sees the start
    /// button, enabled when CanStartSeries.
    /// </summary>
    private void RefreshLobbyHud()
    {
        if (_hud == null) return;
        string title = LobbyTitleText();
        PlayerRef me = _runner != null ? _runner.LocalPlayer : default(PlayerRef);
        bool lobbyLive = LobbySpawned;
        int filled = lobbyLive ? _lobby.OccupiedCount() : 0;
        int localSlot = LocalLobbySlot(me, lobbyLive);
        bool canToggle = lobbyLive && localSlot >= 0;
        _hud.SetLobbyTitle(title);
        if (filled == 0)
        {
            if (LocalIsAdmin())
            {
                for (int i = 0; i < LobbySession.SlotCount; i++)
                    _hud.SetLobbySlot(i, "—", false, false);
            }
            else
            {
                string me0 = string.IsNullOrEmpty(_playerName)
                    ? "P" + me.PlayerId
                    : _playerName;
                _hud.SetLobbySlot(0, me0, true, true);
                _hud.SetReadyButtonLabel(0, "Bekleyiniz");
                _hud.SetReadyButtonInteractable(0, false);
                for (int i = 1; i < LobbySession.SlotCount; i++)
                    _hud.SetLobbySlot(i, "—", false, false);
            }
        }
        else
        {
        for (int i = 0; i < LobbySession.SlotCount; i++)
        {
            LobbyPlayerState st = _lobby.GetPlayer(i);
            if (!st.Occupied)
            {
                _hud.SetLobbySlot(i, "—", false, false);
                continue;
            }
            string n = st.Name;
            if (string.IsNullOrEmpty(n)) n = st.Player == me && !string.IsNullOrEmpty(_playerName)
                ? _playerName
                : "P" + st.Player.PlayerId;
            bool isMe = st.Player == me;
            _hud.SetLobbySlot(i, n, true, isMe);
            if (isMe)
            {
                if (canToggle)
                {
                    _hud.SetReadyButtonLabel(i, st.Ready ? "Hazır değilim" : "Hazır");
                    _hud.SetReadyButtonInteractable(i, true);
                }
                else
                {
                    _hud.SetReadyButtonLabel(i, "Bekleyiniz");
                    _hud.SetReadyButtonInteractable(i, false);
                }
            }
        }
        }
        bool host = _runner != null && _runner.IsServer;
        _hud.SetStartVisible(host);
        _hud.SetStartInteractable(CanStartSeries());
        _hud.SetLobbyCode(LobbyCodeText());
        _hud.SetLobbyInfo(LobbyInfoText(host, filled));
    }

    private bool HostNoticeActive()
    {
        return !string.IsNullOrEmpty(_hostNotice) && Time.unscaledTime < _hostNoticeUntil;
    }

    /// <summary>
    /// Example: timer '12' with an active notice gives '12  ·  ' followed by the notice; an empty
    /// timer line shows only the notice.
    /// </summary>
    private string HostNoticeTime(string timeLine)
    {
        if (!HostNoticeActive()) return timeLine;
        if (string.IsNullOrEmpty(timeLine)) return _hostNotice;
        return timeLine + "  ·  " + _hostNotice;
    }

    /// <summary>
    /// -1 when the lobby is not live, the local player is unknown, or it holds no slot, as with an
    /// admin.
    /// </summary>
    private int LocalLobbySlot(PlayerRef me, bool lobbyLive)
    {
        if (!lobbyLive || me == PlayerRef.None) return -1;
        for (int i = 0; i < LobbySession.SlotCount; i++)
        {
            LobbyPlayerState st = _lobby.GetPlayer(i);
            if (st.Occupied && st.Player == me) return i;
        }
        return -1;
    }

    /// <summary>
    /// Collects spawned avatars and sorts them by raw score, highest first, with an exchange sort.
    /// It shows the local player's score and fills the rows. Every player tied with the best score
    /// is marked as leader, but only when that score is above zero. Rows default to 4 when the HUD
    /// has none configured.
    /// </summary>
    private void RefreshScoreboard()
    {
        PlayerMinigame[] ps = FindObjectsByType<PlayerMinigame>(FindObjectsSortMode.None);
        int n = 0;
        for (int i = 0; i < ps.Length; i++)
        {
            if (ps[i] != null && ps[i].IsSpawned) n++;
        }
        PlayerMinigame[] arr = new PlayerMinigame[n];
        int k = 0;
        for (int i = 0; i < ps.Length; i++)
        {
            if (ps[i] != null && ps[i].IsSpawned)
            {
                arr[k] = ps[i];
                k++;
            }
        }
        for (int a = 0; a < arr.Length - 1; a++)
        {
            for (int b = a + 1; b < arr.Length; b++)
            {
                if (arr[b].RawScore > arr[a].RawScore)
                {
                    PlayerMinigame t = arr[a];
                    arr[a] = arr[b];
                    arr[b] = t;
                }
            }
        }
        int own = 0;
        for (int i = 0; i < arr.Length; i++)
        {
            if (arr[i].HasInputAuthority) own = arr[i].RawScore;
        }
        _hud.SetOwnScore(FormatRoundScore(own));
        int best = arr.Length > 0 ? arr[0].RawScore : 0;
        int rows = _hud.scoreRows != null ? _hud.scoreRows.Length : 4;
        for (int i = 0; i < rows; i++)
        {
            if (i < arr.Length)
            {
                string nm = NameOf(arr[i].Object.InputAuthority);
                bool lead = best > 0 && arr[i].RawScore == best;
                _hud.SetScoreRow(i, nm, FormatRoundScore(arr[i].RawScore), true, lead);
            }
            else
                _hud.SetScoreRow(i, "", 0, false, false);
        }
    }

    /// <summary>
    /// Uses the bound action when it is enabled, clamped to unit length. Otherwise it reads WASD or
    /// arrow keys, where W+D gives (1,1), normalised to about (0.707, 0.707).
    /// </summary>
    private Vector2 ReadMove()
    {
        if (_moveAction != null && _moveAction.action != null && _moveAction.action.enabled)
        {
            Vector2 v = _moveAction.action.ReadValue<Vector2>();
            if (v.sqrMagnitude > 1f) v.Normalize();
            return v;
        }
        Keyboard kb = Keyboard.current;
        if (kb == null) return Vector2.zero;
        Vector2 k = Vector2.zero;
        if (kb.wKey.isPressed || kb.upArrowKey.isPressed) k.y += 1f;
        if (kb.sKey.isPressed || kb.downArrowKey.isPressed) k.y -= 1f;
        if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) k.x -= 1f;
        if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) k.x += 1f;
        if (k.sqrMagnitude > 1f) k.Normalize();
        return k;
    }

    /// <summary>
    /// Keys 0 to 4, on the top row or the numpad, switch between the free camera and following a
    /// player slot. While following, the target is applied again every frame.
    /// </summary>
    private void TickWatchCamera()
    {
        if (!_watching || _phase != FlowPhase.Playing) return;
        Keyboard kb = Keyboard.current;
        if (kb != null)
        {
            if (kb.digit0Key.wasPressedThisFrame || kb.numpad0Key.wasPressedThisFrame) SetWatchSlot(0);
            else if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame) SetWatchSlot(1);
            else if (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame) SetWatchSlot(2);
            else if (kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame) SetWatchSlot(3);
            else if (kb.digit4Key.wasPressedThisFrame || kb.numpad4Key.wasPressedThisFrame) SetWatchSlot(4);
        }
        if (_watchSlot > 0) ApplyWatchPlayer(_watchSlot);
    }

    /// <summary>
    /// A slot whose player has no avatar is ignored, and the previous slot is kept. Slot 0 returns
    /// to the broadcast camera, optionally reset to its default view.
    /// </summary>
    private void SetWatchSlot(int slot, bool resetToBroadcast = false)
    {
        if (slot <= 0)
        {
            _watchSlot = 0;
            AdminSpectatorCamera.FollowBroadcast(resetToBroadcast);
            if (_hud != null) _hud.SetWatchHint("Yönetici · Serbest");
            return;
        }
        if (!ApplyWatchPlayer(slot)) return;
        _watchSlot = slot;
    }

    private bool ApplyWatchPlayer(int slot)
    {
        Transform target = FindWatchPlayer(slot);
        if (target == null) return false;
        AdminSpectatorCamera.FollowPlayer(target, slot);
        string who = WatchSlotName(slot);
        string hint = "Oyuncu " + slot;
        if (!string.IsNullOrEmpty(who)) hint += " · " + who;
        if (_hud != null) _hud.SetWatchHint(hint);
        return true;
    }

    private string WatchSlotName(int slot)
    {
        if (!LobbySpawned) return "";
        LobbyPlayerState st = _lobby.GetPlayer(slot - 1);
        if (!st.Occupied) return "";
        return st.Name ?? "";
    }

    /// <summary>
    /// Watch slots are 1-based while lobby slots are 0-based, hence slot - 1. It returns the first
    /// valid avatar whose input authority is that slot's player.
    /// </summary>
    private Transform FindWatchPlayer(int slot)
    {
        if (!LobbySpawned) return null;
        LobbyPlayerState st = _lobby.GetPlayer(slot - 1);
        if (!st.Occupied || st.Player == PlayerRef.None) return null;
        PlayerMinigame[] all = FindObjectsByType<PlayerMinigame>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] == null || all[i].Object == null || !all[i].Object.IsValid) continue;
            if (all[i].Object.InputAuthority == st.Player) return all[i].transform;
        }
        return null;
    }

    /// <summary>
    /// Fusion asks for input here on the input-providing peer. The actions are enabled again each
    /// call, and the direction is packed onto x/z like GetLocalMoveDir together with the jump
    /// state.
    /// </summary>
    void INetworkRunnerCallbacks.OnInput(NetworkRunner runner, NetworkInput input)
    {
        EnableInputActions();
        Vector2 raw = ReadMove();
        if (raw.sqrMagnitude > 1f) raw.Normalize();
        MinigameInputData data = new MinigameInputData
        {
            Direction = new Vector3(raw.x, 0f, raw.y),
            Jump = ReadJumpHeld()
        };
        input.Set(data);
    }

    /// <summary>
    /// Host only, and skipped during a migration resume because the restored objects are already
    /// spawned. Admin connections take the admin seat, and a local watching admin resets to the
    /// broadcast camera if play is running. In Lobby other players get a slot; players joining
    /// during play get an avatar once the scene is ready.
    /// </summary>
    void INetworkRunnerCallbacks.OnPlayerJoined(NetworkRunner runner, PlayerRef player)
    {
        if (!runner.IsServer) return;
        if (SkipJoinBecauseResume(runner)) return;
        if (_lobby == null) SpawnLobbyObject();
        if (TryBindAdminJoin(runner, player))
        {
            if (_phase == FlowPhase.Playing && _sceneReady && LocalIsAdmin() && player == runner.LocalPlayer)
                SetWatchSlot(0, true);
            return;
        }
        if (_phase == FlowPhase.Lobby)
        {
            if (_lobby != null) _lobby.AddPlayer(player);
            return;
        }
        if (_phase == FlowPhase.Playing && _sceneReady) TrySpawn(runner, player);
    }

    /// <summary>
    /// Returns true whenever the player was handled as an admin, seated or disconnected. The
    /// connection token marks admins, and the local watching admin is trusted without one. A second
    /// admin is disconnected. A remote admin without a token is removed at once; with a token, the
    /// seat is given now and VerifyAdminJoin confirms or revokes it later.
    /// </summary>
    private bool TryBindAdminJoin(NetworkRunner runner, PlayerRef player)
    {
        if (_lobby == null || !_lobby.HasStateAuthority) return false;
        bool isAdmin = false;
        string token = "";
        AuthConnectToken.TryParse(runner.GetPlayerConnectionToken(player), out isAdmin, out token);
        if (!isAdmin && _isAdmin && _watching && player == runner.LocalPlayer)
            isAdmin = true;
        if (!isAdmin) return false;
        if (_lobby.HasAdmin && _lobby.AdminPlayer != player)
        {
            runner.Disconnect(player);
            return true;
        }
        string name = player == runner.LocalPlayer ? _playerName : "";
        _lobby.SetAdmin(player, name);
        if (player != runner.LocalPlayer)
        {
            if (string.IsNullOrEmpty(token))
            {
                _lobby.ClearAdminIf(player);
                runner.Disconnect(player);
                return true;
            }
            VerifyAdminJoin(player, token);
        }
        return true;
    }

    /// <summary>
    /// On confirmation the admin seat takes the server's username. Any other reply clears the seat
    /// and disconnects the player.
    /// </summary>
    private async void VerifyAdminJoin(PlayerRef player, string authToken)
    {
        AuthResult check = await AuthApi.CheckToken(AuthUrl(), authToken);
        if (this == null || _runner == null) return;
        if (check != null && check.Ok && check.Admin)
        {
            if (LobbySpawned && !string.IsNullOrEmpty(check.Username))
                _lobby.SetAdmin(player, check.Username);
            return;
        }
        if (LobbySpawned) _lobby.ClearAdminIf(player);
        _runner.Disconnect(player);
    }

    /// <summary>
    /// Frees the admin seat if it was theirs, and frees the lobby slot only before play. The
    /// player's last raw score is kept, their avatar is despawned on the host, and a spectator
    /// following that slot falls back to the free camera.
    /// </summary>
    void INetworkRunnerCallbacks.OnPlayerLeft(NetworkRunner runner, PlayerRef player)
    {
        if (_lobby != null) _lobby.ClearAdminIf(player);
        if (_lobby != null && _phase == FlowPhase.Lobby)
        {
            _lobby.RemovePlayer(player);
        }
        if (_spawned.TryGetValue(player, out NetworkObject obj))
        {
            if (obj != null)
            {
                PlayerMinigame pm = obj.GetComponent<PlayerMinigame>();
                if (pm != null) _rawScores[player] = pm.RawScore;
                if (runner.IsServer)
                {
                    runner.Despawn(obj);
                }
            }
            _spawned.Remove(player);
        }
        if (_watching && _watchSlot > 0 && LobbySpawned)
        {
            LobbyPlayerState st = _lobby.GetPlayer(_watchSlot - 1);
            if (!st.Occupied || st.Player == player) SetWatchSlot(0);
        }
    }

    void INetworkRunnerCallbacks.OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input) { }

    private bool SkipJoinBecauseResume(NetworkRunner runner)
    {
        if (_hostMigrating) return true;
        return runner != null && runner.IsResume;
    }

    /// <summary>
    /// Shutdowns caused by this class itself are ignored: migration, starting, returning, advancing
    /// or the ignore flag. Any other shutdown during a session returns to the menu, noting that the
    /// host left when this peer was a client. A plugin-logic disconnect while watching is reported
    /// as a failed admin check.
    /// </summary>
    void INetworkRunnerCallbacks.OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason)
    {
        if (shutdownReason == ShutdownReason.HostMigration || _hostMigrating)
            return;
        if (_returning || _starting || _ignoreRunnerShutdown || _advancing) return;
        if (_phase == FlowPhase.Menu || _phase == FlowPhase.Auth) return;
        NoteHostLeftIfClient();
        if (shutdownReason == ShutdownReason.DisconnectedByPluginLogic && _watching)
            _pendingMenuStatus = "Yönetici doğrulanamadı";
        ReturnToMenu();
    }

    void INetworkRunnerCallbacks.OnConnectedToServer(NetworkRunner runner) { }

    void INetworkRunnerCallbacks.OnDisconnectedFromServer(NetworkRunner runner, Fusion.Sockets.NetDisconnectReason reason)
    {
        if (_returning || _hostMigrating) return;
        if (_phase == FlowPhase.Menu || _phase == FlowPhase.Auth) return;
        NoteHostLeftIfClient();
        ReturnToMenu();
    }

    private void NoteHostLeftIfClient()
    {
        if (_runner != null && _runner.IsServer) return;
        _pendingMenuStatus = "Oda sahibi çıktı";
    }

    /// <summary>
    /// Host-side gate for incoming connections. An admin token is accepted unless an admin is
    /// already seated. Players are refused once play has started or all slots are occupied. Before
    /// the lobby object exists, the session's player count stands in for occupancy.
    /// </summary>
    void INetworkRunnerCallbacks.OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token)
    {
        bool isAdmin = false;
        string authToken = "";
        AuthConnectToken.TryParse(token, out isAdmin, out authToken);
        bool locked = _phase == FlowPhase.Playing || _phase == FlowPhase.Finished
            || (LobbySpawned && _lobby.Started);
        int occupied = LobbySpawned ? _lobby.OccupiedCount() : runner.SessionInfo.PlayerCount;
        if (isAdmin)
        {
            if (LobbySpawned && _lobby.HasAdmin)
            {
                request.Refuse();
                return;
            }
            request.Accept();
            return;
        }
        if (locked || occupied >= LobbySession.SlotCount)
        {
            request.Refuse();
            return;
        }
        request.Accept();
    }

    void INetworkRunnerCallbacks.OnConnectFailed(NetworkRunner runner, Fusion.Sockets.NetAddress remoteAddress, Fusion.Sockets.NetConnectFailedReason reason) { }
    void INetworkRunnerCallbacks.OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message) { }
    void INetworkRunnerCallbacks.OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList) { }
    void INetworkRunnerCallbacks.OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data) { }

    /// <summary>
    /// Only player rooms with a code migrate; a spectated or broadcast session returns to the menu.
    /// Otherwise the old runner is shut down with the migration reason, which OnShutdown ignores,
    /// and a fresh runner restarts from the migration token. The guard flags are cleared whatever
    /// the outcome. On success the lobby and avatars are rebound and a new-host notice is shown.
    /// </summary>
    async void INetworkRunnerCallbacks.OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken)
    {
        bool canMigrate = !_watching && !string.IsNullOrEmpty(_roomCode);
        if (!canMigrate)
        {
            _pendingMenuStatus = _watching ? "Yayıncı ayrıldı" : "Oda sahibi çıktı";
            ReturnToMenu();
            return;
        }
        _hostMigrating = true;
        _ignoreRunnerShutdown = true;
        _starting = true;
        Debug.Log("GameManager: host göçü başladı oda=" + _sessionName);
        try
        {
            if (runner != null) await runner.Shutdown(false, ShutdownReason.HostMigration);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("GameManager: host göçü kapanış: " + ex.Message);
        }
        if (this == null) return;
        DestroyRunnerHost();
        CreateFreshRunner();
        StartGameResult result = null;
        try
        {
            result = await StartRunner(GameMode.Host, hostMigrationToken);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("GameManager: host göçü StartGame: " + ex.Message);
        }
        _starting = false;
        _hostMigrating = false;
        _ignoreRunnerShutdown = false;
        if (this == null) return;
        if (result == null || !result.Ok)
        {
            Debug.LogWarning("GameManager: host göçü başarısız: " + (result != null ? result.ShutdownReason.ToString() : "?"));
            _pendingMenuStatus = "Oda sahibi çıktı";
            ReturnToMenu();
            return;
        }
        _playerHost = _runner != null && _runner.IsServer;
        RebindAfterHostMigration();
        NoteNewHost();
    }

    /// <summary>
    /// Runs on the new host. Each snapshot object is respawned for its old owner at its networked
    /// position and rotation when it has a transform behaviour, with its state copied over. The new
    /// lobby and avatars are stored in _lobby and _spawned. Scene objects only get their state
    /// restored.
    /// </summary>
    private void HostMigrationResume(NetworkRunner runner)
    {
        if (runner == null || !runner.IsServer) return;
        foreach (NetworkObject resumeNO in runner.GetResumeSnapshotNetworkObjects())
        {
            if (resumeNO == null) continue;
            Vector3 pos = resumeNO.transform.position;
            Quaternion rot = resumeNO.transform.rotation;
            if (resumeNO.TryGetBehaviour<NetworkTRSP>(out NetworkTRSP trsp))
            {
                pos = trsp.Data.Position;
                rot = trsp.Data.Rotation;
            }
            PlayerRef owner = resumeNO.InputAuthority;
            NetworkObject newNO = runner.Spawn(resumeNO, pos, rot, owner,
                (r, newObj) => { newObj.CopyStateFrom(resumeNO); });
            if (newNO == null) continue;
            LobbySession ls = newNO.GetComponent<LobbySession>();
            if (ls != null) _lobby = ls;
            PlayerMinigame pm = newNO.GetComponent<PlayerMinigame>();
            if (pm != null) _spawned[owner] = newNO;
        }
        foreach ((NetworkObject sceneNO, NetworkObjectHeaderPtr header) in runner.GetResumeSnapshotNetworkSceneObjects())
        {
            if (sceneNO == null) continue;
            sceneNO.CopyStateFrom(header);
        }
    }

    /// <summary>
    /// Rebuilds the avatar map and raw scores from the avatars now in the scene. It marks the name
    /// as sent so TryBindLobby does not send it again, and binds the follow camera.
    /// </summary>
    private void RebindAfterHostMigration()
    {
        if (_lobby == null) _lobby = FindFirstObjectByType<LobbySession>();
        _spawned.Clear();
        PlayerMinigame[] all = FindObjectsByType<PlayerMinigame>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] == null || all[i].Object == null || !all[i].Object.IsValid) continue;
            PlayerRef owner = all[i].Object.InputAuthority;
            _spawned[owner] = all[i].Object;
            _rawScores[owner] = all[i].RawScore;
        }
        _minigame = FindMinigame();
        _nameSent = true;
        BindLocalFollowIfPlayer();
    }

    /// <summary>
    /// The host's name comes from the lobby slot of the lobby object's state authority, then from
    /// this peer's own name when it is the server, then a generic word. The notice lasts 4 seconds
    /// and is also added to the lobby title while in Lobby.
    /// </summary>
    private void NoteNewHost()
    {
        string hostName = "";
        PlayerRef host = PlayerRef.None;
        if (LobbySpawned && _lobby.Object != null && _lobby.Object.IsValid)
            host = _lobby.Object.StateAuthority;
        if (host == PlayerRef.None && _runner != null && _runner.IsServer)
            host = _runner.LocalPlayer;
        if (LobbySpawned && host != PlayerRef.None)
        {
            for (int i = 0; i < LobbySession.SlotCount; i++)
            {
                LobbyPlayerState st = _lobby.GetPlayer(i);
                if (!st.Occupied) continue;
                if (st.Player != host) continue;
                if (!string.IsNullOrEmpty(st.Name)) { hostName = st.Name; break; }
            }
        }
        if (string.IsNullOrEmpty(hostName) && _runner != null && _runner.IsServer)
            hostName = _playerName;
        if (string.IsNullOrEmpty(hostName)) hostName = "oyuncu";
        _hostNotice = "Yeni oda sahibi: " + hostName;
        _hostNoticeUntil = Time.unscaledTime + 4f;
        Debug.Log("GameManager: " + _hostNotice);
        if (_hud != null && _phase == FlowPhase.Lobby)
            _hud.SetLobbyTitle(LobbyTitleText() + "  ·  " + _hostNotice);
    }

    /// <summary>
    /// Marks the scene ready and bumps the scene generation. A started lobby means play, which is
    /// how clients learn of it here. Outside play only the advancing flag is cleared; otherwise
    /// BeginStagePlay continues.
    /// </summary>
    void INetworkRunnerCallbacks.OnSceneLoadDone(NetworkRunner runner)
    {
        _ignoreRunnerShutdown = false;
        _sceneReady = true;
        _sceneGen++;
        if (_hud != null) _hud.EnsureVisible();
        if (_lobby == null) _lobby = FindFirstObjectByType<LobbySession>();
        if (LobbySpawned && _lobby.Started) _phase = FlowPhase.Playing;
        if (_phase != FlowPhase.Playing)
        {
            _advancing = false;
            return;
        }
        BeginStagePlay(runner);
    }

    /// <summary>
    /// Called from Update in Lobby and after joining. It needs a started lobby and an active scene
    /// other than Menu or Boot, and it is skipped while a stage is being entered or is already
    /// loading or running.
    /// </summary>
    private void TryEnterPlayIfStarted()
    {
        if (_runner == null || _enteringStage) return;
        if (_phase == FlowPhase.Playing && (_gameplayStarted || _mapLoading || _introPlaying)) return;
        if (_lobby == null) _lobby = FindFirstObjectByType<LobbySession>();
        if (!LobbySpawned || !_lobby.Started) return;
        string active = SceneManager.GetActiveScene().name;
        if (active == "Menu" || active == "Boot") return;
        _phase = FlowPhase.Playing;
        Debug.Log("GameManager: oyuna giriliyor scene=" + active + " watch=" + _watching);
        BeginStagePlay(_runner);
    }

    /// <summary>
    /// Wrapper that holds _enteringStage for the whole body and releases it in finally, even when
    /// the body throws.
    /// </summary>
    private async void BeginStagePlay(NetworkRunner runner)
    {
        if (_enteringStage) return;
        _enteringStage = true;
        try
        {
            await BeginStagePlayBody(runner);
        }
        finally
        {
            _enteringStage = false;
        }
    }

    /// <summary>
    /// Clients first take the stage index from the lobby. The clock stops, the screen is covered
    /// unless watching, and the map loads; if play was left meanwhile, the map is cleared. The host
    /// then spawns every avatar, the minigame is initialised and the follow camera bound.
    /// </summary>
    private async System.Threading.Tasks.Task BeginStagePlayBody(NetworkRunner runner)
    {
        if (_lobby == null) _lobby = FindFirstObjectByType<LobbySession>();
        SyncStageFromLobby();
        StopStageClock();
        _gameplayStarted = false;
        if (!_watching) ShowLoadingCover();
        await LoadCurrentMap();
        if (_phase != FlowPhase.Playing || runner == null)
        {
            MapLoader m = GetComponent<MapLoader>();
            if (m != null) m.Clear();
            _advancing = false;
            return;
        }
        _advancing = false;
        SeriesStage stage = CurrentStage();
        bool playsMini = stage != null && stage.PlaysMinigame;
        string mapId = ResolveMapId(stage);
        if (runner.IsServer)
        {
            foreach (PlayerRef pr in runner.ActivePlayers)
                TrySpawn(runner, pr);
        }
        if (playsMini)
            BeginMinigame(runner);
        else
            _minigame = null;
        BindLocalFollowIfPlayer();
        // A client arriving after the host's intro already finished skips the intro and starts
        // gameplay at once; everyone else goes through BeginStageIntro.
        if (!runner.IsServer && LobbySpawned && _lobby.IntroDone && !_lobby.StageIntroOn)
        {
            _introPlaying = false;
            _gameplayStarted = true;
            _introWait = 0f;
            if (_hud != null) _hud.HideIntro();
            if (_watching)
            {
                ApplyDefaultWatchHudMode();
                if (_hud != null) _hud.ShowRound(true, "Yayın");
                SetWatchSlot(0, true);
            }
            if (GameAudio.Instance != null) GameAudio.Instance.PlayMap(mapId);
            BindLocalFollowIfPlayer();
            return;
        }
        BeginStageIntro(mapId);
    }

    /// <summary>
    /// Any peer whose lobby has started switches to Playing when a scene load begins, and players
    /// get the loading cover.
    /// </summary>
    void INetworkRunnerCallbacks.OnSceneLoadStart(NetworkRunner runner)
    {
        _sceneReady = false;
        if (LobbySpawned && _lobby.Started) _phase = FlowPhase.Playing;
        if (_phase == FlowPhase.Playing && !_watching) ShowLoadingCover();
    }

    /// <summary>
    /// Called only from host paths. Admins and players already spawned are skipped. The spawn index
    /// is the count already spawned, so the nth avatar takes the nth spawn point. A timed minigame
    /// is told about the new player, and the host binds its own camera.
    /// </summary>
    private void TrySpawn(NetworkRunner runner, PlayerRef player)
    {
        if (_phase != FlowPhase.Playing) return;
        if (LobbySpawned && _lobby.IsAdmin(player)) return;
        if (_spawned.ContainsKey(player)) return;
        if (!_playerPrefab.IsValid)
        {
            Debug.LogError("GameManager: oyuncu prefab atanmamış.");
            return;
        }
        Vector3 pos = SpawnPositionFor(_spawned.Count);
        NetworkObject obj = runner.Spawn(_playerPrefab, pos, Quaternion.identity, player);
        _spawned[player] = obj;
        if (!_rawScores.ContainsKey(player)) _rawScores[player] = 0;
        CollectTimedMinigame ct = _minigame as CollectTimedMinigame;
        if (ct != null) ct.AddPlayer(player);
        Debug.Log("GameManager: spawn " + player + " pos=" + pos);
        if (player == runner.LocalPlayer)
        {
            BindLocalFollowIfPlayer();
        }
    }

    private void BindLocalFollowIfPlayer()
    {
        if (_watching) return;
        PlayerMinigame[] all = FindObjectsByType<PlayerMinigame>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] == null || all[i].Object == null || !all[i].Object.IsValid) continue;
            if (!all[i].HasInputAuthority) continue;
            PlayerFollowCamera.BindLocalPlayer(all[i].transform);
            return;
        }
    }

    /// <summary>
    /// Up to 5 attempts: wait for a play scene, then read the map id, retrying after 0.25 s while
    /// none is published. After loading, it retries if _sceneGen shows a scene load happened during
    /// the await. A non-null LoadedRoot means success. After five failures the status goes to the
    /// timer slot. The finally block clears the loader callback and _mapLoading on every exit.
    /// </summary>
    private async System.Threading.Tasks.Task LoadCurrentMap()
    {
        if (_mapLoading) return;
        _mapLoading = true;
        _mapLoadStatus = "Harita hazırlanıyor...";
        if (_hud != null) _hud.HideRoundHud();
        MapLoader loader = EnsureMapLoader();
        loader.OnStatus = OnMapLoadStatus;
        try
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                int gen = _sceneGen;
                await WaitUntilPlayScene();
                if (this == null) return;
                string mapId = CurrentMapId();
                Debug.Log("GameManager: harita yükleniyor mapId='" + mapId + "' stage=" + _stageIndex + " deneme=" + (attempt + 1));
                if (string.IsNullOrEmpty(mapId))
                {
                    _mapLoadStatus = "Harita bekleniyor...";
                    await WaitUnscaled(0.25f);
                    continue;
                }
                await loader.Load(mapId);
                if (this == null) return;
                // A scene swap during the await would have destroyed or replaced what was loaded,
                // so the attempt is repeated against the new scene.
                if (gen != _sceneGen)
                {
                    Debug.LogWarning("GameManager: sahne harita yüklerken değişti, tekrar.");
                    continue;
                }
                if (loader.LoadedRoot != null) return;
                _mapLoadStatus = "Harita yüklenemedi, tekrar...";
                await WaitUnscaled(0.3f);
            }
            string id = CurrentMapId();
            _mapLoadStatus = string.IsNullOrEmpty(id) ? "Harita yüklenemedi" : "Harita yok: " + id;
            if (_hud != null) _hud.SetTime(_mapLoadStatus);
            Debug.LogError("GameManager: harita açılamadı mapId='" + id + "'");
        }
        finally
        {
            loader.OnStatus = null;
            _mapLoading = false;
        }
    }

    /// <summary>
    /// Recovery for a play scene with no loaded map, tried at most every 2 s. LoadCurrentMap is
    /// started without awaiting, and its own _mapLoading check prevents overlapping loads.
    /// </summary>
    private void TickMissingMap()
    {
        if (_phase != FlowPhase.Playing || !_sceneReady || _enteringStage || _mapLoading || _advancing || _returning) return;
        if (_runner == null) return;
        string sceneName = SceneManager.GetActiveScene().name;
        if (sceneName == "Menu" || sceneName == "Boot") return;
        MapLoader loader = GetComponent<MapLoader>();
        if (loader != null && loader.LoadedRoot != null) return;
        if (string.IsNullOrEmpty(CurrentMapId())) return;
        if (Time.unscaledTime < _mapRetryAt) return;
        _mapRetryAt = Time.unscaledTime + 2f;
        Debug.LogWarning("GameManager: harita yok, yeniden yükleniyor.");
        LoadCurrentMap();
    }

    /// <summary>
    /// Waits at most about 8 unscaled seconds and then returns anyway; the caller goes on with
    /// whatever scene is active.
    /// </summary>
    private async System.Threading.Tasks.Task WaitUntilPlayScene()
    {
        for (float t = 0f; t < 8f; t += Time.unscaledDeltaTime)
        {
            Scene s = SceneManager.GetActiveScene();
            if (s.IsValid() && s.isLoaded && s.name != "Menu" && s.name != "Boot") return;
            await System.Threading.Tasks.Task.Yield();
        }
    }

    /// <summary>
    /// The wait is counted in unscaled time, so it still runs when timeScale is 0.
    /// </summary>
    private async System.Threading.Tasks.Task WaitUnscaled(float seconds)
    {
        for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
            await System.Threading.Tasks.Task.Yield();
    }

    private void OnMapLoadStatus(string text)
    {
        _mapLoadStatus = text ?? "";
        if (_hud != null && _mapLoading) _hud.SetTime(_mapLoadStatus);
    }

    private MapLoader EnsureMapLoader()
    {
        MapLoader m = GetComponent<MapLoader>();
        if (m == null) m = gameObject.AddComponent<MapLoader>();
        return m;
    }

    /// <summary>
    /// Clients only. A networked index outside the local stage list is ignored and the local index
    /// kept.
    /// </summary>
    private void SyncStageFromLobby()
    {
        if (_runner == null || _runner.IsServer) return;
        if (LobbySpawned)
        {
            int idx = _lobby.StageIndex;
            if (idx >= 0 && idx < _stages.Count) _stageIndex = idx;
        }
    }

    /// <summary>
    /// The map id the host published in the lobby wins over the local stage list, so clients load
    /// the host's choice.
    /// </summary>
    private string CurrentMapId()
    {
        if (LobbySpawned)
        {
            string s = _lobby.StageMapId.ToString();
            if (!string.IsNullOrEmpty(s)) return s;
        }
        return ResolveMapId(CurrentStage());
    }

    /// <summary>
    /// Clients follow the host's stage index. When it differs from the local one outside loading or
    /// advancing, they enter the new stage in the current scene.
    /// </summary>
    private void TickClientStage()
    {
        if (_runner == null || _runner.IsServer || !LobbySpawned) return;
        if (_phase != FlowPhase.Playing || _mapLoading || _advancing) return;
        int idx = _lobby.StageIndex;
        if (idx == _stageIndex) return;
        if (SceneManager.GetActiveScene().name == "Menu") return;
        _stageIndex = idx;
        BeginStagePlay(_runner);
    }

    private string ResolveMapId(SeriesStage stage)
    {
        if (stage == null || stage.config == null) return "";
        return stage.config.mapId ?? "";
    }

    /// <summary>
    /// Spawn points are sorted by index and reused round-robin: with 3 points the fourth avatar
    /// (alreadySpawned 3) takes point 0. Without points, avatars line up along x at 0, 3, 6 and 9,
    /// one unit up, then repeat.
    /// </summary>
    private Vector3 SpawnPositionFor(int alreadySpawned)
    {
        PlayerSpawnPoint[] points = FindObjectsByType<PlayerSpawnPoint>(FindObjectsSortMode.None);
        if (points != null && points.Length > 0)
        {
            System.Array.Sort(points, delegate (PlayerSpawnPoint a, PlayerSpawnPoint b)
            {
                return a.index.CompareTo(b.index);
            });
            int idx = alreadySpawned % points.Length;
            return points[idx].transform.position;
        }
        return new Vector3((alreadySpawned % 4) * 3f, 1f, 0f);
    }

    /// <summary>
    /// A positive stage duration overrides a timed minigame's own duration. The minigame is
    /// initialised with the map id and every active player except the admin.
    /// </summary>
    private void BeginMinigame(NetworkRunner runner)
    {
        _minigame = FindMinigame();
        if (_minigame == null)
        {
            Debug.LogWarning("GameManager: sahnede mini oyun yok, gezme.");
            return;
        }
        CollectTimedMinigame ct = _minigame as CollectTimedMinigame;
        SeriesStage stage = CurrentStage();
        if (ct != null && stage != null && stage.config != null && stage.config.durationSeconds > 0)
            ct.DurationSeconds = stage.config.durationSeconds;
        string mapId = "";
        if (stage != null) mapId = stage.config.mapId;
        List<PlayerRef> players = new List<PlayerRef>();
        foreach (PlayerRef pr in runner.ActivePlayers)
        {
            if (LobbySpawned && _lobby.IsAdmin(pr)) continue;
            players.Add(pr);
        }
        _minigame.Init(mapId, players);
    }

    /// <summary>
    /// Prefers a timed minigame whose network object is valid and binds it to the loaded map root.
    /// Otherwise it takes the first MonoBehaviour found that implements IMinigame.
    /// </summary>
    private IMinigame FindMinigame()
    {
        CollectTimedMinigame[] cts = FindObjectsByType<CollectTimedMinigame>(FindObjectsSortMode.None);
        for (int i = 0; i < cts.Length; i++)
        {
            if (cts[i].Object != null && cts[i].Object.IsValid)
            {
                MapLoader m = GetComponent<MapLoader>();
                cts[i].BindMap(m != null ? m.LoadedRoot : null);
                return cts[i];
            }
        }
        MonoBehaviour[] all = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            IMinigame mg = all[i] as IMinigame;
            if (mg != null) return mg;
        }
        return null;
    }

    public void TrackParkurPlayer(PlayerMinigame player, Vector3 previousPosition)
    {
        CollectTimedMinigame ct = _minigame as CollectTimedMinigame;
        if (ct != null) ct.TrackParkurPlayer(player, previousPosition);
    }

    /// <summary>
    /// False when no avatar exists. Otherwise every tracked avatar must exist and carry a raw score
    /// that ParkurYarisi counts as finished.
    /// </summary>
    public bool AllParkurPlayersFinished()
    {
        if (_spawned.Count == 0) return false;
        foreach (NetworkObject obj in _spawned.Values)
        {
            if (obj == null || !obj.TryGetComponent<PlayerMinigame>(out PlayerMinigame player)
                || !ParkurYarisi.HasFinished(player.RawScore))
                return false;
        }
        return true;
    }

    private string FormatRoundScore(int score, bool finalResult = false)
    {
        CollectTimedMinigame ct = _minigame as CollectTimedMinigame;
        if (ct != null && ct.IsParkurRace) return ParkurYarisi.FormatScore(score, finalResult);
        return score.ToString();
    }

    /// <summary>
    /// Drops the admin's entry so a spectator never appears in results; a null list gives an empty
    /// one.
    /// </summary>
    private List<MinigameRawScore> FilterPlayerScores(IReadOnlyList<MinigameRawScore> rawScores)
    {
        List<MinigameRawScore> list = new List<MinigameRawScore>();
        if (rawScores == null) return list;
        for (int i = 0; i < rawScores.Count; i++)
        {
            if (LobbySpawned && _lobby.IsAdmin(rawScores[i].Player)) continue;
            list.Add(rawScores[i]);
        }
        return list;
    }

    private SeriesStage CurrentStage()
    {
        if (_stageIndex < 0 || _stageIndex >= _stages.Count) return null;
        return _stages[_stageIndex];
    }

    /// <summary>
    /// Rounds up and floors at zero: 4.2 s left shows 5, and any time past the deadline shows 0.
    /// </summary>
    private int StageRemaining()
    {
        if (_seriesFinished) return 0;
        int left = Mathf.CeilToInt(_stageEndUnscaled - Time.unscaledTime);
        return left < 0 ? 0 : left;
    }

    private bool StageHasTimer()
    {
        SeriesStage stage = CurrentStage();
        return stage != null && stage.config != null && stage.config.HasTimer;
    }

    private void StopStageClock()
    {
        _stageTimed = false;
        _stageEndUnscaled = float.PositiveInfinity;
    }

    /// <summary>
    /// Called from FinishIntro, so the countdown starts with gameplay. Stages without a timer leave
    /// the clock stopped.
    /// </summary>
    private void StartStageClock()
    {
        _roundEnded = false;
        if (!StageHasTimer())
        {
            StopStageClock();
            Debug.Log("GameManager: stage " + _stageIndex + " " + CurrentStageTitle + " süre yok");
            return;
        }
        int seconds = CurrentStage().config.durationSeconds;
        _stageTimed = true;
        _stageEndUnscaled = Time.unscaledTime + seconds;
        Debug.Log("GameManager: stage " + _stageIndex + " " + CurrentStageTitle + " süre=" + seconds);
    }

    /// <summary>
    /// The lobby's state authority starts the networked intro countdown. Every peer shows the intro
    /// panel and starts the map's music, and the host locks avatars until FinishIntro.
    /// </summary>
    private void BeginStageIntro(string mapId)
    {
        _gameplayStarted = false;
        _introPlaying = true;
        _introWait = 0f;
        _baslaPlayed = false;
        _roundEndSfxPlayed = false;
        if (_lobby != null && _lobby.Object != null && _lobby.Object.IsValid && _lobby.HasStateAuthority)
            _lobby.HostStartIntro(mapId);
        if (_hud != null) _hud.ShowIntro(mapId, true);
        if (GameAudio.Instance != null) GameAudio.Instance.PlayMap(mapId);
        LockSpawnedMovement(true);
    }

    /// <summary>
    /// Uses the intro state as a loading screen. Marking the intro as playing keeps Update out of
    /// gameplay, and the panel is shown without a countdown.
    /// </summary>
    private void ShowLoadingCover()
    {
        _introPlaying = true;
        _gameplayStarted = false;
        _introWait = 0f;
        if (_hud != null)
        {
            _hud.HideRoundHud();
            _hud.ShowIntro(CurrentMapId(), false);
        }
    }

    private void PreloadStageShots()
    {
        if (_hud == null) return;
        for (int i = 0; i < _stages.Count; i++)
        {
            string mapId = ResolveMapId(_stages[i]);
            _hud.PreloadIntroShot(mapId);
            if (GameAudio.Instance != null)
            {
                GameAudio.Instance.PreloadMap(mapId);
                GameAudio.Instance.PreloadMapEndSfx(mapId);
            }
        }
    }

    /// <summary>
    /// Follows the lobby's networked intro. When the intro is off, a done flag ends it at once;
    /// otherwise it ends after 5 unscaled seconds. When on, the HUD shows the lobby's number and
    /// elapsed time, and the intro ends once the lobby says it expired. With no lobby object the
    /// HUD just idles.
    /// </summary>
    private void TickIntro()
    {
        if (!_introPlaying) return;
        if (_lobby == null) _lobby = FindFirstObjectByType<LobbySession>();
        if (LobbySpawned)
        {
            if (!_lobby.StageIntroOn)
            {
                if (_lobby.IntroDone)
                {
                    FinishIntro();
                    return;
                }
                _introWait += Time.unscaledDeltaTime;
                if (_introWait >= 5f)
                {
                    FinishIntro();
                    return;
                }
                if (_hud != null) _hud.TickIntro(5, 0f);
                return;
            }
            _introWait = 0f;
            if (_hud != null)
                _hud.TickIntro(_lobby.IntroNumber, _lobby.IntroElapsed);
            TryPlayBaslaEarly();
            if (_lobby.IntroExpired)
            {
                FinishIntro();
            }
            return;
        }
        if (_hud != null) _hud.TickIntro(5, 0f);
    }

    /// <summary>
    /// Can run twice per stage; a repeat call only re-applies the spectator HUD and camera. The
    /// first call starts gameplay: it clears the networked intro and plays the start sound unless
    /// it played early. It then unlocks avatars, starts the stage clock and the minigame round, and
    /// refreshes the scoreboard.
    /// </summary>
    private void FinishIntro()
    {
        _introPlaying = false;
        _introWait = 0f;
        if (_hud != null) _hud.HideIntro();
        BindLocalFollowIfPlayer();
        if (_gameplayStarted)
        {
            if (_watching && _hud != null)
            {
                ApplyDefaultWatchHudMode();
                _hud.ShowRound(true, "Yayın");
                SetWatchSlot(0, true);
            }
            return;
        }
        _gameplayStarted = true;
        EnableInputActions();
        if (_lobby != null && _lobby.Object != null && _lobby.Object.IsValid) _lobby.HostClearIntro();
        if (_hud != null)
        {
            if (!_baslaPlayed) _hud.PlayBasla();
            _baslaPlayed = true;
            if (_watching)
            {
                ApplyDefaultWatchHudMode();
                _hud.ShowRound(true, "Yayın");
                SetWatchSlot(0, true);
            }
            else
            {
                _hud.ShowRound(false, "Yayın");
                _hud.SetTime(CurrentStageTimeText);
            }
        }
        LockSpawnedMovement(false);
        StartStageClock();
        if (_minigame != null)
        {
            _minigame.StartRound();
        }
        RefreshScoreboard();
    }

    /// <summary>
    /// Runs every frame outside Update's phase branches and ends the intro for a watching host once
    /// the lobby's intro has expired.
    /// </summary>
    private void TickWatchingHostIntro()
    {
        if (!_watching || _runner == null || !_runner.IsServer || !LobbySpawned) return;
        if (!_lobby.StageIntroOn) return;
        if (!_lobby.IntroExpired) return;
        FinishIntro();
    }

    /// <summary>
    /// Example: if IntroSeconds were 3 and the lead 0.4, the sound would fire once elapsed reaches
    /// 2.6. A lead longer than the intro fires at elapsed 0.
    /// </summary>
    private void TryPlayBaslaEarly()
    {
        if (_baslaPlayed || _hud == null || !LobbySpawned) return;
        if (_baslaSesErkenSn <= 0f) return;
        float lead = _baslaSesErkenSn;
        if (lead > LobbySession.IntroSeconds) lead = LobbySession.IntroSeconds;
        if (_lobby.IntroElapsed >= LobbySession.IntroSeconds - lead)
        {
            _hud.PlayBasla();
            _baslaPlayed = true;
        }
    }

    /// <summary>
    /// Host only. It locks or unlocks both the tracked avatars and every PlayerMinigame in the
    /// scene, so avatars missing from _spawned are covered too.
    /// </summary>
    private void LockSpawnedMovement(bool locked)
    {
        if (_runner == null || !_runner.IsServer) return;
        foreach (KeyValuePair<PlayerRef, NetworkObject> kv in _spawned)
        {
            if (kv.Value == null) continue;
            PlayerMinigame player = kv.Value.GetComponent<PlayerMinigame>();
            if (player == null) continue;
            if (locked) player.LockMovement();
            else player.UnlockMovement();
        }
        PlayerMinigame[] all = FindObjectsByType<PlayerMinigame>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] == null) continue;
            if (locked) all[i].LockMovement();
            else all[i].UnlockMovement();
        }
    }

    /// <summary>
    /// On the host with a minigame whose round has not ended, a time-out finishes the round.
    /// Otherwise it goes straight to the between-round hold.
    /// </summary>
    private void OnStageTimeUp()
    {
        if (_advancing || _seriesFinished || BetweenActive) return;
        if (_runner != null && _runner.IsServer && _minigame != null && !_roundEnded)
        {
            FinishRound();
            return;
        }
        BeginBetweenHold();
    }

    private bool BetweenActive
    {
        get { return LobbySpawned && _lobby.BetweenOn; }
    }

    /// <summary>
    /// Stops the clock and movement and publishes results to the lobby. The lobby authority starts
    /// the networked hold timer; then the results and the end sound are shown locally.
    /// </summary>
    private void BeginBetweenHold()
    {
        if (BetweenActive) return;
        _roundEnded = true;
        StopStageClock();
        LockSpawnedMovement(true);
        PublishBetweenResults();
        if (LobbySpawned && _lobby.HasStateAuthority)
            _lobby.HostBeginBetween(_roundEndWaitSn);
        ShowBetweenHud();
        TryPlayRoundEndSfx();
    }

    /// <summary>
    /// Marks the sound as played when there is nothing to play. When audio is not ready or playback
    /// returns false, the flag stays unset and TickBetween retries every frame.
    /// </summary>
    private void TryPlayRoundEndSfx()
    {
        if (_roundEndSfxPlayed) return;
        SeriesStage stage = CurrentStage();
        if (stage == null || !stage.PlaysMinigame)
        {
            _roundEndSfxPlayed = true;
            return;
        }
        string mapId = stage.config != null ? stage.config.mapId : "";
        if (GameAudio.Instance == null) return;
        if (string.IsNullOrEmpty(GameAudio.Instance.ResolveEndSfx(mapId)))
        {
            _roundEndSfxPlayed = true;
            return;
        }
        if (GameAudio.Instance.PlayMapEndSfx(mapId)) _roundEndSfxPlayed = true;
    }

    /// <summary>
    /// The lobby authority writes up to SlotCount rows into the lobby's arrays. With results, row i
    /// combines the i-th filtered score with _results[i], then rows are sorted by rank ascending by
    /// swapping all six columns together. Without results, each spawned player gets a row ranked by
    /// order with zero scores.
    /// </summary>
    private void PublishBetweenResults()
    {
        if (!LobbySpawned || !_lobby.HasStateAuthority) return;
        int[] ids = new int[LobbySession.SlotCount];
        int[] ranks = new int[LobbySession.SlotCount];
        int[] raws = new int[LobbySession.SlotCount];
        int[] pts = new int[LobbySession.SlotCount];
        int[] tots = new int[LobbySession.SlotCount];
        string[] names = new string[LobbySession.SlotCount];
        int count = 0;
        if (_minigame != null && _results != null)
        {
            List<MinigameRawScore> scores = FilterPlayerScores(_minigame.GetScore());
            count = scores.Count;
            if (count > LobbySession.SlotCount) count = LobbySession.SlotCount;
            for (int i = 0; i < count; i++)
            {
                PlayerRef p = scores[i].Player;
                ids[i] = p.PlayerId;
                names[i] = NameOf(p);
                raws[i] = i < _results.Length ? _results[i].RawScore : scores[i].RawScore;
                ranks[i] = i < _results.Length ? _results[i].Rank : i + 1;
                pts[i] = i < _results.Length ? _results[i].SeriesPoints : 0;
                int tot;
                if (!_seriesPoints.TryGetValue(p, out tot)) tot = pts[i];
                tots[i] = tot;
            }
            for (int i = 0; i < count - 1; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    if (ranks[j] < ranks[i])
                    {
                        int tid = ids[i]; ids[i] = ids[j]; ids[j] = tid;
                        int tr = ranks[i]; ranks[i] = ranks[j]; ranks[j] = tr;
                        int tx = raws[i]; raws[i] = raws[j]; raws[j] = tx;
                        int tp = pts[i]; pts[i] = pts[j]; pts[j] = tp;
                        int tt = tots[i]; tots[i] = tots[j]; tots[j] = tt;
                        string tn = names[i]; names[i] = names[j]; names[j] = tn;
                    }
                }
            }
        }
        else
        {
            foreach (var kv in _spawned)
            {
                if (count >= LobbySession.SlotCount) break;
                PlayerRef p = kv.Key;
                ids[count] = p.PlayerId;
                names[count] = NameOf(p);
                ranks[count] = count + 1;
                raws[count] = 0;
                pts[count] = 0;
                int tot;
                if (!_seriesPoints.TryGetValue(p, out tot)) tot = 0;
                tots[count] = tot;
                count++;
            }
        }
        _lobby.HostSetBetweenCount(count);
        for (int i = 0; i < count; i++)
            _lobby.HostSetBetweenRow(i, ids[i], ranks[i], raws[i], pts[i], tots[i], names[i]);
    }

    /// <summary>
    /// Falls back from the lobby slot name to the local player's own name, then to 'P' plus the
    /// player id, such as 'P3'.
    /// </summary>
    private string NameOf(PlayerRef player)
    {
        if (_lobby == null) _lobby = FindFirstObjectByType<LobbySession>();
        if (LobbySpawned)
        {
            for (int i = 0; i < LobbySession.SlotCount; i++)
            {
                LobbyPlayerState st = _lobby.GetPlayer(i);
                if (!st.Occupied) continue;
                if (st.Player != player) continue;
                if (!string.IsNullOrEmpty(st.Name)) return st.Name;
            }
        }
        if (player == (_runner != null ? _runner.LocalPlayer : default(PlayerRef)) && !string.IsNullOrEmpty(_playerName))
            return _playerName;
        return "P" + player.PlayerId;
    }

    /// <summary>
    /// Uses the networked index when the lobby is live so clients agree with the host. With 3
    /// stages, indices 0 and 1 have a next stage and 2 does not.
    /// </summary>
    private bool HasNextStage()
    {
        int idx = LobbySpawned ? _lobby.StageIndex : _stageIndex;
        return _stages != null && idx >= 0 && idx < _stages.Count - 1;
    }

    /// <summary>
    /// No next stage gives the end-of-series text whatever the seconds. A next stage with 0 or
    /// fewer seconds gives an empty line.
    /// </summary>
    public static string FormatResultsCountdown(bool hasNextStage, int secondsLeft)
    {
        if (!hasNextStage) return "Oyun serisi sona erdi.";
        if (secondsLeft <= 0) return "";
        return "Sonraki oyuna kalan süre: " + secondsLeft;
    }

    /// <summary>
    /// Only the host advances once the hold expires. With a next stage it clears the hold and moves
    /// on. On the last stage GoNextStage marks the series finished, and the hold ends while keeping
    /// the rows for the final results.
    /// </summary>
    private void TickBetween()
    {
        TryPlayRoundEndSfx();
        ShowBetweenHud();
        if (_runner != null && _runner.IsServer && _lobby.BetweenExpired)
        {
            if (HasNextStage())
            {
                _lobby.HostClearBetween();
                GoNextStage();
            }
            else
            {
                GoNextStage();
                _lobby.HostEndBetweenKeepRows();
            }
        }
    }

    /// <summary>
    /// Applied once per join; later calls return early because of _watchHudDefaultApplied.
    /// </summary>
    private void ApplyDefaultWatchHudMode()
    {
        if (!_watching || _watchHudDefaultApplied) return;
        _watchHudDefaultApplied = true;
        if (_hud != null) _hud.SetWatchScoresOnly(true);
    }

    /// <summary>
    /// Count is clamped to 0 through SlotCount. The last column shows round points and running
    /// total, for example '3  /  10'.
    /// </summary>
    private void RenderBetweenResultRows()
    {
        if (_hud == null) return;
        int count = LobbySpawned ? _lobby.BetweenCount : 0;
        if (count < 0) count = 0;
        if (count > LobbySession.SlotCount) count = LobbySession.SlotCount;
        for (int i = 0; i < count; i++)
        {
            _hud.SetResultRow(i,
                _lobby.BetweenRank[i] + ".",
                _lobby.BetweenName[i].ToString(),
                FormatRoundScore(_lobby.BetweenRaw[i], true),
                _lobby.BetweenRoundPts[i] + "  /  " + _lobby.BetweenTotal[i],
                true);
        }
        _hud.HideUnusedResultRows(count);
    }

    private void ShowBetweenHud()
    {
        if (_hud == null) return;
        ApplyDefaultWatchHudMode();
        _hud.HideIntro();
        _hud.ShowResults(_watching, "Yayın");
        RenderBetweenResultRows();
        int wait = LobbySpawned ? _lobby.BetweenSecondsLeft : 0;
        _hud.SetResultsCountdown(FormatResultsCountdown(HasNextStage(), wait));
    }

    /// <summary>
    /// On the last stage it only marks the series finished, locally and on the lobby. Otherwise it
    /// sets _advancing and ends the minigame, then increments the stage and publishes the new index
    /// and map. The host despawns avatars, and the next stage starts in the same scene;
    /// BeginStagePlayBody clears _advancing once the map is in.
    /// </summary>
    private void GoNextStage()
    {
        if (_advancing || _seriesFinished) return;
        if (_stageIndex >= _stages.Count - 1)
        {
            _seriesFinished = true;
            _phase = FlowPhase.Finished;
            if (LobbySpawned) _lobby.HostMarkSeriesFinished();
            Debug.Log("GameManager: seri bitti.");
            return;
        }
        _advancing = true;
        StopStageClock();
        if (LobbySpawned) _lobby.HostClearBetween();
        if (_minigame != null) _minigame.End();
        _stageIndex++;
        _minigame = null;
        if (LobbySpawned)
            _lobby.HostSetStage(_stageIndex, ResolveMapId(CurrentStage()));
        if (_runner != null && _runner.IsServer) ClearSpawned();
        BeginStagePlay(_runner);
    }

    /// <summary>
    /// Clients only forget their references; the host despawns each avatar over the network first.
    /// </summary>
    private void ClearSpawned()
    {
        if (_runner == null || !_runner.IsServer)
        {
            _spawned.Clear();
            return;
        }
        foreach (KeyValuePair<PlayerRef, NetworkObject> kv in _spawned)
        {
            if (kv.Value != null) _runner.Despawn(kv.Value);
        }
        _spawned.Clear();
    }

    /// <summary>
    /// Destroys every LobbySession and PlayerMinigame object in the scene, inactive ones included.
    /// </summary>
    private void DestroyOrphans()
    {
        LobbySession[] lobbies = FindObjectsByType<LobbySession>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < lobbies.Length; i++)
        {
            if (lobbies[i] != null) Destroy(lobbies[i].gameObject);
        }
        PlayerMinigame[] players = FindObjectsByType<PlayerMinigame>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < players.Length; i++)
        {
            if (players[i] != null) Destroy(players[i].gameObject);
        }
    }

    void INetworkRunnerCallbacks.OnObjectExitAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player) { }
    void INetworkRunnerCallbacks.OnObjectEnterAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player) { }
    void INetworkRunnerCallbacks.OnReliableDataReceived(NetworkRunner runner, PlayerRef player, Fusion.Sockets.ReliableKey key, System.ReadOnlySpan<byte> data) { }
    void INetworkRunnerCallbacks.OnReliableDataProgress(NetworkRunner runner, PlayerRef player, Fusion.Sockets.ReliableKey key, float progress) { }
}
