/*
 * Holds a networked lobby for up to four slot players plus a separate admin seat, along with the
 * shared state for a stage series: stage broadcast, intro countdown and between-stage leaderboard.
 * Only the state authority writes; other peers change their own name or ready flag by RPC to the
 * authority. Slot data lives in parallel arrays indexed together and kept packed at the front by
 * Compact. Configure may run before Spawned, so its values wait in pending fields until authority
 * is available.
 */
using System;
using UnityEngine;
using Fusion;

/// <summary>
/// Plain copy of one slot, built by GetPlayer; an out-of-range index yields the default with
/// Occupied false.
/// </summary>
public struct LobbyPlayerState
{
    public bool Occupied;
    public bool Ready;
    public PlayerRef Player;
    public string Name;
}

/// <summary>
/// Every Host* and slot-changing method returns early without state authority, so calls from other
/// peers silently do nothing.
/// </summary>
public class LobbySession : NetworkBehaviour
{
    // identity (SeriesId max 32 chars, SeriesName max 64 chars)
    [Networked] public NetworkString<_32> SeriesId { get; set; }
    [Networked] public NetworkString<_64> SeriesName { get; set; }

    /// <summary>
    /// Sizes every slot and leaderboard array; the admin seat is not one of these slots.
    /// </summary>
    public const int SlotCount = 4;
    /// <summary>
    /// Upper bound applied by SanitizeName to every name stored through it.
    /// </summary>
    public const int NameMaxChars = 32;

    [Networked] public NetworkBool Started { get; set; }

    // admin seat
    [Networked] public PlayerRef AdminPlayer { get; set; }
    [Networked] public NetworkString<_32> AdminName { get; set; }

    // player slots
    [Networked, Capacity(SlotCount)] public NetworkArray<NetworkBool> Occupied => default;
    [Networked, Capacity(SlotCount)] public NetworkArray<NetworkBool> Ready => default;
    /// <summary>
    /// Holds PlayerRef.RawEncoded per slot, and 0 for an empty slot; a value is only read where
    /// Occupied is true.
    /// </summary>
    [Networked, Capacity(SlotCount)] public NetworkArray<int> PlayerIds => default;
    [Networked, Capacity(SlotCount)] public NetworkArray<NetworkString<_64>> Names => default;

    // intro countdown
    public const float IntroSeconds = 5f;

    /// <summary>
    /// StageIntroOn gates all intro getters, while IntroDone is set only once HostClearIntro runs.
    /// </summary>
    [Networked] public NetworkBool StageIntroOn { get; set; }
    [Networked] public NetworkBool IntroDone { get; set; }
    [Networked] public TickTimer StageIntroTimer { get; set; }
    [Networked] public NetworkString<_32> StageIntroMapId { get; set; }

    // stage broadcast
    [Networked] public int StageIndex { get; set; }
    [Networked] public NetworkString<_64> StageMapId { get; set; }

    // ---- between-stage leaderboard

    [Networked] public NetworkBool BetweenOn { get; set; }
    [Networked] public NetworkBool SeriesFinished { get; set; }
    [Networked] public TickTimer BetweenTimer { get; set; }
    // Only rows[0..BetweenCount] are meaningful; count is set by HostSetBetweenCount.
    [Networked] public int BetweenCount { get; set; }
    [Networked, Capacity(SlotCount)] public NetworkArray<int> BetweenPlayerId => default;
    [Networked, Capacity(SlotCount)] public NetworkArray<int> BetweenRank => default;
    [Networked, Capacity(SlotCount)] public NetworkArray<int> BetweenRaw => default;
    [Networked, Capacity(SlotCount)] public NetworkArray<int> BetweenRoundPts => default;
    [Networked, Capacity(SlotCount)] public NetworkArray<int> BetweenTotal => default;
    [Networked, Capacity(SlotCount)] public NetworkArray<NetworkString<_32>> BetweenName => default;

    /// <summary>
    /// Pending values bridge the gap between Configure and Spawned.
    /// </summary>
    private string _pendingSeriesId;
    private string _pendingSeriesName;
    private string _pendingLocalName;

    // May be set before Spawned(); applied immediately when already spawned with authority.
    public void Configure(string seriesId, string seriesName, string localName)
    {
        // Null becomes empty, and ApplyConfigure skips empty values, so passing null leaves the
        // networked identity unchanged.
        _pendingSeriesId = seriesId ?? "";
        _pendingSeriesName = seriesName ?? "";
        _pendingLocalName = SanitizeName(localName);
        // Before spawn Object is null or invalid, and Spawned applies the pending values later
        // instead.
        if (Object != null && Object.IsValid && Object.HasStateAuthority)
        {
            ApplyConfigure();
        }
    }

