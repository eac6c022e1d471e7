using System.Collections.Generic;
using Fusion;

public partial class GameManager
{
    /// <summary>
    /// Host only. The round's scores are ranked in the order FilterPlayerScores gives them, so row
    /// i of PublishBetweenResults and _results[i] are the same player. Series points add up across
    /// stages, then the between-stage hold starts.
    /// </summary>
    private void FinishRound()
    {
        if (_minigame == null || _roundEnded) return;
        List<MinigameRawScore> scores = FilterPlayerScores(_minigame.GetScore());
        int[] raw = new int[scores.Count];
        int[] ids = new int[scores.Count];
        for (int i = 0; i < scores.Count; i++)
        {
            raw[i] = scores[i].RawScore;
            ids[i] = scores[i].Player.PlayerId;
            _rawScores[scores[i].Player] = scores[i].RawScore;
        }
        _results = RankScoring.Compute(raw);
        for (int i = 0; i < _results.Length; i++)
        {
            PlayerRef p = scores[i].Player;
            _seriesPoints.TryGetValue(p, out int total);
            _seriesPoints[p] = total + _results[i].SeriesPoints;
        }
        CollectTimedMinigame ct = _minigame as CollectTimedMinigame;
        if (ct != null) ct.PublishResults(_results, ids);
        BeginBetweenHold();
    }
}
