using System.Collections.Generic;
using Fusion;
using UnityEngine;

/// <summary>
/// GameManager'ın sürdüğü mini oyun: etap başında Init, geri sayım bitince StartRound,
/// her karede Tick, etap değişince End.
/// </summary>
public interface IMinigame
{
    bool IsFinished { get; }
    void Init(string mapId, IReadOnlyList<PlayerRef> players);
    void StartRound();
    void Tick();
    void End();
    IReadOnlyList<MinigameRawScore> GetScore();
}

/// <summary>
/// Oyuncu girdisi: yatay yön (x, z) ve zıplama tuşu.
/// </summary>
public struct MinigameInputData : INetworkInput
{
    public Vector3 Direction;
    public NetworkBool Jump;
}