    public override void Spawned()
    {
        // Keeps the session alive across scene loads, since stage changes load new scenes.
        DontDestroyOnLoad(gameObject);
        if (Object.HasStateAuthority)
        {
            ApplyConfigure();
        }
    }

    // ---- intro countdown (host writes, all read) ----

    public void HostStartIntro(string mapId)
    {
        if (!Object.HasStateAuthority) { return; }
        StageIntroMapId = mapId ?? "";
        IntroDone = false;
        StageIntroOn = true;
        // Countdown length is always IntroSeconds; IntroNumber and IntroElapsed read this timer.
        StageIntroTimer = TickTimer.CreateFromSeconds(Runner, IntroSeconds);
    }

    // Host: broadcast the current stage number and map id.
    public void HostSetStage(int index, string mapId)
    {
        if (!Object.HasStateAuthority) { return; }
        StageIndex = index;
        StageMapId = mapId ?? "";
    }

    // Host calls this once the intro ends.
    public void HostClearIntro()
    {
        if (!Object.HasStateAuthority) { return; }
        StageIntroOn = false;
        IntroDone = true;
    }

    // ---- between-stage leaderboard (host writes, all read) ----

    public void HostBeginBetween(float seconds)
    {
        if (!Object.HasStateAuthority) { return; }
        BetweenOn = true;
        // snapshot count is written by caller; timer uses seconds argument
        float s = seconds < 1f ? 1f : seconds;
        BetweenTimer = TickTimer.CreateFromSeconds(Runner, s);
    }

    public void HostSetBetweenRow(int index, int playerId, int rank, int raw, int roundPts, int total, string playerName)
    {
        if (!Object.HasStateAuthority) { return; }
        // Out-of-range indices are ignored rather than thrown.
        if (index < 0 || index >= SlotCount) { return; }
        BetweenPlayerId.Set(index, playerId);
        BetweenRank.Set(index, rank);
        BetweenRaw.Set(index, raw);
        BetweenRoundPts.Set(index, roundPts);
        BetweenTotal.Set(index, total);
        BetweenName.Set(index, playerName ?? "");
    }

    public void HostSetBetweenCount(int count)
    {
        if (!Object.HasStateAuthority) { return; }
        // Clamps into 0..SlotCount, so 7 becomes 4 and -2 becomes 0.
        if (count < 0) { count = 0; }
        if (count > SlotCount) { count = SlotCount; }
        BetweenCount = count;
    }

    public void HostClearBetween()
    {
        if (!Object.HasStateAuthority) { return; }
        BetweenOn = false;
        // Zeroing the count hides the rows; HostEndBetweenKeepRows leaves the count so rows stay
        // readable after the timer stops.
        BetweenCount = 0;
    }

    public void HostEndBetweenKeepRows()
    {
        if (!Object.HasStateAuthority) { return; }
        BetweenOn = false;
    }

    public void HostMarkSeriesFinished()
    {
        if (!Object.HasStateAuthority) { return; }
        SeriesFinished = true;
    }

    // True once the between-stage timer has run out.
    public bool BetweenExpired
    {
        get
        {
            // Reports false rather than expired while the leaderboard is off or the runner is
            // missing.
            if (!BetweenOn || Runner == null) { return false; }
            return BetweenTimer.Expired(Runner);
        }
    }

    // Display integer seconds left (non-negative).
    public int BetweenSecondsLeft
    {
        get
        {
            if (!BetweenOn || Runner == null) { return 0; }
            float? rem = BetweenTimer.RemainingTime(Runner);
            if (rem == null) { return 0; }
            // Rounds up so 2.1 seconds shows as 3; any negative result is shown as 0.
            int r = Mathf.CeilToInt(rem.Value);
            return r < 0 ? 0 : r;
        }
    }

    public bool IntroExpired
    {
        get
        {
            if (!StageIntroOn || Runner == null) { return false; }
            return StageIntroTimer.Expired(Runner);
        }
    }

    public int IntroNumber
    {
        get
        {
            if (!StageIntroOn || Runner == null) { return 0; }
            float? rem = StageIntroTimer.RemainingTime(Runner);
            // A timer with no remaining time or at zero shows no number.
            if (rem == null || rem.Value <= 0f) { return 0; }
            // Rounding up with a clamp to 1..5 turns 4.2 seconds left into 5 and 0.4 into 1,
            // matching the five-second intro.
            int n = Mathf.CeilToInt(rem.Value);
            if (n < 1) { n = 1; }
            if (n > 5) { n = 5; }
            return n;
        }
    }

    // Seconds since countdown started.
    public float IntroElapsed
    {
        get
        {
            if (!StageIntroOn || Runner == null) { return 0f; }
            float? rem = StageIntroTimer.RemainingTime(Runner);
            // A null remaining time counts as zero left, so elapsed reads the full IntroSeconds.
            float left = rem.HasValue ? rem.Value : 0f;
            // With 3.5 seconds left this gives 5 - 3.5 = 1.5.
            float e = IntroSeconds - left;
            return e < 0f ? 0f : e;
        }
    }

