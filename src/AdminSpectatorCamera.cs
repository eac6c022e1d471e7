/*
 * Takes over the main camera for an admin or spectator view, using a singleton that is created on
 * first use and survives scene loads. FollowBroadcast and FollowPlayer set the mode: slot 0 is
 * free flight that starts from a broadcast marker, and slot above 0 is a Cinemachine follow of a
 * player. LateUpdate applies that mode again every frame. In follow mode it keeps
 * PlayerFollowCamera objects and brains on. In free mode it turns them off and writes its own
 * position, yaw and pitch to Camera.main. Stop or destruction turns followers and brains back on
 * and unlocks the cursor.
 */
using Fusion;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Yönetici izleyici kamerası (oyunu yönetirken veya izleyici olarak girerken):
/// - Varsayılan olarak sahnedeki BroadcastCamera pozundan başlanır.
/// - Oyuncu listesinden oyuncu seçilirse ilgili PlayerFollowCamera kamerasına geçilir.
/// - Serbest gezinme modunda klavye + fare ile sahnede gezilir.
/// </summary>
public class AdminSpectatorCamera : MonoBehaviour
{
    // ------------------------------------------------------------------ tuning

    private const float DefaultMoveSpeed = 12f;
    /// <summary>
    /// Clamp range for the scroll-wheel speed change; the default of 12 lies inside it.
    /// </summary>
    private const float MinMoveSpeed = 2f;
    private const float MaxMoveSpeed = 80f;
    /// <summary>
    /// Shift multiplies the current speed, so the top speed is 80 × 2.5 = 200 units per second.
    /// </summary>
    private const float FastMultiplier = 2.5f;
    /// <summary>
    /// Degrees of turn per unit of mouse delta, so a horizontal delta of 100 turns the view 18
    /// degrees.
    /// </summary>
    private const float LookSensitivity = 0.18f;
    /// <summary>
    /// Pitch stays short of ±90 so the Euler rotation built from yaw and pitch never flips over the
    /// top.
    /// </summary>
    private const float MinPitch = -89f;
    private const float MaxPitch = 89f;

    // ------------------------------------------------------------------ state

    private Transform _broadcast;
    private Transform _player;
    private int _slot;        // 0 = normal izleyici, >0 = o oyuncuyu takip
    /// <summary>
    /// True while this component drives the camera; LateUpdate returns at once when it is false.
    /// </summary>
    private bool _on;
    private float _moveSpeed = DefaultMoveSpeed;

    // Serbest gezinme: mevcut poz (başlangıç = yayın kamerası).
    private bool _poseInit;
    /// <summary>
    /// _snappedBroadcast records that the pose came from the broadcast marker, and _userMoved
    /// records any mouse look or key movement. While both are false, LateUpdate snaps the pose to a
    /// marker that appears later.
    /// </summary>
    private bool _snappedBroadcast;
    private bool _userMoved;
    /// <summary>
    /// Free pose in world space; roll is always zero and yaw is kept within about -180..180.
    /// </summary>
    private Vector3 _pos;
    private float _yaw;
    private float _pitch;

    // Fare ile bakış durumu.
    private bool _looking;
    /// <summary>
    /// Set on the frame the cursor locks, so that frame's mouse delta is skipped and only later
    /// deltas turn the view.
    /// </summary>
    private bool _lookJustStarted;

    /// <summary>
    /// Set in Awake; OnDestroy clears it only if it still points at this object.
    /// </summary>
    public static AdminSpectatorCamera Instance { get; private set; }

    // ------------------------------------------------------------------ API

    public static void FollowBroadcast(bool resetToBroadcast = false)
    {
        var cam = Ensure();
        // The current view is kept only when leaving player follow on an active camera with no
        // reset asked for. At that point followers and brains are already off, so Camera.main
        // still holds the last follow pose.
        bool keepUserView = !resetToBroadcast && cam._on && cam._slot > 0;

        cam.EndLook();
        cam._slot = 0;
        cam._player = null;
        // Apply(true) only sets _on; the rig switch happens in UseBroadcastRig and again on every
        // LateUpdate.
        cam.Apply(true);
        cam._broadcast = BroadcastCamera.FindBest();
        cam.UseBroadcastRig();

        // Oyuncu takibinden dönülürken serbest pozu yeniden başlatma: o anki
        // kameradan devam et. resetToBroadcast=true ise yayın kamerasına snap izinli.
        if (keepUserView && cam.TryInitFreePoseFromMain())
            return;

        // Otherwise the free pose is rebuilt from the marker if one was found, else from
        // Camera.main. If neither exists, it stays uninitialised and LateUpdate retries.
        cam._poseInit = false;
        cam._snappedBroadcast = false;
        cam._userMoved = false;
        cam.InitFreePoseFromBroadcastOrMain();
    }

