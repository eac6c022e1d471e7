/*
 * Simulates and draws one networked minigame player on a Fusion NetworkCharacterController.
 * FixedUpdateNetwork picks a move direction from tick input, a local fallback or the last known
 * direction, then handles coyote time, a ground jump and one mid-air flip jump. It moves the
 * controller and writes the replicated Anim* properties. Render reads those properties from
 * interpolation snapshots when it can, and from current state when it cannot, to rotate the visual
 * during a flip and drive the Animator. The property readers are created in Spawned, and
 * _readersReady stops Render from using them earlier.
 */
using UnityEngine;
using Fusion;

/// <summary>
/// Minigame playerı — tüm sahneler için tek kapsül + Fusion CharacterController.
/// Input: NetworkRunner.ProvideInput → MinigameInputData (Direction + Jump).
/// Collision aynı objede Collider ile.
/// </summary>
public class PlayerMinigame : NetworkBehaviour
{
    /// <summary>
    /// A jump still counts as a ground jump for this many ticks after leaving the ground;
    /// FixedUpdateNetwork refills Coyote on every grounded tick and counts it down in the air.
    /// </summary>
    const int CoyoteTicks = 5;
    // Girdi gecikmesi / ConnectionBad anında son yönü birkaç tik tut.
    private const byte MaxMissingInputTicks = 4;

    private const float JumpAnimLockSeconds = 0.1f; // zıplama hissini yavaşlatmamak için kısa
    private Animator _anim;          // Kid instance'ı üzerindeki Animator (Prefab'da yoksa runtime'da eklenir)

    /// <summary>
    /// Set by TriggerJumpAnim and by remote jump detection in TickKidAnim; until Time.time passes
    /// it, TickKidAnim will not report Grounded, so the Jump trigger is not cancelled straight
    /// away.
    /// </summary>
    private float _jumpAnimLockUntil;  // Bu saniyeye kadar animasyon manuel kontrol edilir (SetBool yanıltılmasını önler)
    [Tooltip("Slot 0–3: Synty Polygon Kids prefab. Boşsa kapsül.")]
    [SerializeField] private GameObject[] _kidPrefabs;

    [Tooltip("Model ayak ofseti. Kök y=1 iken -1 ayakları yere koyar.")]
    [SerializeField] private Vector3 _kidLocalPos = new Vector3(0f, -1f, 0f);

    [Tooltip("Kids Animator (idle/yürü/zıpla).")]
    [SerializeField] private RuntimeAnimatorController _kidAnimator;

    private NetworkCharacterController _cc;
    private Transform _visual;
    /// <summary>
    /// -1 matches no slot, so the first ApplyKidVisual call always builds a visual.
    /// </summary>
    private int _shownKid = -1;
    /// <summary>
    /// -1 means no baseline yet; TickKidAnim adopts the first count it sees, so jumps made before
    /// this peer joined do not fire a Jump trigger.
    /// </summary>
    private int _shownJumpCount = -1;
    private float _airTime;          // yerden kesildikten sonra geçen süre

    private float _smoothedSpeed;   // yumuşatılmış yatay hız

    /// <summary>
    /// With the thresholds here, a smoothed speed of 0.425 gives MoveSpeed 0.5 (the lower clamp),
    /// and 6.9 gives 6.9 / 3.45 = 2.
    /// </summary>
    private const float WalkRefSpeed = 0.85f;   // bundan altında MoveSpeed < 1 (walk yavaş)
    private const float SprintRefSpeed = 3.45f; // bundan üzerinde MoveSpeed > 1 (run hızlı)

    [Networked] public NetworkBool MovementLocked { get; set; }
    [Networked] public NetworkBool FlipOn { get; set; }
    /// <summary>
    /// Tick on which the flip jump started; both FixedUpdateNetwork and TickFlipVisual measure the
    /// flip's FlipSeconds from it.
    /// </summary>
    [Networked] public int FlipTick { get; set; }
    [Networked] public int JumpCount { get; set; }
    [Networked] public NetworkBool JumpHeld { get; set; }
    /// <summary>
    /// Flip jumps left in the air; set to 1 on every grounded tick and by each ground or coyote
    /// jump.
    /// </summary>
    [Networked] public int AirJumps { get; set; }
    [Networked] public int Coyote { get; set; }
    [Networked] public Vector3 LastInputDir { get; set; }
    /// <summary>
    /// Counts consecutive ticks that reused LastInputDir; reset whenever real input arrives.
    /// </summary>
    [Networked] public byte MissingInputTicks { get; set; }

