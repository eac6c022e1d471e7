/// <summary>
/// Tier tabanlı sıralama. Eşit skor aynı tier'a düşer ve sonraki tier
/// atlanan sıralardan devam eder (1,1,3,3,5).
/// </summary>
public static class RankScoring
{
    public const int FirstPlacePoints = 10;
    public const int SecondPlacePoints = 7;
    public const int ThirdPlacePoints = 5;
    public const int FourthPlacePoints = 3;

    /// <summary>
    /// Ranks 1 to 4 earn 10, 7, 5 and 3 points; any other rank earns 0.
    /// </summary>
    public static int PointsForRank(int rank)
    {
        switch (rank)
        {
            case 1: return FirstPlacePoints;
            case 2: return SecondPlacePoints;
            case 3: return ThirdPlacePoints;
            case 4: return FourthPlacePoints;
            default: return 0;
        }
    }

    /// <summary>
    /// Ham skorları yüksekten küçüğe sıralar; eşit skorlar tek tier, sonraki tier
    /// atlanan sıralardan devam eder (1,1,3,3,5…).
    /// </summary>
    public static RankResult[] Compute(int[] rawScores)
    {
        // Null or empty input yields an empty array.
        if (rawScores == null || rawScores.Length == 0)
            return new RankResult[0];

        int count = rawScores.Length;
        int[] order = new int[count];
        for (int i = 0; i < count; i++)
            order[i] = i;

        // Skor yüksek → düşük; eşitse oyuncu indeksi düşük önce (deterministik).
        for (int i = 0; i < count - 1; i++)
        {
            // Swap sort on an index array, quadratic in player count; rawScores itself is not
            // changed.
            for (int j = i + 1; j < count; j++)
            {
                int a = order[i];
                int b = order[j];
                if (rawScores[b] > rawScores[a] ||
                    (rawScores[b] == rawScores[a] && b < a))
                {
                    order[i] = b;
                    order[j] = a;
                }
            }
        }

        var results = new RankResult[count];
        int nextRank = 1;
        int pos = 0;

        // Each pass takes one run of equal scores as a tier. Scores [5, 9, 9, 2] give order [1, 2,
        // 0, 3], ranks 1, 1, 3, 4 and points 10, 10, 5, 3.
        while (pos < count)
        {
            int score = rawScores[order[pos]];
            int end = pos;
            while (end + 1 < count && rawScores[order[end + 1]] == score)
                end++;

            int points = PointsForRank(nextRank);
            int tierSize = end - pos + 1;
            for (int p = pos; p <= end; p++)
            {
                int player = order[p];
                // Results are stored by original player index, not in rank order.
                results[player] = new RankResult(player, rawScores[player], nextRank, points);
            }

            // Advancing by tier size produces the 1, 1, 3 gaps; every tied player gets the points
            // of the tier's first rank.
            nextRank += tierSize;
            pos = end + 1;
        }

        return results;
    }
}

/// <summary>
/// Immutable per-player result, where SeriesPoints is PointsForRank(Rank).
/// </summary>
public readonly struct RankResult
{
    public readonly int PlayerIndex;
    public readonly int RawScore;
    public readonly int Rank;
    public readonly int SeriesPoints;

    public RankResult(int playerIndex, int rawScore, int rank, int seriesPoints)
    {
        PlayerIndex = playerIndex;
        RawScore = rawScore;
        Rank = rank;
        SeriesPoints = seriesPoints;
    }
}
