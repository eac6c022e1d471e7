/*
 * Client for an account HTTP API: each public action fills a request object and passes it to Post,
 * which adds this install's persistent instance id, sends it as a JSON POST (with a bearer header
 * when a token is given) and maps the JSON reply onto AuthResult. A successful reply with a token
 * and no verification step is saved to PlayerPrefs as the current session. AuthConnectToken packs
 * an admin flag and a token into a byte payload and unpacks it again.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Genel hesap API'sine (auth.php) giriş / kayıt isteklerinin sonucu.
/// Başarılı oturumun belirteci PlayerPrefs'te saklanır.
/// </summary>
public class AuthResult
{
    public bool Ok;
    public bool NeedVerify;
    public bool NeedReset;
    public bool Admin;
    public bool RoomCode;
    public bool Kicked;
    /// <summary>
    /// Holds the server's error text, or a local message when the URL is empty, the connection
    /// fails or the reply cannot be read; in those local cases Ok stays false.
    /// </summary>
    public string Error;
    public string Token;
    public string Username;
    public string Email;
}

public static class AuthApi
{
    /// <summary>Yerleşik hesap API adresi.</summary>
    public const string DefaultUrl = "https://www.game-portal.example/api/auth.php";

    const string TokenKey = "pp_auth_token";
    const string UserKey = "pp_auth_user";
    const string InstanceKey = "pp_auth_instance";
    /// <summary>
    /// Caches the PlayerPrefs value so it is read only once per run.
    /// </summary>
    static string _instanceId;

    /// <summary>Kuruluma özgü kalıcı kimlik (PlayerPrefs).</summary>
    public static string InstanceId()
    {
        if (string.IsNullOrEmpty(_instanceId))
        {
            _instanceId = PlayerPrefs.GetString(InstanceKey, "");
            if (string.IsNullOrEmpty(_instanceId))
            {
                // A new id is 32 hex digits without dashes; it is saved at once so the same
                // install keeps reporting the same id.
                _instanceId = Guid.NewGuid().ToString("N");
                PlayerPrefs.SetString(InstanceKey, _instanceId);
                PlayerPrefs.Save();
            }
        }
        return _instanceId;
    }

    public static string SavedToken() { return PlayerPrefs.GetString(TokenKey, ""); }
    public static string SavedUsername() { return PlayerPrefs.GetString(UserKey, ""); }

    public static void SaveSession(string token, string username)
    {
        // Empty values leave the stored ones unchanged, so a reply without a username keeps the
        // previous username.
        if (!string.IsNullOrEmpty(token)) PlayerPrefs.SetString(TokenKey, token);
        if (!string.IsNullOrEmpty(username)) PlayerPrefs.SetString(UserKey, username);
        PlayerPrefs.Save();
    }

    public static void ClearSession()
    {
        // Yalnızca Token + kullanıcı adı silinir; InstanceId korunur.
        PlayerPrefs.DeleteKey(TokenKey);
        PlayerPrefs.DeleteKey(UserKey);
        PlayerPrefs.Save();
    }

    /// <summary>.../series.php adresinden aynı konumdaki auth.php adresini türetir.</summary>
    public static string UrlFromSeriesApi(string seriesUrl)
    {
        if (string.IsNullOrEmpty(seriesUrl)) return DefaultUrl;
        // Only the last occurrence is replaced and any text after it is kept, so
        // /api/series.php?x=1 becomes /api/auth.php?x=1; input without it falls back to the
        // default.
        int i = seriesUrl.LastIndexOf("series.php", StringComparison.OrdinalIgnoreCase);
        if (i >= 0)
            return seriesUrl.Substring(0, i) + "auth.php" + seriesUrl.Substring(i + "series.php".Length);
        return DefaultUrl;
    }

    public static async Task<AuthResult> Register(string url, string username, string email, string password)
    {
        return await Post(url, new Req { action = "register", username = username ?? "", email = email ?? "", password = password ?? "" });
    }

    public static async Task<AuthResult> Login(string url, string username, string password)
    {
        return await Post(url, new Req { action = "login", username = username ?? "", password = password ?? "" });
    }

    public static async Task<AuthResult> Verify(string url, string email, string username, string code)
    {
        return await Post(url, new Req { action = "verify", email = email ?? "", username = username ?? "", code = code ?? "" });
    }

    public static async Task<AuthResult> Resend(string url, string email, string username)
    {
        return await Post(url, new Req { action = "resend", email = email ?? "", username = username ?? "" });
    }

    public static async Task<AuthResult> Me(string url, string token)
    {
        // The token goes both in the JSON body and in the Authorization header.
        return await Post(url, new Req { action = "me", token = token ?? "" }, token);
    }

    /// <summary>Kayıtlı token'ı sunucuda denetler.</summary>
    public static async Task<AuthResult> CheckToken(string url, string token)
    {
        return await Post(url, new Req { action = "check", token = token ?? "" }, token);
    }

    public static async Task<AuthResult> Logout(string url, string token)
    {
        return await Post(url,  new Req { action = "logout", token = token ?? "" }, token );
    }

    /// <summary>Şifre sıfırlama kodu ister; '@' içeren giriş e-posta, diğerleri kullanıcı adı sayılır.</summary>
    public static async Task<AuthResult> Forgot(string url, string login)
    {
        bool em = !string.IsNullOrEmpty(login) && login.IndexOf('@') >= 0;
        // Exactly one of email and username is filled, and a null login becomes an empty username.
        return await Post(url, new Req { action = "forgot", email = em ? login : "", username = em ? "" : (login ?? "") });
    }

    /// <summary>Sıfırlama kodu ile yeni şifre belirler.</summary>
    public static async Task<AuthResult> ResetPassword(string url, string login, string code, string password)
    {
        bool em = !string.IsNullOrEmpty(login) && login.IndexOf('@') >= 0;
        return await Post(url, new Req { action = "reset", email = em ? login : "", username = em ? "" : (login ?? ""), code = code ?? "", password = password ?? "" });
    }

    static async Task<AuthResult> Post(string url, Req body, string bearer = null)
    {
        var r = new AuthResult();
        if (string.IsNullOrEmpty(url))
        {
            r.Error = "API yok";
            return r;
        }
        // Every request carries the instance id, whatever the action.
        body.instance = InstanceId();
        string json = JsonUtility.ToJson(body);
        byte[] raw = System.Text.Encoding.UTF8.GetBytes(json);
        using (var req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
        {
            req.uploadHandler = new UploadHandlerRaw(raw);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Accept", "application/json");
            if (!string.IsNullOrEmpty(bearer))
                req.SetRequestHeader("Authorization", "Bearer " + bearer);
            // Timeout is in seconds; when it expires UnityWebRequest reports a connection error,
            // which is handled below.
            req.timeout = 15;
            var op = req.SendWebRequest();
            while (!op.isDone) await Task.Yield();

            string text = req.downloadHandler != null ? req.downloadHandler.text : null;
            // HTTP error statuses are not handled here, so the body of a 4xx or 5xx reply is still
            // parsed and the server's own error text reaches the caller.
            if (req.result == UnityWebRequest.Result.ConnectionError || req.result == UnityWebRequest.Result.DataProcessingError)
            {
                r.Error = "Bağlantı yok";
                Debug.LogWarning("AuthApi: " + body.action + " " + req.error);
                return r;
            }
            var dto = Parse(text);
            // An empty or non-JSON body ends here with a fixed local error message.
            if (dto == null) { r.Error = "Sunucu yanıtı okunamadı"; return r; }
            r.Ok = dto.ok;
            r.NeedVerify = dto.need_verify;
            r.NeedReset = dto.need_reset;
            r.Admin = dto.admin;
            r.RoomCode = dto.room_code;
            r.Kicked = dto.kicked;
            r.Error = dto.error ?? "";
            r.Token = dto.token ?? "";
            r.Username = dto.username ?? "";
            r.Email = dto.email ?? "";
            // A login that still needs verification returns a token but does not save it.
            if (r.Ok && !r.NeedVerify && !string.IsNullOrEmpty(r.Token))
                SaveSession(r.Token, r.Username);
            return r;
        }
    }

    static AuthDto Parse(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        // JsonUtility leaves fields that are missing from the reply at false or null, and null
        // strings are mapped to empty above.
        try { return JsonUtility.FromJson<AuthDto>(json); }
        catch (Exception e) { Debug.LogWarning("AuthApi: JSON " + e.Message); return null; }
    }

    [Serializable]
    class Req
    {
        public string action;
        public string username;
        public string email;
        public string password;
        public string code;
        public string token;
        public string instance;
    }

    [Serializable]
    class AuthDto
    {
        /// <summary>
        /// Field names mirror the server's snake_case JSON keys, since JsonUtility matches by field
        /// name.
        /// </summary>
        public bool ok;
        public bool need_verify;
        public bool need_reset;
        public bool admin;
        public bool room_code;
        public bool kicked;
        public string error;
        public string token;
        public string username;
        public string email;
    }
}

/// <summary>Bağlantı yükü: UTF-8 "1|token" (admin) veya "0|token".</summary>
public static class AuthConnectToken
{
    public static byte[] Build(bool admin, string authToken)
    {
        // For example an admin with token abc gives the bytes of "1|abc".
        string s = (admin ? "1" : "0") + "|" + authToken;
        return System.Text.Encoding.UTF8.GetBytes(s);
    }

    public static bool TryParse(byte[] raw, out bool admin, out string authToken)
    {
        admin = false;
        authToken = "";
        if (raw == null || raw.Length == 0) return false;
        string s = System.Text.Encoding.UTF8.GetString(raw);
        int sep = s.IndexOf('|');
        // Rejects input with no separator or with the separator first, since then no flag
        // character exists.
        if (sep < 1) return false;
        admin = s[0] == '1';
        // Everything after the first separator is the token, so "0|abc|d" yields admin false and
        // token "abc|d".
        authToken = s.Substring(sep + 1);
        return true;
    }
}
