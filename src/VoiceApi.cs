/*
 * Builds voice-chat token requests and turns the server's JSON reply into a VoiceTokenResult.
 * FetchToken checks the URL, cleans the room name with SanitizeRoomName and checks the session
 * token, then POSTs a JSON body and hands the reply text to ParseResponse. UrlFromSeriesApi
 * derives the token endpoint from a series endpoint URL and falls back to DefaultUrl. When
 * FetchToken's checks, connection or parsing fail, it returns a result with Ok false and Error set
 * instead of throwing.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// voice_token.php yanıtı: ses sunucusu adresi, oda token'ı ve yayın izni.
/// </summary>
public class VoiceTokenResult
{
    public bool Ok;
    public string Error;
    public string Url;
    public string Token;
    public string Room;
    public string Identity;
    public bool CanPublish;
}

/// <summary>
/// Sesli sohbet token — oturum token ile ses sunucusundan istenir.
/// </summary>
public static class VoiceApi
{
    public const string DefaultUrl = "https://voice.example/api/voice_token.php";
    public const int MaxRoomNameLength = 64;

    /// <summary>
    /// Keeps only ASCII letters, digits, '_' and '-', and stops once MaxRoomNameLength characters
    /// have been kept; for example "Lobby #1!" becomes "Lobby1". Null or empty input, or input with
    /// no allowed characters, yields "".
    /// </summary>
    public static string SanitizeRoomName(string room)
    {
        if (string.IsNullOrEmpty(room)) return "";
        int max = Math.Min(room.Length, MaxRoomNameLength);
        System.Text.StringBuilder sb = new System.Text.StringBuilder(max);
        for (int i = 0; i < room.Length && sb.Length < MaxRoomNameLength; i++)
        {
            char c = room[i];
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-')
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Replaces the last case-insensitive "series.php" and keeps the text on both sides, so a query
    /// string survives: ".../api/series.php?id=3" becomes ".../api/voice_token.php?id=3". Without
    /// that segment, DefaultUrl is returned.
    /// </summary>
    public static string UrlFromSeriesApi(string seriesUrl)
    {
        if (string.IsNullOrEmpty(seriesUrl)) return DefaultUrl;
        int idx = seriesUrl.LastIndexOf("series.php", StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
            return seriesUrl.Substring(0, idx) + "voice_token.php" + seriesUrl.Substring(idx + "series.php".Length);
        return DefaultUrl;
    }

    /// <summary>
    /// Field names match the JSON keys, because JsonUtility serializes public fields by their
    /// names.
    /// </summary>
    [Serializable]
    private class Req
    {
        public string room;
        public string token;
        public bool listen_only;
    }

    /// <summary>
    /// Keys missing from the reply keep their defaults: false for ok and can_publish, and null for
    /// the strings.
    /// </summary>
    [Serializable]
    private class Dto
    {
        public bool ok;
        public string error;
        public string url;
        public string token;
        public string room;
        public string identity;
        public bool can_publish;
    }

    public static async Task<VoiceTokenResult> FetchToken(string url, string room, string authToken, bool listenOnly)
    {
        var result = new VoiceTokenResult();
        if (string.IsNullOrEmpty(url))
        {
            result.Error = "Ses API adresi yok";
            return result;
        }
        // The sanitized name is what gets sent, so a name made only of disallowed characters is
        // rejected here.
        room = SanitizeRoomName(room);
        if (string.IsNullOrEmpty(room))
        {
            result.Error = "Oda adı yok";
            return result;
        }
        if (string.IsNullOrEmpty(authToken))
        {
            result.Error = "Oturum token yok";
            return result;
        }

        string json = JsonUtility.ToJson(new Req
        {
            room = room,
            token = authToken,
            listen_only = listenOnly
        });
        byte[] body = System.Text.Encoding.UTF8.GetBytes(json);
        using (var req = new UnityWebRequest(url, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(body);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Accept", "application/json");
            req.SetRequestHeader("Authorization", "Bearer " + authToken);
            req.timeout = 10;
            // Polls until the request finishes and yields between checks, so the calling thread is
            // not blocked.
            var op = req.SendWebRequest();
            while (!op.isDone)
                await Task.Yield();

            string text = req.downloadHandler != null ? req.downloadHandler.text : null;
            // Only connection and data-processing failures stop here. An HTTP error status still
            // falls through, so an error body from the server can be parsed into Error.
            if (req.result == UnityWebRequest.Result.ConnectionError ||
                req.result == UnityWebRequest.Result.DataProcessingError)
            {
                result.Error = "Ses sunucusuna ulaşılamadı";
                Debug.LogWarning("VoiceApi: bağlantı hatası " + req.error);
                return result;
            }

            var parsed = ParseResponse(text);
            if (parsed == null)
            {
                result.Error = "Ses API yanıtı okunamadı";
                return result;
            }
            return parsed;
        }
    }

    public static VoiceTokenResult ParseResponse(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        Dto dto;
        try
        {
            dto = JsonUtility.FromJson<Dto>(json);
        }
        catch (Exception e)
        {
            Debug.LogWarning("VoiceApi: JSON " + e.Message);
            return null;
        }
        if (dto == null) return null;

        // Null strings become "", so callers can read every string field without null checks.
        return new VoiceTokenResult
        {
            Ok = dto.ok,
            Error = dto.error ?? "",
            Url = dto.url ?? "",
            Token = dto.token ?? "",
            Room = dto.room ?? "",
            Identity = dto.identity ?? "",
            CanPublish = dto.can_publish
        };
    }
}