    public static void FollowPlayer(Transform player, int slot)
    {
        // A null player falls back to the broadcast view without a reset.
        if (player == null)
        {
            FollowBroadcast();
            return;
        }

        var cam = Ensure();
        cam.EndLook();
        // Only a slot above zero keeps follow mode in LateUpdate. A slot of 0 binds the rig once
        // here, and the next frame switches back to free flight.
        cam._slot = slot;
        cam._player = player;
        cam.Apply(true);
        cam.UsePlayerRig(player);
    }

    /// <summary>Kameraları Main rig + izleme kontrolcüsüne geri verir (spectator/lobi/oyun).</summary>
    public static void Stop()
    {
        // Runtime-spawned markers are removed even when no spectator camera exists.
        BroadcastCamera.DestroyStrays();
        if (Instance == null)
            return;
        Instance.EndLook();
        Instance._player = null;
        Instance._broadcast = null;
        Instance._slot = 0;
        Instance._poseInit = false;
        Instance._snappedBroadcast = false;
        Instance._userMoved = false;
        Instance.Apply(false);
    }

    // ------------------------------------------------------------------ lifecycle

    private static AdminSpectatorCamera Ensure()
    {
        // Creates the singleton on first use and keeps its object across scene loads.
        if (Instance != null)
            return Instance;

        var go = new GameObject("AdminSpectatorCamera");
        DontDestroyOnLoad(go);
        return go.AddComponent<AdminSpectatorCamera>();
    }