    /// Animasyon durumu her tikte replicate edilir; observer'lar animator'ı buradan okur.
    [Networked] public float AnimSpeed { get; set; }
    [Networked] public float AnimVelY { get; set; }  // zıplama yönü (Up / Down)
    [Networked] public NetworkBool AnimGrounded { get; set; }
    [Networked] public int ColorIndex { get; set; }
    [Networked] public int RawScore { get; set; }
    [Networked] public int ParkurGatesPassed { get; set; }
    [Networked] public int ParkurRecoveryLane { get; set; }

    private bool _spawned;
    private bool _readersReady;

    /// <summary>Hareket girdisini kilitler (yalnızca state authority).</summary>
    public void LockMovement()
    {
        if (HasStateAuthority)
            MovementLocked = true;
    }

    public void UnlockMovement()
    {
        if (HasStateAuthority)
            MovementLocked = false;
    }

    /// <summary>Fusion CC — parkur çöküşünden sonra hedef şeride ışınla.</summary>
    public void RecoverOnParkur(Pose pose)
    {
        // Only the state authority may teleport; proxies receive the new position through
        // replication.
        if (!HasStateAuthority || _cc == null)
            return;

        _cc.Teleport(pose.position, pose.rotation);
        _cc.Velocity = Vector3.zero;
        // Grounded is forced false and AirJumps and Coyote are cleared, so no jump is possible
        // until the controller reports ground again after a Move.
        _cc.Grounded = false;
        AirJumps = 0;
        Coyote = 0;
        FlipOn = false;
        AnimSpeed = 0f;
        AnimVelY = 0f;
        AnimGrounded = false;
        LastInputDir = Vector3.zero;
        MissingInputTicks = 0;
    }

    public bool TryAddCandy()
    {
        if (!HasStateAuthority)
            return false;

        // Score changes only on the state authority; a false return tells the caller nothing was
        // counted.
        RawScore++;
        return true;
    }

    public bool IsSpawned => _spawned && Object != null && Object.IsValid;

    private void Awake()
    {
        // Fetched again in Spawned if still null, because movement and animation both return early
        // without it.
        _cc = GetComponent<NetworkCharacterController>();
        HideCapsuleMesh();
    }

    public override void Spawned()
    {
        _spawned = true;

        if (_cc == null)
            _cc = GetComponent<NetworkCharacterController>();

        // Runs on every peer, so the state authority and predicting clients simulate with the same
        // speed, gravity and jump values.
        TuneMove();
        HideCapsuleMesh();

        if (HasStateAuthority)
        {
            int pid = Object.InputAuthority.PlayerId;
            // PlayerId 1 maps to slot 0, 4 to 3, 5 back to 0, and 0 to 1.
            ColorIndex = Mathf.Abs(pid - 1) % 4;
            MovementLocked = false;
            FlipOn = false;
            JumpCount = 0;
            JumpHeld = false;
            AirJumps = 0;
            Coyote = 0;
            LastInputDir = Vector3.zero;
            MissingInputTicks = 0;
            AnimSpeed = 0f;
            AnimVelY = 0f;
            AnimGrounded = true;
        }

        // Readers are created only after spawn; Render checks _readersReady before reading
        // snapshot buffers with them.
        _animSpeedReader = GetPropertyReader<float>(nameof(AnimSpeed));
        _animVelYReader = GetPropertyReader<float>(nameof(AnimVelY));
        _animGroundedReader = GetPropertyReader<NetworkBool>(nameof(AnimGrounded));
        _flipOnReader = GetPropertyReader<NetworkBool>(nameof(FlipOn));
        _flipTickReader = GetPropertyReader<int>(nameof(FlipTick));
        _jumpCountReader = GetPropertyReader<int>(nameof(JumpCount));
        _readersReady = true;

        // The baseline is taken from the current count so a late joiner starts in Idle.
        _shownJumpCount = JumpCount;
        _smoothedSpeed = 0f;
        _airTime = 0f;

        ApplyKidVisual();

        if (HasInputAuthority)
        {
            // İzleme modunda değilse takip kamerasını bu oyuncuya bağla.
            if (GameManager.Instance == null || !GameManager.Instance.IsWatching)
                PlayerFollowCamera.BindLocalPlayer(transform);
        }
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        _spawned = false;
    }

