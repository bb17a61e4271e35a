/*
 * Each test drives the offline lobby from the title screen with click, wait, slide and press
 * commands. It then reads the text dump from Screen and checks lines of the form path/field :
 * value. Some checks also read engine objects directly by name. Several assertions count from the
 * profile's 500 starting coins. The prefs file is kept across a Host restart within one test, so
 * saved state can be checked.
 */
using System.Linq;
using System.Threading.Tasks;
using CaddiesBattle;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

namespace Tests
{
    // The lobby's jobs, through the example's commands, from the title screen.
    // Offline, the profile's tasks are done when they return, so awaiting them never waits on the loop.
    public class LobbyTests : GameTest
    {
        static CosmeticItem Item(string id) => Cosmetics.Find(id);

        /// <summary>
        /// Reads the _BaseColor that a preview part carries in its MaterialPropertyBlock. The path
        /// is taken below the Podium object, so the locker's preview must be in the scene.
        /// </summary>
        static Color Tint<T>(string path) where T : Renderer
        {
            var block = new MaterialPropertyBlock();
            GameObject.Find("Podium").transform.Find(path).GetComponent<T>().GetPropertyBlock(block);
            return block.GetColor(Shader.PropertyToID("_BaseColor"));
        }

        [Fact]
        public async Task HomeShowsTheProfileAndTabsShowOnePageAtATime()
        {
            // Records rank 2 of 8 with 40 coins and 480 before the lobby opens. The home screen
            // must then show one match, a podium but no win (0 %), best rank 2e, and 500 + 40 =
            // 540 coins. The 480 is expected as level 3 with 30 of 300 XP.
            await PlayerProfile.RecordMatchAsync(2, 8, 40, 480);
            Run("click JOUER", "wait 1");
            var home = Screen();
            foreach (var line in new[] { "Pseudo : JOUEUR", "NIVEAU 3", "30 / 300 XP", "PARTIES JOUÉES/Valeur : 1",
                "VICTOIRES/Valeur : 0", "PODIUMS/Valeur : 1", "TAUX DE VICTOIRE/Valeur : 0 %",
                "MEILLEUR CLASSEMENT/Valeur : 2e", "PIÈCES GAGNÉES/Valeur : 40", "Pieces/Texte : 540 PIÈCES" })
                Assert.Contains(line, home);

            Run("click BOUTIQUE", "wait 0.1");
            var shop = Screen();
            Assert.Contains("BOUTIQUE DU JOUR", shop);
            Assert.DoesNotContain("NIVEAU", shop);
            Assert.DoesNotContain("LANCER", shop);
            // The open tab is drawn yellow and the others navy. Going back to JOUER hides the shop
            // page and turns its tab navy again.
            Assert.Equal(UIKit.Yellow, GameObject.Find("OngletShop").GetComponent<Image>().color);
            Assert.Equal(UIKit.Navy, GameObject.Find("OngletLocker").GetComponent<Image>().color);

            Run("click JOUER", "wait 0.1");
            Assert.DoesNotContain("BOUTIQUE DU JOUR", Screen());
            Assert.Equal(UIKit.Navy, GameObject.Find("OngletShop").GetComponent<Image>().color);
        }

        [Fact]
        public void ShopSellsThroughAConfirmationAndSaysWhatIsMissing()
        {
            Run("click JOUER", "wait 1", "click BOUTIQUE", "wait 0.1");
            var shop = Screen();
            // Nine colour swatches: naturel is equipped from the start and piment is priced at
            // 100.
            Assert.Equal(9, shop.Split('\n').Count(l => l.Contains("Couleurs/Pastille_")));
            Assert.Contains("Pastille_naturel/Etat : ÉQUIPÉ", shop);
            Assert.Contains("Pastille_piment/Etat : 100", shop);
            Assert.Matches(@"Nouveaux objets dans \d\d:\d\d:\d\d", shop);
            // The day's offer is computed here as well, so every item and price the screen lists
            // must match it.
            var daily = DailyShop.Today();
            Assert.All(daily, item => Assert.Contains("Objet_" + item.id + "/Action/Texte [bouton] : " + item.price + " PIÈCES", shop));

            var cheapest = daily.OrderBy(item => item.price).First();
            Run("click Objet_" + cheapest.id + "/Action", "wait 0.1");
            var ask = Screen();
            Assert.Contains("ACHETER « " + cheapest.displayName.ToUpperInvariant() + " » ?", ask);
            Assert.Contains("Annuler/Texte [bouton] : ANNULER", ask);
            Run("click ACHETER", "wait 0.1");
            var bought = Screen();
            // The cheapest daily item is paid from the 500 starting coins, and buying equips it at
            // once. The confirmation box is then gone.
            int coins = 500 - cheapest.price;
            Assert.Contains("Pieces/Texte : " + coins + " PIÈCES", bought);
            Assert.Contains("Objet_" + cheapest.id + "/Action/Texte [bouton] : POSSÉDÉ", bought);
            Assert.DoesNotContain("Confirmation", bought);
            Assert.True(PlayerProfile.IsEquipped(cheapest));
            // The output was emptied by the last Screen call, so the text checked next comes from
            // this click alone.
            Run("click Objet_" + cheapest.id + "/Action");
            Assert.Contains("? aucun bouton", output.ToString());   // an owned daily card can't be clicked

            // Buying piment through its swatch moves the ÉQUIPÉ mark from naturel to piment.
            Run("click Pastille_piment/Couleur", "wait 0.1", "click ACHETER", "wait 0.1");
            var skin = Screen();
            Assert.Contains("Pastille_piment/Etat : ÉQUIPÉ", skin);
            Assert.Contains("Pastille_naturel/Etat : Naturel", skin);

            Run("click Pastille_dore/Couleur", "wait 0.1");
            var refused = Screen();
            Assert.Contains("PAS ASSEZ DE PIÈCES", refused);
            // The shortfall asserted is the cheapest price + 100, which means dore costs 500. For
            // example, with a cheapest item at 80, coins are 420, then 320 after piment, so 180
            // are missing. The refusal box offers no ACHETER.
            Assert.Contains("Il te manque " + (500 - coins + 100) + " pièces.", refused);
            Assert.DoesNotContain("ACHETER", refused);
            Run("click OK", "wait 0.1");
            Assert.DoesNotContain("PAS ASSEZ", Screen());
            Assert.False(PlayerProfile.IsOwned("dore"));
        }

