/*
 * Checks the series menu, opening and joining rooms, admin watching and the lobby's seat and start
 * rules, through a TestGame driven by text commands. Live rooms are fed to the server with Ping
 * under an admin token, and the server's live list is read back through Api("live.php") with the
 * "list" action. Other players are simulated with "peer" commands, which reply "peer N joined" or
 * "peer refused". Menu rows appear in the dump as "row N:" lines with bracketed button states, and
 * lobby state is also read directly from the scene's LobbySession.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class MenuTests
    {
        [Fact]
        public void J9_SeriesMenu_MarksBrokenMaps_AndListsLiveRooms()
        {
            using var game = new TestGame();
            string admin = game.Token("yonetici", "yonetici123");
            game.SignIn("oyuncu", "oyuncu123");
            Assert.Contains("row 2: Kayıp Harita (YÜKLEME HATASI)  [open off]", game.Show());
            // The three pings differ in code, flag and count. Only the ABCD room, with true and 2,
            // should show in the player's list, as (2/4). The coded K7M2 room with count 1 must
            // stay hidden, since "(1/4)" is asserted absent.
            game.Ping(admin, "seker-yagmuru-ABCD", "", true, 2);
            game.Ping(admin, "seker-yagmuru-K7M2", "K7M2", false, 1);
            game.Ping(admin, "seker-yagmuru", "", false, 0);
            // Waiting for "•" waits for the first live-room line to appear, with a 6-second limit.
            string menu = game.WaitFor("•", 6f);
            Assert.Contains("row 2:   • yonetici  (2/4)  [join]", menu);
            Assert.DoesNotContain("(1/4)", menu);
            // The session named exactly as the series, with count 0, leaves row 1 as a plain open
            // row for the player.
            Assert.Contains("row 1: Şeker Yağmuru  [open]", menu);

            game.SwitchUser("yonetici", "yonetici123");
            // As the admin account, the coded room's (1/4) line becomes visible and the series row
            // is marked live. A later ping of that session with started: true changes the mark to
            // "(oyunda)".
            menu = game.WaitFor("(1/4)", 6f);
            Assert.Contains("Şeker Yağmuru (canlı)", menu);
            Assert.Contains("• yonetici  (2/4)", menu);
            game.Ping(admin, "seker-yagmuru", "", false, 0, started: true);
            game.WaitFor("Şeker Yağmuru (oyunda)", 6f);
        }

        [Fact]
        public void J9_UnreachableSeriesApi_TheMenuSaysThereIsNoList()
        {
            using var game = new TestGame();
            game.Login("oyuncu", "oyuncu123");
            Assert.True(game.Until(() => game.Show().Contains("updateLabel")));
            // One frame and the short sleep let the session check finish against the running
            // server, so disposing it afterwards makes the series request, not the session check,
            // fail.
            UnityPlayer.Frame();
            System.Threading.Thread.Sleep(300);
            // The session check has come back; the series list is asked for next.
            game.Server.Dispose();
            string menu = game.WaitFor("menuStatusLabel: Seri listesi yok (API)");
            Assert.DoesNotContain("row 1", menu);
        }

        [Fact]
        public void J10_OpenRoom_CodeUserGetsAPrivateRoom_OthersAListedOne()
        {
            using var game = new TestGame();
            game.SignIn("oyuncu", "oyuncu123");
            game.Run("row 1 open");
            string lobby = game.WaitFor("lobbyCodeLabel");
            // The backreference \1 makes the 4-character code in the label match the session's
            // suffix, as in "Kod: K7M2  (seker-yagmuru-K7M2)". That coded room must also be
            // missing from the live list.
            Assert.Matches("lobbyCodeLabel: Kod: ([A-Z0-9]{4})  \\(seker-yagmuru-\\1\\)", lobby);
            Assert.DoesNotContain("seker-yagmuru", game.Api("live.php", "{\"action\":\"list\"}"));

            // The account returned by Register opens the series without a code label, and the live
            // list is expected to show its room as public with that account as host.
            string user = game.Register("yeni_oyuncu");
            game.LeaveRoom();
            game.SwitchUser(user, "sifre-1234");
            lobby = game.OpenRoom();
            Assert.DoesNotContain("lobbyCodeLabel", lobby);
            Assert.Matches("\"session\":\"seker-yagmuru-[A-Z0-9]{4}\"[^}]*\"isPublic\":true[^}]*\"host\":\"yeni_oyuncu\"", game.Api("live.php", "{\"action\":\"list\"}"));
            game.LeaveRoom();
            // After leaving, the live list is polled for up to 5 seconds until no "seker-yagmuru-"
            // session remains.
            Assert.True(game.Until(() => !game.Api("live.php", "{\"action\":\"list\"}").Contains("seker-yagmuru-"), 5f));
        }

        [Fact]
        public void J11_JoinByCode_ParsesTheCode_LooksItUp_AndReportsTheMissingSession()
        {
            using var game = new TestGame();
            string admin = game.Token("yonetici", "yonetici123");
            game.Ping(admin, "seker-yagmuru-K7M2", "K7M2", false, 1);
            game.Ping(admin, "seker-yagmuru-ABCD", "", true, 1);
            game.SignIn("oyuncu", "oyuncu123");
            game.WaitFor("row 2:   • yonetici  (1/4)  [join]", 6f);
            game.Run("row 2 join");
            // The trailing newline pins the status to the plain not-found text, so the "(tam kod:
            // ...)" form cannot satisfy this wait.
            game.WaitFor("menuStatusLabel: Oda bulunamadı\n");
            // Each input reaches a different outcome. "?!" gets the format hint, "ZZZZ" gets the
            // not-found form with "seri-ZZZZ", and lower-case "k7m2" and the full session name
            // both end in the plain not-found text. The full name is first seen in the connecting
            // state.
            game.Run("type roomCodeInput ?!");
            game.Run("click joinCodeButton");
            Assert.Contains("menuStatusLabel: Kod yaz (ör. K7M2 veya seker-yagmuru-K7M2)", game.Show());
            game.Run("type roomCodeInput ZZZZ");
            game.Run("click joinCodeButton");
            game.WaitFor("menuStatusLabel: Oda bulunamadı (tam kod: seri-ZZZZ)");
            game.Run("type roomCodeInput k7m2");
            game.Run("click joinCodeButton");
            game.WaitFor("menuStatusLabel: Oda bulunamadı\n");
            game.Run("type roomCodeInput seker-yagmuru-K7M2");
            game.Run("click joinCodeButton");
            Assert.Contains("menuStatusLabel: Bağlanılıyor...", game.WaitFor("Bağlanılıyor"));
            game.WaitFor("menuStatusLabel: Oda bulunamadı\n");
        }

        [Fact]
        public void J12_AdminWatch_TakesTheAdminSeat_AndChecksRemoteAdmins()
        {
            using var game = new TestGame();
            game.SignIn("yonetici", "yonetici123");
            game.Run("row 1 watch");
            string lobby = game.WaitFor("lobbyInfoLabel: yonetici izliyor");
            // Watching leaves seat 0 empty ("—"). A second peer with flag 1 is refused, while a
            // flag-0 peer joins as peer 2 and its name fills seat 0.
            Assert.Contains("lobbyNameLabels[0]: —", lobby);
            Assert.Equal("peer refused", game.Run("peer join 1|baska-yonetici"));
            Assert.Equal("peer 2 joined", game.Run("peer join 0|oyuncu"));
            game.Run("peer name 2 Ayse");
            Assert.Contains("lobbyNameLabels[0]: Ayse", game.WaitFor("Ayse"));
            Assert.Contains("\"lives\":[{\"id\":\"seker-yagmuru\"", game.Api("live.php", "{\"action\":\"list\"}"));
            game.LeaveRoom();
            game.Ping(game.Token("oyuncu", "oyuncu123"), "seker-yagmuru-K7M2", "K7M2", false, 1);
            game.Run("type roomCodeInput K7M2");
            game.Run("click watchCodeButton");
            game.WaitFor("menuStatusLabel: Oda bulunamadı\n");

            string adminToken = game.Token("yonetici", "yonetici123");
            game.SwitchUser("oyuncu", "oyuncu123");
            game.OpenRoom();
            var lobbySession = Object.FindFirstObjectByType<LobbySession>();
            // A peer with flag 1 and a made-up token first counts as admin and must lose that
            // within 5 seconds. A real admin token keeps the admin name, and only one seat is
            // counted as occupied.
            Assert.Equal("peer 2 joined", game.Run("peer join 1|sahte-token"));
            Assert.True(lobbySession.HasAdmin);
            Assert.True(game.Until(() => !lobbySession.HasAdmin, 5f));
            Assert.Equal("peer 3 joined", game.Run("peer join 1|" + adminToken));
            Assert.True(game.Until(() => lobbySession.AdminName.ToString() == "yonetici", 5f));
            Assert.Equal(1, lobbySession.OccupiedCount());
        }

        [Fact]
        public void J13_Lobby_ReadySlots_StartRule_FullAndStartedRooms_Leave()
        {
            using var game = new TestGame();
            game.SignIn("oyuncu", "oyuncu123");
            game.OpenRoom();
            // Start is off at first, and ready toggles the host's button label. Three peers fill
            // seats P2-P4 and a fifth is refused. After those joins the host's label is back to
            // "Hazır", so the host's ready state does not survive them.
            game.WaitFor("lobbyReadyButtons[0]: Hazır]");
            Assert.Contains("[startButton] [off]", game.Show());
            game.Run("click lobbyReadyButtons[0]");
            game.WaitFor("lobbyReadyButtons[0]: Hazır değilim]");
            for (int i = 2; i <= 4; i++) Assert.Equal("peer " + i + " joined", game.Run("peer join"));
            Assert.Equal("peer refused", game.Run("peer join"));
            string lobby = game.WaitFor("lobbyNameLabels[3]: P4");
            Assert.Contains("[lobbyReadyButtons[0]: Hazır]", lobby);
            Assert.Contains("lobbyInfoLabel: Oyuncu Hazır'a bassın", lobby);
            // After peer 3 leaves, P4 moves from index 3 to index 2 and index 3 becomes "—". Once
            // peers 2 and 4 and the host are ready, "[startButton]" followed by a newline means
            // the button no longer carries "[off]".
            game.Run("peer leave 3");
            game.Run("peer ready 2");
            game.Run("peer ready 4");
            game.Run("click lobbyReadyButtons[0]");
            lobby = game.WaitFor("[startButton]\n");
            Assert.Contains("lobbyNameLabels[2]: P4", lobby);
            Assert.Contains("lobbyNameLabels[3]: —", lobby);
            game.Run("click startButton");
            // Once the game has started, new peers are refused, and leaving to the lobby asks for
            // confirmation before returning to the menu.
            Assert.Equal("peer refused", game.Run("peer join"));
            game.WaitFor("introRoot");
            game.Run("click exitToLobbyButton");
            Assert.Contains("confirmLabel: Lobiye dönmek istediğine emin misin?", game.Show());
            game.Run("click confirmYesButton");
            game.WaitForMenu();
        }
    }
}
