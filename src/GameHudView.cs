using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;

/// <summary>
/// Oyun UI'ı — Menu / Lobby / Round / Results panelleri, isim etiketleri TMP.
/// </summary>
public class GameHudView : MonoBehaviour
{
    /// <summary>
    /// Backdrop behind the menu and lobby panels. SetPanel keeps it active exactly while either of
    /// those two panels is active.
    /// </summary>
    public GameObject menuBg;
    public GameObject menuPanel;
    public GameObject lobbyPanel;
    public GameObject roundPanel;
    public GameObject resultsPanel;

    public TMP_Text menuStatusLabel;
    public Transform seriesListRoot;
    public SeriesListRow seriesRowTemplate;
    public TMP_InputField roomCodeInput;
    public Button joinCodeButton;
    public Button watchCodeButton;

    public TMP_Text lobbyTitleLabel;
    public TMP_Text lobbyCodeLabel;
    public TMP_Text lobbyInfoLabel;
    /// <summary>
    /// The lobby arrays are indexed by slot, so element i of lobbySlots, lobbyNameLabels and
    /// lobbyReadyButtons belong to the same seat. An array shorter than the slot index is skipped,
    /// not an error.
    /// </summary>
    public GameObject[] lobbySlots;
    public TMP_Text[] lobbyNameLabels;
    public Button[] lobbyReadyButtons;
    public Button leaveButton;
    public Button startButton;

    public TMP_Text timeLabel;
    public TMP_Text ownScoreLabel;
    public GameObject[] scoreRows;
    public TMP_Text[] scorePlayerLabels;
    public TMP_Text[] scoreValueLabels;
    /// <summary>
    /// Optional per-row leader icons. When an entry is null, SetScoreKing looks for a child named
    /// "king" under the matching score row instead.
    /// </summary>
    public GameObject[] scoreKingIcons;

    public GameObject[] resultRows;
    public TMP_Text[] resultRankLabels;
    public TMP_Text[] resultPlayerLabels;
    public TMP_Text[] resultCandyLabels;
    public TMP_Text[] resultPointsLabels;
    public TMP_Text resultsCountdownLabel;
    public Button returnToListButton;

    /// <summary>
    /// Parent of the exit and quit buttons. RaisePanel and ShowUpdate move it to the end of the
    /// sibling list so it stays clickable above the active panel.
    /// </summary>
    public GameObject sessionButtonsRoot;
    public Button exitToLobbyButton;   // lobiye dön
    public Button quitButton;          // oyundan çık

    /// <summary>
    /// The background sprites below are shared: the mic and mic-mode buttons reuse musicButtonOnBg
    /// and musicButtonOffBg for their own on and off states.
    /// </summary>
    [Header("Müzik Butonu (İkonlar)")]
    public Button musicButton;
    public TMP_Text musicButtonLabel;
    public Image musicButtonIcon;
    public Sprite musicOnSprite;
    public Sprite musicOffSprite;
    public Sprite musicButtonOnBg;
    public Sprite musicButtonOffBg;

    /// <summary>
    /// When micButton or micModeButton is left unassigned, EnsureVoiceControls builds it at runtime
    /// by cloning musicButton.
    /// </summary>
    [Header("Sesli Sohbet (Mikrofon)")]
    public Button micButton;
    public Image micButtonIcon;
    public Button micModeButton;
    public TMP_Text micModeLabel;
    public Sprite micOnSprite;
    public Sprite micOffSprite;

    public GameObject confirmPanel;
    public TMP_Text confirmLabel;
    public Button confirmYesButton;
    public Button confirmNoButton;

    public GameObject authPanel;
    public GameObject authLoginGroup;
    public GameObject authRegisterGroup;
    public GameObject authVerifyGroup;
    public TMP_InputField authLoginUser;
    public TMP_InputField authLoginPass;
    public TMP_InputField authRegUser;
    public TMP_InputField authRegEmail;
    public TMP_InputField authRegPass;
    public TMP_InputField authCode;
    public TMP_Text authStatusLabel;
    public TMP_Text authVerifyHint;
    public Button authLoginButton;
    public Button authRegisterButton;
    public Button authVerifyButton;
    public Button authResendButton;
    public Button authGotoRegisterButton;
    public Button authGotoLoginButton;
    public Button authGotoForgotButton;
    public GameObject authForgotGroup;
    public GameObject authResetGroup;
    public TMP_InputField authForgotUser;
    public TMP_InputField authResetCode;
    public TMP_InputField authResetPass;
    public TMP_Text authResetHint;
    public Button authForgotButton;
    public Button authForgotBackButton;
    public Button authResetButton;
    public Button authResetResendButton;
    public Button authResetBackButton;
    public Button authLogoutButton;
    public TMP_Text authLoggedLabel;

    [Header("Kullanıcı Kutusu & Profil")]
    public Button userBoxButton;
    public Image userBoxIcon;
    public GameObject profilePanel;
    public Image profileIcon;
    public TMP_Text profileNameLabel;
    public TMP_Text profileEmailLabel;
    public TMP_Text profileRoleLabel;
    public Button profileCloseButton;

    public GameObject watchRoot;
    public TMP_Text watchLabel;
    public Button watchLeaveButton;
    public GameObject watchHintRoot;
    public TMP_Text watchHintLabel;

    /// <summary>
    /// Holds the map screenshot and the countdown. ShowUpdate also reuses it as the update screen
    /// when updateRoot is not assigned.
    /// </summary>
    public GameObject introRoot;
    public RawImage introShot;
    public Texture defaultIntroShot;
    public CanvasGroup introShotGroup;
    public TMP_Text introCountLabel;
    public AudioSource introAudio;

    public GameObject updateRoot;
    public TMP_Text updateLabel;

    /// <summary>
    /// Map id to screenshot texture. Only successful Addressables loads are stored here, and their
    /// handles are kept in _shotHandles so the textures stay loaded.
    /// </summary>
    private readonly Dictionary<string, Texture> _shotCache = new Dictionary<string, Texture>();
    /// <summary>
    /// Map ids whose Addressables lookup already failed. Later requests for these ids go straight
    /// to the default image and are not loaded again.
    /// </summary>
    private readonly HashSet<string> _missingShots = new HashSet<string>();
    private readonly List<SeriesListRow> _seriesRows = new List<SeriesListRow>();
    /// <summary>
    /// Clip for the start sound, loaded once in Awake and used by PlayBasla when GameAudio does not
    /// play the sound itself.
    /// </summary>
    private AudioClip _baslaClip;
    /// <summary>
    /// Handles whose loaded assets are still referenced from _shotCache or the default cache.
    /// ReleaseIntroShot releases all of them.
    /// </summary>
    private readonly List<AsyncOperationHandle> _shotHandles = new List<AsyncOperationHandle>();
    /// <summary>
    /// Beep generated on the first fallback play and reused afterwards. It is destroyed in
    /// OnDestroy.
    /// </summary>
    private AudioClip _fallbackBeep;
    private Sprite _runtimeShot;
    /// <summary>
    /// Default intro image once it has been found through the inspector field, Resources or
    /// Addressables. The generated gradient is never stored here.
    /// </summary>
    private Texture _defaultShotCache;
    /// <summary>
    /// Makes sure the Addressables lookup for the default image runs at most once. After a miss,
    /// later calls fall through to the generated gradient.
    /// </summary>
    private bool _defaultShotChecked;
    private Texture2D _generatedDefaultShot;
    /// <summary>
    /// Map id of the intro currently on screen, stored with null turned into "". Async loads
    /// compare against it so a load for an earlier map that finishes late does not replace the
    /// current picture.
    /// </summary>
    private string _activeIntroMapId;
    /// <summary>
    /// VoiceManager instance whose events this view is subscribed to, or null. It is kept so that
    /// exactly that instance is unsubscribed later.
    /// </summary>
    private VoiceManager _boundVoice;
    /// <summary>
    /// Callback waiting for the confirm dialog's Yes button. HideConfirm clears it, so a No answer
    /// or a new binding drops it.
    /// </summary>
    private System.Action _confirmAction;

    /// <summary>
    /// Green used for the name label of a participant who is speaking. Labels of everyone else are
    /// set back to white.
    /// </summary>
    private static readonly Color SpeakingTextColor = new Color(0.42f, 1f, 0.56f, 1f);
    /// <summary>
    /// Mic button background colours: red while muted, green while transmitting, and blue when
    /// unmuted but not transmitting.
    /// </summary>
    private static readonly Color MicMutedBgColor = new Color(0.85f, 0.32f, 0.32f, 1f);
    private static readonly Color MicLiveBgColor = new Color(0.25f, 0.85f, 0.45f, 1f);
    private static readonly Color MicPttIdleBgColor = new Color(0.45f, 0.62f, 0.85f, 1f);
    /// <summary>
    /// Voice identity of the player in each lobby slot, or "" for an empty slot.
    /// RefreshSpeakingIndicators compares these against the active speakers instead of the label
    /// text.
    /// </summary>
    private readonly string[] _lobbySlotNames = new string[LobbySession.SlotCount];
    /// <summary>
    /// Same idea for the score rows: each visible row's identity, and "" for hidden rows.
    /// </summary>
    private readonly string[] _scoreRowNames = new string[LobbySession.SlotCount];
    /// <summary>
    /// Profile values kept so OpenProfile can draw them again at any time. SetLoggedInUser replaces
    /// them.
    /// </summary>
    private string _profileUser = "";
    private string _profileEmail = "";
    private bool _profileAdmin;

    /// <summary>
    /// Because OnDisable dropped the voice subscription, enabling again has to restore visibility,
    /// subscribe again and redraw the mic controls.
    /// </summary>
    void OnEnable()
    {
        EnsureVisible();
        EnsureVoiceSubscription();
        RefreshVoiceControls();
    }

    void OnDisable()
    {
        UnbindVoiceSubscription();
    }

    /// <summary>
    /// The generated texture and beep are created at runtime and not owned by any scene asset, so
    /// they are destroyed here. ReleaseIntroShot frees the Addressables handles.
    /// </summary>
    void OnDestroy()
    {
        UnbindVoiceSubscription();
        if (_generatedDefaultShot != null)
        {
            Destroy(_generatedDefaultShot);
            _generatedDefaultShot = null;
        }
        if (_fallbackBeep != null) Destroy(_fallbackBeep);
        ReleaseIntroShot();
    }

    /// <summary>
    /// Set by the U key. ApplyUiHidden, EnsureVisible and AskConfirm all read it whenever they
    /// enable a Canvas.
    /// </summary>
    private bool _uiHidden;
    /// <summary>
    /// Set by the O key. ShowSeriesList, ShowAuth, HideWatch and a call to SetWatchScoresOnly while
    /// not spectating all reset it to false.
    /// </summary>
    private bool _watchScoresOnly;
    /// <summary>
    /// Kept so EnsureWatchCodeButton can wire a button that is cloned after BindCodeWatch has
    /// already run.
    /// </summary>
    private System.Action _onWatchCode;
    /// <summary>
    /// Non-null once EnsureSeriesScroll has wrapped the series list, which stops the wrapper from
    /// being built twice.
    /// </summary>
    private RectTransform _seriesScrollViewport;