    private void TuneMove()
    {
        if (_cc == null) return;

        // With gravity -28 and jumpImpulse 8.2, a ground jump rises about 8.2² / (2·28) ≈ 1.2
        // units, if the controller adds the impulse to a zero vertical velocity.
        _cc.maxSpeed = 6f;
        _cc.acceleration = 48f;
        _cc.braking = 32f;
        _cc.rotationSpeed = 20f;
        _cc.gravity = -28f;
        _cc.jumpImpulse = 8.2f;
    }

    private void HideCapsuleMesh()
    {
        // The root capsule mesh stays hidden; ApplyKidVisual reuses its mesh and materials for the
        // fallback capsule.
        var mr = GetComponent<MeshRenderer>();
        if (mr != null) mr.enabled = false;
    }

    private void ApplyKidVisual()
    {
        // Negative indices become 0 and larger ones wrap with modulo 4, matching the four prefab
        // slots.
        int idx = ColorIndex;
        if (idx < 0) idx = 0;
        idx %= 4;
        // Render calls this every frame, so the visual is rebuilt only when ColorIndex changes or
        // the visual is gone.
        if (idx == _shownKid && _visual != null) return;
        _shownKid = idx;

        if (_visual != null) Destroy(_visual.gameObject);

        GameObject prefab = KidPrefab(idx);
        var vis = new GameObject("Visual").transform;
        vis.SetParent(transform, false);
        vis.localPosition = Vector3.zero;
        vis.localRotation = Quaternion.identity;
        vis.localScale = Vector3.one;
        _visual = vis;

        if (prefab != null)
        {
            GameObject kid = Instantiate(prefab, vis);
            kid.name = prefab.name;
            kid.transform.localPosition = _kidLocalPos;
            kid.transform.localRotation = Quaternion.identity;
            kid.transform.localScale = Vector3.one;

            // Looks for an Animator on the kid root, then on its children, and adds one if neither
            // has it, so _anim is never null on this path.
            _anim = kid.GetComponent<Animator>();
            if (_anim == null) _anim = kid.GetComponentInChildren<Animator>();
            if (_anim == null) _anim = kid.AddComponent<Animator>();

            if (_kidAnimator != null) _anim.runtimeAnimatorController = _kidAnimator;
            _anim.applyRootMotion = false;
            // AlwaysAnimate keeps parameters and state updating even when the model is off-screen.
            _anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            return;
        }

        // No prefab is available, so a capsule copy is built under the visual and _anim stays
        // null; TickKidAnim then skips animation.
        _anim = null;
        var meshFilter = GetComponent<MeshFilter>();
        var mr = GetComponent<MeshRenderer>();
        var cap = new GameObject("Capsule");
        cap.transform.SetParent(vis, false);
        cap.transform.localPosition = Vector3.zero;
        var mf = cap.AddComponent<MeshFilter>();
        if (meshFilter != null) mf.sharedMesh = meshFilter.sharedMesh;
        var mr2 = cap.AddComponent<MeshRenderer>();
        if (mr != null) mr2.sharedMaterials = mr.sharedMaterials;
    }

    private GameObject KidPrefab(int index)
    {
        // Returns the slot's prefab, else the first non-null prefab, else null; for example, two
        // prefabs and index 3 give the first non-null prefab.
        if (_kidPrefabs == null || _kidPrefabs.Length == 0) return null;
        if (index < _kidPrefabs.Length && _kidPrefabs[index] != null)
            return _kidPrefabs[index];
        for (int i = 0; i < _kidPrefabs.Length; i++)
            if (_kidPrefabs[i] != null) return _kidPrefabs[i];
        return null;
    }

