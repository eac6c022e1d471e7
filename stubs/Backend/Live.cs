// Stand-in for the game's web API server (auth.php, series.php, live.php, voice_token.php, releases/),
// not the real server. This file: the live room registry (live.php).
namespace Backend
{
    public sealed partial class BackendServer
    {
        static readonly TimeSpan RoomTimeout = TimeSpan.FromSeconds(20);
        readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();

        sealed class Room
        {
            public string Session, Series, Code, Region, Host;
            public bool IsPublic, Started, HasAdmin;
            public int Players;
            public DateTime LastPing;
        }

        static object RoomJson(Room r) => new
        {
            session = r.Session, series = r.Series, code = r.Code, isPublic = r.IsPublic, started = r.Started,
            host = r.Host, players = r.Players, hasAdmin = r.HasAdmin, region = r.Region
        };

        /// <summary>Same session key rule as LiveApi.Ping: override, else series, else series-code.</summary>
        static string SessionOf(Req req)
        {
            string session = req.Str("session"), series = req.Str("series"), code = req.Str("room_code");
            if (!string.IsNullOrEmpty(session)) return session;
            return string.IsNullOrEmpty(code) ? series : series + "-" + code;
        }

        Reply Live(Req req)
        {
            string action = req.Str("action");
            lock (_gate)
            {
                DateTime now = DateTime.UtcNow;
                foreach (Room stale in _rooms.Values.Where(r => now - r.LastPing > RoomTimeout).ToList())
                    _rooms.Remove(stale.Session);
                Account caller = ByToken(req.Token());

                switch (action)
                {
                    case "ping":
                    {
                        string session = SessionOf(req);
                        if (string.IsNullOrEmpty(session)) return Reply.Of(new { ok = false, error = "Oturum adı yok" });
                        if (!_rooms.TryGetValue(session, out Room r)) _rooms[session] = r = new Room { Session = session };
                        r.Series = req.Str("series");
                        r.Code = req.Str("room_code");
                        r.Players = req.Int("players");
                        r.Region = req.Str("region");
                        r.IsPublic = req.Bool("is_public");
                        r.HasAdmin = req.Bool("has_admin");
                        r.Started = req.Bool("started");
                        r.Host = caller?.Username ?? "";
                        r.LastPing = now;
                        return Reply.Of(new { ok = true });
                    }
                    case "stop":
                        _rooms.Remove(SessionOf(req));
                        return Reply.Of(new { ok = true });
                    case "":
                    case "list":
                    {
                        bool admin = caller != null && caller.Admin;
                        List<Room> all = _rooms.Values.OrderBy(r => r.Session, StringComparer.Ordinal).ToList();
                        var lives = all.Where(r => !r.IsPublic && r.Code == "" && r.Session == r.Series).Select(r => new
                        {
                            id = r.Series, players = r.Players, started = r.Started,
                            openRooms = all.Count(x => x.Series == r.Series && x.IsPublic && !x.Started),
                            playingRooms = all.Count(x => x.Series == r.Series && x.IsPublic && x.Started),
                            region = r.Region
                        }).ToList();
                        var rooms = all.Where(r => r.IsPublic || admin).Select(RoomJson).ToList();
                        return Reply.Of(new { lives, rooms });
                    }
                    case "find":
                    {
                        if (caller == null) return Reply.Of(new { ok = false, error = "Oturum geçersiz" });
                        string code = req.Str("code").Trim();
                        Room r = code.Length == 0 ? null : _rooms.Values.FirstOrDefault(x => Same(x.Code, code));
                        return r == null ? Reply.Of(new { ok = false, error = "Oda bulunamadı" }) : Reply.Of(new { ok = true, room = RoomJson(r) });
                    }
                    case "find_public":
                    {
                        if (caller == null) return Reply.Of(new { ok = false, error = "Oturum geçersiz" });
                        string series = req.Str("series");
                        Room r = _rooms.Values.Where(x => x.Series == series && x.IsPublic && !x.Started && x.Players < 4)
                            .OrderByDescending(x => x.Players).ThenBy(x => x.Session, StringComparer.Ordinal).FirstOrDefault();
                        return r == null ? Reply.Of(new { ok = false, error = "Oda bulunamadı" }) : Reply.Of(new { ok = true, room = RoomJson(r) });
                    }
                    default:
                        return Reply.Of(new { ok = false, error = "Bilinmeyen işlem" });
                }
            }
        }
    }
}
