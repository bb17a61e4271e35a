/*
 * Scenario tests that run real scenes, drive them with scripted input through Run (wait, hold,
 * release, press) and read the results from Screen's text dump and from component state.
 * ArenaMatchRules checks how the carts left decide rank, rewards and level-up.
 * CaddieControllerRules checks the locked-input, braking, drift, reverse-steering and recovery
 * rules. CaddieBotRules checks how a single bot avoids the floor edge and backs out when blocked.
 */
using System.Linq;
using CaddiesBattle;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ArenaMatchRules : SoloTest
    {
        // The bots dropped at once before the player: its rank is the carts left plus one.
        [Theory]
        [InlineData(7, "VICTOIRE !", "1er SUR 8", "+100 PIÈCES     +150 XP")]
        [InlineData(6, "ÉLIMINÉ", "2e SUR 8", "+60 PIÈCES     +110 XP")]
        [InlineData(3, "ÉLIMINÉ", "5e SUR 8", "+20 PIÈCES     +50 XP")]
        public void RankAndRewardFollowTheCartsLeft(int botsOut, string result, string rank, string reward)
        {
            // "wait 3.1" gets past the countdown, which reads GO at about 3 s, so the carts are
            // live when dropped.
            Start("Arene");
            Run("wait 3.1");
            Drop(Enumerable.Range(1, botsOut).Select(i => "Bot" + i).ToArray());
            // With all 7 bots out the player is the last cart and wins. Otherwise the player drops
            // too and ranks 8 - botsOut: with 3 bots out, 4 are left, so the player is 5th and
            // gets +20 coins and +50 XP.
            if (botsOut < 7) Drop("Joueur");
            // Gives the match time to detect the falls and show the result panel.
            Run("wait 2");
            var screen = Screen();
            Assert.Contains("Resultat : " + result, screen);
            Assert.Contains("Classement : " + rank, screen);
            Assert.Contains("Pieces : " + reward, screen);
        }

        [Fact]
        public void TimeUpMakesTheSurvivorWinAndShowsTheNewLevel()
        {
            // 100 XP saved beforehand plus the winner's 150 reaches level 2, which the result
            // screen must announce.
            PlayerPrefs.SetInt("cb.xp", 100);
            PlayerPrefs.Save();
            Start("Arene");
            // A one-second match ends on time soon after the countdown, so the player is still on
            // the floor and ranks first.
            Object.FindAnyObjectByType<ArenaMatch>().matchDuration = 1f;
            Run("wait 6");
            var screen = Screen();
            Assert.Contains("Resultat : VICTOIRE !", screen);
            Assert.Contains("Classement : 1er SUR 8", screen);
            Assert.Contains("Pieces : +100 PIÈCES     +150 XP", screen);
            Assert.Contains("Niveau : NIVEAU 2 !", screen);
            Assert.DoesNotContain("Hors ligne", screen);
            // Nobody was eliminated, so all eight carts are still registered.
            Assert.Equal(8, CaddieController.All.Count);
        }
    }

    public class CaddieControllerRules : SoloTest
    {
        [Fact]
        public void LockedInputBrakesAndIgnoresInput()
        {
            var cart = Workshop();
            Run("hold w", "wait 1");
            Assert.True(cart.ForwardSpeed > 6f);
            cart.inputLocked = true;
            // The cart is locked mid-run with the turn key held, so a second of braking passes
            // before yaw is read; the next second must show neither speed nor turning.
            Run("hold a", "wait 1");
            float yaw = cart.transform.eulerAngles.y;
            Run("wait 1");
            Assert.Equal(0f, cart.ForwardSpeed, 1);
            Assert.Equal(yaw, cart.transform.eulerAngles.y, 1);
        }

        [Fact]
        public void BrakesNeverReverseTheCart()
        {
            var cart = Workshop();
            // Space and s are held together after a full-speed run, and s alone would drive
            // backwards.
            Run("hold w", "wait 1.5", "release w", "hold space", "hold s");
            float slowest = float.MaxValue;
            for (int i = 0; i < 20; i++)
            {
                Run("wait 0.1");
                slowest = Mathf.Min(slowest, cart.ForwardSpeed);
            }
            // Over two seconds the lowest speed must stay at about 0, so braking with the reverse
            // key held never carries the cart into reverse.
            Assert.InRange(slowest, -0.01f, 0.05f);
        }

        [Fact]
        public void DriftNeedsSpeedAndTheGround()
        {
            var cart = Workshop();
            // After 0.2 s the cart is still below fullSteerSpeed, so holding the drift key does
            // nothing yet; by 0.6 s it is fast enough to drift.
            Run("hold leftShift", "hold w", "wait 0.2");
            Assert.True(cart.ForwardSpeed < cart.fullSteerSpeed);
            Assert.False(cart.IsDrifting);
            Run("wait 0.4");
            Assert.True(cart.IsDrifting);
            // Lifting the cart 3 m takes its wheels off the ground, and drifting must stop with
            // them.
            cart.transform.position += Vector3.up * 3f;
            Run("wait 0.1");
            Assert.False(cart.IsGrounded);
            Assert.False(cart.IsDrifting);
        }

        [Fact]
        public void SteeringReversesInReverse()
        {
            var cart = Workshop();
            // In reverse, d makes yaw fall, while the right key makes it rise when going forwards.
            Run("hold s", "wait 1.2", "hold d", "wait 0.2");
            float yaw = cart.transform.eulerAngles.y;
            Run("wait 0.3");
            Assert.True(cart.ForwardSpeed < -2f);
            Assert.True(Mathf.DeltaAngle(yaw, cart.transform.eulerAngles.y) < -10f);
        }

        // On its side it lands without a bounce (a contact from below), rights itself after the
        // delay or at once with R; fallen below fallHeight it is back at its start.
        [Fact]
        public void OverturnedOrFallenTheCartRecovers()
        {
            var cart = Workshop();
            // The cart is placed on its side 0.6 m up, then the highest upward speed is sampled
            // over 0.6 s to prove it never bounces.
            cart.transform.SetPositionAndRotation(new Vector3(0f, 0.6f, 0f), Quaternion.Euler(0f, 0f, 90f));
            float rise = 0f;
            for (int i = 0; i < 30; i++)
            {
                Run("wait 0.02");
                rise = Mathf.Max(rise, Velocity("Joueur").y);
            }
            Assert.True(rise < 0.1f);
            Assert.True(cart.IsFlipped);
            // By about 1.4 s after placing it the cart is still on its side, and by 1.7 s it has
            // righted itself.
            Run("wait 0.8");
            Assert.True(cart.IsFlipped);
            Run("wait 0.3");
            Assert.False(cart.IsFlipped);

            cart.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
            // The 0.5 s wait stays well below the automatic delay, so only R can account for the
            // cart standing upright.
            Run("wait 0.5", "press r");
            Assert.True(cart.transform.up.y > 0.99f);

            // At y = -16 the cart is below fallHeight, and within one 0.02 s step it must be back
            // at its start point (0, 0.3, 0) with almost no speed.
            cart.transform.position = new Vector3(5f, -16f, 5f);
            Run("wait 0.02");
            Assert.True((cart.transform.position - new Vector3(0f, 0.3f, 0f)).magnitude < 0.01f);
            Assert.True(Velocity("Joueur").magnitude < 0.5f);
        }
    }

    public class CaddieBotRules : SoloTest
    {
        // One bot, spawned at (0, 0, 8) facing the player at the centre.
        public CaddieBotRules()
        {
            // This constructor runs before every test. The count is set after Start and still
            // takes effect, so the spawner reads it later.
            Start("SampleScene");
            Object.FindAnyObjectByType<BotSpawner>().count = 1;
        }

        [Fact]
        public void AVoidAheadTurnsItHome()
        {
            Run("wait 0.05");
            var bot = Cart("Bot1");
            // The bot is moved to z = 18.5, facing +z and away from the centre; within 3 s it must
            // stay above the floor and turn back to face -z.
            bot.transform.SetPositionAndRotation(new Vector3(0f, 0.03f, 18.5f), Quaternion.identity);
            Run("wait 3");
            Assert.True(bot.transform.position.y > -0.5f);
            Assert.True(bot.transform.forward.z < -0.5f);
        }

        [Fact]
        public void StuckForAWhileItReverses()
        {
            // The wall at z = 7.2 sits between the bot at z = 8 and the centre, so the bot drives
            // into it.
            Wall(new Vector3(0f, 1f, 7.2f), new Vector3(4f, 2f, 0.4f));
            Run("wait 1.15");
            var bot = Cart("Bot1");
            // At 1.15 s the blocked bot is barely moving. By 1.85 s it must be reversing faster
            // than 1 m/s, so its stuck timer fires between the two.
            Assert.InRange(bot.ForwardSpeed, -0.05f, 0.5f);
            Run("wait 0.7");
            Assert.True(bot.ForwardSpeed < -1f);
        }
    }
}
