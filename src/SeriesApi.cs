using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Etap tipi: normal mini-oyun etabı, sponsor (gezme) ve tören.
/// </summary>
public enum StageType
{
    Minigame = 0,
    Sponsor = 1,
    Ceremony = 2
}

/// <summary>
/// Etap ayarı: harita kodu ve süre (0 = süresiz).
/// </summary>
[Serializable]
public class StageConfig
{
    public string mapId;
    public int durationSeconds;

    public bool HasTimer => durationSeconds > 0;
}

/// <summary>
/// Serinin bir etabı (seri API ?id= detayı).
/// </summary>
[Serializable]
public class SeriesStage
{
    public string modeId;
    public StageType stageType;
    public StageConfig config;

    public bool PlaysMinigame => GameModes.PlaysMinigame(GameModes.Normalize(modeId, stageType));
}

/// <summary>
/// Menüdeki seri satırı: API alanları ve menünün tuttuğu canlı/hata bayrakları.
/// </summary>
public class SeriesListItem
{
    public string Id;
    public string Name;
    public bool AllowBroadcast;
    public bool AllowPlayerRooms;
    public bool LoadError;
    public bool Live;
    public bool Started;
    public int OpenPublicRooms;
    public int PlayingPublicRooms;
    public string LiveRegion;
}

/// <summary>
/// Seri API'si (series.php): liste adresin kendisinde, tek serinin etapları ?id= ile.
/// Her hata boş liste döndürür.
/// </summary>
public static class SeriesApi
{
    [Serializable] private class ListDto { public SeriesItem[] series; }
    [Serializable] private class SeriesItem
    {
        public string id;
        public string name;
        public bool allowBroadcast;
        public bool allowPlayerRooms;
    }
    [Serializable] private class DetailDto { public string id; public SeriesStage[] stages; }

    public static async Task<List<SeriesListItem>> FetchList(string url)
    {
        var list = new List<SeriesListItem>();
        ListDto dto = Parse<ListDto>(await Get(url));
        if (dto == null || dto.series == null) return list;
        for (int i = 0; i < dto.series.Length; i++)
        {
            SeriesItem s = dto.series[i];
            if (s == null || string.IsNullOrEmpty(s.id)) continue;
            list.Add(new SeriesListItem
            {
                Id = s.id,
                Name = string.IsNullOrEmpty(s.name) ? s.id : s.name,
                AllowBroadcast = s.allowBroadcast,
                AllowPlayerRooms = s.allowPlayerRooms
            });
        }
        return list;
    }

    public static async Task<List<SeriesStage>> FetchStages(string url, string id)
    {
        var list = new List<SeriesStage>();
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(id)) return list;
        string detailUrl = url + (url.IndexOf('?') >= 0 ? "&" : "?") + "id=" + Uri.EscapeDataString(id);
        DetailDto dto = Parse<DetailDto>(await Get(detailUrl));
        if (dto == null || dto.stages == null) return list;
        for (int i = 0; i < dto.stages.Length; i++)
        {
            if (dto.stages[i] != null) list.Add(dto.stages[i]);
        }
        return list;
    }

    static T Parse<T>(string json) where T : class
    {
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonUtility.FromJson<T>(json); }
        catch (Exception e) { Debug.LogWarning("SeriesApi: JSON " + e.Message); return null; }
    }

    static async Task<string> Get(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        using (UnityWebRequest req = UnityWebRequest.Get(url))
        {
            req.timeout = 10;
            UnityWebRequestAsyncOperation op = req.SendWebRequest();
            while (!op.isDone) await Task.Yield();
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning("SeriesApi: " + url + " " + req.error);
                return null;
            }
            return req.downloadHandler != null ? req.downloadHandler.text : null;
        }
    }
}
