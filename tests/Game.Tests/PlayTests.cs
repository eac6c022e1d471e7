/*
 * Runs whole series and single minigames end to end on a TestGame, then checks HUD text, scene
 * objects, player state and sound cues. Each test builds its own TestGame in a using block and
 * starts a series or signs in. Time moves forward through Wait, Until and WaitFor, and their
 * timeouts bound how long each stage may take. Input goes in as text commands through Run (key
 * down and up, press, click), and HUD state comes back as the label dump from Show and WaitFor.
 * The Collect helper holds the candy-walking steps that the scoring test repeats for each player.
 */
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    public class PlayTests
    {
        /// <summary>Walks the player onto n candies, one at a time, stepping away after each.</summary>
        private static void Collect(TestGame game, int id, int n)
        {
            PlayerMinigame player = game.Player(id);
            for (int i = 0; i < n; i++)
            {
                // The score is read again on every pass, so the wait below expects exactly one
                // more point per candy, whatever the player collected before.
                int before = player.RawScore;
                // Any remaining candy will do, so the first one found is taken.
                Collectible candy = Object.FindFirstObjectByType<Collectible>();
                game.Teleport(player, candy.transform.position);
                // Until returns false after 2 seconds, so a candy that does not register fails the
                // test here, before the results table is checked.
                Assert.True(game.Until(() => player.RawScore == before + 1, 2f));
                // The player moves to a fixed point before the next search, so it no longer stands
                // on the spot it just collected from.
                game.Teleport(player, new Vector3(-12f, 1f, -14f));
                game.Wait(0.1f);
            }
        }

        [Fact]
        public void J14_PlaySeries_CandiesRanksBetweenTableNextStagesAndTotals()
        {
            using var game = new TestGame();
            var shot = new Texture2D(16, 9, TextureFormat.RGBA32, false);
            // A small texture registered under the first map's screenshot key must reach the intro
            // panel unchanged, and Assert.Same checks this by reference.
            UnityEngine.AddressableAssets.Addressables.Add("sshot/park-1", shot);
            // The third argument adds a second player, whose name shows in score slot 1 below.
            game.StartSeries("oyuncu", "oyuncu123", "Ayse");
            // Catching the intro counter at 4 makes the screenshot check run while the intro panel
            // is still showing.
            game.WaitFor("introCountLabel: 4");
            Assert.Same(shot, Object.FindFirstObjectByType<GameHudView>().introShot.texture);
            string round = game.WaitFor("timeLabel:");
            Assert.Contains("scorePlayerLabels[1]: Ayse", round);
            // The latest sound cue when the round opens is expected to be "basla".
            Assert.Contains("last basla", game.Run("scene"));
            var points = Object.FindObjectsByType<CandySpawnPoint>(FindObjectsSortMode.None);
            // Exactly six candies spawn, and the loop below requires each one to sit exactly on a
            // spawn point.
            Assert.Equal(6, Object.FindObjectsByType<Collectible>(FindObjectsSortMode.None).Length);
            foreach (Collectible c in Object.FindObjectsByType<Collectible>(FindObjectsSortMode.None))
                Assert.Contains(points, p => p.transform.position == c.transform.position);
            // Player 1 takes five candies and player 2 takes three, so the round's raw scores are
            // 5 and 3.
            Collect(game, 1, 5);
            Collect(game, 2, 3);
            Assert.Contains("ownScoreLabel: Sen: 5", game.Show());

            // The 65-second timeout covers the rest of the timed round before the table appears.
            string table = game.WaitFor("resultsCountdownLabel: Sonraki oyuna kalan süre:", 65f);
            // With 5 and 3 candies the ranks are 1 and 2, worth 10 and 7. Each points cell reads
            // stage points, then running total, and the two match after the first stage.
            Assert.Contains("resultRankLabels[0]: 1.\n    resultPlayerLabels[0]: oyuncu\n    resultCandyLabels[0]: 5\n    resultPointsLabels[0]: 10  /  10", table);
            Assert.Contains("resultRankLabels[1]: 2.\n    resultPlayerLabels[1]: Ayse\n    resultCandyLabels[1]: 3\n    resultPointsLabels[1]: 7  /  7", table);
            Assert.Contains("last sfx/alkis", game.Run("scene"));

            // Waiting for the next intro shows the series has moved on to its second stage, where
            // the assertion below finds no candies.
            game.WaitFor("introCountLabel", 15f);
            Assert.Empty(Object.FindObjectsByType<Collectible>(FindObjectsSortMode.None));
            table = game.WaitFor("resultsCountdownLabel: Sonraki oyuna kalan süre:", 35f);
            // The second stage gives both players 0 points, so the totals stay at 10 and 7.
            Assert.Contains("resultPointsLabels[0]: 0  /  10", table);
            Assert.Contains("resultPointsLabels[1]: 0  /  7", table);

            // In the final table player 0 shows 0 m · DNF. Both players gaining 10 (totals 20 and
            // 17) fits the rule that equal scores share rank 1.
            string end = game.WaitFor("resultsCountdownLabel: Oyun serisi sona erdi.", 120f);
            Assert.Contains("resultCandyLabels[0]: 0 m · DNF", end);
            Assert.Contains("resultPointsLabels[0]: 10  /  20", end);
            Assert.Contains("resultPointsLabels[1]: 10  /  17", end);
            // By the end only the parkour map clone remains in the scene; the first map's instance
            // is gone.
            Assert.Null(GameObject.Find("park-1(Clone)"));
            Assert.NotNull(GameObject.Find("parkur-1(Clone)"));
        }

        [Fact]
        public void J15_ParkourRace_GatesMetresFallRecoveryFinishTimeAndDnf()
        {
            using var game = new TestGame();
            game.StartSeries("oyuncu", "oyuncu123", "Ayse");
            // The test allows up to 200 seconds for the series to reach the stage that holds a
            // ParkurYarisi course.
            Assert.True(game.Until(() => Object.FindFirstObjectByType<ParkurYarisi>() != null, 200f));
            game.WaitFor("timeLabel:", 10f);
            var race = Object.FindFirstObjectByType<CollectTimedMinigame>();
            // Input is sent only after the countdown has started to fall, so the race is live.
            Assert.True(game.Until(() => race.RemainingSeconds < race.DurationSeconds, 2f));
            PlayerMinigame me = game.Player(1);
            // W stays held through the first three gates and is released only after the finish.
            game.Run("key W down");
            Assert.True(game.Until(() => me.ParkurGatesPassed == 1, 5f));
            // Below the finish range the raw score counts metres, so the first gate at about ten
            // metres gives 9 or 10.
            Assert.InRange(me.RawScore, 9, 10);
            // Running on leads to a fall below y 0. Recovery then puts the player back above 0,
            // short of z 12, and the gate count stays at 1.
            Assert.True(game.Until(() => me.transform.position.y < 0f, 3f));
            Assert.True(game.Until(() => me.transform.position.y > 0f && me.transform.position.z < 12f, 3f));
            Assert.Equal(1, me.ParkurGatesPassed);
            game.Wait(0.05f);
            game.Run("press Space");
            // One Space press with W still held carries the player through gates 2 and 3 within 15
            // seconds.
            Assert.True(game.Until(() => me.ParkurGatesPassed == 3, 15f));
            game.Run("key W up");
            // After the last gate the raw score is in the finished range, movement is locked, and
            // the player stands between z 54 and 56.
            Assert.True(ParkurYarisi.HasFinished(me.RawScore));
            Assert.True(me.MovementLocked);
            Assert.InRange(me.transform.position.z, 54f, 56f);
            game.Wait(0.1f);
            // A finished player's score shows as seconds with a comma decimal.
            Assert.Matches("scoreValueLabels\\[0\\]: \\d+,\\d\\d sn", game.Show());

            string end = game.WaitFor("resultsCountdownLabel: Oyun serisi sona erdi.", 100f);
            Assert.Matches("resultPlayerLabels\\[0\\]: oyuncu\\n    resultCandyLabels\\[0\\]: \\d+,\\d\\d sn", end);
            // The second player never moved, so that row shows 0 m · DNF.
            Assert.Contains("resultCandyLabels[1]: 0 m · DNF", end);
        }

        [Fact]
        public void J16_PlayerControl_MoveJumpFlipAnimatorAndFollowCamera()
        {
            using var game = new TestGame();
            game.StartSeries("oyuncu", "oyuncu123");
            game.WaitFor("timeLabel:", 20f);
            PlayerMinigame me = game.Player(1);
            // The Cinemachine camera follows the local player from the start of the round.
            Assert.Equal(me.transform, Object.FindFirstObjectByType<CinemachineCamera>().Follow);
            Vector3 start = me.transform.position;
            game.Run("key W down");
            game.Wait(1f);
            Animator anim = me.GetComponentInChildren<Animator>();
            // Holding W for a second drives both speed parameters of the animator above their
            // thresholds.
            Assert.True((float)anim.Parameters["Speed"] > 3f);
            Assert.True((float)anim.Parameters["MoveSpeed"] > 1f);
            game.Run("key W up");
            // About one second of running covers between 4 and 6.5 units along z.
            Assert.InRange(me.transform.position.z - start.z, 4f, 6.5f);
            game.Run("press Space");
            game.Wait(0.1f);
            // 0.1 s after a jump the controller and the Grounded parameter both read airborne, the
            // Jump flag is set, and y has risen above 1.3.
            Assert.False(me.GetComponent<Fusion.NetworkCharacterController>().Grounded);
            Assert.False((bool)anim.Parameters["Grounded"]);
            Assert.True((bool)anim.Parameters["Jump"]);
            Assert.True(me.transform.position.y > 1.3f);
            // A second press while airborne turns on the flip and raises the jump count to 2.
            game.Run("press Space");
            Assert.True(me.FlipOn);
            Assert.Equal(2, me.JumpCount);
            Assert.True(game.Until(() => me.GetComponent<Fusion.NetworkCharacterController>().Grounded, 3f));
            // Landing returns the player to y 1 within two decimal places.
            Assert.Equal(1f, me.transform.position.y, 2);

            // Off a ledge: a jump within the coyote ticks still lifts the player.
            game.Teleport(me, me.transform.position + new Vector3(0f, 2f, 0f));
            game.Wait(0.03f);
            game.Run("press Space");
            game.Wait(0.1f);
            // The teleport puts the player at about y 3. The count rising to 3 and y passing 3.3
            // show that the jump was taken in mid-air, shortly after leaving support.
            Assert.Equal(3, me.JumpCount);
            Assert.True(me.transform.position.y > 3.3f);
        }

        [Fact]
        public void J17_SpectatorCamera_BroadcastStartFreeFlightFollowSlotsAndHudKeys()
        {
            using var game = new TestGame();
            game.SignIn("yonetici", "yonetici123");
            // The signed-in account watches row 1 instead of joining, and the score list below
            // shows it holds no player slot.
            game.Run("row 1 watch");
            game.WaitFor("lobbyInfoLabel: yonetici izliyor");
            // "0|x" has the flag|token shape that AuthConnectToken.TryParse reads, and flag 0
            // makes this peer a non-admin.
            game.Run("peer join 0|x");
            game.Run("peer name 2 Ayse");
            game.Run("peer ready 2");
            // The start button appears once the only player is ready.
            game.WaitFor("[startButton]\n");
            game.Run("click startButton");
            string scores = game.WaitFor("roundPanel", 30f);
            // The watcher is not in the score list, so the peer holds slot 0. Neither the watch
            // hint nor the exit button appears before O is pressed.
            Assert.Contains("scorePlayerLabels[0]: Ayse", scores);
            Assert.DoesNotContain("watchHintLabel", scores);
            Assert.DoesNotContain("exitToLobbyButton", scores);
            // O switches to free flight, and the camera starts exactly at the YayinKamerasi
            // object's position.
            game.Run("press O");
            Assert.Contains("watchHintLabel: Yönetici · Serbest", game.Show());
            Transform cam = Camera.main.transform;
            Vector3 broadcast = GameObject.Find("YayinKamerasi").transform.position;
            Assert.Equal(broadcast, cam.position);
            game.Run("key W down");
            game.Wait(0.5f);
            game.Run("key W up");
            // Half a second of W moves the free camera more than 3 units along z.
            Assert.True(cam.position.z > broadcast.z + 3f);
            // Digit1 picks the first player slot, and the Cinemachine camera (searched with
            // inactive objects included) follows the peer, which game.Player numbers as 2.
            game.Run("press Digit1");
            Assert.Contains("watchHintLabel: Oyuncu 1 · Ayse", game.Show());
            Assert.Equal(game.Player(2).transform, Object.FindFirstObjectByType<CinemachineCamera>(FindObjectsInactive.Include).Follow);
            game.Run("press Digit0");
            Assert.Contains("watchHintLabel: Yönetici · Serbest", game.Show());
            // U hides the whole HUD, and a second press brings it back with the exit button.
            game.Run("press U");
            Assert.Equal("(HUD hidden)", game.Show());
            game.Run("press U");
            Assert.Contains("[exitToLobbyButton]", game.Show());
        }
    }
}