    public override void Render()
    {
        ApplyKidVisual();
        NetworkBehaviourBuffer a = default;
        NetworkBehaviourBuffer b = default;
        float blend = 0f;
        // Snapshot buffers give interpolated tick data. Without them, the current networked state
        // and controller velocity are used instead.
        bool hasBuffers = _readersReady && TryGetSnapshotsBuffers(out a, out b, out blend);
        TickFlipVisual(hasBuffers, a, b, blend);
        TickKidAnim(hasBuffers, a, b, blend);
    }

    private PropertyReader<float> _animSpeedReader;
    private PropertyReader<float> _animVelYReader;
    private PropertyReader<NetworkBool> _animGroundedReader;
    private PropertyReader<NetworkBool> _flipOnReader;
    private PropertyReader<int> _flipTickReader;
    private PropertyReader<int> _jumpCountReader;

    private void TickKidAnim(bool hasBuffers, NetworkBehaviourBuffer from, NetworkBehaviourBuffer to, float alpha)
    {
        if (_anim == null || _cc == null) return;

        int jumpCount;
        float speed;
        float velY;
        bool grounded;
        bool flipNow;
        if (hasBuffers)
        {
            int jumpFrom = from.Read(_jumpCountReader);
            int jumpTo = to.Read(_jumpCountReader);
            // The count jumps to the newer snapshot almost as soon as interpolation begins, so a
            // remote jump is detected about one snapshot early.
            jumpCount = alpha > 0.01f ? jumpTo : jumpFrom;

            speed = Mathf.Lerp(from.Read(_animSpeedReader), to.Read(_animSpeedReader), alpha);
            velY = Mathf.Lerp(from.Read(_animVelYReader), to.Read(_animVelYReader), alpha);
            bool groundedFrom = from.Read(_animGroundedReader);
            bool groundedTo = to.Read(_animGroundedReader);
            // Grounded is a discrete value, so it switches at the halfway point of the blend.
            grounded = alpha >= 0.5f ? groundedTo : groundedFrom;
            // The flip counts as active if either snapshot has it, so a flip that starts or ends
            // between the two snapshots still blocks grounded display.
            flipNow = from.Read(_flipOnReader) || to.Read(_flipOnReader);
        }
        else
        {
            jumpCount = JumpCount;
            var v = _cc.Velocity;
            speed = new Vector3(v.x, 0f, v.z).magnitude;
            velY = v.y;
            grounded = _cc.Grounded;
            flipNow = FlipOn;
        }

        if (speed < 0.05f) speed = 0f;

        // _shownJumpCount -1 ise baseline seç (oyuna yeni giren player Idle'da başlasın)
        if (_shownJumpCount < 0)
        {
            _shownJumpCount = jumpCount;
        }
        else if (jumpCount != _shownJumpCount)
        {
            // Only an increase triggers the animation. The input-authority peer skips it here
            // because TriggerJumpAnim already fired when it simulated the jump.
            bool jumpedUp = jumpCount > _shownJumpCount;
            _shownJumpCount = jumpCount;
            if (jumpedUp && !HasInputAuthority)
            {
                _jumpAnimLockUntil = Time.time + JumpAnimLockSeconds;
                _anim.SetTrigger("Jump");
            }
        }

        // Yumuşatma: hızlanırken hızlı, yavaşlarken biraz daha yavaş (saniyede 22/14'lük üstel ease).
        const float smoothUp = 22f;     // hızlanırken katsayı (saniyede)
        const float smoothDown = 14f;   // yavaşlarken katsayı (saniyede)
        float smoothRate = speed > _smoothedSpeed ? smoothUp : smoothDown;
        // Frame-rate independent ease: with rate 22 and a 1/60 s frame, t = 1 − e^(−0.367) ≈ 0.31
        // of the remaining gap is closed.
        float t = 1f - Mathf.Exp(-smoothRate * Time.deltaTime);
        _smoothedSpeed = Mathf.Lerp(_smoothedSpeed, speed, t);
        if (_smoothedSpeed < 0.05f && speed == 0f) _smoothedSpeed = 0f;  // duruşta net sıfırla

        float animMoveSpeed = 1f;
        if (_smoothedSpeed > 0f)
        {
            // Below walk speed, the clip slows proportionally but not under half speed; above
            // sprint speed, it speeds up proportionally; in between it stays at 1.
            if      (_smoothedSpeed < WalkRefSpeed) animMoveSpeed = Mathf.Max(0.5f, _smoothedSpeed / WalkRefSpeed);
            else if (_smoothedSpeed > SprintRefSpeed) animMoveSpeed = _smoothedSpeed / SprintRefSpeed;
        }

        // Havada kısa süre (0.12 sn) ve dikey hız küçükken hâlâ yerde say; zıplama kilidi ve flip sırasında sayma.
        bool firmlyGrounded = grounded && !flipNow && Time.time >= _jumpAnimLockUntil;
        if (firmlyGrounded) _airTime = 0f; else _airTime += Time.deltaTime;
        // Grace period: up to 0.12 s in the air with vertical velocity between -3 and 1, such as
        // stepping off a small ledge, still shows grounded, so the fall animation does not
        // flicker.
        bool showGrounded = firmlyGrounded || (_airTime < 0.12f && Time.time >= _jumpAnimLockUntil && !flipNow && velY <= 1f && velY >= -3f);
        // Clears a pending Jump trigger that was set while grounded, so it does not fire after
        // landing.
        if (showGrounded) _anim.ResetTrigger("Jump");

        _anim.SetFloat("Speed", _smoothedSpeed);
        _anim.SetFloat("MoveSpeed", animMoveSpeed);
        _anim.SetBool("Grounded", showGrounded);
    }

