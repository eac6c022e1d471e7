/// <summary>
/// Oyun modu (mini-oyun) sabitleri ve çözümleyicisi.
/// </summary>
public static class GameModes
{
    /// <summary>Oyun sahnesi.</summary>
    public const string PlayScene = "Oyun";

    /// <summary>Nesne toplama modu.</summary>
    public const string NesneToplama = "nesne-toplama";

    /// <summary>Gezme modu.</summary>
    public const string Gezme = "gezme";
    /// <summary>Tören Kulesi modu.</summary>
    public const string Toren = "toren";

    /// <summary>Verilen modta, etabın <b>kendi amacı</b> mini-oyun mu oynamak?</summary>
    public static bool PlaysMinigame(string modeId)
    {
        // Only NesneToplama returns true; Gezme, Toren and any unknown id return false.
        return modeId == NesneToplama;
    }

    /// <summary>Bir etap tipinin varsayılan modu. <see cref="Normalize"/> tarafından kullanılır.</summary>
    public static string DefaultFor(StageType type)
    {
        if (type == StageType.Sponsor) return Gezme;
        if (type == StageType.Ceremony) return Toren;
        // Every stage type other than Sponsor and Ceremony falls back to NesneToplama.
        return NesneToplama;
    }

    /// <summary>
    /// Boş modu etap tipinden çözer;
    /// bilinmeyen ama dolu değerleri aynen döndürür.
    /// </summary>
    public static string Normalize(string modeId, StageType type)
    {
        // Both null and "" resolve to the stage default. A non-empty unknown id passes through
        // unchanged, so callers must handle ids outside these constants.
        return string.IsNullOrEmpty(modeId) ? DefaultFor(type) : modeId;
    }
}