        [Fact]
        public async Task LockerEquipsOwnedItemsOnTheTurningPreview()
        {
            // Items are bought through the profile before the lobby loads. The locker lists only
            // owned items, so glacon is absent, and an owned but unequipped skin shows its own
            // name.
            await PlayerProfile.BuyAsync(Item("piment"));
            await PlayerProfile.BuyAsync(Item("peinture-cerise"));
            Run("click JOUER", "wait 1", "click CASIER", "wait 0.1");
            var locker = Screen();
            Assert.Contains("Casier/TitreSkin : PERSONNAGE", locker);
            Assert.Contains("Casier/TitreCartPaint : CADDIE", locker);
            Assert.Contains("Casier/TitreCloud : NUAGE DE CHOC", locker);
            Assert.Contains("RangeeSkin/Pastille_piment/Etat : Piment", locker);
            Assert.DoesNotContain("Pastille_glacon", locker);
            // The preview starts white and takes each item's colour once equipped:
            // Caddie/Saucisson for the skin, Caddie/Visuel for the paint.
            Assert.Equal(Color.white, Tint<SkinnedMeshRenderer>("Caddie/Saucisson"));

            Run("click Pastille_piment/Couleur", "click Pastille_peinture-cerise/Couleur", "wait 0.1");
            var equipped = Screen();
            Assert.Contains("Pastille_piment/Etat : ÉQUIPÉ", equipped);
            Assert.Contains("Pastille_naturel/Etat : Naturel", equipped);
            Assert.Contains("Pastille_peinture-cerise/Etat : ÉQUIPÉ", equipped);
            Assert.Equal(Item("piment").color, Tint<SkinnedMeshRenderer>("Caddie/Saucisson"));
            Assert.Equal(Item("peinture-cerise").color, Tint<MeshRenderer>("Caddie/Visuel"));

            // Half a second later the podium's rotation must have changed, as the preview turns by
            // itself.
            var podium = GameObject.Find("Podium").transform;
            var turn = podium.rotation;
            Run("wait 0.5");
            Assert.NotEqual(turn, podium.rotation);
        }

        [Fact]
        public void CaddiePassIsComingSoon()
        {
            Run("click JOUER", "wait 1", "click CADDIE PASS", "wait 0.1");
            Assert.Contains("Bientot : Bientôt disponible", Screen());
            Assert.Equal(UIKit.Yellow, GameObject.Find("OngletPass").GetComponent<Image>().color);
        }

        [Fact]
        public void SettingsSetVolumesScreenCoinsAndGoBackToTheTitle()
        {
            Run("click JOUER", "wait 1", "click BoutonParametres", "wait 1");
            var settings = Screen();
            Assert.Contains("Compte : Hors ligne : progression enregistrée sur cet ordinateur", settings);
            // Before any change the menu music plays at 0.60.
            Assert.Contains("son Menu 0.60", settings);

            // The music slider sets the menu track to exactly 0.20, and GameSettings holds the
            // same value. The general slider shows as 0.50.
            Run("slide VolumeMusique 0.2", "slide VolumeGeneral 0.5", "wait 1");
            var quieter = Screen();
            Assert.Contains("son Menu 0.20", quieter);
            Assert.Contains("volume général 0.50", quieter);
            Assert.Equal(0.2f, GameSettings.MusicVolume);

            Run("click PLEIN ÉCRAN : NON");
            Assert.Contains("PLEIN ÉCRAN : OUI", Screen());
            Assert.False(UnityEngine.Screen.fullScreen);   // Unity switches at the end of the frame
            Run("wait 0.1");
            Assert.True(UnityEngine.Screen.fullScreen);

            // The test button adds 500 to the 500 starting coins.
            Run("click +500 PIÈCES (TEST)", "wait 0.1");
            Assert.Contains("1000 PIÈCES", Screen());
            Run("click RETOUR À L'ÉCRAN TITRE", "wait 0.1");
            Assert.Contains("=== MainMenu", Screen());
        }

