/*
 * Gives the solo tests a base class with helpers that find carts by name, read colours, drop
 * carts, build walls, set up a bot-free workshop, equip cosmetics and poll the screen. SoloTests
 * then plays whole flows: the lobby search, the loading screen, a full arena match with replay,
 * and driving, bots, camera, impact clouds, body lean, workshop bots and music. Most assertions
 * read Screen's text dump, where each UI element appears as "path : text", bodies as "corps Name
 * (x, y, z)" and audio as "son Track". Timings are set in seconds through Run waits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CaddiesBattle;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Tests
{
    // Helpers for the solo match: carts by name, a workshop without bots, equipped cosmetics.
    public abstract class SoloTest : GameTest
    {
        /// <summary>
        /// Colours are read from each renderer's MaterialPropertyBlock under this id, so ColorOf
        /// only sees colours applied that way.
        /// </summary>
        protected static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// GameObject.Find returns null for a missing name, so a wrong name fails here with a null
        /// reference, not an assertion.
        /// </summary>
        protected static CaddieController Cart(string name) => GameObject.Find(name).GetComponent<CaddieController>();

        protected static Vector3 Velocity(string name) => GameObject.Find(name).GetComponent<Rigidbody>().linearVelocity;

        protected static Color ColorOf(Transform part)
        {
            var block = new MaterialPropertyBlock();
            part.GetComponent<Renderer>().GetPropertyBlock(block);
            return block.GetColor(BaseColor);
        }

        // Below the arena's elimination height.
        protected static void Drop(params string[] names)
        {
            // Every named cart is moved to the same point, x = 0 and z = 0 at y = -10.
            foreach (var name in names) GameObject.Find(name).transform.position = new Vector3(0f, -10f, 0f);
        }

        // The player's cart alone in the workshop, settled on its wheels.
        protected CaddieController Workshop()
        {
            Start("SampleScene");
            // The spawner is switched off before any frame runs, so it never clones bots; the
            // half-second wait lets the cart settle.
            Object.FindAnyObjectByType<BotSpawner>().enabled = false;
            Run("wait 0.5");
            return Cart("Joueur");
        }

        // Owns and equips the Piment skin, Cerise paint and Fraise cloud, then starts on that scene.
        protected void Equipped(string scene)
        {
            // The owned list is comma-separated. The skin has its own key, and the other types use
            // "cb.equip." plus the type name.
            PlayerPrefs.SetString("cb.owned", "piment,peinture-cerise,nuage-fraise");
            PlayerPrefs.SetString("cb.skin", "piment");
            PlayerPrefs.SetString("cb.equip.CartPaint", "peinture-cerise");
            PlayerPrefs.SetString("cb.equip.Cloud", "nuage-fraise");
            PlayerPrefs.Save();
            Start(scene);
        }

        protected static GameObject Wall(Vector3 position, Vector3 size)
        {
            // Only a BoxCollider is added, so the wall blocks carts and the camera but has no
            // renderer.
            var wall = new GameObject("Mur");
            wall.transform.position = position;
            wall.AddComponent<BoxCollider>().size = size;
            return wall;
        }

        // Waits in steps of 0.1 s until the screen shows that text; returns the screens seen.
        protected List<string> WaitFor(string text, float seconds)
        {
            var screens = new List<string>();
            // t grows by 0.1 each pass, so about seconds × 10 screens are taken; float rounding
            // can add one more.
            for (float t = 0f; t < seconds; t += 0.1f)
            {
                Run("wait 0.1");
                screens.Add(Screen());
                if (screens[^1].Contains(text)) return screens;
            }
            Assert.Fail("jamais affiché : " + text + "\n" + screens[^1]);
            // Assert.Fail throws, so this return is only there for the compiler.
            return screens;
        }
    }

    public class SoloTests : SoloTest
    {
        [Fact]
        public void LaunchSearchesEightPlayersThenLoadsTheArena()
        {
            // JOUER opens the play screen and LANCER starts the search. At 0.3 s only the player
            // is counted, the timer reads 00:00 and the search sound plays.
            Run("click JOUER", "wait 1", "click LANCER", "wait 0.3");
            var screen = Screen();
            Assert.Contains("RechercheDePartie/Etat : RECHERCHE DE JOUEURS", screen);
            Assert.Contains("Compteur : 1 / 8 JOUEURS", screen);
            Assert.Contains("Temps : 00:00", screen);
            Assert.Contains("son Recherche", screen);

            // Cancelling removes the search panel and switches the sound back to the menu track.
            Run("click ANNULER", "wait 1");
            screen = Screen();
            Assert.DoesNotContain("RechercheDePartie", screen);
            Assert.Contains("son Menu", screen);
            Assert.DoesNotContain("son Recherche", screen);

            Run("click LANCER");
            var screens = WaitFor("PARTIE TROUVÉE !", 16f);
            // Pulls the player count from each screen and keeps each value once, in order, so
            // "12345678" means the count rose through every step without a skip.
            var counts = screens.Select(s => Regex.Match(s, @"(\d) / 8 JOUEURS").Groups[1].Value).Where(c => c != "").Distinct();
            Assert.Equal("12345678", string.Concat(counts));
            Assert.Contains(screens, s => s.Contains("Temps : 00:03"));
            // After the match is found the arena must load within 8 s, and no error may have been
            // reported.
            WaitFor("=== Arene", 8f);
            Assert.Equal(0, Host.Errors);
        }

        [Fact]
        public void WithoutConfigTheSearchLoadsTheWorkshop()
        {
            // Registers null as the config asset, so the search runs without a config and must end
            // in SampleScene within 25 s.
            Host.RegisterAsset(GameConfig.ResourceName, null);
            Run("click JOUER", "wait 1", "click LANCER", "wait 25");
            Assert.Contains("=== SampleScene", Screen());
        }

        [Fact]
        public void LoadingScreenTumblesTheCartForFourSecondsThenShowsTheScene()
        {
            Equipped("Lobby");
            Run("wait 1");
            // stderr is captured while an unknown scene is loaded and restored in finally, even if
            // Load throws. The message must name the scene and count as exactly one error.
            var errors = new System.IO.StringWriter();
            var stderr = System.Console.Error;
            System.Console.SetError(errors);
            try { SceneLoader.Load("Inconnue"); }
            finally { System.Console.SetError(stderr); }
            Assert.Contains("La scène \"Inconnue\"", errors.ToString());
            Assert.Equal(1, Host.Errors);
            Run("wait 0.5");
            // The failed load must leave no loading screen behind, and the lobby must stay usable.
            Assert.Null(GameObject.Find("EcranDeChargement"));
            Assert.Contains("LANCER", Screen());

            SceneLoader.Load("Arene");
            Run("wait 0.1");
            var loader = GameObject.Find("EcranDeChargement").transform;
            var curtain = loader.Find("Rideau").GetComponent<UnityEngine.UI.Image>();
            // At 0.1 s the curtain is mid-fade and the lobby interface still shows; by 0.6 s the
            // curtain is clear and the loading content has replaced the interface.
            Assert.InRange(curtain.color.a, 0.2f, 0.8f);
            Assert.Contains("Interface/", Screen());
            Run("wait 0.5");
            Assert.Equal(0f, curtain.color.a);
            var screen = Screen();
            Assert.DoesNotContain("Interface/", screen);
            Assert.Contains("EcranDeChargement/Contenu/Titre : CADDIES BATTLE", screen);
            Assert.Contains("Contenu/Astuce : ASTUCE : ", screen);
            Assert.Contains("Contenu/Etat : CHARGEMENT", screen);

            // The tumbling model is the first child of Chute and must wear the equipped piment
            // skin and cerise paint.
            var model = GameObject.Find("ChargementDecor").transform.Find("Chute").GetChild(0);
            Assert.Equal(Cosmetics.Find("piment").color, ColorOf(model.Find("Saucisson")));
            Assert.Equal(Cosmetics.Find("peinture-cerise").color, ColorOf(model.Find("Visuel")));
            var tilt = model.rotation;
            // About 3.6 s into loading the model has turned, the bar is between 50% and 95%, and
            // the lobby is still the loaded scene, which bears out the four-second minimum.
            Run("wait 3");
            Assert.NotEqual(tilt, model.rotation);
            Assert.InRange(loader.Find("Contenu/Barre/Remplissage").GetComponent<RectTransform>().anchorMax.x, 0.5f, 0.95f);
            Assert.Contains("=== Lobby", Screen());

            // The arena must arrive within two more seconds, and both loading objects must then be
            // gone.
            WaitFor("=== Arene", 2f);
            Run("wait 0.5");
            Assert.Null(GameObject.Find("EcranDeChargement"));
            Assert.Null(GameObject.Find("ChargementDecor"));
            Assert.Contains("RESTANTS : 8 / 8", Screen());
        }

        [Fact]
        public void ArenaCountsDownEliminatesRewardsAndReplays()
        {
            Equipped("Arene");
            Run("wait 0.5");
            var screen = Screen();
            Assert.Contains("Annonce : 3", screen);
            Assert.Contains("Texte : RESTANTS : 8 / 8     2:00", screen);
            // Before GO every cart stands on a 6 m ring around the centre, faces the centre and
            // has its input locked, with the player at (0, 0.03, 6).
            Assert.Contains("corps Joueur (0.00, 0.03, 6.00)", screen);
            Assert.Equal(8, CaddieController.All.Count);
            foreach (var cart in CaddieController.All)
            {
                var position = cart.transform.position;
                Assert.Equal(6f, new Vector2(position.x, position.z).magnitude, 1);
                Assert.True(Vector3.Dot(cart.transform.forward, -new Vector3(position.x, 0f, position.z).normalized) > 0.99f);
                Assert.True(cart.inputLocked);
            }
            var player = Cart("Joueur").transform;
            Assert.Equal(Cosmetics.Find("piment").color, ColorOf(player.Find("Saucisson")));
            Assert.Equal(Cosmetics.Find("peinture-cerise").color, ColorOf(player.Find("Visuel")));
            // Bot tints use hue = index × 0.37 mod 1 with saturation 0.55 and value 1. For Bot3
            // that is 1.11 mod 1 = 0.11.
            Assert.Equal(Color.HSVToRGB(3 * 0.37f % 1f, 0.55f, 1f), ColorOf(Cart("Bot3").transform.Find("Saucisson")));

            Run("wait 1");
            Assert.Contains("Annonce : 2", Screen());
            Run("wait 2");
            // The countdown shows 3 at 0.5 s, 2 at 1.5 s and GO at 3.5 s, and the player's input
            // is unlocked at GO.
            Assert.Contains("Annonce : GO !", Screen());
            Assert.False(Cart("Joueur").inputLocked);
            Drop("Bot3");
            Run("wait 0.1");
            screen = Screen();
            // A dropped bot loses its body entry, and the counter goes from 8 to 7.
            Assert.DoesNotContain("corps Bot3", screen);
            Assert.Contains("RESTANTS : 7 / 8     2:00", screen);

            Drop("Joueur");
            Run("wait 2");
            screen = Screen();
            Assert.Contains("Resultat : ÉLIMINÉ", screen);
            // The player falls with six carts left, so it ranks 7th and gets the low reward of +20
            // coins and +50 XP. The offline note shows.
            Assert.Contains("Classement : 7e SUR 8", screen);
            Assert.Contains("Pieces : +20 PIÈCES     +50 XP", screen);
            Assert.Contains("Note : Hors ligne", screen);

            // REJOUER reloads the arena with all eight carts. Losing again and clicking LOBBY must
            // show two matches played and a best rank of 7th.
            Run("click REJOUER", "wait 6");
            screen = Screen();
            Assert.Contains("=== Arene", screen);
            Assert.Contains("RESTANTS : 8 / 8", screen);
            Run("wait 2");
            Drop("Joueur");
            Run("wait 2", "click LOBBY", "wait 6");
            screen = Screen();
            Assert.Contains("=== Lobby", screen);
            Assert.Contains("Stat_PARTIES JOUÉES/Valeur : 2", screen);
            Assert.Contains("Stat_MEILLEUR CLASSEMENT/Valeur : 7e", screen);
            Assert.Equal(0, Host.Errors);
        }

        [Fact]
        public void KeysDriveBrakeReverseTurnAndAWallThrowsTheCartBack()
        {
            var cart = Workshop();
            // All four wheels must touch the ground. The cart then starts at z = -18 so it has
            // room to reach maxSpeed.
            Assert.Equal(4, cart.GroundedWheels);
            cart.transform.position = new Vector3(0f, 0.03f, -18f);
            Run("hold w", "wait 2");
            Assert.InRange(cart.ForwardSpeed, cart.maxSpeed - 0.1f, cart.maxSpeed + 0.1f);
            Run("release w", "wait 0.3");
            // Coasting for 0.3 s must bleed speed only down into 9 to 11.5.
            Assert.InRange(cart.ForwardSpeed, 9f, 11.5f);
            Run("hold space", "wait 1.5", "release space");
            Assert.InRange(cart.ForwardSpeed, 0f, 0.05f);

            // The arrow keys must act like w, a, s and d. The down arrow drives back to
            // maxReverseSpeed; a turns left, so yaw falls, and the right arrow turns right, so yaw
            // rises.
            Run("hold downArrow", "wait 1.5");
            Assert.InRange(cart.ForwardSpeed, -cart.maxReverseSpeed - 0.1f, -cart.maxReverseSpeed + 0.1f);
            Run("release downArrow", "hold upArrow", "wait 1", "hold a", "wait 0.3");
            float yaw = cart.transform.eulerAngles.y;
            Run("wait 0.3");
            Assert.True(Mathf.DeltaAngle(yaw, cart.transform.eulerAngles.y) < -10f);
            Run("release a", "hold rightArrow", "wait 0.3");
            yaw = cart.transform.eulerAngles.y;
            Run("wait 0.3", "release rightArrow", "release upArrow");
            Assert.True(Mathf.DeltaAngle(yaw, cart.transform.eulerAngles.y) > 10f);

            Run("hold space", "wait 1.5", "release space");
            cart.transform.SetPositionAndRotation(new Vector3(0f, 0.03f, 0f), Quaternion.identity);
            // The wall at z = 16 is hit at over 11.5 m/s, and within 0.5 s the cart must be thrown
            // back faster than 4 m/s and end up before z = 15.
            Wall(new Vector3(0f, 1f, 16f), new Vector3(6f, 2f, 1f));
            Run("hold w", "wait 1.9");
            Assert.True(cart.ForwardSpeed > 11.5f);
            Run("release w", "wait 0.5");
            Assert.True(cart.ForwardSpeed < -4f);
            Assert.True(cart.transform.position.z < 15f);
        }

        [Fact]
        public void BotsChaseTheOtherCarts()
        {
            Start("SampleScene");
            Run("wait 0.2");
            var bots = CaddieController.All.Where(c => c.name.StartsWith("Bot")).ToList();
            Assert.Equal(3, bots.Count);
            float Nearest(CaddieController bot) =>
                CaddieController.All.Where(c => c != bot).Min(c => (c.transform.position - bot.transform.position).magnitude);
            var before = bots.Select(Nearest).ToList();
            Run("wait 1.2");
            // Within 1.2 s each bot must be going faster than 5 m/s and be more than 3 m closer to
            // its nearest other cart.
            for (int i = 0; i < bots.Count; i++) Assert.True(bots[i].ForwardSpeed > 5f && Nearest(bots[i]) < before[i] - 3f);
        }

        [Fact]
        public void CameraFollowsBehindLevelAndComesCloserBehindAWall()
        {
            Start("Arene");
            Run("wait 1");
            var camera = Camera.main;
            Assert.Equal(Cart("Joueur").transform, camera.GetComponent<CaddieCamera>().target);
            var player = Cart("Joueur").transform;
            var offset = camera.transform.position - player.position;
            // The camera sits 5 m behind the player along its forward axis and 2.2 m above it.
            Assert.Equal(-5f, Vector3.Dot(offset, player.forward), 1);
            Assert.Equal(2.2f, offset.y, 1);

            // Rolling the cart 25° must leave the camera level.
            player.rotation = player.rotation * Quaternion.Euler(0f, 0f, 25f);
            Run("wait 0.1");
            Assert.Equal(0f, Mathf.DeltaAngle(0f, camera.transform.eulerAngles.z), 2);

            // A wall 2.5 m behind the cart blocks the view, so within a second the camera must
            // move in to less than 3 m.
            Wall(player.position - player.forward * 2.5f + Vector3.up, new Vector3(6f, 6f, 1f));
            Run("wait 1");
            Assert.True((camera.transform.position - player.position).magnitude < 3f);
        }

        [Fact]
        public void AFullSpeedHitThrowsFourteenPuffsInTheEquippedCloud()
        {
            Equipped("Arene");
            Run("wait 2.5");
            // Only the player and Bot4 are left on the floor, and the player drives forward until
            // its impact cloud first emits, polling for up to 2 s.
            Drop("Bot1", "Bot2", "Bot3", "Bot5", "Bot6", "Bot7");
            var puffs = Cart("Joueur").transform.Find("NuageImpact").GetComponent<ParticleSystem>();
            var botPuffs = Cart("Bot4").transform.Find("NuageImpact").GetComponent<ParticleSystem>();
            Run("wait 0.6", "hold w");
            for (int i = 0; i < 40 && puffs.particleCount == 0; i++) Run("wait 0.05");

            // Both carts in the hit emit 14 puffs. The player's take the equipped strawberry cloud
            // colour, and the bot's stay white.
            Assert.Equal(14, puffs.particleCount);
            Assert.Equal(Cosmetics.Find("nuage-fraise").color, puffs.lastEmitColor);
            Assert.Equal(14, botPuffs.particleCount);
            Assert.Equal(Color.white, botPuffs.lastEmitColor);
        }

        [Fact]
        public void TheBodyLeansInTurnsAndAccelerationAndShakesOnImpact()
        {
            var cart = Workshop();
            var body = cart.transform.Find("Saucisson");
            // Pitch and Roll measure the body against the cart's own rotation, folded into -180 to
            // 180.
            float Pitch() => Mathf.DeltaAngle(0f, (Quaternion.Inverse(cart.transform.rotation) * body.rotation).eulerAngles.x);
            float Roll() => Mathf.DeltaAngle(0f, (Quaternion.Inverse(cart.transform.rotation) * body.rotation).eulerAngles.z);
            Assert.Equal(0f, Pitch(), 2);

            Run("hold w", "wait 0.5");
            // Accelerating tips the body back by 5 to 15°, turning right rolls it by 3 to 25°, and
            // a full stop brings the pitch back to 0.
            Assert.InRange(Pitch(), -15f, -5f);
            Run("hold d", "wait 0.4");
            Assert.InRange(Roll(), -25f, -3f);
            Run("release d", "release w", "hold space", "wait 1.5", "release space");
            Assert.Equal(0f, Pitch(), 0);

            cart.transform.SetPositionAndRotation(new Vector3(0f, 0.03f, 0f), Quaternion.identity);
            // Driving into the wall at z = 13 must throw the body forward by more than 20° within
            // 0.6 s of the hit.
            Wall(new Vector3(0f, 1f, 13f), new Vector3(6f, 2f, 1f));
            Run("hold w", "wait 1.5");
            Assert.True(Pitch() < 0f);
            float most = 0f;
            for (int i = 0; i < 12; i++)
            {
                Run("wait 0.05");
                most = Mathf.Max(most, Pitch());
            }
            Assert.True(most > 20f);
        }

        [Fact]
        public void WorkshopClonesThreeTintedBotsWhichTheArenaSwitchesOff()
        {
            Start("SampleScene");
            // After one 0.02 s step the three cloned bots stand on an 8 m ring. Each has a
            // CaddieBot and is not player-controlled, and their three tints are distinct and not
            // white.
            Run("wait 0.02");
            var screen = Screen();
            Assert.Contains("corps Joueur", screen);
            var colours = new HashSet<Color>();
            for (int i = 1; i <= 3; i++)
            {
                var bot = Cart("Bot" + i);
                Assert.Contains("corps Bot" + i, screen);
                Assert.Equal(8f, new Vector2(bot.transform.position.x, bot.transform.position.z).magnitude, 1);
                Assert.True(bot.GetComponent<CaddieBot>() != null && !bot.playerControlled);
                colours.Add(ColorOf(bot.transform.Find("Saucisson")));
            }
            Assert.Equal(3, colours.Count);
            Assert.DoesNotContain(Color.white, colours);

            Start("SampleScene");
            // Adding an ArenaMatch to the workshop must switch its spawner off and fill the floor
            // to eight carts.
            new GameObject("Arene").AddComponent<ArenaMatch>();
            Run("wait 0.5");
            Assert.False(Object.FindAnyObjectByType<BotSpawner>().enabled);
            Assert.Equal(8, CaddieController.All.Count);
            Assert.Contains("RESTANTS : 8 / 8", Screen());
        }

        [Fact]
        public void TheGameTrackPlaysInTheArenaAndTheWorkshop()
        {
            Start("Arene");
            Run("wait 1");
            // The Partie track plays at 0.60 in both the arena and the workshop.
            Assert.Contains("son Partie 0.60", Screen());
            Start("SampleScene");
            Run("wait 1");
            Assert.Contains("son Partie 0.60", Screen());
        }
    }
}
