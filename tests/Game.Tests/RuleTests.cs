/*
 * Pins the rules the play tests rely on: ranking and series points, mode defaults, room-code
 * parsing, live, voice and auth payload formats, update version order and delta chains, voice
 * transmit gating, parkour geometry and scores, lobby slots and series-row binding. Most tests
 * call static methods with fixed inputs and compare exact outputs. The ParkurYarisi course is set
 * up through private fields by reflection with Set, with positions built by At. The lobby and row
 * tests need a running TestGame, since they work on a spawned LobbySession and on HUD row
 * templates.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    /// <summary>The rules the jobs rest on, case by case.</summary>
    public class RuleTests
    {
        [Fact]
        public void RankScoring_EqualScoresShareATier_AndTheNextTierSkips()
        {
            // The two 9s tie for rank 1, so 5 takes rank 3 and rank 2 is skipped; 1 and 0 follow
            // at ranks 4 and 5.
            RankResult[] r = RankScoring.Compute(new[] { 5, 9, 9, 1, 0 });
            Assert.Equal(new[] { 3, 1, 1, 4, 5 }, System.Array.ConvertAll(r, x => x.Rank));
            // Points here are 10, 10, 5, 3 and 0. Together with rank 2 being worth 7 in the J14
            // play test, they fit a table of 10, 7, 5, 3, 0 for ranks 1 to 5.
            Assert.Equal(new[] { 5, 10, 10, 3, 0 }, System.Array.ConvertAll(r, x => x.SeriesPoints));
            // Results stay in input order, so PlayerIndex is simply each score's position.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, System.Array.ConvertAll(r, x => x.PlayerIndex));
            // Null input yields an empty array instead of an exception.
            Assert.Empty(RankScoring.Compute(null));
        }

        [Fact]
        public void GameModes_StageTypeDefaults_AndOnlyCandyCollectingPlaysAMinigame()
        {
            // An empty or null mode id takes the default for the stage type, while a non-empty id
            // is kept as given.
            Assert.Equal("gezme", GameModes.Normalize("", StageType.Sponsor));
            Assert.Equal("toren", GameModes.Normalize(null, StageType.Ceremony));
            Assert.Equal("nesne-toplama", GameModes.Normalize("", StageType.Minigame));
            Assert.Equal("yeni-mod", GameModes.Normalize("yeni-mod", StageType.Sponsor));
            // A defaulted Minigame stage plays a minigame, but a Sponsor stage or a custom id on a
            // Minigame stage does not.
            Assert.True(new SeriesStage { modeId = "", stageType = StageType.Minigame }.PlaysMinigame);
            Assert.False(new SeriesStage { modeId = "", stageType = StageType.Sponsor }.PlaysMinigame);
            Assert.False(new SeriesStage { modeId = "yeni-mod", stageType = StageType.Minigame }.PlaysMinigame);
            Assert.Equal("Sonraki oyuna kalan süre: 7", GameManager.FormatResultsCountdown(true, 7));
            // A countdown of 0 gives an empty string instead of showing 0.
            Assert.Equal("", GameManager.FormatResultsCountdown(true, 0));
        }

        [Fact]
        public void RoomCodes_FullAndShortForms()
        {
            // The prefix is dropped, the space in the name becomes a hyphen and the code is
            // upper-cased, giving slug seker-yagmuru and code K7M2.
            Assert.True(GameManager.TryParseRoomInput("Kod: seker yagmuru k7m2", out string slug, out string code));
            Assert.Equal(("seker-yagmuru", "K7M2"), (slug, code));
            // Each of these is rejected: an empty slug, the one-letter slug a, a two-character
            // code, and a trailing punctuation mark.
            Assert.False(GameManager.TryParseRoomInput("-K7M2", out _, out _));
            Assert.False(GameManager.TryParseRoomInput("a-K7M2", out _, out _));
            Assert.False(GameManager.TryParseRoomInput("seri-K7", out _, out _));
            Assert.False(GameManager.TryParseRoomInput("seri-K7M2!", out _, out _));
            // The short form takes a bare code after the prefix in any case. A slug-plus-code
            // string and a seven-letter word are not short codes.
            Assert.True(GameManager.TryParseShortRoomCode("kod: k7m2", out code));
            Assert.Equal("K7M2", code);
            Assert.False(GameManager.TryParseShortRoomCode("seri-K7M2", out code));
            Assert.False(GameManager.TryParseShortRoomCode("ABCDEFG", out _));
        }

        [Fact]
        public void LiveApi_Urls_SnapshotAndFoundRoom()
        {
            // The series endpoint file name becomes live.php whatever its case, and the query is
            // kept. A URL without it falls back to a fixed default endpoint.
            Assert.Equal("http://h/api/live.php?x=1", LiveApi.UrlFromSeriesApi("http://h/api/SERIES.php?x=1"));
            Assert.Equal("https://www.game-lobby.example/api/live.php", LiveApi.UrlFromSeriesApi("http://h/other"));
            // The live with an empty id is dropped, leaving one. Of the three rooms only the one
            // with both series and code is kept, and its session name joins them as a-K7M2 with
            // its player count.
            LiveSnapshot s = LiveApi.ParseSnapshot("{\"lives\":[{\"id\":\"a\",\"started\":true,\"openRooms\":2},{\"id\":\"\"}],"
                + "\"rooms\":[{\"series\":\"a\",\"code\":\"K7M2\",\"players\":3},{\"series\":\"a\"},{\"session\":\"x\"}]}");
            Assert.Equal("", s.Lives["a"]);
            Assert.True(s.LiveStarted["a"]);
            Assert.Equal(2, s.OpenPublicRooms["a"]);
            Assert.Single(s.Lives);
            LiveRoomInfo room = Assert.Single(s.Rooms);
            Assert.Equal(("a-K7M2", 3), (room.SessionName, room.Players));
            // Malformed JSON gives a snapshot with no rooms instead of throwing.
            Assert.Empty(LiveApi.ParseSnapshot("{oops").Rooms);
            // ok false yields null even when room data is present, and an explicit session field
            // is used as the session name.
            Assert.Null(LiveApi.ParseFoundRoom("{\"ok\":false,\"room\":{\"series\":\"a\",\"code\":\"K\"}}"));
            Assert.Equal("s", LiveApi.ParseFoundRoom("{\"ok\":true,\"room\":{\"series\":\"a\",\"session\":\"s\"}}").SessionName);
        }

        [Fact]
        public void VoiceApi_RoomNames_UrlAndResponse()
        {
            // Characters other than letters and digits are stripped (the space, # and ! here), and
            // the result is cut to 64 characters.
            Assert.Equal("Oda1", VoiceApi.SanitizeRoomName("Oda #1!"));
            Assert.Equal(64, VoiceApi.SanitizeRoomName(new string('a', 70) + "!!").Length);
            // series.php is replaced by voice_token.php in the same folder.
            Assert.Equal("http://h/api/voice_token.php", VoiceApi.UrlFromSeriesApi("http://h/api/series.php"));
            VoiceTokenResult r = VoiceApi.ParseResponse("{\"ok\":true,\"url\":\"ws://h\",\"can_publish\":true}");
            Assert.True(r.Ok && r.CanPublish);
            // Fields absent from the response come back as empty strings.
            Assert.Equal(("ws://h", "", ""), (r.Url, r.Token, r.Identity));
            // Input that is not JSON yields null instead of a failed result.
            Assert.Null(VoiceApi.ParseResponse("not json"));
        }

        [Fact]
        public void AuthConnectToken_AdminFlagAndToken()
        {
            // Build and TryParse round-trip the admin flag, and the token keeps its own pipe, so
            // only the first pipe splits.
            Assert.True(AuthConnectToken.TryParse(AuthConnectToken.Build(true, "t|x"), out bool admin, out string token));
            Assert.True(admin);
            Assert.Equal("t|x", token);
            // "0|" is accepted with flag false and an empty token. A missing flag before the pipe,
            // or null input, is rejected.
            Assert.True(AuthConnectToken.TryParse(Encoding.UTF8.GetBytes("0|"), out admin, out token));
            Assert.False(admin);
            Assert.False(AuthConnectToken.TryParse(Encoding.UTF8.GetBytes("|t"), out _, out _));
            Assert.False(AuthConnectToken.TryParse(null, out _, out _));
        }

        /// <summary>
        /// Every asset gets size 10 by default, so each chain below sums to 10 per step.
        /// </summary>
        private static AppUpdater.VelopackAsset A(string type, string version, long size = 10)
            => new AppUpdater.VelopackAsset { Type = type, Version = version, Size = size };

        [Fact]
        public void AppUpdater_Versions_LatestFull_AndDeltaChain()
        {
            // Numeric parts compare as numbers (alpha.10 above alpha.9, 1.10.0 above 1.9.9), a
            // release outranks its prerelease, and a leading v and a +build suffix are ignored.
            Assert.True(AppUpdater.CompareVersions("1.0.0-alpha.45", "1.0.0-alpha.44") > 0);
            Assert.True(AppUpdater.CompareVersions("1.0.0-alpha.10", "1.0.0-alpha.9") > 0);
            Assert.True(AppUpdater.CompareVersions("1.0.0", "1.0.0-rc1") > 0);
            Assert.Equal(0, AppUpdater.CompareVersions("v1.2.0+build7", "1.2.0"));
            Assert.True(AppUpdater.CompareVersions("1.10.0", "1.9.9") > 0);
            // The version element's text is returned trimmed.
            Assert.Equal("1.2.3", AppUpdater.ParseSqVersion("<package><version> 1.2.3 </version></package>"));
            // The api path is replaced by /releases on the same host and port.
            Assert.Equal("http://127.0.0.1:8080/releases", AppUpdater.ReleasesUrlFromApi("http://127.0.0.1:8080/api/series.php"));
            // Type matching ignores case and Delta assets are skipped, so 1.2.0 wins over 1.1.0
            // and the 1.3.0 delta does not count.
            Assert.Equal("1.2.0", AppUpdater.FindLatestFull(new[] { A("Full", "1.1.0"), A("Delta", "1.3.0"), A("full", "1.2.0") }).Version);

            var assets = new[] { A("Delta", "1.2.0"), A("Delta", "1.1.0"), A("Delta", "1.0.0"), A("Delta", "1.3.0"), A("Full", "1.2.0") };
            // From 1.0.0 to 1.2.0 the chain is 1.1.0 then 1.2.0, in version order although the
            // input is shuffled. The 1.0.0 and 1.3.0 deltas lie outside the range, and the chain's
            // size is 20.
            List<AppUpdater.VelopackAsset> chain = AppUpdater.FindDeltaChain(assets, "1.0.0", "1.2.0", 100);
            Assert.Equal(new[] { "1.1.0", "1.2.0" }, chain.ConvertAll(a => a.Version));
            // The same chain, totalling 20, is refused under a limit of 20.
            Assert.Empty(AppUpdater.FindDeltaChain(assets, "1.0.0", "1.2.0", 20));
            // A missing link (no 1.2.0 delta) yields an empty chain.
            Assert.Empty(AppUpdater.FindDeltaChain(new[] { A("Delta", "1.1.0") }, "1.0.0", "1.2.0", 100));
            // Nine consecutive deltas totalling 90 are refused even under a limit of 1000, so
            // chain length is capped below nine.
            var many = new AppUpdater.VelopackAsset[9];
            for (int i = 0; i < 9; i++) many[i] = A("Delta", "1.0." + (i + 1));
            Assert.Empty(AppUpdater.FindDeltaChain(many, "1.0.0", "1.0.9", 1000));
        }

        [Fact]
        public void VoiceStateLogic_PermissionAndMuteWin_ThenTheMicMode()
        {
            // A false first flag or a true second flag blocks sending in any mode. Otherwise open
            // mic sends even with the last flag false, and push-to-talk sends only while it is
            // true.
            Assert.False(VoiceStateLogic.ComputeShouldTransmit(false, false, VoiceMicMode.OpenMic, true));
            Assert.False(VoiceStateLogic.ComputeShouldTransmit(true, true, VoiceMicMode.OpenMic, true));
            Assert.True(VoiceStateLogic.ComputeShouldTransmit(true, false, VoiceMicMode.OpenMic, false));
            Assert.False(VoiceStateLogic.ComputeShouldTransmit(true, false, VoiceMicMode.PushToTalk, false));
            Assert.True(VoiceStateLogic.ComputeShouldTransmit(true, false, VoiceMicMode.PushToTalk, true));
        }

        /// <summary>
        /// Writes a private instance field by name. A wrong name makes GetField return null, and
        /// then SetValue throws.
        /// </summary>
        private static void Set(object target, string field, object value)
            => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>
        /// Creates a bare GameObject and returns its transform placed at the given point.
        /// </summary>
        private static Transform At(float x, float y, float z)
        {
            var t = new GameObject().transform;
            t.position = new Vector3(x, y, z);
            return t;
        }

        [Fact]
        public void ParkurYarisi_Crossing_Fall_Progress_Recovery_AndScores()
        {
            var course = new GameObject("course").AddComponent<ParkurYarisi>();
            // A fresh course with none of its fields set reports that it is not configured.
            Assert.False(course.IsConfigured);
            // Only lane 1 of the first gate gets a recovery transform.
            Transform recovery = At(1f, 1f, 11f);
            Set(course, "_starts", new[] { At(-3f, 1f, 0f), At(3f, 1f, 0f) });
            Set(course, "_finishHolding", At(0f, 1f, 50f));
            // The gate at distance 10 splits into two lanes at x 0, and the gate at 25.3 is one
            // lane from x -5 to 5.
            Set(course, "_gates", new[]
            {
                new ParkurYarisi.Gate { distance = 10f, lanes = new[]
                {
                    new ParkurYarisi.Lane { width = new Vector2(-5f, 0f), minimumHeight = 0f },
                    new ParkurYarisi.Lane { width = new Vector2(0f, 5f), minimumHeight = 0f, recovery = recovery }
                } },
                new ParkurYarisi.Gate { distance = 25.3f, lanes = new[] { new ParkurYarisi.Lane { width = new Vector2(-5f, 5f) } } }
            });
            Assert.True(course.IsConfigured);
            // Crossing the distance-10 plane forward at x 2 succeeds in lane 1. It fails when
            // crossing backward, below the minimum height, outside both lanes, or with index 2,
            // which is past the two gates.
            Assert.True(course.TryCross(0, new Vector3(2f, 1f, 9.5f), new Vector3(2f, 1f, 10.5f), out int lane));
            Assert.Equal(1, lane);
            Assert.False(course.TryCross(0, new Vector3(2f, 1f, 10.5f), new Vector3(2f, 1f, 9.5f), out _));
            Assert.False(course.TryCross(0, new Vector3(2f, -1f, 9.5f), new Vector3(2f, -1f, 10.5f), out _));
            Assert.False(course.TryCross(0, new Vector3(9f, 1f, 9.5f), new Vector3(9f, 1f, 10.5f), out _));
            Assert.False(course.TryCross(2, new Vector3(0f, 1f, 24f), new Vector3(0f, 1f, 26f), out _));
            // The below-course cutoff lies between y -1.5 and y -2.5.
            Assert.True(course.IsBelowCourse(new Vector3(0f, -2.5f, 12f)));
            Assert.False(course.IsBelowCourse(new Vector3(0f, -1.5f, 12f)));
            // Progress is metres along z, floored, so 9.9 gives 9. With index 1 it stops at the
            // next gate, so z 40 gives 25 from 25.3. Negative z clamps to 0.
            Assert.Equal(9, course.ProgressMetres(0, new Vector3(0f, 1f, 9.9f)));
            Assert.Equal(25, course.ProgressMetres(1, new Vector3(0f, 1f, 40f)));
            Assert.Equal(0, course.ProgressMetres(0, new Vector3(0f, 1f, -4f)));
            // Lane 1's recovery gives a pose at its transform with x moved to 1.72 for these
            // arguments. Lane 0, which has no recovery, and index 0 give exactly the start
            // transforms.
            Assert.True(new Vector3(1.72f, 1f, 11f) == course.RecoveryPose(1, 1, 3).position);
            Assert.True(new Vector3(3f, 1f, 0f) == course.RecoveryPose(1, 0, 1).position);
            Assert.True(new Vector3(-3f, 1f, 0f) == course.RecoveryPose(0, 1, 0).position);
            // The finish pose is the holding point moved to x -3.525 for slot 0.
            Assert.True(new Vector3(-3.525f, 1f, 50f) == course.FinishPose(0).position);
            // 1800 at 60 is 30 seconds, and 997000 renders as "30,00 sn" with a comma decimal.
            // Even a very large first argument still counts as finished.
            Assert.Equal(997000, ParkurYarisi.FinishScore(1800, 60));
            Assert.True(ParkurYarisi.HasFinished(ParkurYarisi.FinishScore(1000000, 60)));
            Assert.Equal("30,00 sn", ParkurYarisi.FormatScore(997000));
            // Low scores render as metres, with DNF appended when asked.
            Assert.Equal("12 m", ParkurYarisi.FormatScore(12));
            Assert.Equal("12 m · DNF", ParkurYarisi.FormatScore(12, true));
        }

        [Fact]
        public void LobbySession_SlotsOnASpawnedLobby_AdminSeatEvictsAndCompacts()
        {
            using var game = new TestGame();
            game.SignIn("oyuncu", "oyuncu123");
            game.OpenRoom();
            game.WaitFor("[lobbyReadyButtons[0]: Hazır]");
            // The test works on the LobbySession actually spawned by the opened room, where
            // PlayerRef 1 holds slot 0.
            var lobby = Object.FindFirstObjectByType<LobbySession>();
            PlayerRef me = PlayerRef.FromRaw(1), p5 = PlayerRef.FromRaw(5), p6 = PlayerRef.FromRaw(6), p7 = PlayerRef.FromRaw(7);
            // Alone and ready, the lobby counts as all ready.
            lobby.RequestSetReady(true);
            Assert.True(lobby.AllReady);
            // The repeated add of p5 is ignored, so three slots fill. After the joins slot 0 reads
            // not ready, and AllReady is false.
            lobby.AddPlayer(p5);
            lobby.AddPlayer(p6);
            lobby.AddPlayer(p5);
            Assert.Equal(3, lobby.OccupiedCount());
            Assert.False(lobby.GetPlayer(0).Ready);
            Assert.False(lobby.AllReady);
            // Making p5 admin frees its player slot, p6 moves up to slot 1, and the surrounding
            // spaces are trimmed from the admin name.
            lobby.SetAdmin(p5, "  yonetici  ");
            Assert.Equal(2, lobby.OccupiedCount());
            Assert.Equal(p6, lobby.GetPlayer(1).Player);
            Assert.Equal("yonetici", lobby.AdminName.ToString());
            // While p5 is admin, adding it again does not give it a player slot.
            lobby.AddPlayer(p5);
            Assert.Equal(2, lobby.OccupiedCount());
            // Removing p6 compacts p7 into slot 1 and leaves slot 2 empty.
            lobby.AddPlayer(p7);
            lobby.RemovePlayer(p6);
            Assert.Equal(new[] { me, p7 }, new[] { lobby.GetPlayer(0).Player, lobby.GetPlayer(1).Player });
            Assert.False(lobby.GetPlayer(2).Occupied);
            // Removing the admin's PlayerRef clears HasAdmin, and with zero counts the lobby is
            // not all ready.
            lobby.RemovePlayer(p5);
            Assert.False(lobby.HasAdmin);
            Assert.False(LobbySession.ComputeAllReady(0, 0));
        }

        [Fact]
        public void SeriesListRow_BindShowsAllowedButtons_AndCallsBackWithTheId()
        {
            using var game = new TestGame();
            GameHudView hud = Object.FindFirstObjectByType<GameHudView>();
            SeriesListRow row = Object.Instantiate(hud.seriesRowTemplate, hud.transform);
            SeriesListRow other = Object.Instantiate(hud.seriesRowTemplate, hud.transform);
            row.gameObject.SetActive(true);
            other.gameObject.SetActive(true);
            var opened = new List<string>();
            // With no join or watch callbacks those buttons hide and the status text shows. While
            // the eighth argument is false, SetInteractable(true) still leaves the open button
            // disabled.
            row.Bind("seri", "Seri", null, false, false, null, opened.Add, false, "Dolu");
            Assert.False(row.joinButton.gameObject.activeSelf);
            Assert.False(row.watchButton.gameObject.activeSelf);
            Assert.Equal("Dolu", row.statusLabel.text);
            row.SetInteractable(true);
            Assert.False(row.openButton.interactable);
            // Rebinding with that argument true and no status text hides the status label.
            row.Bind("seri", "Seri", null, false, false, null, opened.Add, true);
            other.Bind("diger", "Diğer", null, false, true, opened.Add, opened.Add, true);
            Assert.False(row.statusLabel.gameObject.activeSelf);
            // Each click calls back with its own row's id: open on the first row, watch on the
            // other.
            row.openButton.OnPointerClick(new PointerEventData(EventSystem.current));
            other.watchButton.OnPointerClick(new PointerEventData(EventSystem.current));
            Assert.Equal(new[] { "seri", "diger" }, opened);
            // SetInteractable(false) disables the open button again.
            row.SetInteractable(false);
            Assert.False(row.openButton.interactable);
        }
    }
}
