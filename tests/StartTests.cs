/*
 * Drives the game through text commands and reads the screen text, checking that the title
 * animates, JOUER opens the lobby, and QUITTER quits the host.
 */
using CaddiesBattle;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void TitleBreathesThenPlayOpensTheLobby()
        {
            var title = Object.FindAnyObjectByType<MainMenu>().title;
            Run("wait 0.5");
            var scale = title.localScale;
            var tilt = title.localRotation;
            Run("wait 0.5");
            // Snapshots taken half a second apart must differ, so the title has to be changing in
            // both scale and rotation.
            Assert.NotEqual(scale, title.localScale);
            Assert.NotEqual(tilt, title.localRotation);

            Run("click JOUER", "wait 1");
            var screen = Screen();
            Assert.Contains("=== Lobby", screen);
            Assert.Contains("LANCER", screen);
            Assert.Contains("500 PIÈCES", screen);
        }

        [Fact]
        public void QuitEndsThePlayer()
        {
            // The test expects Execute to report false for the quit click.
            Assert.False(commands.Execute("click QUITTER"));
            Assert.True(Host.HasQuit);
        }
    }
}