    /// <summary><b>U</b> — tüm HUD gizli / açık (video kaydı için).</summary>
    public bool IsUiHidden => _uiHidden;

    /// <summary><b>O</b> — sadece puan tablosu (izleyici).</summary>
    public bool IsWatchScoresOnly => _watchScoresOnly;

    /// <summary>
    /// VoiceManager.Instance is polled each frame until one exists, because the singleton can
    /// appear after this view is enabled. Once it is bound, the check is false and costs nothing.
    /// </summary>
    void Update()
    {
        if (_boundVoice == null && VoiceManager.Instance != null)
        {
            EnsureVoiceSubscription();
            RefreshVoiceControls();
        }

        var kb = Keyboard.current;
        // Shortcuts are ignored while a text field has focus, so typing the letters u or o into a
        // room code or password does not toggle the HUD.
        if (kb == null || IsTypingInInputField())
            return;

        if (kb.uKey.wasPressedThisFrame)
            ToggleUiHidden();
        if (kb.oKey.wasPressedThisFrame && CanToggleWatchScoresOnly())
            ToggleWatchScoresOnly();
    }

    /// <summary>
    /// The O shortcut works only while GameManager reports spectating. Without a GameManager it
    /// does nothing.
    /// </summary>
    static bool CanToggleWatchScoresOnly()
    {
        var gm = GameManager.Instance;
        return gm != null && gm.IsWatching;
    }

    /// <summary>
    /// O — izleyici kipinde yalnız puan tablosu: izleme paneli, ipucu ve oturum butonları gizlenir.
    /// </summary>
    public void ToggleWatchScoresOnly()
    {
        SetWatchScoresOnly(!_watchScoresOnly);
    }

    /// <summary>
    /// Turning scores-only on also unhides the UI, because a fully hidden HUD would show no score
    /// table.
    /// </summary>
    public void SetWatchScoresOnly(bool scoresOnly)
    {
        _watchScoresOnly = scoresOnly;
        if (_watchScoresOnly && _uiHidden)
        {
            _uiHidden = false;
            ApplyUiHidden();
        }

        // Sadece izleyici kip'iyken panel ve sayaçları güncelle
        var gm = GameManager.Instance;
        // When not spectating, the flag is forced back to false even if it was just set, and the
        // early return skips the redraw.
        if (gm == null || !gm.IsWatching)
        {
            _watchScoresOnly = false;
            return;
        }

        // Aktif round/result panelini izleyici kipine göre yeniden render et
        if (roundPanel != null && roundPanel.activeSelf)
            ShowRound(true, watchLabel ? watchLabel.text : "Yayın");
        else if (resultsPanel != null && resultsPanel.activeSelf)
            ShowResults(true, watchLabel ? watchLabel.text : "Yayın");
        else
            ShowWatch(watchLabel ? watchLabel.text : "Yayın");
    }

    public void ToggleUiHidden()
    {
        SetUiHidden(!_uiHidden);
    }

    public void SetUiHidden(bool hidden)
    {
        _uiHidden = hidden;
        ApplyUiHidden();
    }

    /// <summary>
    /// The true argument includes inactive children, so Canvases under panels that are currently
    /// off also get the state and match it when those panels turn on. Only Canvas.enabled changes,
    /// so each panel's active state is kept.
    /// </summary>
    private void ApplyUiHidden()
    {
        // Tüm Canvas'ları aç/kapat (alt-canvas'lar, popup canvas'ları, vb. hedeflidir).
        var canvases = GetComponentsInChildren<Canvas>(true);
        for (int i = 0; i < canvases.Length; i++)
        {
            if (canvases[i] != null)
                canvases[i].enabled = !_uiHidden;
        }
    }

    /// <summary>
    /// GetComponentInParent also catches a selection on a child of an input field. Both TMP and
    /// legacy fields count, and only when actually focused, not merely selected.
    /// </summary>
    static bool IsTypingInInputField()
    {
        var es = EventSystem.current;
        if (es == null || es.currentSelectedGameObject == null)
            return false;

        var tmp = es.currentSelectedGameObject.GetComponentInParent<TMP_InputField>();
        if (tmp != null && tmp.isFocused) return true;
        var legacy = es.currentSelectedGameObject.GetComponentInParent<InputField>();
        return legacy != null && legacy.isFocused;
    }

    /// <summary>Canvas + butonlar farklı renderer/layer'da kalırsa göremezsin — her giriş ve Awake'te çağır.</summary>
    public void EnsureVisible()
    {
        // Screen-space overlay at order 100 draws above the scene, and the extra shader channels
        // are the ones TextMeshPro shaders read. ApplyLayerToTree moves every descendant to this
        // object's layer, ApplyUiHidden brings nested Canvases in line, and ForceUpdateCanvases
        // rebuilds the layout at once instead of at the end of the frame.
        var canvas = GetComponent<Canvas>();
        if (canvas != null)
        {
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            canvas.additionalShaderChannels =
                AdditionalCanvasShaderChannels.TexCoord1 |
                AdditionalCanvasShaderChannels.Normal |
                AdditionalCanvasShaderChannels.Tangent;
            canvas.enabled = !_uiHidden;
        }

        ApplyLayerToTree(transform, gameObject.layer);
        ApplyUiHidden();
        Canvas.ForceUpdateCanvases();
    }