    private void ApplyConfigure()
    {
        // Only non-empty pending values overwrite the networked ones.
        if (!string.IsNullOrEmpty(_pendingSeriesId))
        {
            SeriesId = _pendingSeriesId;
        }
        if (!string.IsNullOrEmpty(_pendingSeriesName))
        {
            SeriesName = _pendingSeriesName;
        }
    }

    // ---- lifecycle helpers (authority only unless noted) ----

    public void MarkStarted()
    {
        if (Object.HasStateAuthority)
        {
            Started = true;
        }
    }

    /// <summary>
    /// Counts slot players only; the admin seat is not included.
    /// </summary>
    public int OccupiedCount()
    {
        int n = 0;
        for (int i = 0; i < SlotCount; i++)
        {
            if (Occupied[i]) { n++; }
        }
        return n;
    }

    public bool AllReady
    {
        get
        {
            int occupied = 0;
            int readyCount = 0;
            for (int i = 0; i < SlotCount; i++)
            {
                if (Occupied[i])
                {
                    occupied++;
                    if (Ready[i]) { readyCount++; }
                }
            }
            // The admin holds no slot, so the admin never affects this result.
            return ComputeAllReady(occupied, readyCount);
        }
    }

    public static bool ComputeAllReady(int occupied, int readyCount)
    {
        // An empty lobby is never all ready: 0 occupied gives false, 3 occupied with 3 ready gives
        // true, 3 with 2 gives false.
        return occupied > 0 && readyCount == occupied;
    }

    public LobbyPlayerState GetPlayer(int index)
    {
        LobbyPlayerState s = default(LobbyPlayerState);
        if (index < 0 || index >= SlotCount)
        {
            return s;
        }
        s.Occupied = Occupied[index];
        s.Ready = Ready[index];
        // Rebuilds the PlayerRef from the stored raw value.
        s.Player = PlayerRef.FromRaw(PlayerIds[index]);
        s.Name = Names[index].ToString();
        return s;
    }

    public bool IsLocalReady()
    {
        if (Runner == null) { return false; }
        // The local player has no index when seated as admin or not yet added, and then reads as
        // not ready.
        int idx = IndexOf(Runner.LocalPlayer);
        if (idx < 0) { return false; }
        return Ready[idx];
    }

    public bool IsAdmin(PlayerRef player)
    {
        // PlayerRef.None is never treated as admin, even when no admin is set.
        return player != PlayerRef.None && AdminPlayer == player;
    }

    public bool HasAdmin
    {
        get { return AdminPlayer != PlayerRef.None; }
    }

    // Authority only: assign the admin seat for this player.
    public void SetAdmin(PlayerRef player, string name)
    {
        if (!Object.HasStateAuthority) { return; }
        // Eviction first ensures a player is never both admin and a slot occupant.
        EvictFromSlots(player);
        AdminPlayer = player;
        AdminName = SanitizeName(name);
    }

    // Authority only: clear admin seat if it belongs to this player.
    public void ClearAdminIf(PlayerRef player)
    {
        if (!Object.HasStateAuthority) { return; }
        if (AdminPlayer != player) { return; }
        AdminPlayer = PlayerRef.None;
        AdminName = "";
    }

    // Authority only: add a player (clears all ready flags). Fails when full.
    public void AddPlayer(PlayerRef player)
    {
        if (!Object.HasStateAuthority) { return; }
        if (player == PlayerRef.None) { return; }
        // Admins stay out of the slots entirely.
        if (IsAdmin(player)) { return; } // admin lives in the seat
        if (IndexOf(player) >= 0) { return; } // already in lobby
        int slot = FirstEmpty();
        if (slot < 0) { return; }
        // Any new arrival resets everyone's readiness, so the lobby must re-confirm before
        // AllReady can be true.
        ClearAllReady();
        Occupied.Set(slot, true);
        Ready.Set(slot, false);
        PlayerIds.Set(slot, player.RawEncoded);
        // The slot starts nameless until SetName fills it.
        Names.Set(slot, "");
    }

    // Authority only: remove a player and compact; clears all ready flags.
    public void RemovePlayer(PlayerRef player)
    {
        if (!Object.HasStateAuthority) { return; }
        // Clears the admin seat first, then also removes any slot entry for the same player.
        ClearAdminIf(player);
        int idx = IndexOf(player);
        if (idx < 0) { return; }
        Occupied.Set(idx, false);
        Ready.Set(idx, false);
        PlayerIds.Set(idx, 0);
        Names.Set(idx, "");
        // Compacting before clearing ready keeps occupied slots contiguous, which FirstEmpty and
        // the display order depend on.
        Compact();
        ClearAllReady();
    }