    private void TickFlipVisual(bool hasBuffers, NetworkBehaviourBuffer from, NetworkBehaviourBuffer to, float alpha)
    {
        if (_visual == null) return;

        if (Runner == null)
        {
            _visual.localRotation = Quaternion.identity;
            return;
        }

        bool flipActive;
        int flipTick;
        float renderTick;
        if (hasBuffers)
        {
            NetworkBool flipFrom = from.Read(_flipOnReader);
            NetworkBool flipTo = to.Read(_flipOnReader);
            // Neither snapshot is flipping, so the rotation is reset and no flip tick is read.
            if (!flipFrom && !flipTo) { _visual.localRotation = Quaternion.identity; return; }
            flipActive = true;
            // The start tick comes from whichever snapshot has the flip active, preferring the
            // newer one.
            flipTick = flipTo ? to.Read(_flipTickReader) : from.Read(_flipTickReader);
            // Produces a fractional tick between the two snapshots so the spin is smooth between
            // ticks.
            renderTick = Mathf.Lerp((int)from.Tick, (int)to.Tick, alpha);
        }
        else
        {
            flipActive = FlipOn;
            flipTick = FlipTick;
            renderTick = (int)Runner.Tick + Runner.LocalAlpha;
        }

        if (!flipActive)
        {
            _visual.localRotation = Quaternion.identity;
            return;
        }

        // With a 1/60 s tick, the flip spans about 25 ticks; 12 ticks in, elapsed is 0.2 s and t ≈
        // 0.48, giving roughly 171°.
        float elapsed = (renderTick - flipTick) * Runner.DeltaTime;
        float t = elapsed / FlipSeconds;
        if (t <= 0f || t >= 1f)
        {
            _visual.localRotation = Quaternion.identity;
            return;
        }

        // One full 360° spin around the local X axis over FlipSeconds.
        _visual.localRotation = Quaternion.AngleAxis(360f * t, Vector3.right);
    }

    const float FlipSeconds = 0.42f;