        [Fact]
        public void ProgressAndSettingsSurviveARestart()
        {
            Run("click JOUER", "wait 1", "click BOUTIQUE", "wait 0.1", "click Pastille_piment/Couleur", "click ACHETER",
                "wait 0.1", "click BoutonParametres", "slide VolumeMusique 0.2", "slide VolumeGeneral 0.5", "wait 0.1");
            // Shutdown and Start reuse the same prefs file. So the 400 coins (500 − 100 for
            // piment), the equipped skin and both volumes must all be read back from it.
            Host.Shutdown();
            Start("MainMenu");
            Run("click JOUER", "wait 1", "click CASIER", "wait 0.1");
            var locker = Screen();
            Assert.Contains("400 PIÈCES", locker);
            Assert.Contains("Pastille_piment/Etat : ÉQUIPÉ", locker);
            Assert.Contains("son Menu 0.20", locker);
            Assert.Contains("volume général 0.50", locker);
            Run("click BoutonParametres");
            // Settings are reopened so the general slider's restored value can be read from the
            // slider itself.
            Assert.Equal(0.5f, Object.FindObjectsByType<Slider>(FindObjectsSortMode.None).Single(s => s.name == "VolumeGeneral").value);
        }

        [Fact]
        public void OneMusicPlayerPlaysTheMenuAndCrossfadesToAnotherTrack()
        {
            Run("wait 1");
            // The player found on the title screen must be the only one in the lobby, so it
            // outlives the scene change and keeps playing the menu track.
            var player = Object.FindAnyObjectByType<MusicPlayer>();
            Assert.Contains("son Menu 0.60", Screen());
            Run("click JOUER", "wait 1");
            Assert.Same(player, Object.FindObjectsByType<MusicPlayer>(FindObjectsSortMode.None).Single());
            Assert.Contains("son Menu 0.60", Screen());

            // Switching tracks crossfades. After 0.3 s the menu track is at 0.10 and the game
            // track at 0.50. After 0.6 s the menu line is gone and the game track is at the full
            // 0.60.
            MusicPlayer.Play(MusicTrack.Game);
            Run("wait 0.3");
            var fading = Screen();
            Assert.Contains("son Menu 0.10", fading);
            Assert.Contains("son Partie 0.50", fading);
            Run("wait 0.3");
            var faded = Screen();
            Assert.DoesNotContain("son Menu", faded);
            Assert.Contains("son Partie 0.60", faded);
        }

        [Fact]
        public void MenuButtonsGrowUnderThePointerShrinkWhilePressedAndRestWhenDisabled()
        {
            Run("click JOUER", "wait 1", "click BOUTIQUE", "wait 0.5");
            var shop = GameObject.Find("OngletShop").transform;
            // After a click, the clicked tab rests at 1.1 and the tab left behind returns to 1.
            // Scales are compared to two decimals.
            Assert.Equal(1.1f, shop.localScale.x, 2);
            Run("click CASIER", "wait 0.5");
            var tab = GameObject.Find("OngletLocker");
            Assert.Equal(1f, shop.localScale.x, 2);
            Assert.Equal(1.1f, tab.transform.localScale.x, 2);

            // A pointer press shrinks the tab to 0.92. Making the button non-interactable returns
            // it to 1 even though the press was never released.
            tab.GetComponent<MenuButton>().OnPointerDown(new PointerEventData(EventSystem.current));
            Run("wait 0.5");
            Assert.Equal(0.92f, tab.transform.localScale.x, 2);

            tab.GetComponent<Button>().interactable = false;
            Run("wait 0.5");
            Assert.Equal(1f, tab.transform.localScale.x, 2);
        }

        [Fact]
        public void EscapeGoesBackToTheLobbyOnlyFromOtherScenes()
        {
            // Escape on the title screen or in the lobby changes nothing and shows no loading
            // screen. From SampleScene it shows the loading screen, reaches the Lobby within 6 s,
            // and leaves no session open.
            Run("press escape", "wait 1");
            Assert.Contains("=== MainMenu", Screen());
            Run("click JOUER", "wait 1", "press escape", "wait 1");
            Assert.Null(GameObject.Find("EcranDeChargement"));

            Start("SampleScene");
            Run("wait 0.5", "press escape", "wait 0.5");
            Assert.NotNull(GameObject.Find("EcranDeChargement"));
            Run("wait 6");
            Assert.Contains("=== Lobby", Screen());
            Assert.False(NetSession.InSession);
        }
    }
}