    private void Awake()
    {
        // A second instance destroys its own GameObject, so only the first registered instance
        // stays.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    private void OnDisable()
    {
        EndLook();
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        // Losing focus releases the cursor lock so the cursor is not left hidden.
        if (!hasFocus)
            EndLook();
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
        // Yıkılırken kamerayı geri ver.
        if (_on)
            Apply(false);
        else
            EndLook();
    }

    /// <summary>
    /// Only turning off has side effects: it unlocks the cursor and turns PlayerFollowCamera
    /// objects and all brains back on. Turning on only sets the flag.
    /// </summary>
    private void Apply(bool on)
    {
        _on = on;
        if (!on)
        {
            EndLook();
            SetPlayerFollowActive(true);
            SetBrainsEnabled(true);
        }
    }

    // ------------------------------------------------------------------ camera

    private void LateUpdate()
    {
        if (!_on)
            return;

        // In follow mode, a destroyed target falls back to the broadcast view. Otherwise the
        // follow rig is switched on again every frame.
        if (_slot > 0)
        {
            if (_player == null)
            {
                FollowBroadcast();
                return;
            }
            UsePlayerRig(_player);
            return;
        }

        // In free mode, followers and brains are switched off every frame so Cinemachine does not
        // overwrite the pose written at the end.
        UseBroadcastRig();
        if (_broadcast == null)
            _broadcast = BroadcastCamera.FindBest();

        // If the pose came from Camera.main and the user has not moved yet, it jumps once to a
        // marker found later.
        if (!_poseInit)
            InitFreePoseFromBroadcastOrMain();
        else if (!_snappedBroadcast && !_userMoved && _broadcast != null)
        {
            SetPose(_broadcast.position, _broadcast.rotation);
            _snappedBroadcast = true;
        }

        if (CanFreeControl())
            TickFreeControl();
        else
            EndLook();

        ApplyPoseToMainCamera();
    }

    /// <summary>Serbest pozu Main kameranın o anki pozundan başlatır.</summary>
    private bool TryInitFreePoseFromMain()
    {
        // Returns false without changing state when there is no main camera. On success it marks
        // the pose as snapped and user-moved, so LateUpdate never pulls it to the marker.
        var main = Camera.main;
        if (main == null)
            return false;

        SetPose(main.transform.position, main.transform.rotation);
        _poseInit = true;
        _snappedBroadcast = true;
        _userMoved = true;
        ApplyPoseToMainCamera();
        return true;
    }

    private void InitFreePoseFromBroadcastOrMain()
    {
        // A pose taken from the marker is final. A pose from Camera.main leaves _snappedBroadcast
        // false so a later marker can replace it.
        if (_broadcast != null)
        {
            SetPose(_broadcast.position, _broadcast.rotation);
            _poseInit = true;
            _snappedBroadcast = true;
            ApplyPoseToMainCamera();
            return;
        }

        var main = Camera.main;
        if (main != null)
        {
            SetPose(main.transform.position, main.transform.rotation);
            _poseInit = true;
            _snappedBroadcast = false;
        }
    }

    private void SetPose(Vector3 pos, Quaternion rot)
    {
        _pos = pos;
        // Roll is dropped. Euler x of 350 becomes pitch -10, and y of 270 becomes yaw -90.
        Vector3 e = rot.eulerAngles;
        _yaw = NormalizeAngle(e.y);
        _pitch = Mathf.Clamp(NormalizeAngle(e.x), MinPitch, MaxPitch);
    }

    private void ApplyPoseToMainCamera()
    {
        // Until a pose exists the main camera is left untouched, rather than moved to the zero
        // pose.
        if (!_poseInit)
            return;
        var main = Camera.main;
        if (main == null)
            return;
        main.transform.SetPositionAndRotation(_pos, Quaternion.Euler(_pitch, _yaw, 0f));
    }

    private bool CanFreeControl()
    {
        // Any false result makes LateUpdate end mouse look. The check also clears a selected
        // button as a side effect.
        if (!Application.isFocused)
            return false;

        // GameManager serbest gezinmeye izin vermiyorsa uçuşu durdur.
        var gm = GameManager.Instance;
        if (gm != null && !gm.IsSpectatorFreeMoveAllowed)
            return false;

        var es = EventSystem.current;
        if (es != null && es.currentSelectedGameObject != null)
        {
            // Yazı alanına yazarken serbest gezinme kapalı.
            if (es.currentSelectedGameObject.GetComponentInParent<TMP_InputField>() != null)
                return false;
            // Butonlardan kalan seçimleri temizle — yoksa WASD UI ile çakışır.
            if (es.currentSelectedGameObject.GetComponent<Selectable>() != null)
                es.SetSelectedGameObject(null);
        }
        return true;
    }

    private void TickFreeControl()
    {
        // Unscaled time keeps flight working when time scale is 0; a zero delta falls back to
        // about one 60 Hz frame.
        float dt = Time.unscaledDeltaTime;
        if (dt <= 0f)
            dt = 0.016f;

        var mouse = Mouse.current;
        if (mouse != null)
        {
            bool rmbDown = mouse.rightButton.wasPressedThisFrame;
            // A right click always starts looking; a left click does only when the pointer is not
            // over UI.
            bool lmbDown = mouse.leftButton.wasPressedThisFrame && !IsPointerOverUi();
            if (!_looking && (rmbDown || lmbDown))
            {
                _looking = true;
                _lookJustStarted = true;
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            if (_looking)
            {
                // Looking continues while either button is held, so switching buttons mid-drag
                // does not stop it.
                bool stillHeld = mouse.rightButton.isPressed || mouse.leftButton.isPressed;
                if (!stillHeld)
                    EndLook();
                else if (_lookJustStarted)
                    _lookJustStarted = false;
                else
                {
                    var delta = mouse.delta.ReadValue();
                    if (delta.sqrMagnitude > 0f)
                    {
                        // Moving the mouse up lowers _pitch, which tilts the view up because
                        // positive Euler x faces down.
                        _yaw = NormalizeAngle(_yaw + delta.x * LookSensitivity);
                        _pitch = Mathf.Clamp(_pitch - delta.y * LookSensitivity, MinPitch, MaxPitch);
                        _userMoved = true;
                    }
                }
            }

            if (!IsPointerOverUi())
            {
                float scrollY = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(scrollY) > 0.01f)
                {
                    // Scroll values of 10 or more are read as 120 per notch, smaller ones as
                    // notches. Each notch scales speed by 1.15, so 12 becomes 13.8 going up or
                    // about 10.43 going down.
                    float steps = Mathf.Abs(scrollY) >= 10f ? scrollY / 120f : scrollY;
                    _moveSpeed = Mathf.Clamp(_moveSpeed * Mathf.Pow(1.15f, steps), MinMoveSpeed, MaxMoveSpeed);
                }
            }
        }
        else
        {
            EndLook();
        }

        var keyboard = Keyboard.current;
        if (keyboard == null)
            return;

        // Each axis is -1, 0 or +1, and opposite keys cancel out.
        float move = 0f;
        if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) move += 1f;
        if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) move -= 1f;
        float strafe = 0f;
        if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) strafe += 1f;
        if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) strafe -= 1f;
        float vertical = 0f;
        if (keyboard.eKey.isPressed || keyboard.spaceKey.isPressed) vertical += 1f;
        if (keyboard.qKey.isPressed || keyboard.leftCtrlKey.isPressed || keyboard.cKey.isPressed) vertical -= 1f;

        // Forward and strafe follow the full look rotation, so W while looking down descends;
        // vertical uses world up.
        var rot = Quaternion.Euler(_pitch, _yaw, 0f);
        Vector3 direction = rot * Vector3.forward * move +
                            rot * Vector3.right * strafe +
                            Vector3.up * vertical;

        if (direction.sqrMagnitude > 0.0001f)
        {
            // Combined keys are normalised: W plus D has length √2 and is scaled to 1, so
            // diagonals are no faster.
            if (direction.sqrMagnitude > 1f)
                direction.Normalize();

            float speed = _moveSpeed;
            if (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed)
                speed *= FastMultiplier;

            // At the default speed with Shift held, one second moves 12 × 2.5 = 30 units.
            _pos += direction * (speed * dt);
            _userMoved = true;
        }
    }

    private void EndLook()
    {
        _looking = false;
        _lookJustStarted = false;
        // The cursor state is written only when it differs.
        if (Cursor.lockState != CursorLockMode.None)
            Cursor.lockState = CursorLockMode.None;
        if (!Cursor.visible)
            Cursor.visible = true;
    }

    private static bool IsPointerOverUi()
    {
        var es = EventSystem.current;
        return es != null && es.IsPointerOverGameObject();
    }

    /// <summary>
    /// Maps into about -180..180: 270 becomes -90, and -540 becomes -180 through the remainder.
    /// </summary>
    private static float NormalizeAngle(float deg)
    {
        deg %= 360f;
        if (deg > 180f) deg -= 360f;
        else if (deg < -180f) deg += 360f;
        return deg;
    }

    private void UseBroadcastRig()
    {
        // Oyuncu takip kameralarını ve Cinemachine brain'lerini kapat; Main kamerayı bu sınıf sürer.
        SetPlayerFollowActive(false);
        SetBrainsEnabled(false);
    }

    private void UsePlayerRig(Transform player)
    {
        // Oyuncu takibinde PlayerFollowCamera ve Cinemachine brain'leri açılır.
        SetPlayerFollowActive(true);
        SetBrainsEnabled(true);

        // Only the first CinemachineCamera found, active or inactive, is bound to the player.
        var cam = FindFirstObjectByType<CinemachineCamera>(FindObjectsInactive.Include);
        if (cam == null)
            return;

        // Kamera pasifse aç ve seçilen oyuncuyu takip ettir.
        if (!cam.gameObject.activeSelf)
            cam.gameObject.SetActive(true);
        cam.Follow = player;
        cam.LookAt = player;
    }

    private static void SetBrainsEnabled(bool on)
    {
        // Brains on inactive objects are included.
        foreach (var brain in FindObjectsByType<CinemachineBrain>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (brain != null)
                brain.enabled = on;
        }
    }

    private static void SetPlayerFollowActive(bool on)
    {
        // Unloaded scenes are skipped; every object under the roots of each loaded scene is
        // checked by exact name.
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            var scene = SceneManager.GetSceneAt(i);
            if (!scene.isLoaded)
                continue;
            foreach (var root in scene.GetRootGameObjects())
                SetNamedActive(root.transform, "PlayerFollowCamera", on);
        }
    }

    private static void SetNamedActive(Transform t, string name, bool on)
    {
        // Recursion continues below a toggled object, so nested objects with the same name are set
        // too.
        if (t.name == name && t.gameObject.activeSelf != on)
            t.gameObject.SetActive(on);
        for (var i = 0; i < t.childCount; i++)
            SetNamedActive(t.GetChild(i), name, on);
    }
}
