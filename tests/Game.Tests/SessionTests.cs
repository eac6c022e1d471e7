/*
 * Plays through voice chat, music, exit confirmations, host migration and map decorations on a
 * running TestGame. Voice and audio state is read from the text of Run("scene"), HUD text from
 * Show, and Until or WaitFor poll where state settles over time. The Speaking helper turns the
 * colour of the first lobby name label into a talking indicator.
 */
using System.Threading.Tasks;
using Fusion;
using LiveKit;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// Slot 0's name label counts as speaking when its green channel is full and red is below
        /// half.
        /// </summary>
        private static bool Speaking(GameHudView hud) => hud.lobbyNameLabels[0].color.g == 1f && hud.lobbyNameLabels[0].color.r < 0.5f;

        [Fact]
        public void J18_VoiceChat_JoinsTheRoomsVoice_MuteAndPushToTalk_ListenOnlyAdmin()
        {
            using var game = new TestGame();
            game.SignIn("oyuncu", "oyuncu123");
            game.OpenRoom();
            game.WaitFor("[lobbyReadyButtons[0]: Hazır]");
            Assert.True(game.Until(() => game.Run("scene").Contains("mic open")));
            // The voice room name is the series slug plus the four-character room code.
            Assert.Matches("voice: room=seker-yagmuru-[A-Z0-9]{4} connected mic open", game.Run("scene"));
            var hud = Object.FindFirstObjectByType<GameHudView>();
            // With the mic open the speaking colour appears within a second, and muting removes
            // it.
            Assert.True(game.Until(() => Speaking(hud), 1f));
            game.Run("click micButton");
            Assert.Contains("mic muted", game.Run("scene"));
            Assert.False(Speaking(hud));
            game.Run("click micButton");
            // Switching to push-to-talk labels the button [V] and keeps the mic muted while V is
            // up.
            game.Run("click micModeButton");
            Assert.Contains("[micModeButton: [V]]", game.Show());
            Assert.Contains("mic muted", game.Run("scene"));
            // Holding V opens the mic and shows the speaking colour, and releasing V mutes it
            // again.
            game.Run("key V down");
            game.Wait(0.1f);
            Assert.Contains("mic open", game.Run("scene"));
            Assert.True(Speaking(hud));
            game.Run("key V up");
            game.Wait(0.1f);
            Assert.Contains("mic muted", game.Run("scene"));
            // The mic goes back to open mode, then the player leaves through the confirm dialog
            // until no room is current.
            game.Run("click micModeButton");
            game.Run("click exitToLobbyButton");
            game.Run("click confirmYesButton");
            Assert.True(game.Until(() => Room.Current == null, 5f));

            game.SwitchUser("yonetici", "yonetici123");
            game.Run("row 1 watch");
            game.WaitFor("lobbyInfoLabel: yonetici izliyor");
            // A watching admin joins a voice room named by the slug alone, with no code, and only
            // listens, with no mic button shown.
            Assert.True(game.Until(() => game.Run("scene").Contains("voice: room=seker-yagmuru connected listening")));
            Assert.DoesNotContain("micButton", game.Show());
        }

        [Fact]
        public void J19_Music_MenuMapCrossfadeSharedTrack_ButtonRemembered()
        {
            using var game = new TestGame();
            game.WaitFor("authLoginButton");
            game.Wait(1f);
            // Menu music plays at 0.65 after the first second.
            Assert.Contains("audio[music/menu playing vol 0.65]", game.Run("scene"));
            // The music button drops the volume to 0.00 while the track keeps playing.
            game.Run("click musicButton");
            Assert.Contains("audio[music/menu playing vol 0.00]", game.Run("scene"));
            // The muted choice survives a restart, and a second click restores 0.65.
            game.Restart();
            game.WaitFor("authLoginButton");
            game.Wait(1f);
            Assert.Contains("audio[music/menu playing vol 0.00]", game.Run("scene"));
            game.Run("click musicButton");
            Assert.Contains("audio[music/menu playing vol 0.65]", game.Run("scene"));

            game.StartSeries("oyuncu", "oyuncu123");
            game.WaitFor("introCountLabel: 4", 20f);
            // During the intro both tracks are playing at 0.59 or below while the crossfade runs.
            Assert.Matches("audio\\[music/park-1 playing vol 0\\.[0-5]\\d\\]  audio\\[music/menu playing vol 0\\.[0-5]\\d\\]", game.Run("scene"));
            game.Wait(1.5f);
            // After 1.5 s the map track is at 0.65 and the menu track has stopped at 0.00.
            Assert.Contains("audio[music/park-1 playing vol 0.65]  audio[music/menu vol 0.00]", game.Run("scene"));
            // Asking for parkur-1 keeps music/park-1 playing at 0.65, so the two maps share a
            // track.
            GameAudio.Instance.PlayMap("parkur-1");
            game.Wait(1.5f);
            Assert.Contains("audio[music/park-1 playing vol 0.65]", game.Run("scene"));
        }

        [Fact]
        public void J20_ExitAndQuit_AskFirst_NoCloses_YesRuns()
        {
            using var game = new TestGame();
            game.SignIn("oyuncu", "oyuncu123");
            game.OpenRoom();
            game.WaitFor("[lobbyReadyButtons[0]: Hazır]");
            game.Run("click exitToLobbyButton");
            Assert.Contains("confirmLabel: Lobiye dönmek istediğine emin misin?", game.Show());
            // No closes the dialog and leaves the lobby panel in place.
            game.Run("click confirmNoButton");
            game.Wait(0.2f);
            Assert.DoesNotContain("confirmPanel", game.Show());
            Assert.Contains("lobbyPanel", game.Show());
            game.Run("click quitButton");
            Assert.Contains("confirmLabel: Oyunu kapatmak istediğine emin misin?", game.Show());
            // A quit is requested only after Yes is clicked.
            Assert.False(UnityPlayer.QuitRequested);
            game.Run("click confirmYesButton");
            Assert.True(UnityPlayer.QuitRequested);
        }

        [Fact]
        public void J21_HostMigration_CodeRoomContinuesUnderANewHost_OtherRoomsReturnToTheMenu()
        {
            using var game = new TestGame();
            game.SignIn("oyuncu", "oyuncu123");
            game.Run("row 1 open");
            game.WaitFor("lobbyCodeLabel");
            INetworkRunnerCallbacks manager = GameManager.Instance;
            // The migration callback is called directly through the interface with a host-mode
            // token.
            manager.OnHostMigration(Object.FindFirstObjectByType<NetworkRunner>(), new HostMigrationToken { GameMode = GameMode.Host });
            // This room stays up with the local player as new owner, keeps its code, and the local
            // runner becomes the server.
            string lobby = game.WaitFor("lobbyInfoLabel: Yeni oda sahibi: oyuncu");
            Assert.Contains("lobbyCodeLabel: Kod:", lobby);
            Assert.True(Object.FindFirstObjectByType<NetworkRunner>().IsServer);

            // A freshly registered user's room, opened through OpenRoom, instead ends on the menu
            // with a host-left status.
            string user = game.Register("liste_oyuncu");
            game.LeaveRoom();
            game.SwitchUser(user, "sifre-1234");
            game.OpenRoom();
            manager = GameManager.Instance;
            manager.OnHostMigration(Object.FindFirstObjectByType<NetworkRunner>(), new HostMigrationToken { GameMode = GameMode.Host });
            game.WaitFor("menuStatusLabel: Oda sahibi çıktı");
        }

        [Fact]
        public void J22_MapDecorations_SpinOnTheirAxes_AndStartAnimationsAtRandomOffsets()
        {
            using var game = new TestGame();
            MapLoader loader = new GameObject("Harita").AddComponent<MapLoader>();
            // The map loads asynchronously, so the test polls the task until it completes.
            Task load = loader.Load("park-1");
            Assert.True(game.Until(() => load.IsCompleted));
            Transform mill = GameObject.Find("Degirmen").transform;
            Transform cloud = GameObject.Find("Bulut").transform;
            game.Wait(1f);
            // After one second the mill has turned 45 degrees about y and the cloud -30 degrees
            // about z, each within 1 degree.
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 45f, 0f), mill.rotation) < 1f);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 0f, -30f), cloud.rotation) < 1f);
            var offsets = new System.Collections.Generic.HashSet<float>();
            // Each animator must be in its named state with normalized time between 0 and 1.
            foreach (var (name, state) in new[] { ("Kelebek", "Ucus"), ("Meyve", "Salla"), ("Melek", "Suzul") })
            {
                Animator anim = GameObject.Find(name).GetComponent<Animator>();
                Assert.Equal(state, anim.CurrentState);
                Assert.InRange(anim.CurrentNormalizedTime, 0f, 1f);
                offsets.Add(anim.CurrentNormalizedTime);
            }
            // Three distinct times in the set show that each animation started at its own offset.
            Assert.Equal(3, offsets.Count);
        }
    }
}
