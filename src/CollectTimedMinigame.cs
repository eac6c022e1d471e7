/*
 * Runs a timed multiplayer round in one of two modes. In candy mode it keeps a set number of
 * collectible candies spawned at random free spawn points. When the bound map carries a configured
 * course, it instead tracks each player through ordered gates as a race. Networked flags and
 * timers are changed only on the state authority: Init resets them, StartRound starts the match
 * timer, Tick starts the round when the countdown expires, tops up candies and pushes the phase
 * and seconds shown to clients, and PublishResults sorts final results into networked arrays and
 * freezes the display. The course component turns positions into gate crossings, progress metres,
 * recovery poses and finish scores.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Fusion;

// Şeker toplama mini oyunu; harita bir parkur içeriyorsa kapılı yarış olarak oynanır.
public class CollectTimedMinigame : NetworkBehaviour, IMinigame
{
    /// <summary>
    /// If this reference is not valid, MaintainCandies returns at once and no candies are spawned.
    /// </summary>
    [SerializeField] private NetworkPrefabRef _candyPrefab;

    /// <summary>
    /// Sets the length of MatchTimer in StartRound, and RemainingSeconds returns it whenever the
    /// play phase is not being shown.
    /// </summary>
    [Tooltip("Orkestratör stage config ile ezer (varsayılan 60).")]
    public int DurationSeconds = 60;

    /// <summary>
    /// Capped by the number of spawn points found: with 6 here and 4 points, only 4 candies exist
    /// at a time.
    /// </summary>
    [Tooltip("Aynı anda sahnede kaç şeker olsun. Sahneye göre değiştir.")]
    [Min(1f)]
    public int ActiveCandyCount = 6;

    /// <summary>
    /// Read only by the Init log line.
    /// </summary>
    private string _mapId;
    /// <summary>
    /// Filled by Init from an unsorted scene search; values in _candyPointIndex are indexes into
    /// this array.
    /// </summary>
    private CandySpawnPoint[] _points;
    /// <summary>
    /// Stays null unless BindMap received a root holding the course component, which leaves the
    /// minigame in candy mode.
    /// </summary>
    private ParkurYarisi _parkur;
    /// <summary>
    /// True between Spawned and Despawned; IsReady requires it before any networked property is
    /// read.
    /// </summary>
    private bool _spawned;

    /// <summary>
    /// Kept locally and not replicated; GetScore uses it to give a zero score to players no longer
    /// present in the scene.
    /// </summary>
    private readonly List<PlayerRef> _players = new List<PlayerRef>();
    /// <summary>
    /// Parallel to _candyPointIndex: entry i of both lists is one candy and the spawn point it
    /// occupies, so every add or remove must touch both lists.
    /// </summary>
    private readonly List<NetworkObject> _candies = new List<NetworkObject>();
    private readonly List<int> _candyPointIndex = new List<int>();

    [Networked] private TickTimer MatchTimer { get; set; }
    [Networked] private TickTimer CountdownTimer { get; set; }
    [Networked] private NetworkBool Playing { get; set; }
    [Networked] private NetworkBool InCountdown { get; set; }
    [Networked] private NetworkBool Ended { get; set; }
    /// <summary>
    /// Tick recorded when the race starts; subtracting it from the tick at which the last gate is
    /// crossed gives the finish time.
    /// </summary>
    [Networked] private int ParkurStartTick { get; set; }

    /// <summary>
    /// DisplaySeconds means countdown seconds in phase 0, match seconds in phase 1 and 0 in phase
    /// 2, so clients must read it together with DisplayPhase.
    /// </summary>
    [Networked] public int DisplaySeconds { get; set; }
    // 0 = geri sayım, 1 = oyun, 2 = sonuçlar
    [Networked] public int DisplayPhase { get; set; }
    /// <summary>
    /// Only the first ResultCount slots of the result arrays are meaningful. Slot i holds the i-th
    /// best entry after the PublishResults sort.
    /// </summary>
    [Networked] public int ResultCount { get; set; }
    [Networked, Capacity(LobbySession.SlotCount)] public NetworkArray<int> ResultRank => default;
    [Networked, Capacity(LobbySession.SlotCount)] public NetworkArray<int> ResultPoints => default;
    [Networked, Capacity(LobbySession.SlotCount)] public NetworkArray<int> ResultRaw => default;
    [Networked, Capacity(LobbySession.SlotCount)] public NetworkArray<int> ResultPlayerIndex => default;

    /// <summary>
    /// Needs the course component and a course with at least two gates, a start transform and a
    /// finish holding point.
    /// </summary>
    public bool IsParkurRace => _parkur != null && _parkur.IsConfigured;

    public void BindMap(GameObject mapRoot)
    {
        _parkur = mapRoot != null ? mapRoot.GetComponent<ParkurYarisi>() : null;
    }

    /// <summary>
    /// The getters below return fallback values instead of reading networked state before spawn or
    /// after despawn.
    /// </summary>
    private bool IsReady => _spawned && Object != null && Object.IsValid;

    public override void Spawned()
    {
        _spawned = true;
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        _spawned = false;
    }

    public int CountdownRemaining
    {
        get
        {
            // Reports 0 whenever the countdown phase is not the one being shown.
            if (!IsReady || DisplayPhase != 0) return 0;
            return DisplaySeconds;
        }
    }

    public int RemainingSeconds
    {
        get
        {
            // Shows the full duration both before play and after results, when DisplayPhase is 0
            // or 2.
            if (!IsReady || DisplayPhase != 1) return DurationSeconds;
            return DisplaySeconds;
        }
    }

    public bool IsRoundActive
    {
        get
        {
            if (!IsReady) return false;
            return InCountdown || Playing;
        }
    }

    public bool IsFinished
    {
        get
        {
            // Never true outside play. During play it becomes true when the match timer expires
            // or, in a race, when the game manager reports every course player finished.
            if (!IsReady || Runner == null || !Playing) return false;
            return MatchTimer.Expired(Runner)
                || (IsParkurRace && GameManager.Instance != null && GameManager.Instance.AllParkurPlayersFinished());
        }
    }

    public void Init(string mapId, IReadOnlyList<PlayerRef> players)
    {
        _mapId = mapId;
        _players.Clear();
        if (players != null)
        {
            for (int i = 0; i < players.Count; i++)
                _players.Add(players[i]);
        }
        // The lists are cleared without despawning anything, so candies still in the scene are no
        // longer tracked.
        _candies.Clear();
        _candyPointIndex.Clear();
        _points = FindObjectsByType<CandySpawnPoint>(FindObjectsSortMode.None);
        // Only the state authority may write networked properties; other peers just rebuild their
        // local lists.
        if (Object != null && HasStateAuthority)
        {
            Ended = false;
            Playing = false;
            InCountdown = false;
            DisplayPhase = 0;
        }
        Debug.Log("CollectTimedMinigame.Init map=" + _mapId + " hedef şeker=" + ActiveCandyCount + " oyuncu=" + _players.Count);
    }

    public void AddPlayer(PlayerRef player)
    {
        // Linear duplicate check, so each player appears at most once.
        for (int i = 0; i < _players.Count; i++)
        {
            if (_players[i] == player) return;
        }
        _players.Add(player);
    }

    public void StartRound()
    {
        if (!HasStateAuthority) return;
        // A repeated call during a race would reset the timer and ParkurStartTick and distort
        // every finish time. In candy mode a repeated call restarts the timer instead.
        if (IsParkurRace && Playing) return;

        Ended = false;
        InCountdown = false;
        Playing = true;
        MatchTimer = TickTimer.CreateFromSeconds(Runner, DurationSeconds);
        if (IsParkurRace)
        {
            ParkurStartTick = Runner.Tick;
        }
        else
        {
            MaintainCandies();
            // MaintainCandies already enables triggers on candies it spawns now, because Playing
            // is set. This call also enables candies spawned earlier.
            SetCandyTriggers(true);
        }

        // Unlocks movement for every minigame player in the scene, not only those in _players.
        var minigamePlayers = FindObjectsByType<PlayerMinigame>(FindObjectsSortMode.None);
        for (int i = 0; i < minigamePlayers.Length; i++)
        {
            if (minigamePlayers[i] != null)
                minigamePlayers[i].UnlockMovement();
        }
        Debug.Log("CollectTimedMinigame.StartRound");
    }

    public void Tick()
    {
        if (!IsReady) return;
        if (Ended) return;

        // Starting the round before PushDisplay lets the display switch to phase 1 in the same
        // tick.
        if (HasStateAuthority && InCountdown && CountdownTimer.Expired(Runner))
            StartRound();

        if (HasStateAuthority && Playing && !Ended && !IsParkurRace)
            MaintainCandies();

        if (HasStateAuthority)
            PushDisplay();
    }

    public void TrackParkurPlayer(PlayerMinigame player, Vector3 previous)
    {
        // Previous is the position before this movement step; the segment from it to the current
        // position is what gets tested against the gate plane.
        if (!IsParkurRace || Object == null || !Object.IsValid || !HasStateAuthority || !Playing || Ended || MatchTimer.Expired(Runner))
            return;

        // A finished player's RawScore encodes the finish time, so returning here keeps metre
        // updates from overwriting it.
        if (ParkurYarisi.HasFinished(player.RawScore))
        {
            player.LockMovement();
            return;
        }

        var position = player.transform.position;
        int gatesPassed = player.ParkurGatesPassed;
        // Falling below the course puts the player back at the last passed gate's lane, or at a
        // start, and skips crossing and progress checks for this step.
        if (_parkur.IsBelowCourse(position))
        {
            player.RecoverOnParkur(_parkur.RecoveryPose(gatesPassed, player.ParkurRecoveryLane, player.ColorIndex));
            return;
        }

        // Only gate index gatesPassed is tested, so gates count strictly in order and at most one
        // per call.
        if (_parkur.TryCross(gatesPassed, previous, position, out int lane))
        {
            gatesPassed++;
            player.ParkurGatesPassed = gatesPassed;
            player.ParkurRecoveryLane = lane;
            if (gatesPassed == _parkur.GateCount)
            {
                // For example, 1830 ticks at 60 ticks per second is 3050 centiseconds, which gives
                // a score of 996950, above the finish threshold.
                player.RawScore = ParkurYarisi.FinishScore(Runner.Tick - ParkurStartTick, Runner.TickRate);
                player.LockMovement();
                player.RecoverOnParkur(_parkur.FinishPose(player.ColorIndex));
                return;
            }
        }

        // Progress only ever rises, so RawScore holds the furthest point reached, capped just
        // before the next gate.
        int metres = _parkur.ProgressMetres(gatesPassed, position);
        if (metres > player.RawScore)
            player.RawScore = metres;
    }

    private void PushDisplay()
    {
        // Once results are published, the display stays frozen on phase 2.
        if (Ended || DisplayPhase == 2) return;
        if (InCountdown)
        {
            DisplayPhase = 0;
            DisplaySeconds = SecondsLeft(CountdownTimer);
            return;
        }
        if (Playing)
        {
            DisplayPhase = 1;
            DisplaySeconds = SecondsLeft(MatchTimer);
        }
    }

    public void PublishResults(RankResult[] results, int[] playerIds)
    {
        if (!HasStateAuthority || results == null) return;

        // Entries beyond the capacity of the networked arrays are dropped.
        int count = Mathf.Min(results.Length, LobbySession.SlotCount);
        var order = new int[count];
        for (int i = 0; i < count; i++)
            order[i] = i;

        // An in-place swap sort over indexes: lower rank first, and higher raw score among equal
        // ranks. Ranks {2,1,1} with raw scores {5,3,7} give the order 2, 1, 0.
        for (int i = 0; i < count - 1; i++)
        {
            for (int j = i + 1; j < count; j++)
            {
                int current = order[i];
                int other = order[j];
                bool better = results[other].Rank < results[current].Rank
                    || (results[other].Rank == results[current].Rank && results[other].RawScore > results[current].RawScore);
                if (better)
                {
                    order[i] = other;
                    order[j] = current;
                }
            }
        }

        ResultCount = count;
        for (int i = 0; i < count; i++)
        {
            int index = order[i];
            int playerIndex = results[index].PlayerIndex;
            // When provided, playerIds is indexed by the original result position, not by the
            // sorted position, and overrides the player index carried in the result.
            if (playerIds != null && index < playerIds.Length)
                playerIndex = playerIds[index];
            ResultPlayerIndex.Set(i, playerIndex);
            ResultRank.Set(i, results[index].Rank);
            ResultPoints.Set(i, results[index].SeriesPoints);
            ResultRaw.Set(i, results[index].RawScore);
        }

        // Setting phase 2 here is what makes PushDisplay stop changing the display.
        Playing = false;
        InCountdown = false;
        Ended = true;
        DisplayPhase = 2;
        DisplaySeconds = 0;
    }

    public void End()
    {
        // Only the authority clears flags and despawns candies; every peer disables triggers and
        // locks movement locally.
        if (HasStateAuthority)
        {
            Playing = false;
            InCountdown = false;
            Ended = true;
            DespawnCandies();
        }
        SetCandyTriggers(false);
        foreach (var player in FindObjectsByType<PlayerMinigame>(FindObjectsSortMode.None))
            player.LockMovement();
        Debug.Log("CollectTimedMinigame.End");
    }

    private void DespawnCandies()
    {
        if (Runner == null) return;
        // Entries that are already invalid are skipped, and both parallel lists are emptied
        // afterwards.
        for (int i = 0; i < _candies.Count; i++)
        {
            if (_candies[i] != null && _candies[i].IsValid)
                Runner.Despawn(_candies[i]);
        }
        _candies.Clear();
        _candyPointIndex.Clear();
    }

    public IReadOnlyList<MinigameRawScore> GetScore()
    {
        var scores = new List<MinigameRawScore>();
        // Each scene player with a network object reports its RawScore under its input authority
        // and is also registered through AddPlayer.
        var minigamePlayers = FindObjectsByType<PlayerMinigame>(FindObjectsSortMode.None);
        for (int i = 0; i < minigamePlayers.Length; i++)
        {
            if (minigamePlayers[i].Object == null) continue;
            var player = minigamePlayers[i].Object.InputAuthority;
            AddPlayer(player);
            scores.Add(new MinigameRawScore(player, minigamePlayers[i].RawScore));
        }

        // Registered players without a scene entry get a score of 0, so nobody drops out of the
        // results.
        for (int i = 0; i < _players.Count; i++)
        {
            bool found = false;
            for (int j = 0; j < scores.Count; j++)
            {
                if (scores[j].Player == _players[i])
                {
                    found = true;
                    break;
                }
            }
            if (!found)
                scores.Add(new MinigameRawScore(_players[i], 0));
        }
        return scores;
    }

    private int SecondsLeft(TickTimer timer)
    {
        if (Runner == null) return 0;
        float? remaining = timer.RemainingTime(Runner);
        if (!remaining.HasValue) return 0;
        // Rounding up makes 2.1 s show as 3. A timer with no remaining time, such as an unset one,
        // shows 0.
        return Mathf.Max(0, Mathf.CeilToInt(remaining.Value));
    }

    private void MaintainCandies()
    {
        if (_points == null || _points.Length == 0 || !_candyPrefab.IsValid) return;

        // Collected or despawned candies are pruned first, which frees their spawn points for the
        // refill below.
        int i = 0;
        while (i < _candies.Count)
        {
            if (_candies[i] == null || !_candies[i].IsValid)
            {
                _candies.RemoveAt(i);
                _candyPointIndex.RemoveAt(i);
            }
            else
            {
                i++;
            }
        }

        int target = Mathf.Min(ActiveCandyCount, _points.Length);
        while (_candies.Count < target)
        {
            int point = PickFreePoint();
            // Stops if every point is taken, so the loop cannot spin forever.
            if (point < 0) break;
            SpawnAt(point);
        }
    }

    /// <summary>
    /// Picks uniformly among free points by counting them, then walking to the k-th free one. With
    /// 5 points and 1 and 3 occupied, pick 1 returns point 2.
    /// </summary>
    private int PickFreePoint()
    {
        int freeCount = 0;
        for (int i = 0; i < _points.Length; i++)
        {
            if (!IsOccupied(i)) freeCount++;
        }
        if (freeCount == 0) return -1;

        // The integer overload excludes the upper bound, so pick falls between 0 and freeCount -
        // 1.
        int pick = Random.Range(0, freeCount);
        int seen = 0;
        for (int i = 0; i < _points.Length; i++)
        {
            if (IsOccupied(i)) continue;
            if (seen == pick) return i;
            seen++;
        }
        return -1;
    }

    private bool IsOccupied(int pointIndex)
    {
        for (int i = 0; i < _candyPointIndex.Count; i++)
        {
            if (_candyPointIndex[i] == pointIndex) return true;
        }
        return false;
    }

    private void SpawnAt(int pointIndex)
    {
        var candy = Runner.Spawn(_candyPrefab, _points[pointIndex].transform.position, Quaternion.identity);
        _candies.Add(candy);
        _candyPointIndex.Add(pointIndex);
        // The trigger follows Playing at spawn time, so a candy spawned outside play cannot be
        // collected.
        var trigger = candy.GetComponent<SphereCollider>();
        if (trigger != null)
            trigger.enabled = Playing;
    }

    private void SetCandyTriggers(bool on)
    {
        for (int i = 0; i < _candies.Count; i++)
        {
            if (_candies[i] == null) continue;
            var trigger = _candies[i].GetComponent<SphereCollider>();
            if (trigger != null)
                trigger.enabled = on;
        }
    }
}

/// <summary>
/// An immutable pair of a player and that player's unconverted minigame score.
/// </summary>
public readonly struct MinigameRawScore
{
    public readonly PlayerRef Player;
    public readonly int RawScore;
    public MinigameRawScore(PlayerRef player, int rawScore)
    {
        Player = player;
        RawScore = rawScore;
    }
}

/// <summary>
/// Works in its own local space: z runs along the track, gates sit at increasing z distances, x is
/// lateral and y is height.
/// </summary>
public sealed class ParkurYarisi : MonoBehaviour
{
    /// <summary>
    /// Scores at or above this mark a finished player and encode time; lower scores are metres.
    /// </summary>
    private const int FinishThreshold = 10000;
    private const int FinishCeiling = 1000000;

    public static bool HasFinished(int score) { return score >= FinishThreshold; }

    /// <summary>
    /// width.x to width.y is the lane's lateral range in local x. minimumHeight is the lowest local
    /// y that still counts as a crossing.
    /// </summary>
    [System.Serializable]
    public struct Lane { public Vector2 width; public float minimumHeight; public Transform recovery; }
    [System.Serializable]
    public struct Gate { public float distance; public Lane[] lanes; }

    /// <summary>
    /// A local y below this counts as having fallen off the course.
    /// </summary>
    [SerializeField] private float _fallHeight = -2f;
    [SerializeField] private Transform[] _starts;
    [SerializeField] private Gate[] _gates;
    [SerializeField] private Transform _finishHolding;

    public int GateCount => _gates?.Length ?? 0;
    public bool IsConfigured => GateCount >= 2 && _starts != null && _starts.Length > 0 && _finishHolding != null;

    /// <summary>
    /// Needs previous before the gate plane and current at or past it. Since c.z is then greater
    /// than p.z, the interpolation never divides by zero. With p.z 9, c.z 11 and distance 10, t is
    /// 0.5. The first lane containing the crossing point wins.
    /// </summary>
    public bool TryCross(int nextGate, Vector3 previous, Vector3 current, out int lane)
    {
        lane = -1;
        if (nextGate < 0 || nextGate >= GateCount) return false;
        var gate = _gates[nextGate];
        var p = transform.InverseTransformPoint(previous);
        var c = transform.InverseTransformPoint(current);
        if (p.z >= gate.distance || c.z < gate.distance || gate.lanes == null) return false;
        var point = Vector3.Lerp(p, c, (gate.distance - p.z) / (c.z - p.z));
        for (int a = 0; a < gate.lanes.Length; a++)
        {
            var candidate = gate.lanes[a];
            if (point.x < candidate.width.x || point.x > candidate.width.y || point.y < candidate.minimumHeight) continue;
            lane = a;
            return true;
        }
        return false;
    }

    public bool IsBelowCourse(Vector3 position)
    {
        return transform.InverseTransformPoint(position).y < _fallHeight;
    }

    // Parkur ekseni boyunca metre; bir sonraki kapının hemen önüyle sınırlı.
    public int ProgressMetres(int gatesPassed, Vector3 position)
    {
        // With a next gate at 25.3, the cap is 25; a z of 30.7 floors to 30 and is clamped to 25,
        // and negative z gives 0.
        int metres = Mathf.FloorToInt(transform.InverseTransformPoint(position).z);
        int cap = Mathf.CeilToInt(_gates[Mathf.Clamp(gatesPassed, 0, GateCount - 1)].distance) - 1;
        return Mathf.Clamp(metres, 0, cap);
    }

    public Pose RecoveryPose(int gatesPassed, int lane, int slot)
    {
        Transform source;
        // After passing gate k, the recovery of the lane used at gate k is used. Otherwise the
        // start transform for this slot is used.
        if (gatesPassed > 0 && gatesPassed < GateCount)
        {
            var lanes = _gates[gatesPassed - 1].lanes;
            if (lanes != null && lane >= 0 && lane < lanes.Length && lanes[lane].recovery != null)
            {
                var r = lanes[lane].recovery;
                // Slots 0 to 3 spread sideways from -0.72 to +0.72.
                float offset = (Mathf.Clamp(slot, 0, 3) - 1.5f) * 0.48f;
                return new Pose(r.position + (r.right * offset), r.rotation);
            }
        }
        source = _starts[Mathf.Clamp(slot, 0, _starts.Length - 1)];
        return new Pose(source.position, source.rotation);
    }

    public Pose FinishPose(int slot)
    {
        // Slots 0 to 3 spread sideways from -3.525 to +3.525.
        float offset = (Mathf.Clamp(slot, 0, 3) - 1.5f) * 2.35f;
        return new Pose(_finishHolding.position + (_finishHolding.right * offset), _finishHolding.rotation);
    }

    // Bitiren oyuncunun skoru: tavandan geçen süre (salise) düşülür, böylece daha hızlı olan daha yüksek skor alır.
    public static int FinishScore(int elapsedTicks, int tickRate)
    {
        // The tick rate is floored at 1. The 990000 cap keeps the score at or above 10000, so even
        // a very slow finish still counts as finished.
        int centiseconds = Mathf.RoundToInt(Mathf.Max(0, elapsedTicks) * (100f / Mathf.Max(1, tickRate)));
        return FinishCeiling - Mathf.Min(centiseconds, 990000);
    }

    public static string FormatScore(int score, bool finalResult = false)
    {
        // Turns 996950 back into 3050 centiseconds and shows it with a Turkish decimal comma, as
        // "30,50 sn".
        if (HasFinished(score))
            return ((FinishCeiling - score) / 100f).ToString("0.00", CultureInfo.GetCultureInfo("tr-TR")) + " sn";
        if (!finalResult)
            return score + " m";
        // An unfinished player in a final result is shown with their metres and a did-not-finish
        // mark.
        return score + " m · DNF";
    }
}