    // Any participant may request updating their own display name.
    public void RequestSetName(string name)
    {
        // Sanitized on the sending side, before the RPC or local write.
        name = SanitizeName(name);
        if (Object.HasStateAuthority)
        {
            // Local shortcut: admin shares the seat — use AdminName; slots use PlayerId.
            if (IsAdmin(Runner.LocalPlayer))
            {
                AdminName = name;
                return;
            }
            SetName(Runner.LocalPlayer, name);
        }
        else
        {
            // Non-authority peers route through the RPC, whose endpoint identifies the sender from
            // RpcInfo.
            RPC_SetName(name);
        }
    }

    // Any participant (slot or admin) may toggle their own ready flag.
    public void RequestSetReady(bool ready)
    {
        if (Object.HasStateAuthority)
        {
            SetReady(Runner.LocalPlayer, ready);
        }
        else
        {
            RPC_SetReady(ready);
        }
    }

    // ---- RPC endpoints (run on StateAuthority) ----

    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void RPC_SetName(string name, RpcInfo info = default(RpcInfo))
    {
        // The name comes from the RPC sender, so a peer can only rename itself.
        SetName(ResolveSource(info), name);
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void RPC_SetReady(NetworkBool ready, RpcInfo info = default(RpcInfo))
    {
        SetReady(ResolveSource(info), ready);
    }

    // ---- helpers ----

    private PlayerRef ResolveSource(RpcInfo info)
    {
        // A local call on the authority carries no source, so it falls back to the local player.
        if (info.Source != PlayerRef.None)
        {
            return info.Source;
        }
        if (Runner != null) { return Runner.LocalPlayer; }
        return PlayerRef.None;
    }

    private void SetName(PlayerRef player, string name)
    {
        if (IsAdmin(player))
        {
            AdminName = name ?? "";
            return;
        }
        int idx = IndexOf(player);
        if (idx < 0)
        {
            // A player not yet in a slot is added on first naming; if the lobby is full the name
            // is dropped.
            AddPlayer(player);
            idx = IndexOf(player);
        }
        if (idx < 0) { return; }
        Names.Set(idx, name ?? "");
    }

    private void SetReady(PlayerRef player, NetworkBool ready)
    {
        // Players without a slot, the admin included, have no ready flag to set, so the call does
        // nothing.
        int idx = IndexOf(player);
        if (idx < 0) { return; }
        Ready.Set(idx, ready);
    }

    private int IndexOf(PlayerRef player)
    {
        // Only occupied slots are compared, so zeroed ids in empty slots never match.
        if (player == PlayerRef.None) { return -1; }
        int raw = player.RawEncoded;
        for (int i = 0; i < SlotCount; i++)
        {
            if (!Occupied[i]) { continue; }
            if (PlayerIds[i] == raw) { return i; }
        }
        return -1;
    }

    // Remove a player from slots (if present) and compact without touching Admin seat.
    private void EvictFromSlots(PlayerRef player)
    {
        int idx = IndexOf(player);
        if (idx < 0) { return; }
        Occupied.Set(idx, false);
        Ready.Set(idx, false);
        PlayerIds.Set(idx, 0);
        Names.Set(idx, "");
        // Keeps the packed order after the vacancy, as RemovePlayer does, but leaves ready flags
        // and the admin seat alone.
        Compact();
    }

    private int FirstEmpty()
    {
        for (int i = 0; i < SlotCount; i++)
        {
            if (!Occupied[i]) { return i; }
        }
        return -1;
    }

    private void ClearAllReady()
    {
        for (int i = 0; i < SlotCount; i++)
        {
            if (Occupied[i])
            {
                Ready.Set(i, false);
            }
        }
    }

    /// <summary>
    /// Stable packing: occupancy T,F,T,T becomes T,T,T,F, with slot 2 moving to 1 and slot 3 moving
    /// to 2, each source then cleared.
    /// </summary>
    private void Compact()
    {
        int write = 0;
        for (int read = 0; read < SlotCount; read++)
        {
            if (Occupied[read])
            {
                if (write != read)
                {
                    Occupied.Set(write, Occupied[read]);
                    Ready.Set(write, Ready[read]);
                    PlayerIds.Set(write, PlayerIds[read]);
                    Names.Set(write, Names[read]);
                    Occupied.Set(read, false);
                    Ready.Set(read, false);
                    PlayerIds.Set(read, 0);
                    Names.Set(read, "");
                }
                write++;
            }
        }
    }

    public static string SanitizeName(string raw)
    {
        if (string.IsNullOrEmpty(raw)) { return ""; }
        // Trims before truncating, so spaces do not count toward the limit; a 40-character name
        // keeps its first 32 characters and a whitespace-only name becomes empty.
        string t = raw.Trim();
        if (t.Length > NameMaxChars) { t = t.Substring(0, NameMaxChars); }
        return t;
    }
}
