// Stand-in for the game's web API server (auth.php, series.php, live.php, voice_token.php, releases/),
// not the real server. In-memory state seeded from seed.json beside the assembly; HttpListener only.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Backend
{
    public sealed partial class BackendServer : IDisposable
    {
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        readonly object _gate = new object();
        readonly TextWriter _log;
        readonly string _releasesDir;
        readonly List<Series> _series;
        HttpListener _listener;
        int _port;
        int _disposed;

        public string BaseUrl => "http://127.0.0.1:" + _port;
        public string SeriesUrl => BaseUrl + "/api/series.php";

        BackendServer(string releasesDir, TextWriter log)
        {
            _log = TextWriter.Synchronized(log ?? Console.Out);
            _releasesDir = string.IsNullOrEmpty(releasesDir) ? null : Path.GetFullPath(releasesDir);
            Seed seed = LoadSeed();
            _series = seed.series ?? new List<Series>();
            foreach (SeedAccount a in seed.accounts ?? new List<SeedAccount>())
                _accounts.Add(new Account
                {
                    Username = a.username, Email = a.email, Hash = a.password_hash,
                    Verified = a.verified, Admin = a.admin, RoomCode = a.room_code
                });
        }

        /// <summary>Starts the server on 127.0.0.1; port 0 picks a free loopback port.</summary>
        public static BackendServer Start(int port = 0, string releasesDir = null, TextWriter log = null)
        {
            var server = new BackendServer(releasesDir, log);
            for (int attempt = 0; ; attempt++)
            {
                int p = port != 0 ? port : FreePort();
                var listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + p + "/");
                listener.Prefixes.Add("http://localhost:" + p + "/"); // same socket; accepts Host: localhost
                try { listener.Start(); }
                catch (HttpListenerException) when (port == 0 && attempt < 5) { listener.Close(); continue; }
                server._listener = listener;
                server._port = p;
                break;
            }
            server._log.WriteLine("Backend listening on " + server.BaseUrl + "/");
            server._log.Flush();
            Task.Run(server.Loop);
            return server;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try { _listener?.Close(); } catch { }
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        static Seed LoadSeed()
        {
            string dir = Path.GetDirectoryName(typeof(BackendServer).Assembly.Location);
            if (string.IsNullOrEmpty(dir)) dir = AppContext.BaseDirectory;
            string path = Path.Combine(dir, "seed.json");
            if (!File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, "seed.json");
            return JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), Json);
        }

        void Log(string line)
        {
            _log.WriteLine(line);
            _log.Flush();
        }

        async Task Loop()
        {
            while (Volatile.Read(ref _disposed) == 0)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { break; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            Reply reply;
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (path.StartsWith("/releases/", StringComparison.Ordinal))
                    reply = ServeRelease(Uri.UnescapeDataString(path.Substring("/releases/".Length)));
                else
                {
                    Req req = ReadRequest(ctx.Request);
                    if (path.EndsWith("voice_token.php", StringComparison.OrdinalIgnoreCase)) reply = Voice(req);
                    else if (path.EndsWith("auth.php", StringComparison.OrdinalIgnoreCase)) reply = Reply.Of(Auth(req));
                    else if (path.EndsWith("series.php", StringComparison.OrdinalIgnoreCase)) reply = SeriesApi(req);
                    else if (path.EndsWith("live.php", StringComparison.OrdinalIgnoreCase)) reply = Live(req);
                    else reply = Reply.Of(new { ok = false, error = "Bulunamadı" }, 404);
                }
            }
            catch (Exception e)
            {
                Log("Backend error: " + e);
                reply = Reply.Of(new { ok = false, error = "Sunucu hatası" }, 500);
            }
            try
            {
                HttpListenerResponse res = ctx.Response;
                res.StatusCode = reply.Status;
                res.ContentType = reply.ContentType;
                res.ContentLength64 = reply.Body.Length;
                res.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                res.Close();
            }
            catch { try { ctx.Response.Abort(); } catch { } }
        }

        static Req ReadRequest(HttpListenerRequest r)
        {
            var req = new Req { Query = r.QueryString };
            string auth = r.Headers["Authorization"] ?? "";
            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) req.Bearer = auth.Substring(7).Trim();
            string text;
            using (var sr = new StreamReader(r.InputStream, Encoding.UTF8)) text = sr.ReadToEnd();
            if (!string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(text);
                    req.Root = doc.RootElement.Clone();
                }
                catch (JsonException) { }
            }
            return req;
        }

        // ---- series.php ----
        Reply SeriesApi(Req req)
        {
            string id = req.Query["id"];
            if (string.IsNullOrEmpty(id))
                return Reply.Of(new
                {
                    series = _series.Select(s => new { s.id, s.name, s.allowBroadcast, s.allowPlayerRooms }).ToList()
                });
            Series found = _series.FirstOrDefault(s => s.id == id);
            return Reply.Of(new { id, stages = found?.stages ?? new List<Stage>() });
        }

        // ---- releases/ ----
        Reply ServeRelease(string rel)
        {
            var missing = Reply.Of(new { ok = false, error = "Bulunamadı" }, 404);
            if (_releasesDir == null || rel.Length == 0) return missing;
            string root = _releasesDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, rel));
            if (!full.StartsWith(root, StringComparison.Ordinal) || !File.Exists(full)) return missing;
            string type = full.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json; charset=utf-8" : "application/octet-stream";
            return new Reply { Status = 200, ContentType = type, Body = File.ReadAllBytes(full) };
        }

        sealed class Reply
        {
            public int Status = 200;
            public string ContentType = "application/json; charset=utf-8";
            public byte[] Body;
            public static Reply Of(object o, int status = 200) =>
                new Reply { Status = status, Body = JsonSerializer.SerializeToUtf8Bytes(o, Json) };
        }

        /// <summary>Request: parsed JSON body (may be undefined), query string and bearer token.</summary>
        sealed class Req
        {
            public JsonElement Root;
            public System.Collections.Specialized.NameValueCollection Query;
            public string Bearer = "";

            JsonElement? Get(string name) =>
                Root.ValueKind == JsonValueKind.Object && Root.TryGetProperty(name, out JsonElement v) ? v : null;

            public string Str(string name)
            {
                JsonElement? v = Get(name);
                if (v == null) return "";
                return v.Value.ValueKind switch
                {
                    JsonValueKind.String => v.Value.GetString(),
                    JsonValueKind.Number => v.Value.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => ""
                };
            }

            public int Int(string name)
            {
                JsonElement? v = Get(name);
                if (v == null) return 0;
                if (v.Value.ValueKind == JsonValueKind.Number) return v.Value.TryGetInt32(out int i) ? i : (int)v.Value.GetDouble();
                if (v.Value.ValueKind == JsonValueKind.True) return 1;
                return int.TryParse(Str(name), out int n) ? n : 0;
            }

            public bool Bool(string name)
            {
                string s = Str(name);
                return s == "true" || (int.TryParse(s, out int n) && n != 0);
            }

            /// <summary>The body's token, else the Authorization bearer token.</summary>
            public string Token()
            {
                string t = Str("token");
                return string.IsNullOrEmpty(t) ? Bearer ?? "" : t;
            }
        }

        // ---- seed.json shapes ----
        sealed class Seed { public List<SeedAccount> accounts; public List<Series> series; }
        sealed class SeedAccount
        {
            public string username, email, password_hash;
            public bool verified, admin, room_code;
        }
        sealed class Series
        {
            public string id, name;
            public bool allowBroadcast, allowPlayerRooms;
            public List<Stage> stages;
        }
        sealed class Stage { public string modeId; public int stageType; public StageConfig config; }
        sealed class StageConfig { public string mapId; public int durationSeconds; }
    }
}
