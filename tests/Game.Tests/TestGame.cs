using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Backend;
using Host;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

// The engine stand-in is one process-wide player, so games run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>
    /// The web API stand-in on a free loopback port and the game started through the host's scene
    /// builder, as the host example starts it, with frames unpaced.
    /// </summary>
    public sealed class TestGame : IDisposable
    {
        public readonly StringWriter ServerLog = new StringWriter();
        public readonly BackendServer Server;
        public readonly HostConsole Host = new HostConsole { Paced = false };
        public readonly string DataDir = Directory.CreateTempSubdirectory("game-test").FullName;

        public TestGame()
        {
            Server = BackendServer.Start(0, null, ServerLog);
            Start();
        }

        public void Start()
        {
            UnityPlayer.DataPath = DataDir;
            GameScenes.Register(Server.SeriesUrl);
            UnityPlayer.Start(typeof(GameManager).Assembly);
        }

        /// <summary>Ends the game and starts it again with the same saved data.</summary>
        public void Restart()
        {
            UnityPlayer.Shutdown();
            Start();
        }

        public string Run(string command) => Host.Run(command);

        public string Show() => Host.Show();

        /// <summary>Runs frames until the condition holds; false after maxSeconds of game time.</summary>
        public bool Until(Func<bool> condition, float maxSeconds = 30f)
        {
            for (int frame = 0; frame < maxSeconds * 60f; frame++)
            {
                if (condition()) return true;
                UnityPlayer.Frame(1f / 60f);
                // Gives the web API's replies time to arrive while game time runs fast.
                Thread.Sleep(1);
            }
            return condition();
        }

        /// <summary>Runs frames until `show` holds the text and returns it; fails with the screen otherwise.</summary>
        public string WaitFor(string text, float maxSeconds = 30f)
        {
            if (!Until(() => Show().Contains(text), maxSeconds))
                Assert.Fail("'" + text + "' never showed; the screen:\n" + Show());
            return Show();
        }

        public void Wait(float seconds) => Until(() => false, seconds);

        /// <summary>The last code the web API stand-in printed for this user.</summary>
        public string Code(string user)
        {
            MatchCollection m = Regex.Matches(ServerLog.ToString(), "code for " + user + ": (\\d{6})");
            return m.Count > 0 ? m[m.Count - 1].Groups[1].Value : "";
        }

        /// <summary>Posts JSON to one of the web API's endpoints, as another game would.</summary>
        public string Api(string endpoint, string json)
        {
            using var http = new HttpClient();
            var body = new StringContent(json, Encoding.UTF8, "application/json");
            return http.PostAsync(Server.BaseUrl + "/api/" + endpoint, body).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Signs in elsewhere and returns that session's token.</summary>
        public string Token(string user, string password)
            => Regex.Match(Api("auth.php", "{\"action\":\"login\",\"username\":\"" + user + "\",\"password\":\"" + password + "\"}"), "\"token\":\"(\\w+)\"").Groups[1].Value;

        /// <summary>Announces a room on the live API with the game's own client, as another host does.</summary>
        public void Ping(string token, string session, string code, bool isPublic, int players, bool started = false)
        {
            Task ping = LiveApi.Ping(LiveApi.UrlFromSeriesApi(Server.SeriesUrl), "seker-yagmuru", players, token, "eu",
                code, false, started, session, isPublic);
            Assert.True(Until(() => ping.IsCompleted));
        }

        /// <summary>Registers and verifies an account on the web API; its password is sifre-1234.</summary>
        public string Register(string user)
        {
            Api("auth.php", "{\"action\":\"register\",\"username\":\"" + user + "\",\"email\":\"" + user + "@example.com\",\"password\":\"sifre-1234\"}");
            Api("auth.php", "{\"action\":\"verify\",\"username\":\"" + user + "\",\"code\":\"" + Code(user) + "\"}");
            return user;
        }

        public void SignIn(string user, string password)
        {
            Login(user, password);
            WaitForMenu();
        }

        /// <summary>Types the account into the sign-in form and clicks sign in.</summary>
        public void Login(string user, string password)
        {
            WaitFor("authLoginButton");
            Run("type authLoginUser " + user);
            Run("type authLoginPass " + password);
            Run("click authLoginButton");
        }

        /// <summary>Waits until the series menu has finished loading its rows.</summary>
        public string WaitForMenu()
        {
            Assert.True(Until(() => Show().Contains("row 1:") && !Show().Contains("Seri yükleniyor")), Show());
            return Show();
        }

        /// <summary>Opens a room on the candy series and waits for its lobby.</summary>
        public string OpenRoom()
        {
            Run("row 1 open");
            return WaitFor("lobbySlots[0]");
        }

        /// <summary>Leaves the room through the exit button and its confirm dialog.</summary>
        public void LeaveRoom()
        {
            Run("click exitToLobbyButton");
            Run("click confirmYesButton");
            WaitForMenu();
        }

        /// <summary>Signs out from the profile and signs in with another account.</summary>
        public void SwitchUser(string user, string password)
        {
            Run("click userBoxButton");
            Run("click authLogoutButton");
            SignIn(user, password);
        }

        /// <summary>Signs in, opens a room on the candy series, lets the peers join ready, and starts it.</summary>
        public void StartSeries(string user, string password, params string[] peers)
        {
            SignIn(user, password);
            OpenRoom();
            WaitFor("[lobbyReadyButtons[0]: Hazır]");
            foreach (string peer in peers)
            {
                string id = Run("peer join").Split(' ')[1];
                Run("peer name " + id + " " + peer);
                Run("peer ready " + id);
            }
            Run("click lobbyReadyButtons[0]");
            WaitFor("[startButton]\n");
            Run("click startButton");
        }

        /// <summary>The spawned player object of this player id.</summary>
        public PlayerMinigame Player(int id)
        {
            foreach (PlayerMinigame p in Object.FindObjectsByType<PlayerMinigame>(FindObjectsSortMode.None))
                if (p.IsSpawned && p.Object.InputAuthority.PlayerId == id) return p;
            return null;
        }

        /// <summary>Puts a player somewhere, as its own movement would.</summary>
        public void Teleport(PlayerMinigame player, Vector3 position)
            => player.GetComponent<Fusion.NetworkCharacterController>().Teleport(position);

        public void Dispose()
        {
            foreach (UnityEngine.InputSystem.Key k in Enum.GetValues<UnityEngine.InputSystem.Key>())
                if (k != UnityEngine.InputSystem.Key.None) UnityEngine.InputSystem.Keyboard.current[k].SetPressed(false);
            UnityPlayer.Shutdown();
            Server.Dispose();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