    public override void FixedUpdateNetwork()
    {
        if (_cc == null) return;

        // Uses the same tick-based duration as TickFlipVisual, so the simulated flip ends when its
        // visual spin completes.
        if (FlipOn && Runner != null &&
            ((int)Runner.Tick - FlipTick) * Runner.DeltaTime >= FlipSeconds)
        FlipOn = false;

        var dir = Vector3.zero;
        bool wantJumpEdge = false;
        bool inputLocked = MovementLocked ||
            (GameManager.Instance != null && !GameManager.Instance.AllowsPlayerMove);

        if (!inputLocked)
        {
            // Sources are tried in order: tick input, then a local read on forward ticks by the
            // input authority, then repeating the last direction.
            if (GetInput<MinigameInputData>(out var input))
            {
                dir = input.Direction;
                dir.y = 0f;
                // Lengths under 0.1 become zero (dead zone), and diagonals longer than 1 are
                // normalised so they are not faster.
                if (dir.sqrMagnitude < 0.01f) dir = Vector3.zero;
                else if (dir.sqrMagnitude > 1f) dir.Normalize();

                LastInputDir = dir;
                MissingInputTicks = 0;

                bool held = input.Jump;
                // Jump fires only on the tick where the button goes from released to held; holding
                // it does not jump again.
                wantJumpEdge = held && !JumpHeld;
                JumpHeld = held;
            }
            else if (HasInputAuthority && Runner != null && Runner.IsForward && GameManager.Instance != null)
            {
                dir = GameManager.Instance.GetLocalMoveDir();
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) dir = Vector3.zero;
                else if (dir.sqrMagnitude > 1f) dir.Normalize();

                LastInputDir = dir;
                MissingInputTicks = 0;

                bool held = GameManager.Instance.ReadJumpHeld();
                wantJumpEdge = held && !JumpHeld;
                JumpHeld = held;
            }
            else if (MissingInputTicks < MaxMissingInputTicks)
            {
                dir = LastInputDir;
                MissingInputTicks++;
            }
            else
            {
                LastInputDir = Vector3.zero;
                JumpHeld = false;
            }
        }
        else
        {
            JumpHeld = false;
            LastInputDir = Vector3.zero;
            MissingInputTicks = 0;
        }

        // This reads the grounded state from the previous tick's Move, before this tick moves.
        if (_cc.Grounded)
        {
            Coyote = CoyoteTicks;
            AirJumps = 1;
        }
        else if (Coyote > 0)
            Coyote--;

        // TryJump runs before Move so the new vertical velocity is used in this same tick's Move.
        if (wantJumpEdge && !inputLocked)
        {
            TryJump();
        }

        // The pre-move position is passed to TrackParkurPlayer along with this player.
        var prevPos = transform.position;

        _cc.Move(dir);

        var vel = _cc.Velocity;
        float speed = new Vector3(vel.x, 0f, vel.z).magnitude;
        if (speed < 0.05f) speed = 0f;

        // Written on every simulated tick; these are the values that TickKidAnim interpolates on
        // other peers.
        AnimSpeed = speed;
        AnimVelY = vel.y;
        AnimGrounded = _cc.Grounded;

        if (HasStateAuthority && GameManager.Instance != null)
            GameManager.Instance.TrackParkurPlayer(this, prevPos);
    }

    private void TryJump()
    {
        if (_cc == null) return;

        // A ground or coyote jump sets AirJumps to 1, so after it exactly one flip jump is left. A
        // coyote jump happens off the ground, so the grounded check is skipped.
        if (_cc.Grounded || Coyote > 0)
        {
            // The ground or coyote jump spends Coyote so it cannot repeat, and it restores one
            // flip jump.
            _cc.Jump(true);
            Coyote = 0;
            AirJumps = 1;
            JumpCount++;
            TriggerJumpAnim();
            return;
        }

        if (AirJumps <= 0) return;

        AirJumps--;
        // Vertical velocity is cleared first, so the flip jump's height does not depend on whether
        // the player was falling or rising.
        var v = _cc.Velocity;
        v.y = 0f;
        _cc.Velocity = v;
        // The flip impulse is 92% of the normal one: 8.2 × 0.92 ≈ 7.54.
        _cc.Jump(true, _cc.jumpImpulse * 0.92f);
        JumpCount++;
        FlipOn = true;
        // Records the start tick that both the flip expiry check and the visual spin measure from.
        FlipTick = Runner.Tick;
        TriggerJumpAnim();
    }

    private void TriggerJumpAnim()
    {
        // Resimulasyon tiklerinde animasyonu tekrar tetikleme.
        if (Runner != null && !Runner.IsForward) return;
        _jumpAnimLockUntil = Time.time + JumpAnimLockSeconds;
        if (_anim != null) _anim.SetTrigger("Jump");
    }
}