    /// <summary>
    /// Depth-first recursion over the whole subtree, including inactive children.
    /// </summary>
    static void ApplyLayerToTree(Transform t, int layer)
    {
        if (t == null) return;
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++)
            ApplyLayerToTree(t.GetChild(i), layer);
    }

    // ---------- Panels ----------
    public void ShowSeriesList()
    {
        // The series list is the only main screen that shows the account chrome (user box, logout
        // and name). The watch overlay and intro are cleared so nothing from a previous session
        // stays on top.
        _watchScoresOnly = false;
        HideIntro();
        HideWatch();
        HideUpdate();
        SetPanel(authPanel, false);
        SetPanel(menuPanel, true);
        SetPanel(lobbyPanel, false);
        SetPanel(roundPanel, false);
        SetPanel(resultsPanel, false);
        SetSessionButtons(false, true);
        SetAccountChromeVisible(true);
        RaisePanel(menuPanel);
    }

    /// <summary>
    /// The account chrome is hidden here because no user is signed in while these forms are shown.
    /// </summary>
    public void ShowAuth()
    {
        _watchScoresOnly = false;
        HideIntro();
        HideUpdate();
        SetPanel(authPanel, true);
        SetPanel(menuPanel, false);
        SetPanel(lobbyPanel, false);
        SetPanel(roundPanel, false);
        SetPanel(resultsPanel, false);
        SetSessionButtons(false, true);
        SetAccountChromeVisible(false);
        RaisePanel(authPanel);
    }

    public void ShowLogin()
    {
        // Each Show form method goes through ShowAuthForm, so the whole auth screen is set up
        // first and then one sub-form is chosen.
        ShowAuthForm(authLoginGroup);
    }

    public void ShowRegister()
    {
        ShowAuthForm(authRegisterGroup);
    }

    public void ShowVerify(string email)
    {
        ShowAuthForm(authVerifyGroup);
        if (authVerifyHint != null)
        {
            // An empty or null email is replaced by a generic word, so the hint still reads as a
            // sentence.
            string e = string.IsNullOrEmpty(email) ? "e-postana" : email;
            authVerifyHint.text = "Kod " + e + " adresine gitti.";
        }
    }

    public void ShowForgot()
    {
        ShowAuthForm(authForgotGroup);
    }

    public void ShowReset()
    {
        ShowAuthForm(authResetGroup);
        if (authResetHint != null)
            authResetHint.text = "Kod e-postana gitti. Yeni şifreni yaz.";
    }

    /// <summary>
    /// Exactly one of the five groups, the one equal to the argument, stays active. A GameObject
    /// that is none of them hides all five.
    /// </summary>
    private void ShowAuthForm(GameObject which)
    {
        ShowAuth();
        SetGroup(authLoginGroup, which == authLoginGroup);
        SetGroup(authRegisterGroup, which == authRegisterGroup);
        SetGroup(authVerifyGroup, which == authVerifyGroup);
        SetGroup(authForgotGroup, which == authForgotGroup);
        SetGroup(authResetGroup, which == authResetGroup);
    }

    public void SetAuthStatus(string text)
    {
        if (authStatusLabel != null) authStatusLabel.text = text ?? "";
    }

    /// <summary>
    /// Inverts busy into an on flag and applies it to every auth input and button while a request
    /// is running. The logout button is not part of this list.
    /// </summary>
    public void SetAuthBusy(bool busy)
    {
        bool on = !busy;
        SetInputOn(authLoginUser, on);
        SetInputOn(authLoginPass, on);
        SetInputOn(authRegUser, on);
        SetInputOn(authRegEmail, on);
        SetInputOn(authRegPass, on);
        SetInputOn(authCode, on);
        SetInputOn(authForgotUser, on);
        SetInputOn(authResetCode, on);
        SetInputOn(authResetPass, on);
        if (authLoginButton != null) authLoginButton.interactable = on;
        if (authRegisterButton != null) authRegisterButton.interactable = on;
        if (authVerifyButton != null) authVerifyButton.interactable = on;
        if (authResendButton != null) authResendButton.interactable = on;
        if (authGotoRegisterButton != null) authGotoRegisterButton.interactable = on;
        if (authGotoLoginButton != null) authGotoLoginButton.interactable = on;
        if (authGotoForgotButton != null) authGotoForgotButton.interactable = on;
        if (authForgotButton != null) authForgotButton.interactable = on;
        if (authForgotBackButton != null) authForgotBackButton.interactable = on;
        if (authResetButton != null) authResetButton.interactable = on;
        if (authResetResendButton != null) authResetResendButton.interactable = on;
        if (authResetBackButton != null) authResetBackButton.interactable = on;
    }

    /// <summary>
    /// User names, emails and codes are trimmed, but passwords are returned as typed, so leading or
    /// trailing spaces stay part of the password. A field that is not assigned yields "".
    /// </summary>
    public string GetAuthLoginUser() { return authLoginUser != null ? authLoginUser.text.Trim() : ""; }
    public string GetAuthLoginPass() { return authLoginPass != null ? authLoginPass.text : ""; }
    public string GetAuthRegUser() { return authRegUser != null ? authRegUser.text.Trim() : ""; }
    public string GetAuthRegEmail() { return authRegEmail != null ? authRegEmail.text.Trim() : ""; }
    public string GetAuthRegPass() { return authRegPass != null ? authRegPass.text : ""; }
    public string GetAuthCode() { return authCode != null ? authCode.text.Trim() : ""; }
    public string GetAuthForgotUser() { return authForgotUser != null ? authForgotUser.text.Trim() : ""; }

    public void SetAuthForgotUser(string text)
    {
        if (authForgotUser != null) authForgotUser.text = text ?? "";
    }

    public string GetAuthResetCode() { return authResetCode != null ? authResetCode.text.Trim() : ""; }
    public string GetAuthResetPass() { return authResetPass != null ? authResetPass.text : ""; }

    /// <summary>
    /// Null arguments become "". The profile panel is redrawn at once so an open profile shows the
    /// new user.
    /// </summary>
    public void SetLoggedInUser(string username, bool admin = false, string email = "")
    {
        _profileUser = username ?? "";
        _profileAdmin = admin;
        _profileEmail = email ?? "";
        if (authLoggedLabel != null)
            authLoggedLabel.text = _profileUser;
        RefreshProfileView();
    }

    /// <summary>Onay / profil / intro panelleri açıkken izleyici klavye kısayollarını es geç.</summary>
    public bool HasSpectatorBlockingPanel
    {
        // A hidden HUD reports no blocking panel even if one is active, since invisible canvases
        // cannot be seen or clicked. activeInHierarchy means a panel under an inactive parent does
        // not count.
        get
        {
            if (_uiHidden) return false;
            if (confirmPanel != null && confirmPanel.activeInHierarchy) return true;
            if (profilePanel != null && profilePanel.activeInHierarchy) return true;
            return introRoot != null && introRoot.activeInHierarchy;
        }
    }

    // ---------- Watch (admin canlı yayın) ----------

    public void ShowWatch(string status)
    {
        // Intro açıkken izleyici geri sayımını bozma.
        if (introRoot == null || !introRoot.activeSelf)
            HideIntro();
        // In scores-only mode the watch panel and both session buttons stay hidden. The account
        // chrome is always hidden while spectating.
        SetPanel(authPanel, false);
        SetPanel(menuPanel, false);
        SetPanel(lobbyPanel, false);
        SetPanel(roundPanel, false);
        SetPanel(resultsPanel, false);
        SetPanel(watchRoot, !_watchScoresOnly);
        SetSessionButtons(!_watchScoresOnly, !_watchScoresOnly);
        HideAuthAccountChrome();
        ApplyWatchOverlayContent(status, false);
    }

    /// <summary>
    /// The watch label is anchored again on every call: bottom-centre, 78 px above the bottom edge,
    /// 400 by 36 px.
    /// </summary>
    private void ApplyWatchOverlayContent(string status, bool roundVisible)
    {
        if (watchLabel != null)
        {
            watchLabel.text = status ?? "Yayın";

            // Genel oyun sayacı — alt-orta kenara sabitle.
            var rt = watchLabel.rectTransform;
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 78f);
            rt.sizeDelta = new Vector2(400f, 36f);
        }
        if (watchHintRoot != null)
        {
            // The hint is anchored to the top-left corner. With the round HUD visible it sits at
            // (30, -90) so it clears the round panel's left block, otherwise at (16, -16).
            watchHintRoot.SetActive(!_watchScoresOnly);
            var hintRt = watchHintRoot.GetComponent<RectTransform>();
            if (hintRt != null)
            {
                hintRt.anchorMin = new Vector2(0f, 1f);
                hintRt.anchorMax = new Vector2(0f, 1f);
                hintRt.pivot = new Vector2(0f, 1f);
                hintRt.anchoredPosition = roundVisible
                    ? new Vector2(30f, -90f) // RoundHudLeft altında, ayrık
                    : new Vector2(16f, -16f); // sol-üst köşe
            }
        }
    }

    /// <summary>
    /// The scores-only rule is applied to the hint again here, so updating the text cannot bring
    /// the hint back while scores-only is on.
    /// </summary>
    public void SetWatchHint(string text)
    {
        if (watchHintRoot != null) watchHintRoot.SetActive(!_watchScoresOnly);
        if (watchHintLabel != null) watchHintLabel.text = text ?? "";
    }

    public void HideWatch()
    {
        // Leaving the spectator UI also clears scores-only, so the next spectator session starts
        // with the full view.
        _watchScoresOnly = false;
        SetPanel(watchRoot, false);
        if (watchHintRoot != null) watchHintRoot.SetActive(false);
    }

    /// <summary>
    /// Re-binding replaces the previous leave callback, because BindBtn removes earlier runtime
    /// listeners first.
    /// </summary>
    public void BindWatchLeave(System.Action leave)
    {
        BindBtn(watchLeaveButton, leave);
    }

    public void BindAuthActions(System.Action login, System.Action register, System.Action verify, System.Action resend,
        System.Action gotoRegister, System.Action gotoLogin, System.Action logout)
    {
        // gotoLogin is also bound to the back buttons of the forgot and reset forms, so every
        // return path ends on the login form. The logout wrapper closes the profile before calling
        // logout.
        BindBtn(authLoginButton, login);
        BindBtn(authRegisterButton, register);
        BindBtn(authVerifyButton, verify);
        BindBtn(authResendButton, resend);
        BindBtn(authGotoRegisterButton, gotoRegister);
        BindBtn(authGotoLoginButton, gotoLogin);
        BindBtn(authForgotBackButton, gotoLogin);
        BindBtn(authResetBackButton, gotoLogin);
        BindBtn(authLogoutButton, () => { CloseProfile(); logout?.Invoke(); });
    }

    public void BindResetActions(System.Action forgot, System.Action reset, System.Action resendReset, System.Action gotoForgot)
    {
        // Separate from BindAuthActions, so the forgot and reset flow can be wired on its own.
        // Each call replaces earlier listeners.
        BindBtn(authForgotButton, forgot);
        BindBtn(authResetButton, reset);
        BindBtn(authResetResendButton, resendReset);
        BindBtn(authGotoForgotButton, gotoForgot);
    }

    public void ShowLobby()
    {
        // Both session buttons are shown in the lobby, and RaisePanel moves the menu background
        // and then the lobby panel to the top.
        HideIntro();
        HideWatch();
        HideUpdate();
        SetPanel(authPanel, false);
        SetPanel(menuPanel, false);
        SetPanel(lobbyPanel, true);
        SetPanel(roundPanel, false);
        SetPanel(resultsPanel, false);
        SetSessionButtons(true, true);
        HideAuthAccountChrome();
        RaisePanel(lobbyPanel);
    }

    /// <summary>
    /// A spectator has no score of their own, so the own-score label is hidden when watching.
    /// </summary>
    public void ShowRound(bool watching = false, string watchStatus = "Yayın")
    {
        HideIntro();
        HideUpdate();
        SetPanel(authPanel, false);
        SetPanel(menuPanel, false);
        SetPanel(lobbyPanel, false);
        SetPanel(roundPanel, true);
        SetPanel(resultsPanel, false);
        if (ownScoreLabel != null)
            ownScoreLabel.gameObject.SetActive(!watching);
        // The watch panel shows only when spectating without scores-only. Not spectating goes
        // through HideWatch, which also resets scores-only.
        bool watchPanelVisible = watching && !_watchScoresOnly;
        if (watching)
        {
            SetPanel(watchRoot, watchPanelVisible);
            ApplyWatchOverlayContent(watchStatus, true);
        }
        else HideWatch();

        // Session buttons stay available unless the view is a spectator in scores-only mode. The
        // round panel is raised first, then the watch panel above it.
        bool allowSessionBtns = !watching || !_watchScoresOnly;
        SetSessionButtons(allowSessionBtns, allowSessionBtns);
        HideAuthAccountChrome();
        RaisePanel(roundPanel);
        if (watchPanelVisible) RaisePanel(watchRoot);
    }

    public void HideRoundHud()
    {
        // Only round and results are turned off. The other panels, the watch overlay and the
        // session buttons keep their state.
        SetPanel(roundPanel, false);
        SetPanel(resultsPanel, false);
    }

    public void ShowResults(bool watching = false, string watchStatus = "Yayın")
    {
        // Unlike ShowRound, this leaves the intro and update roots as they are and does not call
        // RaisePanel for the results panel.
        SetPanel(authPanel, false);
        SetPanel(menuPanel, false);
        SetPanel(lobbyPanel, false);
        SetPanel(roundPanel, false);
        SetPanel(resultsPanel, true);
        bool watchPanelVisible = watching && !_watchScoresOnly;
        if (watching)
        {
            SetPanel(watchRoot, watchPanelVisible);
            ApplyWatchOverlayContent(watchStatus, false);
        }
        else HideWatch();

        // İzleyici yalnız-puan kipinde "Menüye dön" butonu gizlenir.
        if (returnToListButton != null)
            returnToListButton.gameObject.SetActive(!watching || !_watchScoresOnly);

        bool showSession = !watching || !_watchScoresOnly;
        SetSessionButtons(showSession, showSession);
        HideAuthAccountChrome();
        if (watchPanelVisible) RaisePanel(watchRoot);
    }

    private void HideAuthAccountChrome()
    {
        SetAccountChromeVisible(false);
    }

    /// <summary>
    /// Hiding the chrome also closes the profile, so the profile panel cannot stay open over a game
    /// screen.
    /// </summary>
    private void SetAccountChromeVisible(bool visible)
    {
        if (!visible)
            CloseProfile();
        if (userBoxButton != null)
            userBoxButton.gameObject.SetActive(visible);
        if (authLogoutButton != null)
            authLogoutButton.gameObject.SetActive(visible);
        if (authLoggedLabel != null)
            authLoggedLabel.gameObject.SetActive(visible);
    }

    public void OpenProfile()
    {
        // The view is redrawn before the panel opens, so it always shows the latest values from
        // SetLoggedInUser.
        RefreshProfileView();
        SetPanel(profilePanel, true);
        RaisePanel(profilePanel);
    }

    public void CloseProfile()
    {
        SetPanel(profilePanel, false);
    }

    private void RefreshProfileView()
    {
        // An empty name shows a dash. An empty email hides its label completely instead of leaving
        // a blank line.
        if (profileNameLabel != null)
            profileNameLabel.text = string.IsNullOrEmpty(_profileUser) ? "—" : _profileUser;
        if (profileEmailLabel != null)
        {
            bool hasEmail = !string.IsNullOrEmpty(_profileEmail);
            profileEmailLabel.text = hasEmail ? _profileEmail : "";
            profileEmailLabel.gameObject.SetActive(hasEmail);
        }
        if (profileRoleLabel != null)
            profileRoleLabel.text = _profileAdmin ? "Yönetici" : "Üye";
    }

    public void SetResultsCountdown(string text)
    {
        if (resultsCountdownLabel != null) resultsCountdownLabel.text = text ?? "";
    }

    /// <summary>
    /// Exit and quit are routed through AskConfirm, so their callbacks run only after the Yes
    /// button. The final HideConfirm drops any pending action and hides the dialog left over from
    /// an earlier binding.
    /// </summary>
    public void BindSessionActions(System.Action toLobby, System.Action quit)
    {
        if (exitToLobbyButton != null)
        {
            exitToLobbyButton.onClick.RemoveAllListeners();
            exitToLobbyButton.onClick.AddListener(() => AskConfirm("Lobiye dönmek istediğine emin misin?", toLobby));
        }
        if (quitButton != null)
        {
            quitButton.onClick.RemoveAllListeners();
            quitButton.onClick.AddListener(() => AskConfirm("Oyunu kapatmak istediğine emin misin?", quit));
        }
        if (confirmYesButton != null)
        {
            confirmYesButton.onClick.RemoveAllListeners();
            confirmYesButton.onClick.AddListener(OnConfirmYes);
        }
        if (confirmNoButton != null)
        {
            confirmNoButton.onClick.RemoveAllListeners();
            confirmNoButton.onClick.AddListener(HideConfirm);
        }
        HideConfirm();
        RefreshMusicButton();
    }

    /// <summary>
    /// İzleyici yalnız-puan kipinde oturum butonları gizlenir.
    /// </summary>
    public void SetSessionButtons(bool showExitToLobby, bool showQuit)
    {
        // Scores-only counts only while GameManager still reports spectating. In that case both
        // buttons and their root are hidden whatever the arguments say. Example:
        // SetSessionButtons(true, true) in scores-only spectating still hides all three.
        bool watchOnly = _watchScoresOnly && GameManager.Instance != null && GameManager.Instance.IsWatching;

        if (exitToLobbyButton != null)
            exitToLobbyButton.gameObject.SetActive(!watchOnly && showExitToLobby);
        if (quitButton != null)
            quitButton.gameObject.SetActive(!watchOnly && showQuit);

        if (sessionButtonsRoot != null)
            sessionButtonsRoot.SetActive(!watchOnly);

        // The music and mic controls are refreshed after every visibility change of the session
        // buttons.
        RefreshMusicButton();
        RefreshVoiceControls();
    }

    /// <summary>
    /// A new question replaces any pending action. The panel gets its own Canvas with
    /// overrideSorting at order 500, above the root's 100, plus a GraphicRaycaster so its buttons
    /// receive clicks on the nested Canvas. That Canvas's enabled state follows _uiHidden.
    /// </summary>
    private void AskConfirm(string question, System.Action action)
    {
        _confirmAction = action;
        if (confirmLabel != null) confirmLabel.text = question;
        if (confirmPanel != null)
        {
            ApplyLayerToTree(confirmPanel.transform, gameObject.layer);
            confirmPanel.SetActive(true);
            confirmPanel.transform.SetAsLastSibling();
            var canvas = confirmPanel.GetComponent<Canvas>();
            // Panele kendi sıralama Canvas'ı; aksi halde menu/lobby'nin altında kalabiliyor.
            if (canvas == null) canvas = confirmPanel.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = 500;
            canvas.enabled = !_uiHidden;
            if (confirmPanel.GetComponent<GraphicRaycaster>() == null)
                confirmPanel.AddComponent<GraphicRaycaster>();
        }
    }

    private void OnConfirmYes()
    {
        // The action is copied before HideConfirm clears the field. If the action opens another
        // confirm, that new pending action is left in place.
        var a = _confirmAction;
        HideConfirm();
        a?.Invoke();
    }

    private void HideConfirm()
    {
        _confirmAction = null;
        SetPanel(confirmPanel, false);
    }

    // ---------- Runtime ----------
    void Awake()
    {
        // Awake hooks up the music, user-box and profile buttons, hides the confirm and profile
        // panels, and builds any missing placeholder and voice controls. EnsureMusicButtonIcon
        // runs before EnsureVoiceControls, so the mic clones copy a music button that already has
        // its icon child.
        EnsureVisible();
        if (musicButton != null)
        {
            musicButton.onClick.RemoveAllListeners();
            musicButton.onClick.AddListener(OnMusicClicked);
            if (musicButtonLabel == null) musicButtonLabel = musicButton.GetComponentInChildren<TMP_Text>(true);
            EnsureMusicButtonIcon();
        }

        if (introAudio == null) introAudio = GetComponent<AudioSource>();
        LoadBaslaClip();

        if (confirmPanel != null) confirmPanel.SetActive(false);

        if (userBoxButton != null)
        {
            EnsureUserBoxClickable();
            userBoxButton.onClick.RemoveAllListeners();
            userBoxButton.onClick.AddListener(OpenProfile);
        }
        if (profileCloseButton != null)
        {
            profileCloseButton.onClick.RemoveAllListeners();
            profileCloseButton.onClick.AddListener(CloseProfile);
        }
        if (profilePanel != null) profilePanel.SetActive(false);
        AlignLobbyReadyButtonsRight();
        EnsureRoomCodePlaceholder();
        EnsureVoiceControls();
        EnsureVoiceSubscription();
        RefreshMusicButton();
        RefreshVoiceControls();
    }

    /// <summary>
    /// Each ready button is anchored right-middle with its right edge 25 px inside its row,
    /// whatever the prefab layout was.
    /// </summary>
    private void AlignLobbyReadyButtonsRight()
    {
        if (lobbyReadyButtons == null) return;
        for (int i = 0; i < lobbyReadyButtons.Length; i++)
        {
            var btn = lobbyReadyButtons[i];
            if (btn == null) continue;
            var rt = btn.GetComponent<RectTransform>();
            if (rt == null) continue;
            rt.anchorMin = new Vector2(1f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(-25f, 0f);
        }
    }

    private void EnsureRoomCodePlaceholder()
    {
        // Runs only when no placeholder is assigned. A child named "Placeholder" that has a
        // TMP_Text is reused, otherwise one is created.
        if (roomCodeInput == null || roomCodeInput.placeholder != null) return;
        Transform placeholderParent = roomCodeInput.textViewport != null ? roomCodeInput.textViewport : roomCodeInput.transform;
        var existing = placeholderParent.Find("Placeholder");
        var tmp = existing != null ? existing.GetComponent<TMP_Text>() : null;
        if (tmp == null)
        {
            var placeholderGo = new GameObject(
                "Placeholder",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI))
            {
                layer = roomCodeInput.gameObject.layer
            };
            // The new placeholder stretches over the whole viewport and is made the first sibling,
            // so it draws beneath the typed text.
            placeholderGo.transform.SetParent(placeholderParent, false);
            placeholderGo.transform.SetAsFirstSibling();
            var placeholderRt = placeholderGo.GetComponent<RectTransform>();
            placeholderRt.anchorMin = Vector2.zero;
            placeholderRt.anchorMax = Vector2.one;
            placeholderRt.offsetMin = Vector2.zero;
            placeholderRt.offsetMax = Vector2.zero;
            tmp = placeholderGo.GetComponent<TextMeshProUGUI>();
        }
        // Font and alignment are copied from the field's text component so the hint lines up with
        // typed text. Size, grey colour and no-wrap are then fixed.
        if (roomCodeInput.textComponent != null)
        {
            tmp.font = roomCodeInput.textComponent.font;
            tmp.alignment = roomCodeInput.textComponent.alignment;
        }
        tmp.fontSize = 18;
        tmp.color = new Color(0.42f, 0.46f, 0.56f, 0.72f);
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.raycastTarget = false;
        tmp.text = "Oda kodu (K7M2)";
        roomCodeInput.placeholder = tmp;
    }

    /// <summary>
    /// The icon is found by the child name "Icon", otherwise the first Image in the children that
    /// is not the button's own background. Only when both fail is a 26 by 26 centred Image created.
    /// </summary>
    private void EnsureMusicButtonIcon()
    {
        if (musicButton == null) return;

        if (musicButtonIcon == null)
        {
            var iconChild = musicButton.transform.Find("Icon");
            if (iconChild != null)
            {
                musicButtonIcon = iconChild.GetComponent<Image>();
            }
            else
            {
                foreach (var img in musicButton.GetComponentsInChildren<Image>(true))
                {
                    if (img.gameObject == musicButton.gameObject) continue;
                    musicButtonIcon = img;
                    break;
                }
            }
        }

        if (musicButtonIcon == null)
        {
            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            iconGo.transform.SetParent(musicButton.transform, false);
            var iconRt = iconGo.GetComponent<RectTransform>();
            iconRt.anchorMin = new Vector2(0.5f, 0.5f);
            iconRt.anchorMax = new Vector2(0.5f, 0.5f);
            iconRt.pivot = new Vector2(0.5f, 0.5f);
            iconRt.anchoredPosition = Vector2.zero;
            iconRt.sizeDelta = new Vector2(26f, 26f);
            musicButtonIcon = iconGo.GetComponent<Image>();
            musicButtonIcon.preserveAspect = true;
            musicButtonIcon.raycastTarget = false;
        }

        var btnRt = musicButton.GetComponent<RectTransform>();
        var btnLayoutEl = musicButton.GetComponent<LayoutElement>();
        // A button wider than 60 px is shrunk to 48 for icon-only use. Its height is kept, or set
        // to 44 when zero. Example: 160 by 40 becomes 48 by 40.
        if (btnLayoutEl != null && btnLayoutEl.preferredWidth > 60f)
            btnLayoutEl.preferredWidth = 48f;
        if (btnRt != null && btnRt.sizeDelta.x > 60f)
            btnRt.sizeDelta = new Vector2(48f, btnRt.sizeDelta.y > 0 ? btnRt.sizeDelta.y : 44f);

        // Sprites left empty in the inspector fall back to Resources. If those are also absent,
        // RefreshMusicButton keeps whatever sprite is already set.
        if (musicOnSprite == null)
            musicOnSprite = Resources.Load<Sprite>("UI/Pictoicon_Music");
        if (musicOffSprite == null)
            musicOffSprite = Resources.Load<Sprite>("UI/Pictoicon_Music_Off");
    }

    /// <summary>
    /// A Button only receives clicks when an enabled graphic accepts raycasts. Nothing changes when
    /// the target graphic already does.
    /// </summary>
    private void EnsureUserBoxClickable()
    {
        if (userBoxButton == null) return;
        var targetGraphic = userBoxButton.targetGraphic;
        if (targetGraphic != null && targetGraphic.enabled && targetGraphic.raycastTarget)
            return;

        // An existing HitArea image is re-enabled and made a raycast target before a new one is
        // considered.
        Transform hitTr = userBoxButton.transform.Find("HitArea");
        if (hitTr != null)
        {
            var hitImg = hitTr.GetComponent<Image>();
            if (hitImg != null)
            {
                hitImg.enabled = true;
                hitImg.raycastTarget = true;
                return;
            }
        }

        // The new hit area is a fully transparent Image stretched over the button: alpha 0 draws
        // nothing but still accepts raycasts, and a hit on a child is handled by the parent
        // Button. ignoreLayout keeps it out of any layout group.
        var hitGo = new GameObject("HitArea", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement))
        {
            layer = userBoxButton.gameObject.layer
        };
        hitGo.transform.SetParent(userBoxButton.transform, false);
        hitGo.transform.SetAsFirstSibling();
        var rt = hitGo.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;

        var img = hitGo.GetComponent<Image>();
        img.color = new Color(0,0,0,0);
        img.raycastTarget = true;

        var le = hitGo.GetComponent<LayoutElement>();
        le.ignoreLayout = true;
    }

    private void RaisePanel(GameObject panel)
    {
        // SetAsLastSibling calls made later draw on top among siblings of the same parent. The
        // final order is menu background, panel, user box, session buttons, profile, then confirm.
        if (panel == menuPanel || panel == lobbyPanel)
        {
            if (menuBg != null && menuBg.activeSelf)
                menuBg.transform.SetAsLastSibling();
        }

        if (panel != null)
            panel.transform.SetAsLastSibling();

        
        if (userBoxButton != null && userBoxButton.gameObject.activeSelf)
            userBoxButton.transform.SetAsLastSibling();
        if (sessionButtonsRoot != null)
            sessionButtonsRoot.transform.SetAsLastSibling();
        if (profilePanel != null && profilePanel.activeSelf)
            profilePanel.transform.SetAsLastSibling();

        
        if (confirmPanel != null && confirmPanel.activeSelf)
            confirmPanel.transform.SetAsLastSibling();
    }

    /// <summary>
    /// The label and icon are redrawn from GameAudio's state after the toggle, not flipped locally,
    /// so they match even when GameAudio is missing.
    /// </summary>
    private void OnMusicClicked()
    {
        if (GameAudio.Instance != null)
            GameAudio.Instance.ToggleMusic();
        RefreshMusicButton();
    }

    private void RefreshMusicButton()
    {
        if (musicButton == null) return;
        // A missing GameAudio counts as music on. The text label is always hidden, so the button
        // is icon-only.
        bool on = GameAudio.Instance == null || GameAudio.Instance.MusicOn;
        if (musicButtonLabel != null)
        {
            musicButtonLabel.text = "";
            musicButtonLabel.gameObject.SetActive(false);
        }
        if (musicButtonIcon == null)
            EnsureMusicButtonIcon();
        if (musicButtonIcon != null)
        {
            // A sprite is swapped only when the one for that state is assigned. The off state also
            // dims the icon to 65 percent alpha.
            if (on && musicOnSprite != null) musicButtonIcon.sprite = musicOnSprite;
            else if (!on && musicOffSprite != null) musicButtonIcon.sprite = musicOffSprite;
            musicButtonIcon.gameObject.SetActive(true);
            musicButtonIcon.color = on ? Color.white : new Color(1f, 1f, 1f, 0.65f);
        }
        var bgImg = musicButton.GetComponent<Image>();
        if (bgImg != null)
        {
            if (on && musicButtonOnBg != null) bgImg.sprite = musicButtonOnBg;
            else if (!on && musicButtonOffBg != null) bgImg.sprite = musicButtonOffBg;
            bgImg.color = Color.white;
        }
    }

    private void EnsureVoiceControls()
    {
        // Mic sprites left empty in the inspector fall back to Resources, in the same way as the
        // music button's sprites.
        if (micOnSprite == null)
            micOnSprite = Resources.Load<Sprite>("UI/Pictoicon_Mic");
        if (micOffSprite == null)
            micOffSprite = Resources.Load<Sprite>("UI/Pictoicon_Mic_Off");

        // A missing mic button is a clone of the music button under the same parent, placed first
        // among its siblings. Its Icon child becomes the mic icon and its text is blanked and
        // hidden.
        if (micButton == null && musicButton != null)
        {
            var go = Object.Instantiate(musicButton.gameObject, musicButton.transform.parent);
            go.name = "MicToggle";
            go.transform.SetSiblingIndex(0);
            micButton = go.GetComponent<Button>();

            var icon = go.transform.Find("Icon");
            if (icon != null) micButtonIcon = icon.GetComponent<Image>();

            var tmp = go.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null)
            {
                tmp.text = "";
                tmp.gameObject.SetActive(false);
            }
        }

        // A missing mode button is also a music-button clone, but shows text instead of an icon.
        // If the clone has no text, a stretched label with 4 by 2 px insets is created and given
        // the exit button's font.
        if (micModeButton == null && musicButton != null)
        {
            var go = Object.Instantiate(musicButton.gameObject, musicButton.transform.parent);
            go.name = "MicModeToggle";
            go.transform.SetSiblingIndex(0);
            micModeButton = go.GetComponent<Button>();

            var icon = go.transform.Find("Icon");
            if (icon != null) icon.gameObject.SetActive(false);

            micModeLabel = go.GetComponentInChildren<TMP_Text>(true);
            if (micModeLabel == null)
            {
                var labelGo = new GameObject("Text (TMP)",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(TextMeshProUGUI));
                labelGo.transform.SetParent(go.transform, false);
                var rt = labelGo.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = new Vector2(4f, 2f);
                rt.offsetMax = new Vector2(-4f, -2f);
                micModeLabel = labelGo.GetComponent<TextMeshProUGUI>();
                micModeLabel.raycastTarget = false;

                if (exitToLobbyButton != null)
                {
                    var exitTmp = exitToLobbyButton.GetComponentInChildren<TMP_Text>(true);
                    if (exitTmp != null && exitTmp.font != null)
                        micModeLabel.font = exitTmp.font;
                }
            }

            if (micModeLabel != null)
            {
                micModeLabel.gameObject.SetActive(true);
                micModeLabel.fontSize = 15;
                micModeLabel.alignment = TextAlignmentOptions.Center;
                micModeLabel.color = Color.white;
                micModeLabel.text = "AÇIK";
            }

            // The mode button is widened to 56 px so its text fits, with the height kept or set to
            // 44.
            var buttonRt = go.GetComponent<RectTransform>();
            if (buttonRt != null) buttonRt.sizeDelta = new Vector2(56f, buttonRt.sizeDelta.y > 0 ? buttonRt.sizeDelta.y : 44f);
            var le = go.GetComponent<LayoutElement>();
            if (le != null) le.preferredWidth = 56f;
        }

        // The session bar is widened to at least 460 px, so the two extra buttons fit next to the
        // existing ones.
        if (sessionButtonsRoot != null)
        {
            var sessionRt = sessionButtonsRoot.GetComponent<RectTransform>();
            if (sessionRt != null && sessionRt.sizeDelta.x < 460f)
                sessionRt.sizeDelta = new Vector2(460f, sessionRt.sizeDelta.y);
        }

        // Listeners are cleared before adding, so repeated calls leave exactly one handler on each
        // button.
        if (micButton != null)
        {
            micButton.onClick.RemoveAllListeners();
            micButton.onClick.AddListener(OnMicClicked);
        }

        if (micModeButton != null)
        {
            micModeButton.onClick.RemoveAllListeners();
            micModeButton.onClick.AddListener(OnMicModeClicked);
        }
    }

    /// <summary>
    /// Does nothing when already bound to the same instance. Switching to a new instance
    /// unsubscribes the old one first, so handlers are never attached twice.
    /// </summary>
    private void EnsureVoiceSubscription()
    {
        var vm = VoiceManager.Instance;
        if (vm == null || _boundVoice == vm) return;

        UnbindVoiceSubscription();
        _boundVoice = vm;
        _boundVoice.ConnectionStateChanged += OnVoiceStateChanged;
        _boundVoice.EffectiveTransmitChanged += OnVoiceStateChanged;
        _boundVoice.ActiveSpeakersChanged += OnVoiceSpeakersChanged;
    }

    /// <summary>
    /// Events are detached from the stored instance, not from VoiceManager.Instance, which may
    /// already point elsewhere.
    /// </summary>
    private void UnbindVoiceSubscription()
    {
        if (_boundVoice == null) return;
        _boundVoice.ConnectionStateChanged -= OnVoiceStateChanged;
        _boundVoice.EffectiveTransmitChanged -= OnVoiceStateChanged;
        _boundVoice.ActiveSpeakersChanged -= OnVoiceSpeakersChanged;
        _boundVoice = null;
    }

    /// <summary>
    /// Both connection and transmit changes only need a full redraw of the controls, so the bool
    /// argument is ignored.
    /// </summary>
    private void OnVoiceStateChanged(bool _)
    {
        RefreshVoiceControls();
    }

    private void OnVoiceSpeakersChanged(IReadOnlyCollection<string> _)
    {
        RefreshSpeakingIndicators();
    }

    /// <summary>
    /// The redraw reads VoiceManager's state after the toggle instead of assuming the new value.
    /// </summary>
    private void OnMicClicked()
    {
        if (VoiceManager.Instance != null)
            VoiceManager.Instance.ToggleMuted();

        RefreshVoiceControls();
    }

    private void OnMicModeClicked()
    {
        var vm = VoiceManager.Instance;
        if (vm == null) return;

        // Flips between the two modes. Any mode other than OpenMic switches to OpenMic.
        var next = vm.MicMode == VoiceMicMode.OpenMic
            ? VoiceMicMode.PushToTalk
            : VoiceMicMode.OpenMic;

        vm.SetMicMode(next);
        RefreshVoiceControls();
    }

    public void RefreshVoiceControls()
    {
        var vm = VoiceManager.Instance;
        // Controls show only while connected or connecting and allowed to publish, so a
        // listen-only spectator sees no mic buttons.
        var showControls = vm != null && (vm.IsConnected || vm.IsConnecting) && vm.CanPublish;

        if (micButton != null)
        {
            micButton.gameObject.SetActive(showControls);
            if (showControls)
            {
                bool muted = vm.UserMuted;
                bool live = vm.IsTransmitting;
                if (micButtonIcon != null)
                {
                    // The muted state uses the off sprite, the off background, a 70 percent icon
                    // alpha and a red tint. Unmuted is green while transmitting and blue
                    // otherwise, for example in push-to-talk with the key not held.
                    if (muted && micOffSprite != null) micButtonIcon.sprite = micOffSprite;
                    else if (!muted && micOnSprite != null) micButtonIcon.sprite = micOnSprite;
                    micButtonIcon.gameObject.SetActive(true);
                    micButtonIcon.color = muted ? new Color(1f, 1f, 1f, 0.7f) : Color.white;
                }
                var bgImg = micButton.GetComponent<Image>();
                if (bgImg != null)
                {
                    if (muted && musicButtonOffBg != null) bgImg.sprite = musicButtonOffBg;
                    else if (!muted && musicButtonOnBg != null) bgImg.sprite = musicButtonOnBg;
                    bgImg.color = muted ? MicMutedBgColor : (live ? MicLiveBgColor : MicPttIdleBgColor);
                }
            }
        }

        if (micModeButton != null)
        {
            micModeButton.gameObject.SetActive(showControls);
            if (showControls)
            {
                // Push-to-talk shows "[V]" on the off background with a blue tint, and open mic
                // shows "AÇIK" on the on background with a white tint.
                bool isPtt = vm.MicMode == VoiceMicMode.PushToTalk;
                if (micModeLabel != null)
                {
                    micModeLabel.text = isPtt ? "[V]" : "AÇIK";
                }
                var bgImg = micModeButton.GetComponent<Image>();
                if (bgImg != null)
                {
                    if (isPtt && musicButtonOffBg != null) bgImg.sprite = musicButtonOffBg;
                    else if (!isPtt && musicButtonOnBg != null) bgImg.sprite = musicButtonOnBg;
                    bgImg.color = isPtt ? MicPttIdleBgColor : Color.white;
                }
            }
        }

        RefreshSpeakingIndicators();
    }

    /// <summary>
    /// Labels are matched through the stored identities, so a label that carries the local-player
    /// suffix still matches its speaker. Both loops stop at the shorter of the label array and the
    /// identity array.
    /// </summary>
    private void RefreshSpeakingIndicators()
    {
        var vm = VoiceManager.Instance;

        if (lobbyNameLabels != null)
        {
            for (int i = 0; i < lobbyNameLabels.Length && i < _lobbySlotNames.Length; i++)
            {
                if (lobbyNameLabels[i] == null) continue;
                bool speaking = vm != null && vm.IsParticipantSpeaking(_lobbySlotNames[i]);
                lobbyNameLabels[i].color = speaking ? SpeakingTextColor : Color.white;
            }
        }

        if (scorePlayerLabels != null)
        {
            for (int i = 0; i < scorePlayerLabels.Length && i < _scoreRowNames.Length; i++)
            {
                if (scorePlayerLabels[i] == null) continue;
                bool speaking = vm != null && vm.IsParticipantSpeaking(_scoreRowNames[i]);
                scorePlayerLabels[i].color = speaking ? SpeakingTextColor : Color.white;
            }
        }
    }

    /// <summary>
    /// Returns "" for an empty name or the dash placeholder. Otherwise it cuts at the first ordinal
    /// match of two spaces plus "&lt;&lt; sen" and trims. Example: "Player1  &lt;&lt; sen" gives
    /// "Player1", and "Player1" stays "Player1".
    /// </summary>
    public static string ExtractPlayerIdentity(string displayName)
    {
        if (string.IsNullOrEmpty(displayName) || displayName == "—") return "";

        int meNameIdx = displayName.IndexOf("  << sen", System.StringComparison.Ordinal);
        return (meNameIdx >= 0 ? displayName.Substring(0, meNameIdx) : displayName).Trim();
    }

    public void SetMenuStatus(string text)
    {
        if (menuStatusLabel != null) menuStatusLabel.text = text ?? "";
    }

    /// <summary>
    /// Also reaches every series row built so far, so the whole list can be locked while a request
    /// is running.
    /// </summary>
    public void SetMenuInteractable(bool on)
    {
        if (roomCodeInput != null) roomCodeInput.interactable = on;
        if (joinCodeButton != null) joinCodeButton.interactable = on;
        if (watchCodeButton != null) watchCodeButton.interactable = on;
        for (int i = 0; i < _seriesRows.Count; i++)
            if (_seriesRows[i] != null) _seriesRows[i].SetInteractable(on);
    }

    /// <summary>Seri listesi modunda kod kutusu/buton gizli kalsın diye.</summary>
    public void SetCodeJoinVisible(bool on, bool showWatchCode = false)
    {
        // The watch-code button is created lazily, only when both flags are true. Otherwise any
        // existing one is hidden.
        if (roomCodeInput != null) roomCodeInput.gameObject.SetActive(on);
        if (joinCodeButton != null) joinCodeButton.gameObject.SetActive(on);
        if (on && showWatchCode)
            EnsureWatchCodeButton();
        if (watchCodeButton != null)
            watchCodeButton.gameObject.SetActive(on && showWatchCode);
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame, but the list is cleared at once, so rows added
    /// right afterwards are tracked on their own.
    /// </summary>
    public void ClearSeriesRows()
    {
        for (int i = 0; i < _seriesRows.Count; i++)
            if (_seriesRows[i] != null) Destroy(_seriesRows[i].gameObject);
        _seriesRows.Clear();
    }

    public void AddSeriesRow(string seriesId, string seriesName, System.Action<string> onJoin, bool canJoin, bool showWatch, System.Action<string> onWatch, System.Action<string> onOpen, bool canOpen, string statusText = "")
    {
        // Nothing happens without a template and a list root. The clone is activated, so the
        // template itself can stay inactive in the scene.
        if (seriesRowTemplate == null || seriesListRoot == null) return;
        EnsureSeriesScroll();
        var row = Instantiate(seriesRowTemplate, seriesListRoot);
        row.gameObject.SetActive(true);
        row.Bind(seriesId, seriesName, onJoin, canJoin, showWatch, onWatch, onOpen, canOpen, statusText);
        _seriesRows.Add(row);
    }

    private void EnsureSeriesScroll()
    {
        // Skipped when the wrapper already exists or the list already sits inside a ScrollRect. A
        // root that is not a RectTransform or has no parent is left alone.
        if (seriesListRoot == null || _seriesScrollViewport != null) return;
        if (seriesListRoot.GetComponentInParent<ScrollRect>() != null) return;
        var content = seriesListRoot as RectTransform;
        if (content == null || content.parent == null) return;

        // The new SeriesScroll object takes the list's place, with its sibling index, anchors,
        // pivot and position, at a fixed 720 by 380 px. RectMask2D clips rows outside that area.
        var scrollGo = new GameObject("SeriesScroll", typeof(RectTransform), typeof(RectMask2D), typeof(ScrollRect));
        scrollGo.layer = seriesListRoot.gameObject.layer;
        scrollGo.transform.SetParent(content.parent, false);
        scrollGo.transform.SetSiblingIndex(content.GetSiblingIndex());

        _seriesScrollViewport = scrollGo.GetComponent<RectTransform>();
        _seriesScrollViewport.anchorMin = content.anchorMin;
        _seriesScrollViewport.anchorMax = content.anchorMax;
        _seriesScrollViewport.pivot = content.pivot;
        _seriesScrollViewport.anchoredPosition = content.anchoredPosition;
        _seriesScrollViewport.sizeDelta = new Vector2(720f, 380f);

        // The content is moved into the wrapper and anchored top-centre at zero offset, so rows
        // start at the top and extend downward.
        content.SetParent(_seriesScrollViewport, false);
        content.anchorMin = new Vector2(0.5f, 1f);
        content.anchorMax = new Vector2(0.5f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;

        // Vertical-only, clamped scrolling, with the wrapper itself used as the viewport.
        var scroll = scrollGo.GetComponent<ScrollRect>();
        scroll.viewport = _seriesScrollViewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 32f;
    }

    public string GetRoomCodeInput()
    {
        return roomCodeInput != null ? roomCodeInput.text.Trim() : "";
    }

    /// <summary>
    /// The button and the field's submit event call the same callback. A null callback clears both
    /// and leaves joining by code unbound.
    /// </summary>
    public void BindCodeJoin(System.Action onJoinCode)
    {
        if (joinCodeButton != null)
        {
            joinCodeButton.onClick.RemoveAllListeners();
            if (onJoinCode != null) joinCodeButton.onClick.AddListener(() => onJoinCode());
        }
        if (roomCodeInput != null)
        {
            roomCodeInput.onSubmit.RemoveAllListeners();
            if (onJoinCode != null)
                roomCodeInput.onSubmit.AddListener(_ => onJoinCode());
        }
    }

    public void BindCodeWatch(System.Action onWatchCode)
    {
        // The callback is stored before the null check, so a button cloned later by
        // EnsureWatchCodeButton still gets it.
        _onWatchCode = onWatchCode;
        if (watchCodeButton == null) return;
        watchCodeButton.onClick.RemoveAllListeners();
        if (_onWatchCode != null)
            watchCodeButton.onClick.AddListener(() => _onWatchCode());
    }

    private void EnsureWatchCodeButton()
    {
        // Built only when no watch button exists and a join button can be cloned.
        if (watchCodeButton != null || joinCodeButton == null) return;

        var go = Instantiate(joinCodeButton.gameObject, joinCodeButton.transform.parent);
        go.name = "WatchCodeButton";

        var src = joinCodeButton.GetComponent<RectTransform>();
        var dst = go.GetComponent<RectTransform>();
        if (src != null && dst != null)
        {
            dst.anchorMin = src.anchorMin;
            dst.anchorMax = src.anchorMax;
            dst.pivot = src.pivot;
            float w = src.sizeDelta.x;
            dst.sizeDelta = src.sizeDelta;
            // Placed to the right of the join button with a 10 px gap: x = join x + join width +
            // 10. Example: join at x 100 with width 160 gives 270.
            dst.anchoredPosition = new Vector2(
                src.anchoredPosition.x + w + 10f,
                src.anchoredPosition.y);
        }

        // A red tint and new text set it apart from the join button it was copied from.
        var img = go.GetComponent<Image>();
        if (img != null) img.color = new Color(0.82f, 0.22f, 0.24f, 1f);

        var tmp = go.GetComponentInChildren<TMP_Text>(true);
        if (tmp != null) tmp.text = "Kodu izle";

        watchCodeButton = go.GetComponent<Button>();
        // Wired only when BindCodeWatch has already stored a callback. Otherwise the clone has no
        // runtime listener from this code.
        if (watchCodeButton != null && _onWatchCode != null)
        {
            watchCodeButton.onClick.RemoveAllListeners();
            watchCodeButton.onClick.AddListener(() => _onWatchCode());
        }
    }

    public void SetLobbyTitle(string text)
    {
        if (lobbyTitleLabel != null) lobbyTitleLabel.text = text ?? "";
    }

    public void SetLobbyCode(string text)
    {
        // An empty code hides the label, so no blank line is left in the lobby header.
        if (lobbyCodeLabel == null) return;
        bool has = !string.IsNullOrEmpty(text);
        lobbyCodeLabel.text = has ? text : "";
        lobbyCodeLabel.gameObject.SetActive(has);
    }

    public void SetLobbyInfo(string text)
    {
        if (lobbyInfoLabel == null) return;
        bool has = !string.IsNullOrEmpty(text);
        lobbyInfoLabel.text = has ? text : "";
        lobbyInfoLabel.gameObject.SetActive(has);
    }

    /// <summary>
    /// The slot object is activated even when the seat is empty, so empty seats stay visible. The
    /// ready button shows only on the occupied seat of the local player.
    /// </summary>
    public void SetLobbySlot(int index, string playerName, bool occupied, bool isLocal)
    {
        if (lobbySlots != null && index < lobbySlots.Length && lobbySlots[index] != null)
            lobbySlots[index].SetActive(true);
        if (lobbyNameLabels != null && index < lobbyNameLabels.Length && lobbyNameLabels[index] != null)
            lobbyNameLabels[index].text = playerName;
        // An empty seat stores "" as its identity, so the voice indicator cannot light that label.
        if (index >= 0 && index < _lobbySlotNames.Length)
            _lobbySlotNames[index] = occupied ? ExtractPlayerIdentity(playerName) : "";
        if (lobbyReadyButtons != null && index < lobbyReadyButtons.Length && lobbyReadyButtons[index] != null)
            lobbyReadyButtons[index].gameObject.SetActive(occupied && isLocal);
        RefreshSpeakingIndicators();
    }

    /// <summary>
    /// Only an active TMP_Text under the button is found, because GetComponentInChildren is called
    /// without including inactive objects.
    /// </summary>
    public void SetReadyButtonLabel(int index, string text)
    {
        if (lobbyReadyButtons == null || index >= lobbyReadyButtons.Length || lobbyReadyButtons[index] == null) return;
        var tmp = lobbyReadyButtons[index].GetComponentInChildren<TMP_Text>();
        if (tmp != null) tmp.text = text;
    }

    public void SetReadyButtonInteractable(int index, bool on)
    {
        if (lobbyReadyButtons == null || index >= lobbyReadyButtons.Length || lobbyReadyButtons[index] == null) return;
        lobbyReadyButtons[index].interactable = on;
    }

    public void SetStartVisible(bool on)
    {
        if (startButton != null) startButton.gameObject.SetActive(on);
    }

    public void SetStartInteractable(bool on)
    {
        if (startButton != null) startButton.interactable = on;
    }

    public void SetTime(string text)
    {
        if (timeLabel != null) timeLabel.text = text;
    }

    /// <summary>
    /// Converts the number to text and goes through the string overload, so the label always gets
    /// the "Sen: " prefix.
    /// </summary>
    public void SetOwnScore(int score) => SetOwnScore(score.ToString());

    public void SetOwnScore(string score)
    {
        if (ownScoreLabel != null) ownScoreLabel.text = "Sen: " + score;
    }

    /// <summary>
    /// Integer overload that converts the score to text and passes the leader flag through
    /// unchanged.
    /// </summary>
    public void SetScoreRow(int index, string player, int score, bool visible, bool isLeader = false)
        => SetScoreRow(index, player, score.ToString(), visible, isLeader);

    public void SetScoreRow(int index, string player, string score, bool visible, bool isLeader = false)
    {
        if (scoreRows != null && index < scoreRows.Length && scoreRows[index] != null)
            scoreRows[index].SetActive(visible);
        // A hidden row stores "" as its identity and loses its leader icon. Its labels keep their
        // old text, because only visible rows are written.
        if (index >= 0 && index < _scoreRowNames.Length)
            _scoreRowNames[index] = visible ? ExtractPlayerIdentity(player) : "";
        SetScoreKing(index, visible && isLeader);
        if (!visible)
        {
            RefreshSpeakingIndicators();
            return;
        }
        if (scorePlayerLabels != null && index < scorePlayerLabels.Length && scorePlayerLabels[index] != null)
            scorePlayerLabels[index].text = player;
        if (scoreValueLabels != null && index < scoreValueLabels.Length && scoreValueLabels[index] != null)
            scoreValueLabels[index].text = score;
        RefreshSpeakingIndicators();
    }

    /// <summary>
    /// The assigned icon is used first, otherwise the row's "king" child. SetActive is called only
    /// when the state actually changes.
    /// </summary>
    private void SetScoreKing(int index, bool on)
    {
        GameObject target = null;
        if (scoreKingIcons != null && index >= 0 && index < scoreKingIcons.Length)
            target = scoreKingIcons[index];
        if (target == null && scoreRows != null && index >= 0 && index < scoreRows.Length && scoreRows[index] != null)
        {
            var t = scoreRows[index].transform.Find("king");
            if (t != null) target = t.gameObject;
        }
        if (target != null && target.activeSelf != on)
            target.SetActive(on);
    }

    /// <summary>
    /// Hidden rows keep their old text. The labels are written only when the row is visible.
    /// </summary>
    public void SetResultRow(int index, string rank, string player, string candy, string points, bool visible)
    {
        if (resultRows != null && index < resultRows.Length && resultRows[index] != null)
            resultRows[index].SetActive(visible);
        if (!visible) return;

        if (resultRankLabels != null && index < resultRankLabels.Length && resultRankLabels[index] != null)
            resultRankLabels[index].text = rank;
        if (resultPlayerLabels != null && index < resultPlayerLabels.Length && resultPlayerLabels[index] != null)
            resultPlayerLabels[index].text = player;
        if (resultCandyLabels != null && index < resultCandyLabels.Length && resultCandyLabels[index] != null)
            resultCandyLabels[index].text = candy;
        if (resultPointsLabels != null && index < resultPointsLabels.Length && resultPointsLabels[index] != null)
            resultPointsLabels[index].text = points;
    }

    /// <summary>Prefab'da kalan boş satırları sakla.</summary>
    public void HideUnusedScoreRows(int used)
    {
        // Hides rows from index used up to the end. Example: used 3 with 8 rows hides rows 3 to 7,
        // and used 0 hides them all.
        if (scoreRows == null) return;
        for (int i = used; i < scoreRows.Length; i++)
            SetScoreRow(i, "", 0, false);
    }

    /// <summary>Sonuç ekranında prefab artıklarını gizle.</summary>
    public void HideUnusedResultRows(int used)
    {
        // Same loop for the results table. A used value at or above the row count hides nothing.
        if (resultRows == null) return;
        for (int i = used; i < resultRows.Length; i++)
            SetResultRow(i, "", "", "", "", false);
    }

    public void ShowUpdate(string text)
    {
        HideWatch();
        SetPanel(authPanel, false);
        SetPanel(menuPanel, false);
        SetPanel(lobbyPanel, false);
        SetPanel(roundPanel, false);
        SetPanel(resultsPanel, false);
        // Only the quit button is offered on this screen, and the account chrome is hidden.
        SetSessionButtons(false, true);
        HideAuthAccountChrome();

        // Dedicated panel varsa onu, yoksa intro overlay'ini güncelleme ekranı olarak kullan.
        if (updateRoot != null)
        {
            // With a dedicated update panel, the intro is hidden and the panel and session buttons
            // are raised above everything else.
            HideIntro();
            updateRoot.SetActive(true);
            updateRoot.transform.SetAsLastSibling();
            if (sessionButtonsRoot != null) sessionButtonsRoot.transform.SetAsLastSibling();
            if (updateLabel != null) updateLabel.text = text ?? "";
        }
        else
        {
            // Without one, the intro overlay is reused: the picture is cleared to a dark tint, and
            // the count label shows the message at size 48 with wrapping. ShowIntro later sets
            // size 220 and no-wrap back.
            if (introRoot != null) { introRoot.SetActive(true); introRoot.transform.SetAsLastSibling(); }
            if (sessionButtonsRoot != null) sessionButtonsRoot.transform.SetAsLastSibling();
            if (introShotGroup != null) introShotGroup.alpha = 1f;
            if (introShot != null)
            {
                introShot.texture = null;
                introShot.color = new Color(0.08f, 0.06f, 0.1f, 1f);
            }
            if (introCountLabel != null)
            {
                introCountLabel.gameObject.SetActive(true);
                introCountLabel.text = text ?? "";
                introCountLabel.fontSize = 48;
                introCountLabel.textWrappingMode = TextWrappingModes.Normal;
            }
        }
    }
    public void HideUpdate()
    {
        if (updateRoot != null) updateRoot.SetActive(false);
    }

    /// <summary>
    /// Every main panel and the watch and update overlays are closed before the intro is raised.
    /// Counting starts the label at "5", otherwise the label is hidden.
    /// </summary>
    public void ShowIntro(string mapId, bool counting)
    {
        HideWatch();
        HideUpdate();
        SetPanel(authPanel, false);
        SetPanel(menuPanel, false);
        SetPanel(lobbyPanel, false);
        SetPanel(roundPanel, false);
        SetPanel(resultsPanel, false);
        if (introRoot != null) { introRoot.SetActive(true); introRoot.transform.SetAsLastSibling(); }
        if (introShotGroup != null) introShotGroup.alpha = 1f;
        if (introShot != null) introShot.color = Color.white;
        if (introCountLabel != null)
        {
            introCountLabel.gameObject.SetActive(counting);
            introCountLabel.text = counting ? "5" : "";
            introCountLabel.fontSize = 220;
            introCountLabel.textWrappingMode = TextWrappingModes.NoWrap;
        }

        // The active id is set before the load starts, so every async path can check whether this
        // intro is still the one on screen.
        _activeIntroMapId = mapId ?? "";
        LoadIntroShot(mapId, true);
    }

    public void PreloadIntroShot(string mapId)
    {
        // Skips ids that are already cached or known to be missing. Otherwise it loads without
        // touching the view, so ShowIntro later finds the texture in the cache.
        if (string.IsNullOrEmpty(mapId) || _shotCache.ContainsKey(mapId) || _missingShots.Contains(mapId))
            return;
        LoadIntroShot(mapId, false);
    }

    /// <summary>
    /// The root is re-activated in case something hid it during the countdown. A number of zero or
    /// less blanks the label.
    /// </summary>
    public void TickIntro(int number, float elapsed)
    {
        if (introRoot != null && !introRoot.activeSelf) introRoot.SetActive(true);

        if (introCountLabel != null)
            introCountLabel.text = number > 0 ? number.ToString() : "";

        // 1.0–1.5s arası görsel solar, 1.5s'den sonra tamamen gizli.
        float alpha = 1f;
        // Full opacity until 1.0 s, a linear fade to zero at 1.5 s, then hidden. Example: elapsed
        // 1.25 gives 1 - 0.25 / 0.5 = 0.5.
        if (elapsed >= 1.5f) alpha = 0f;
        else if (elapsed >= 1.0f) alpha = 1f - ((elapsed - 1.0f) / 0.5f);

        if (introShotGroup != null) introShotGroup.alpha = alpha;
    }

    public void HideIntro()
    {
        if (introRoot != null) introRoot.SetActive(false);
    }

    /// <summary>
    /// GameAudio is tried first, then the Addressables clip, then the generated beep. Without an
    /// intro AudioSource nothing plays, not even through GameAudio.
    /// </summary>
    public void PlayBasla()
    {
        if (introAudio == null) return;
        if (GameAudio.Instance != null && GameAudio.Instance.PlaySfx("basla")) return;
        if (_baslaClip != null) introAudio.PlayOneShot(_baslaClip);
        else PlayFallbackBeep();
    }

    private async void LoadIntroShot(string mapId, bool applyToView)
    {
        // An empty id goes straight to the default picture, and even then only when the view is to
        // be updated.
        if (string.IsNullOrEmpty(mapId))
        {
            Debug.LogWarning("GameHud: intro mapId boş, varsayılan sshot kullanılıyor.");
            if (applyToView) await ApplyDefaultIntroShot(mapId);
            return;
        }

        // A cache hit is applied only if this map is still the active intro.
        if (_shotCache.TryGetValue(mapId, out var cached) && cached != null)
        {
            if (applyToView && _activeIntroMapId == mapId)
                ApplyShotTexture(cached);
            return;
        }

        // A known miss skips loading and uses the default picture.
        if (_missingShots.Contains(mapId))
        {
            if (applyToView) await ApplyDefaultIntroShot(mapId);
            return;
        }

        // The Addressables key is "sshot/" followed by the map id. Example: map "forest" uses
        // "sshot/forest".
        string key = "sshot/" + mapId;
        var tex = await LoadAddressableShot(key);
        if (tex != null)
        {
            _shotCache[mapId] = tex;
            if (applyToView && _activeIntroMapId == mapId)
                ApplyShotTexture(tex);
            return;
        }

        // A failed lookup is remembered, so later calls for the same map go directly to the
        // default picture.
        _missingShots.Add(mapId);
        Debug.LogWarning("GameHud: sshot bulunamadı '" + key + "', varsayılan resim kullanılıyor.");
        if (applyToView) await ApplyDefaultIntroShot(mapId);
    }

    private async Task ApplyDefaultIntroShot(string requestedMapId)
    {
        // null is turned into "" the same way ShowIntro stores the active id, so a request for an
        // empty id still matches.
        string expected = requestedMapId ?? "";
        var def = await ResolveDefaultIntroShot();
        // If another intro started while the default was resolving, the result is dropped.
        if (_activeIntroMapId != expected) return;
        if (def != null) ApplyShotTexture(def);
    }

    /// <summary>
    /// Tries, in order, the cache, the inspector texture, a Resources Texture, a Resources Sprite's
    /// texture, a single Addressables attempt, and finally the generated gradient. The first five
    /// store their result in _defaultShotCache.
    /// </summary>
    private async Task<Texture> ResolveDefaultIntroShot()
    {
        if (_defaultShotCache != null) return _defaultShotCache;
        if (defaultIntroShot != null)
        {
            _defaultShotCache = defaultIntroShot;
            return _defaultShotCache;
        }

        var direct = Resources.Load<Texture>("sshot/default");
        if (direct != null)
        {
            _defaultShotCache = direct;
            return _defaultShotCache;
        }

        Sprite sp = Resources.Load<Sprite>("sshot/default");
        if (sp != null && sp.texture != null)
        {
            _defaultShotCache = sp.texture;
            return _defaultShotCache;
        }

        if (!_defaultShotChecked)
        {
            _defaultShotChecked = true;
            var addr = await LoadAddressableShot("sshot/default");
            if (addr != null)
            {
                _defaultShotCache = addr;
                return _defaultShotCache;
            }
        }

        // The generated texture is not put in _defaultShotCache, so each later call repeats the
        // Resources loads before reaching it.
        return GetOrCreateGeneratedDefaultShot();
    }

    /// <summary>
    /// Builds once and reuses a 256 by 144 gradient, a 16:9 ratio. OnDestroy destroys it.
    /// </summary>
    private Texture GetOrCreateGeneratedDefaultShot()
    {
        if (_generatedDefaultShot != null) return _generatedDefaultShot;

        const int w = 256, h = 144;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.name = "DefaultIntroShot";
        tex.wrapMode = TextureWrapMode.Clamp;

        // Koyu gece gradyanı (ay ışığı tarzı) — sshot eksikken daima tutarlı görünüm.
        var cDark = new Color(0.04f, 0.08f, 0.16f, 1f);
        var cMid = new Color(0.09f, 0.21f, 0.40f, 1f);
        var cGlow = new Color(0.16f, 0.42f, 0.72f, 1f);

        var pixels = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            // Texture rows count from the bottom, so v is 0 at the bottom and 1 at the top, and
            // the base colour moves from the dark colour toward the middle one at 75 percent
            // strength at the top.
            float v = y / (float)(h - 1);
            for (int x = 0; x < w; x++)
            {
                float u = x / (float)(w - 1);
                float dx = u - 0.5f, dy = v - 0.5f;
                // Radial glow: 1 at the centre, falling to 0 at a distance of 1 / 1.45 (about
                // 0.69) in UV units. At most 45 percent of the glow colour is blended in. Example:
                // the centre pixel gets the full 45 percent blend.
                float rad = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy) * 1.45f);
                Color c = Color.Lerp(cDark, cMid, v * 0.75f);
                c = Color.Lerp(c, cGlow, rad * 0.45f);
                pixels[y * w + x] = c;
            }
        }

        // Apply without mipmaps, and the texture stays readable.
        tex.SetPixels(pixels);
        tex.Apply(false, false);
        _generatedDefaultShot = tex;
        return _generatedDefaultShot;
    }

    private async Task<Texture> LoadAddressableShot(string key)
    {
        // Returns null at once when MapLoader.Exists reports no such key, before any load is
        // started.
        if (!await MapLoader.Exists(key)) return null;

        var sh = default(AsyncOperationHandle<Sprite>);
        try
        {
            // A Sprite load is tried first. Its texture is returned and the handle is kept, since
            // that texture belongs to the loaded sprite.
            sh = Addressables.LoadAssetAsync<Sprite>(key);
            var sp = await sh.Task;
            if (sp != null && sh.Status == AsyncOperationStatus.Succeeded && sp.texture != null)
            {
                // The Sprite handle is kept because the returned texture belongs to the loaded
                // sprite. Every kept handle is released at destroy.
                _shotHandles.Add(sh);
                return sp.texture;
            }
        }
        catch (System.Exception) { /* try Texture next */ }

        // After a failed or thrown Sprite attempt, the handle is released if it was created, and a
        // Texture load is tried under the same key.
        if (sh.IsValid()) Addressables.Release(sh);

        var th = default(AsyncOperationHandle<Texture>);
        try
        {
            th = Addressables.LoadAssetAsync<Texture>(key);
            var tex = await th.Task;
            if (tex != null && th.Status == AsyncOperationStatus.Succeeded)
            {
                // Kept like the Sprite handle, as the cached texture is the loaded asset itself.
                _shotHandles.Add(th);
                return tex;
            }
        }
        catch (System.Exception) { /* no texture for this key */ }

        // When both attempts fail, the second handle is released too and null is returned, which
        // callers treat as a missing screenshot.
        if (th.IsValid()) Addressables.Release(th);
        return null;
    }

    /// <summary>
    /// Resets the UV rectangle to the full image, so any earlier crop is removed when a new picture
    /// is set.
    /// </summary>
    private void ApplyShotTexture(Texture tex)
    {
        if (introShot == null || tex == null) return;
        introShot.texture = tex;
        introShot.uvRect = new Rect(0f, 0f, 1f, 1f);
        // Tint beyaz (renk yok); resim olduğu gibi görünür.
        introShot.color = Color.white;
    }

    /// <summary>
    /// Releasing the handles frees the textures that _shotCache and the default cache point to, so
    /// this runs only at destroy time. The RawImage is cleared so it does not keep a released
    /// texture.
    /// </summary>
    private void ReleaseIntroShot()
    {
        if (_runtimeShot != null)
        {
            Destroy(_runtimeShot);
            _runtimeShot = null;
        }
        foreach (var handle in _shotHandles)
            if (handle.IsValid()) Addressables.Release(handle);
        _shotHandles.Clear();
        if (introShot != null) introShot.texture = null;
    }

    /// <summary>
    /// Checks that the address exists before loading, so a missing address does not start a load
    /// that would fail. On success the handle is kept so the clip stays loaded.
    /// </summary>
    private async void LoadBaslaClip()
    {
        if (_baslaClip != null) return;
        if (!await AddressExists("basla", typeof(AudioClip))) return;

        var op = Addressables.LoadAssetAsync<AudioClip>("basla");
        var clip = await op.Task;
        if (op.Status == AsyncOperationStatus.Succeeded) _baslaClip = clip;
        else if (op.IsValid()) Addressables.Release(op);
    }

    /// <summary>
    /// The location handle is released in finally on every path, including exceptions, which also
    /// make the result false.
    /// </summary>
    private static async Task<bool> AddressExists(string key, System.Type type)
    {
        var loc = default(AsyncOperationHandle<System.Collections.Generic.IList<UnityEngine.ResourceManagement.ResourceLocations.IResourceLocation>>);
        try
        {
            loc = Addressables.LoadResourceLocationsAsync(key, type);
            var list = await loc.Task;
            return loc.Status == AsyncOperationStatus.Succeeded && list != null && list.Count > 0;
        }
        catch (System.Exception) { return false; }
        finally { if (loc.IsValid()) Addressables.Release(loc); }
    }

    private void PlayFallbackBeep()
    {
        if (_fallbackBeep != null)
        {
            introAudio.PlayOneShot(_fallbackBeep);
            return;
        }
        // 0.35 s of mono audio at 44100 Hz, which is 15435 samples.
        int sampleRate = 44100;
        int samples = (int)(sampleRate * 0.35f);
        // The clip is made on the first call and kept for later ones. It is used only when neither
        // GameAudio nor the Addressables clip played anything.
        var clip = AudioClip.Create("basla-fallback", samples, 1, sampleRate, false);
        float[] data = new float[samples];
        for (int i = 0; i < samples; i++)
        {
            // Envelope: a 20 ms fade-in and a fade-out from 0.28 s to the end, at peak amplitude
            // 0.35. Example: t = 0.01 gives e = 0.5, and t = 0.315 gives e = 0.5.
            float t = i / (float)sampleRate;
            float e = 1f;
            if (t < 0.02f) e = t / 0.02f;
            else if (t > 0.28f) e = Mathf.Clamp01((0.35f - t) / 0.07f);
            // The tone is 660 Hz for the first 0.16 s and 880 Hz after that.
            float freq = t < 0.16f ? 660f : 880f;
            data[i] = e * 0.35f * Mathf.Sin(2f * Mathf.PI * freq * t);
        }
        clip.SetData(data, 0);
        _fallbackBeep = clip;
        introAudio.PlayOneShot(clip);
    }

    // ---------- Tiny helpers ----------
    private void SetPanel(GameObject panel, bool on)
    {
        // The menu background follows the menu and lobby panels: it stays active while either of
        // them is active. It is checked again only when the panel argument is one of those two.
        // Example: hiding the menu while the lobby is on keeps the background.
        if (panel != null) panel.SetActive(on);
        if (menuBg != null)
        {
            if (panel == menuPanel || panel == lobbyPanel)
            {
                bool shouldBeActive = (menuPanel != null && menuPanel.activeSelf) ||
                                      (lobbyPanel != null && lobbyPanel.activeSelf);
                menuBg.SetActive(shouldBeActive);
            }
        }
    }

    /// <summary>
    /// Null-safe activation used for the auth sub-forms.
    /// </summary>
    private static void SetGroup(GameObject g, bool on)
    {
        if (g != null) g.SetActive(on);
    }

    /// <summary>
    /// Null-safe interactable setter used by SetAuthBusy.
    /// </summary>
    private static void SetInputOn(TMP_InputField f, bool on)
    {
        if (f != null) f.interactable = on;
    }

    /// <summary>
    /// Removes earlier runtime listeners first, so each call replaces the binding. A null action
    /// leaves the button with no listener added here.
    /// </summary>
    private static void BindBtn(Button btn, System.Action act)
    {
        if (btn == null) return;
        btn.onClick.RemoveAllListeners();
        if (act != null) btn.onClick.AddListener(() => act());
    }
}
