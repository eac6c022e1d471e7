/*
 * Talks to a live-session endpoint that exchanges JSON. Ping and Stop post a series's session
 * state, and FetchSnapshot, FindRoom and FindPublicRoom read state back as LiveSnapshot or
 * LiveRoomInfo. Every request goes through PostText or Get and then Send, which returns null on
 * any failure. The parsers turn null, empty or unparsable JSON into an empty snapshot or a null
 * room instead of throwing. Request bodies are built by string concatenation, with every string
 * value passed through Esc.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// One room as built by ParseSnapshot or ParseFoundRoom. There SeriesId is non-empty, RoomCode,
/// HostName and Region become "" instead of null, and SessionName falls back to series-code.
/// </summary>
public class LiveRoomInfo
{
    public string SessionName;
    public string SeriesId;
    public string RoomCode;
    public bool IsPublic;
    public bool Started;
    public string HostName;
    public int Players;
    public bool HasAdmin;
    public string Region;
}

/// <summary>
/// The four dictionaries share the live id as key, and Lives maps that id to its region. A repeated
/// id in one response overwrites the earlier entry.
/// </summary>
public class LiveSnapshot
{
    public readonly Dictionary<string, string> Lives = new Dictionary<string, string>();
    public readonly Dictionary<string, bool> LiveStarted = new Dictionary<string, bool>();
    public readonly Dictionary<string, int> OpenPublicRooms = new Dictionary<string, int>();
    public readonly Dictionary<string, int> PlayingPublicRooms = new Dictionary<string, int>();
    public readonly List<LiveRoomInfo> Rooms = new List<LiveRoomInfo>();
}

public static class LiveApi
{
    /// <summary>
    /// Replaces the last "series.php" found, ignoring case, and keeps the text on both sides of it.
    /// For example, ".../api/series.php?x=1" becomes ".../api/live.php?x=1". An empty input or a
    /// URL without the match gives the fixed default endpoint.
    /// </summary>
    public static string UrlFromSeriesApi(string seriesUrl)
    {
        if (string.IsNullOrEmpty(seriesUrl)) return "https://www.game-lobby.example/api/live.php";
        int index = seriesUrl.LastIndexOf("series.php", StringComparison.OrdinalIgnoreCase);
        if (index >= 0)
            return seriesUrl.Substring(0, index) + "live.php" + seriesUrl.Substring(index + "series.php".Length);
        return "https://www.game-lobby.example/api/live.php";
    }

    public static async Task Ping(string url, string seriesId, int players, string token, string region,
        string roomCode = "", bool hasAdmin = false, bool started = false, string sessionOverride = "", bool isPublic = false)
    {
        // The override wins. Otherwise the series id is used alone when there is no room code, or
        // joined to it, so "S1" with "AB12" gives "S1-AB12". Stop uses the same rule, so the same
        // arguments give the same session name.
        string session = !string.IsNullOrEmpty(sessionOverride) ? sessionOverride
            : string.IsNullOrEmpty(roomCode) ? seriesId : seriesId + "-" + roomCode;
        // Booleans go out as 1 or 0 and players as a bare number. The response is discarded, so a
        // failed request is not reported to the caller.
        await PostText(url, "{\"action\":\"ping\",\"series\":\"" + Esc(seriesId)
            + "\",\"players\":" + players + ",\"token\":\"" + Esc(token) + "\",\"region\":\"" + Esc(region) + "\",\"room_code\":\"" + Esc(roomCode)
            + "\",\"session\":\"" + Esc(session) + "\",\"is_public\":" + (isPublic ? 1 : 0) + ",\"has_admin\":" + (hasAdmin ? 1 : 0) + ",\"started\":" + (started ? 1 : 0) + "}");
    }

    public static async Task Stop(string url, string seriesId, string token, string roomCode = "", string sessionOverride = "", bool isPublic = false)
    {
        string session = !string.IsNullOrEmpty(sessionOverride) ? sessionOverride
            : string.IsNullOrEmpty(roomCode) ? seriesId : seriesId + "-" + roomCode;
        await PostText(url, "{\"action\":\"stop\",\"series\":\"" + Esc(seriesId)
            + "\",\"token\":\"" + Esc(token) + "\",\"room_code\":\"" + Esc(roomCode) + "\",\"is_public\":" + (isPublic ? 1 : 0)
            + ",\"session\":\"" + Esc(session) + "\"}");
    }

    /// <summary>
    /// Uses the empty-token path, a plain GET, and keeps only the id-to-region map.
    /// </summary>
    public static async Task<Dictionary<string, string>> FetchLive(string url)
    {
        return (await FetchSnapshot(url, "")).Lives;
    }

    /// <summary>
    /// With no token this is a GET on the URL itself. With a token it is a POST with the "list"
    /// action. A null response from either path parses to an empty snapshot.
    /// </summary>
    public static async Task<LiveSnapshot> FetchSnapshot(string url, string token = "")
    {
        string json;
        if (string.IsNullOrEmpty(token)) json = await Get(url);
        else json = await PostText(url, "{\"action\":\"list\",\"token\":\"" + Esc(token) + "\"}");
        return ParseSnapshot(json);
    }

    /// <summary>
    /// JsonUtility maps JSON keys to these field names exactly. A missing key leaves the default
    /// value: null, 0 or false.
    /// </summary>
    [Serializable] private class LiveDto { public LiveItem[] lives; public RoomItem[] rooms; }
    [Serializable] private class LiveItem
    {
        public string id;
        public int players;
        public bool started;
        public int openRooms;
        public int playingRooms;
        public string region;
    }
    [Serializable] private class FindDto { public bool ok; public string error; public RoomItem room; }
    [Serializable] private class RoomItem
    {
        public string session;
        public string series;
        public string code;
        public bool isPublic;
        public bool started;
        public string host;
        public int players;
        public bool hasAdmin;
        public string region;
    }

    public static LiveSnapshot ParseSnapshot(string json)
    {
        LiveSnapshot snapshot = new LiveSnapshot();
        if (string.IsNullOrEmpty(json)) return snapshot;
        LiveDto dto;
        try { dto = JsonUtility.FromJson<LiveDto>(json); }
        catch { return snapshot; }
        if (dto == null) return snapshot;
        // Entries that are null or have an empty id are skipped. A null region is stored as "".
        if (dto.lives != null)
            for (int i = 0; i < dto.lives.Length; i++)
                if (dto.lives[i] != null && !string.IsNullOrEmpty(dto.lives[i].id))
                {
                    snapshot.Lives[dto.lives[i].id] = dto.lives[i].region ?? "";
                    snapshot.LiveStarted[dto.lives[i].id] = dto.lives[i].started;
                    snapshot.OpenPublicRooms[dto.lives[i].id] = dto.lives[i].openRooms;
                    snapshot.PlayingPublicRooms[dto.lives[i].id] = dto.lives[i].playingRooms;
                }
        if (dto.rooms != null)
            for (int i = 0; i < dto.rooms.Length; i++)
            {
                RoomItem r = dto.rooms[i];
                // A room is kept only if it has a series and at least one of session or code. For
                // example, series "S1" with code "AB12" and no session gets the session name
                // "S1-AB12".
                if (r != null && !string.IsNullOrEmpty(r.series)
                    && (!string.IsNullOrEmpty(r.session) || !string.IsNullOrEmpty(r.code)))
                    snapshot.Rooms.Add(new LiveRoomInfo
                    {
                        SessionName = string.IsNullOrEmpty(r.session) ? r.series + "-" + r.code : r.session,
                        SeriesId = r.series, RoomCode = r.code ?? "",
                        IsPublic = r.isPublic, Started = r.started, HostName = r.host ?? "",
                        Players = r.players, HasAdmin = r.hasAdmin, Region = r.region ?? ""
                    });
            }
        return snapshot;
    }

    public static async Task<LiveRoomInfo> FindRoom(string url, string code, string token)
    {
        // No request is made when any argument is empty. The code is trimmed and upper-cased
        // before sending, so " ab12 " goes out as "AB12".
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(code) || string.IsNullOrEmpty(token)) return null;
        string json = await PostText(url, "{\"action\":\"find\",\"code\":\"" + Esc(code.Trim().ToUpperInvariant()) + "\",\"token\":\"" + Esc(token) + "\"}");
        return ParseFoundRoom(json);
    }

    public static async Task<LiveRoomInfo> FindPublicRoom(string url, string seriesId, string token)
    {
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(seriesId) || string.IsNullOrEmpty(token)) return null;
        string json = await PostText(url, "{\"action\":\"find_public\",\"series\":\"" + Esc(seriesId) + "\",\"token\":\"" + Esc(token) + "\"}");
        return ParseFoundRoom(json);
    }

    public static LiveRoomInfo ParseFoundRoom(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        FindDto dto;
        try { dto = JsonUtility.FromJson<FindDto>(json); } catch { return null; }
        // A false ok flag, a missing room or a failed request all give the same null result.
        if (dto == null || !dto.ok || dto.room == null) return null;
        if (string.IsNullOrEmpty(dto.room.series)) return null;
        if (string.IsNullOrEmpty(dto.room.session) && string.IsNullOrEmpty(dto.room.code)) return null;
        return new LiveRoomInfo
        {
            SessionName = string.IsNullOrEmpty(dto.room.session) ? dto.room.series + "-" + dto.room.code : dto.room.session,
            SeriesId = dto.room.series, RoomCode = dto.room.code ?? "",
            IsPublic = dto.room.isPublic, Started = dto.room.started, HostName = dto.room.host ?? "", Players = dto.room.players, HasAdmin = dto.room.hasAdmin, Region = dto.room.region ?? ""
        };
    }

    /// <summary>
    /// Backslashes must be doubled before quotes are escaped. Otherwise the backslash added before
    /// each quote would itself be doubled. For example, a"b becomes a\"b, and null or empty input
    /// gives "".
    /// </summary>
    static string Esc(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    static async Task<string> PostText(string url, string json)
    {
        // An empty URL returns null without building a request.
        if (string.IsNullOrEmpty(url)) return null;
        // The using block disposes the request only after the awaited Send has finished reading
        // the response text.
        using (UnityWebRequest req = new UnityWebRequest(url, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            return await Send(req);
        }
    }

    static async Task<string> Get(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        using (UnityWebRequest req = UnityWebRequest.Get(url))
        {
            return await Send(req);
        }
    }

    static async Task<string> Send(UnityWebRequest req)
    {
        // The timeout is 8 seconds. The loop yields repeatedly until the operation reports done.
        // Any result other than Success gives null, including connection errors, timeouts and HTTP
        // error statuses.
        req.timeout = 8;
        UnityWebRequestAsyncOperation op = req.SendWebRequest();
        while (!op.isDone) await Task.Yield();
        if (req.result != UnityWebRequest.Result.Success) return null;
        return req.downloadHandler != null ? req.downloadHandler.text : null;
    }
}
