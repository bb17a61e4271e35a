/*
 * Builds the whole lobby interface in code, then keeps it in sync with the player's profile. Start
 * creates or reuses the "Interface" canvas and builds the top bar, the side panel, the full-screen
 * page panel and the launch buttons once. After that, Show only toggles which of these objects is
 * active and calls Refresh. Refresh destroys and rebuilds the content that depends on data: the
 * profile card, the shop rows or the locker rows. Purchases run from the swatches or cards through
 * Choose, a confirmation popup and the asynchronous Buy, and at most one popup is held in the
 * popup field at a time.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CaddiesBattle
{
    /// <summary>
    /// Salon d'accueil : tout y est assemblé en code.
    ///
    /// ORGANISATION
    /// * Haut gauche : JOUER (toujours visible, sans titre sur l'accueil), puis les onglets
    ///   BOUTIQUE / CASIER / CADDIE PASS, tous de la même taille. Haut droite : pièces et paramètres.
    /// * Accueil : profil du joueur (pseudo, niveau, XP, statistiques) dans le panneau de droite,
    ///   LANCER et PARTIE PRIVÉE en bas à gauche.
    /// * Casier : même panneau de droite avec les objets possédés par catégorie
    ///   (PERSONNAGE / CADDIE / NUAGE DE CHOC) — le centre reste libre pour le personnage preview.
    ///
    /// BOUTIQUE
    /// Couleurs du personnage en haut, puis les objets du jour (voir <see cref="DailyShop"/>).
    /// Tout achat passe par une confirmation.
    /// Popup de confirmation / message, centrés au-dessus de tout.
    ///
    /// CADDIE PASS
    /// Page « Bientôt disponible » pour l'instant.
    /// </summary>
    public class LobbyUI : MonoBehaviour
    {
        /// <summary>Scène de secours si aucune carte d'arène n'est configurée.</summary>
        [Header("Scènes")]
        [Tooltip("Scène de secours si aucune carte d'arène n'est configurée.")]
        public string gameScene = "SampleScene";
        /// <summary>
        /// Scene loaded by the settings page's return-to-title button.
        /// </summary>
        public string titleScene = "MainMenu";

        [Header("Style (facultatif)")]
        public Sprite rounded;
        /// <summary>
        /// Left empty in the inspector, Start replaces it with UIKit.DefaultFont, just as rounded
        /// falls back to UIKit.RoundedSprite.
        /// </summary>
        public Font font;

        [Tooltip("Podium portant le caddie de présentation, visible dans le casier.")]
        public Transform previewModel;

        // Fond sombre et translucide des panneaux.
        static readonly Color PanelColor = new Color(0.03f, 0.08f, 0.28f, 0.88f);
        /// <summary>
        /// Faint white backing shared by the colour strip in the shop, the profile stat cards and
        /// the daily shop cards.
        /// </summary>
        static readonly Color CardColor = new Color(1f, 1f, 1f, 0.10f);

        /// <summary>
        /// Play and Locker are the two "home" pages that use the right-hand side panel; Shop, Pass
        /// and Settings use the large main panel.
        /// </summary>
        enum Page { Play, Shop, Locker, Pass, Settings }

        /// <summary>
        /// Root transform that every built element is parented under, popups included.
        /// </summary>
        Transform canvas;
        Page page = Page.Play;
        /// <summary>
        /// Compared with DailyShop.Day in Update so the shop rebuilds by itself when the day rolls
        /// over while it is open.
        /// </summary>
        int shownDay;                      // jour dont la boutique est actuellement affichée
        /// <summary>
        /// Filled in BuildTopBar in the order BOUTIQUE, CASIER, CADDIE PASS; TabOf relies on these
        /// indices 0, 1 and 2.
        /// </summary>
        Image[] tabs;

        GameObject mainPanel;              // fond des pages boutique / pass / paramètres
        GameObject sidePanel;              // panneau de droite (accueil ou casier)
        GameObject playButtons;
        GameObject shopPage;
        GameObject passPage;
        GameObject settingsPage;

        /// <summary>
        /// The confirmation or message overlay currently shown, or null; ClosePopup destroys it
        /// before a new one is built.
        /// </summary>
        GameObject popup;
        /// <summary>
        /// Containers cleared and refilled by Refresh; they are created once by the page builders.
        /// </summary>
        RectTransform skinRow;
        RectTransform dailyRow;
        RectTransform lockerRows;
        RectTransform playContent;
        /// <summary>
        /// Labels written by Refresh on every call, whatever page is shown.
        /// </summary>
        Text coinsText;
        Text refreshText;
        Text fullscreenLabel;
        Text accountText;

        void Start()
        {
            // Inspector values take priority; the UIKit defaults are used only when a field is
            // left empty.
            if (rounded == null) rounded = UIKit.RoundedSprite;
            if (font == null) font = UIKit.DefaultFont;

            // The canvas must exist before anything is built, since every builder parents its
            // elements under it.
            canvas = PrepareCanvas();
            UIKit.EnsureEventSystem();

            BuildTopBar();
            // Everything must be built before Show runs, because Show and Refresh write to fields
            // that these builders assign.
            BuildPanels();

            // The events are reached through the type, so they outlive this component; OnDestroy
            // removes the handlers so Refresh is not called on a destroyed lobby.
            PlayerProfile.Changed += Refresh;
            CloudProfile.StatusChanged += Refresh;
            Show(Page.Play);
        }

        void OnDestroy()
        {
            PlayerProfile.Changed -= Refresh;
            CloudProfile.StatusChanged -= Refresh;
        }

        void Update()
        {
            // The countdown only matters on the shop page, so other pages skip all per-frame work.
            if (page != Page.Shop || refreshText == null) return;
            // Refresh sets shownDay to the new day, so this fires once per rollover and not every
            // frame.
            if (DailyShop.Day != shownDay) Refresh();
            var remaining = DailyShop.TimeUntilRefresh;
            // Shows the time left as hours, minutes and seconds padded to two digits, e.g. 1 h 5
            // min 9 s becomes "01:05:09".
            refreshText.text = string.Format("Nouveaux objets dans {0:00}:{1:00}:{2:00}",
                remaining.Hours, remaining.Minutes, remaining.Seconds);
        }

        // --- Structure ----------------------------------------------------------

        Transform PrepareCanvas()
        {
            // Reuses an existing object named "Interface" when it carries a Canvas, so its scaling
            // and render settings are kept.
            var existing = GameObject.Find("Interface");
            if (existing != null && existing.GetComponent<Canvas>() != null)
            {
                for (int i = existing.transform.childCount - 1; i >= 0; i--)
                {
                    var child = existing.transform.GetChild(i).gameObject;
                    // Destroy only takes effect at the end of the frame, so the child is hidden at
                    // once to keep it from being drawn in the meantime.
                    child.SetActive(false);
                    Destroy(child);
                }
                return existing.transform;
            }

            // No usable canvas was found, so an overlay canvas is created that scales from a
            // 1920×1080 layout.
            var go = new GameObject("Interface", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // 0.5 blends width-based and height-based scaling equally, so other aspect ratios
            // neither crop nor stretch the layout too far.
            scaler.matchWidthOrHeight = 0.5f;
            return go.transform;
        }

        void BuildTopBar()
        {
            var topLeft = new Vector2(0, 1);
            var topRight = new Vector2(1, 1);
            // JOUER spans x 30 to 360 from the left edge, and the three tabs follow at 545, 865
            // and 1185; each 300 wide, this leaves a 20 unit gap between tabs.
            UIKit.MakeButton("BoutonJouer", canvas, "JOUER", font, 56, UIKit.Red, rounded,
                topLeft, new Vector2(195, -72), new Vector2(330, 104))
                .onClick.AddListener(() => Show(Page.Play));

            tabs = new[]
            {
                Tab("BOUTIQUE", 545, Page.Shop),
                Tab("CASIER", 865, Page.Locker),
                Tab("CADDIE PASS", 1185, Page.Pass),
            };

            // Pièces (gauche) et PARAMÈTRES (roue dentée dans son propre bouton) à droite.
            var coins = UIKit.Panel("Pieces", canvas, rounded, new Color(0f, 0f, 0f, 0.4f));
            // The coin counter is placed left of the gear, both anchored to the top-right corner.
            UIKit.Place(coins, topRight, new Vector2(-330, -62), new Vector2(310, 68));
            coinsText = UIKit.Label("Texte", coins, "", font, 34, UIKit.Yellow, 2);
            UIKit.Stretch(coinsText.rectTransform);

            var gear = UIKit.MakeButton("BoutonParametres", canvas, "", font, 20, UIKit.Navy, rounded,
                topRight, new Vector2(-90, -62), new Vector2(96, 96));
            gear.onClick.AddListener(() => Show(Page.Settings));
            var icon = UIKit.Rect("Icone", gear.transform);
            UIKit.Place(icon, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(64, 64));
            icon.gameObject.AddComponent<Image>().sprite = UIKit.GearSprite;
            // The icon is only decoration; the button's own image does the hit testing.
            icon.GetComponent<Image>().raycastTarget = false;

            // Caption placed under the gear at -125, below the 96 unit button centred at -62.
            UIKit.Place(UIKit.Label("Legende", canvas, "PARAMÈTRES", font, 18, Color.white).rectTransform,
                topRight, new Vector2(-90, -125), new Vector2(160, 24));
        }

        /// <summary>
        /// Returns the tab's Image so Show can recolour it yellow when selected and navy otherwise.
        /// </summary>
        Image Tab(string label, float x, Page target)
        {
            // The object name is built from the enum value, e.g. "OngletShop".
            var b = UIKit.MakeButton("Onglet" + target, canvas, label, font, 32, UIKit.Navy, rounded,
                new Vector2(0, 1), new Vector2(x, -62), new Vector2(300, 74));
            b.onClick.AddListener(() => Show(target));
            return b.GetComponent<Image>();
        }

        void BuildPanels()
        {
            // Fond des pages (boutique, caddie pass et paramètres) : tout l'écran sous la barre du haut.
            var panel = UIKit.Panel("Panneau", canvas, rounded, PanelColor);
            panel.anchorMin = Vector2.zero;
            panel.anchorMax = Vector2.one;
            panel.offsetMin = new Vector2(30, 30);
            // The 150 unit top inset leaves the top bar uncovered; the other edges keep a 30 unit
            // margin.
            panel.offsetMax = new Vector2(-30, -150);
            mainPanel = panel.gameObject;
            shopPage = BuildShopPage(panel);
            passPage = BuildPassPage(panel);
            settingsPage = BuildSettingsPage(panel);

            // Panneau latéral droit : profil sur l'accueil, objets possédés dans le casier.
            var side = UIKit.Panel("PanneauLateral", canvas, rounded, PanelColor);
            UIKit.Place(side, new Vector2(1f, 0.5f), new Vector2(-490, -60), new Vector2(920, 840));
            sidePanel = side.gameObject;
            // Profile and locker containers both stretch over the same side panel; Show makes
            // exactly one of them active.
            lockerRows = UIKit.Rect("Casier", side);
            UIKit.Stretch(lockerRows);
            playContent = UIKit.Rect("Profil", side);
            UIKit.Stretch(playContent);

            var play = UIKit.Rect("BoutonsDeJeu", canvas);
            UIKit.Place(play, new Vector2(0, 0), new Vector2(255, 125), new Vector2(450, 220));
            playButtons = play.gameObject;
            UIKit.MakeButton("BoutonLancer", play, "LANCER", font, 66, UIKit.Red, rounded,
                new Vector2(0.5f, 1), new Vector2(0, -60), new Vector2(450, 120))
                .onClick.AddListener(() => Matchmaking.Search(GameConfig.ArenaSceneOr(gameScene)));
            UIKit.MakeButton("BoutonPartiePrivee", play, "PARTIE PRIVÉE", font, 36, UIKit.Navy, rounded,
                new Vector2(0.5f, 0), new Vector2(0, 40), new Vector2(450, 80))
                .onClick.AddListener(() => PrivateMatchUI.Open(canvas, font, rounded, GameConfig.ArenaSceneOr(gameScene)));
        }

        /// <summary>
        /// Builds the static parts of the shop; skinRow and dailyRow stay empty until Refresh fills
        /// them.
        /// </summary>
        GameObject BuildShopPage(RectTransform parent)
        {
            var page = UIKit.Rect("Boutique", parent);
            UIKit.Stretch(page);

            var skins = UIKit.Panel("CouleursDuPerso", page, rounded, CardColor);
            skins.anchorMin = new Vector2(0, 1);
            skins.anchorMax = new Vector2(1, 1);
            skins.offsetMin = new Vector2(60, -195);
            skins.offsetMax = new Vector2(-60, -30);
            UIKit.Place(UIKit.Label("Titre", skins, "COULEURS\nDU PERSO", font, 30, Color.white, 2).rectTransform,
                new Vector2(0, 0.5f), new Vector2(150, 0), new Vector2(260, 90));
            skinRow = Row("Couleurs", skins, 26);
            // The colour strip starts at x 290 so it clears the title, which occupies x 20 to 280.
            skinRow.offsetMin = new Vector2(290, 0);

            UIKit.Place(UIKit.Label("TitreDuJour", page, "BOUTIQUE DU JOUR", font, 46, UIKit.Yellow, 3).rectTransform,
                new Vector2(0.5f, 1), new Vector2(-400, -245), new Vector2(700, 60));
            refreshText = UIKit.Label("Compte", page, "", font, 30, new Color(1, 1, 1, 0.8f));
            UIKit.Place(refreshText.rectTransform, new Vector2(0.5f, 1), new Vector2(430, -245), new Vector2(800, 44));

            dailyRow = Row("ObjetsDuJour", page, 40);
            dailyRow.offsetMin = new Vector2(60, 35);
            // The daily row keeps the area below the "BOUTIQUE DU JOUR" title and countdown, which
            // sit at -245.
            dailyRow.offsetMax = new Vector2(-60, -290);
            return page.gameObject;
        }

        GameObject BuildPassPage(RectTransform parent)
        {
            var page = UIKit.Rect("CaddiePass", parent);
            UIKit.Stretch(page);

            UIKit.Place(UIKit.Label("Titre", page, "CADDIE PASS", font, 110, UIKit.Yellow, 6).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, 60), new Vector2(1600, 150));
            UIKit.Place(UIKit.Label("Bientot", page, "Bientôt disponible", font, 44, Color.white, 2).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, -70), new Vector2(1200, 60));

            return page.gameObject;
        }

        GameObject BuildSettingsPage(RectTransform parent)
        {
            var page = UIKit.Rect("Parametres", parent);
            UIKit.Stretch(page);
            var anchor = new Vector2(0.5f, 1);

            UIKit.Place(UIKit.Label("TitreMusique", page, "MUSIQUE", font, 34, Color.white, 2).rectTransform,
                anchor, new Vector2(0, -90), new Vector2(600, 44));
            var music = UIKit.MakeSlider("VolumeMusique", page, rounded, anchor, new Vector2(0, -150), new Vector2(620, 44));
            // SetValueWithoutNotify loads the stored volume without firing the listener, so
            // building the page does not write the value back.
            music.SetValueWithoutNotify(GameSettings.MusicVolume);
            music.onValueChanged.AddListener(value => GameSettings.MusicVolume = value);

            UIKit.Place(UIKit.Label("TitreVolume", page, "VOLUME GÉNÉRAL", font, 34, Color.white, 2).rectTransform,
                anchor, new Vector2(0, -250), new Vector2(600, 44));
            var master = UIKit.MakeSlider("VolumeGeneral", page, rounded, anchor, new Vector2(0, -310), new Vector2(620, 44));
            master.SetValueWithoutNotify(GameSettings.MasterVolume);
            master.onValueChanged.AddListener(value => GameSettings.MasterVolume = value);

            var screen = UIKit.MakeButton("BoutonPleinEcran", page, "", font, 32, UIKit.Red, rounded,
                anchor, new Vector2(0, -440), new Vector2(560, 80));
            // The button is created with empty text; Refresh later sets the label from
            // Screen.fullScreen.
            fullscreenLabel = screen.GetComponentInChildren<Text>();
            screen.onClick.AddListener(() =>
            {
                GameSettings.Fullscreen = !GameSettings.Fullscreen;
                // The label uses the negation of the Screen.fullScreen value read at the click, so
                // it shows the opposite of that reported mode; the next Refresh recomputes it from
                // Screen.fullScreen directly.
                fullscreenLabel.text = FullscreenText(!Screen.fullScreen);
            });
            UIKit.MakeButton("BoutonPiecesTest", page, "+500 PIÈCES (TEST)", font, 28, UIKit.Grey, rounded,
                    anchor, new Vector2(0, -560), new Vector2(560, 70))
                .onClick.AddListener(PlayerProfile.AddTestCoins);
            UIKit.MakeButton("BoutonTitre", page, "RETOUR À L'ÉCRAN TITRE", font, 28, UIKit.Navy, rounded,
                    anchor, new Vector2(0, -660), new Vector2(560, 70))
                .onClick.AddListener(() => SceneManager.LoadScene(titleScene));
            // Statut du compte en ligne.
            accountText = UIKit.Label("Compte", page, "", font, 26, new Color(1, 1, 1, 0.6f));
            UIKit.Place(accountText.rectTransform, anchor, new Vector2(0, -760), new Vector2(700, 40));

            return page.gameObject;
        }

        /// <summary>
        /// Horizontal row whose layout only positions the children: it does not resize them, so
        /// each holder or card keeps the sizeDelta its builder gives it.
        /// </summary>
        RectTransform Row(string name, Transform parent, float spacing)
        {
            var row = UIKit.Rect(name, parent);
            UIKit.Stretch(row);
            var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = layout.childControlHeight = false;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            return row;
        }

        // --- Navigation et affichages ------------------------------------------

        void Show(Page target)
        {
            // Only toggles active states; no object is created here except through Refresh.
            page = target;
            // Play and Locker share the side panel and hide the main panel; all other pages do the
            // reverse.
            bool home = page == Page.Play || page == Page.Locker;
            mainPanel.SetActive(!home);
            sidePanel.SetActive(home);
            playContent.gameObject.SetActive(page == Page.Play);
            lockerRows.gameObject.SetActive(page == Page.Locker);
            playButtons.SetActive(page == Page.Play);   // LANCER n'apparaît que sur l'accueil
            shopPage.SetActive(page == Page.Shop);
            passPage.SetActive(page == Page.Pass);
            settingsPage.SetActive(page == Page.Settings);
            for (int i = 0; i < tabs.Length; i++)
                tabs[i].color = tabs[i] == TabOf(page) ? UIKit.Yellow : UIKit.Navy;
            // Rebuilds the page that just became visible, so switching pages always shows fresh
            // data.
            Refresh();
        }

        /// <summary>
        /// Updates the shared labels and preview, then rebuilds only the content of the current
        /// page; Pass and Settings have no rebuilt content. Also called by the profile and cloud
        /// status events and by Update when the shop day changes.
        /// </summary>
        void Refresh()
        {
            coinsText.text = PlayerProfile.Coins + " PIÈCES";
            fullscreenLabel.text = FullscreenText(Screen.fullScreen);
            accountText.text = CloudProfile.StatusText;
            // Keeps the preview model in the equipped cosmetics on every refresh, whichever page
            // is open.
            Cosmetics.ApplyEquipped(previewModel);

            if (page == Page.Play)
            {
                Clear(playContent);
                BuildProfile();
                return;
            }

            if (page == Page.Shop)
            {
                // Recorded before rebuilding so Update's day check matches again and does not
                // trigger another refresh.
                shownDay = DailyShop.Day;
                Clear(skinRow);
                // The colour strip lists every skin, owned or not, with 84 unit swatches; locker
                // swatches are 80.
                foreach (var item in Cosmetics.Skins) BuildSwatch(skinRow, item, 84);
                Clear(dailyRow);
                foreach (var item in DailyShop.Today()) BuildDailyCard(item);
            }
            else if (page == Page.Locker)
            {
                Clear(lockerRows);
                // Sections are 240 units apart, at -55, -295 and -535; each row sits 105 below its
                // title, e.g. the skin row at -160.
                BuildLockerSection(CosmeticType.Skin, "PERSONNAGE", -55);
                BuildLockerSection(CosmeticType.CartPaint, "CADDIE", -295);
                BuildLockerSection(CosmeticType.Cloud, "NUAGE DE CHOC", -535);
                UIKit.Place(UIKit.Label("Aide", lockerRows,
                        "Clique sur un objet pour l'équiper. La boutique en propose de nouveaux chaque jour.",
                        font, 22, new Color(1, 1, 1, 0.6f)).rectTransform,
                    new Vector2(0.5f, 0), new Vector2(0, 40), new Vector2(880, 30));
            }
        }

        Image TabOf(Page target) =>
            target switch { Page.Shop => tabs[0], Page.Locker => tabs[1], Page.Pass => tabs[2], _ => null };

        void BuildProfile()
        {
            var anchor = new Vector2(0.5f, 1);
            PlayerProfile.LevelProgress(out int level, out int progress);
            // XP needed to finish the current level, used as the bar's denominator and in its
            // "progress / needed XP" label.
            int needed = PlayerProfile.XpForLevel(level);

            UIKit.Place(UIKit.Label("Pseudo", playContent, CloudProfile.DisplayName, font, 40,
                    new Color(1, 1, 1, 0.8f), 2).rectTransform,
                anchor, new Vector2(0, -55), new Vector2(860, 50));
            UIKit.Place(UIKit.Label("Niveau", playContent, "NIVEAU " + level, font, 84, UIKit.Yellow, 5).rectTransform,
                anchor, new Vector2(0, -135), new Vector2(860, 100));

            var xpBar = UIKit.Panel("BarreXp", playContent, rounded, new Color(0, 0, 0, 0.45f));
            UIKit.Place(xpBar, anchor, new Vector2(0, -235), new Vector2(780, 50));
            var fill = UIKit.Panel("Remplissage", xpBar, rounded, UIKit.Green);
            fill.anchorMin = Vector2.zero;
            // The fill's right anchor is the progress fraction with a floor of 0.05, so a fresh
            // level still shows a sliver; e.g. 30 of 200 XP gives 0.15 and 0 XP gives 0.05.
            fill.anchorMax = new Vector2(Mathf.Max(progress / (float)needed, 0.05f), 1);
            fill.offsetMin = new Vector2(5, 5);
            fill.offsetMax = new Vector2(-5, -5);
            UIKit.Stretch(UIKit.Label("Texte", xpBar, progress + " / " + needed + " XP", font, 26,
                Color.white, 2).rectTransform);

            int played = PlayerProfile.MatchesPlayed;
            // Rounded win percentage, e.g. 7 wins in 12 matches gives 58.3, shown as "58 %"; with
            // no match played a dash is shown instead of dividing by zero.
            string winRate = played > 0 ? Mathf.RoundToInt(100f * PlayerProfile.Wins / played) + " %" : "—";
            // A best rank of 0 means no ranking yet and shows a dash; 1 becomes "1er" and any
            // other rank gets an "e" suffix, e.g. 3 gives "3e".
            string bestRank = PlayerProfile.BestRank == 0 ? "—"
                : PlayerProfile.BestRank == 1 ? "1er" : PlayerProfile.BestRank + "e";
            Stat(0, 0, played.ToString(), "PARTIES JOUÉES");
            Stat(1, 0, PlayerProfile.Wins.ToString(), "VICTOIRES");
            Stat(0, 1, PlayerProfile.Podiums.ToString(), "PODIUMS");
            Stat(1, 1, winRate, "TAUX DE VICTOIRE");
            Stat(0, 2, bestRank, "MEILLEUR CLASSEMENT");
            Stat(1, 2, PlayerProfile.CoinsEarned.ToString(), "PIÈCES GAGNÉES");
        }

        void Stat(int column, int line, string value, string label)
        {
            var card = UIKit.Panel("Stat_" + label, playContent, rounded, CardColor);
            UIKit.Place(card, new Vector2(0.5f, 1), new Vector2(column == 0 ? -205 : 205, -370 - line * 160),
                new Vector2(390, 140));
            UIKit.Place(UIKit.Label("Valeur", card, value, font, 56, Color.white, 3).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, 20), new Vector2(370, 66));
            UIKit.Place(UIKit.Label("Nom", card, label, font, 22, new Color(1, 1, 1, 0.75f)).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, -42), new Vector2(370, 28));
        }

        void BuildLockerSection(CosmeticType type, string title, float y)
        {
            var anchor = new Vector2(0.5f, 1);
            UIKit.Place(UIKit.Label("Titre" + type, lockerRows, title, font, 34, UIKit.Yellow, 2).rectTransform,
                anchor, new Vector2(0, y), new Vector2(860, 44));
            var row = Row("Rangee" + type, lockerRows, 12);
            UIKit.Place(row, anchor, new Vector2(0, y - 105), new Vector2(880, 130));
            foreach (var item in Cosmetics.OfType(type))
                if (PlayerProfile.IsOwned(item.id)) BuildSwatch(row, item, 80);
        }

        void BuildSwatch(Transform parent, CosmeticItem item, float size)
        {
            bool owned = PlayerProfile.IsOwned(item.id);
            bool equipped = PlayerProfile.IsEquipped(item);

            var holder = UIKit.Rect("Pastille_" + item.id, parent);
            // The holder adds 16 units of width and 34 of height for the name or price label under
            // the colour, e.g. size 84 gives 100 × 118.
            holder.sizeDelta = new Vector2(size + 16, size + 34);

            var color = UIKit.Panel("Couleur", holder, rounded, item.color);
            // Offsetting by half the size from a top anchor puts the colour square flush with the
            // holder's top edge.
            UIKit.Place(color, new Vector2(0.5f, 1), new Vector2(0, -size * 0.5f), new Vector2(size, size));
            if (equipped)
            {
                var outline = color.gameObject.AddComponent<Outline>();
                outline.effectColor = UIKit.Yellow;
                outline.effectDistance = new Vector2(5, 5);
            }
            var button = color.gameObject.AddComponent<Button>();
            button.targetGraphic = color.GetComponent<Image>();
            // Click goes through Choose, which checks ownership at click time, not when the swatch
            // was built.
            button.onClick.AddListener(() => Choose(item));
            color.gameObject.AddComponent<MenuButton>();

            // Label priority: "ÉQUIPÉ" if equipped, else the name if owned, else the price, which
            // is drawn in yellow.
            string state = equipped ? "ÉQUIPÉ" : owned ? item.displayName : item.price.ToString();
            UIKit.Place(UIKit.Label("Etat", holder, state, font, 19,
                        owned ? Color.white : UIKit.Yellow).rectTransform,
                new Vector2(0.5f, 0), new Vector2(0, 12), new Vector2(size + 40, 24));
        }

        void BuildDailyCard(CosmeticItem item)
        {
            bool owned = PlayerProfile.IsOwned(item.id);
            var anchor = new Vector2(0.5f, 1);

            var card = UIKit.Panel("Objet_" + item.id, dailyRow, rounded, CardColor);
            card.sizeDelta = new Vector2(395, 540);
            UIKit.Place(UIKit.Label("Type", card, Cosmetics.TypeLabel(item.type), font, 24,
                    new Color(1, 1, 1, 0.75f)).rectTransform,
                anchor, new Vector2(0, -42), new Vector2(380, 30));

            var swatch = UIKit.Panel("Apercu", card, rounded, item.color);
            UIKit.Place(swatch, anchor, new Vector2(0, -195), new Vector2(220, 220));

            UIKit.Place(UIKit.Label("Nom", card, item.displayName.ToUpperInvariant(), font, 38, Color.white, 2)
                .rectTransform, anchor, new Vector2(0, -350), new Vector2(380, 50));

            var button = UIKit.MakeButton("Action", card,
                owned ? "POSSÉDÉ" : item.price.ToString() + " PIÈCES", font, 30,
                owned ? UIKit.Grey : UIKit.Yellow, rounded, new Vector2(0.5f, 0), new Vector2(0, 70), new Vector2(300, 80));
            // Owned cards are disabled, so Choose is only reached from a daily card for an item
            // not yet bought, which leads to the purchase prompt.
            button.interactable = !owned;
            button.onClick.AddListener(() => Choose(item));
        }

        /// <summary>Possédé → équiper. Sinon, demande de confirmation d'achat.</summary>
        void Choose(CosmeticItem item)
        {
            if (PlayerProfile.IsOwned(item.id)) PlayerProfile.Equip(item);
            else AskToBuy(item);
        }

        void AskToBuy(CosmeticItem item)
        {
            // Any previous overlay is removed first so only one popup exists at a time.
            ClosePopup();
            var overlay = UIKit.Rect("Confirmation", canvas);
            UIKit.Stretch(overlay);
            // The full-screen dark overlay image also takes the clicks meant for the lobby
            // underneath.
            overlay.gameObject.AddComponent<Image>().color = new Color(0, 0, 0.05f, 0.7f);
            popup = overlay.gameObject;

            var anchor = new Vector2(0.5f, 0.5f);
            var box = UIKit.Panel("Boite", overlay, rounded, new Color(0.05f, 0.1f, 0.32f, 1));
            UIKit.Place(box, anchor, Vector2.zero, new Vector2(860, 420));

            // Positive when coins are short, e.g. price 800 with 650 coins gives 150 missing; with
            // exactly enough coins, missing is 0 and the item is affordable.
            int missing = item.price - PlayerProfile.Coins;
            bool affordable = missing <= 0;
            UIKit.Place(UIKit.Label("Titre", box,
                        affordable ? $"ACHETER « {item.displayName.ToUpperInvariant()} » ?" : "PAS ASSEZ DE PIÈCES",
                        font, 46, UIKit.Yellow, 3).rectTransform,
                anchor, new Vector2(0, 120), new Vector2(820, 60));
            string detail = affordable
                ? $"{Cosmetics.TypeLabel(item.type)} — {item.price} PIÈCES"
                : $"Il te manque {missing} pièces.";
            UIKit.Place(UIKit.Label("Detail", box, detail, font, 32, Color.white, 2).rectTransform,
                anchor, new Vector2(0, 35), new Vector2(820, 44));

            if (affordable)
                UIKit.MakeButton("Acheter", box, "ACHETER", font, 36, UIKit.Green, rounded,
                        anchor, new Vector2(-190, -110), new Vector2(330, 90))
                    .onClick.AddListener(() => Buy(item));
            // When the item is not affordable, the buy button is omitted and this button is
            // centred and labelled OK.
            UIKit.MakeButton("Annuler", box, affordable ? "ANNULER" : "OK", font, 36, UIKit.Red, rounded,
                    anchor, new Vector2(affordable ? 190 : 0, -110), new Vector2(330, 90))
                .onClick.AddListener(ClosePopup);
        }

        /// <summary>
        /// Replaces the confirmation with a message that has no close button while the purchase
        /// runs, so it cannot be dismissed during the await; a non-null error string means the
        /// purchase failed.
        /// </summary>
        async void Buy(CosmeticItem item)
        {
            ShowMessage("ACHAT EN COURS...", "", false);
            string error = await PlayerProfile.BuyAsync(item);
            // Unity's overloaded equality treats a destroyed component as null, e.g. when a scene
            // was loaded during the await.
            if (this == null) return;                     // l'écran a changé entre-temps

            if (error != null) { ShowMessage("ACHAT IMPOSSIBLE", error, true); return; }
            ClosePopup();
            // The bought item is equipped straight away after the popup is closed.
            PlayerProfile.Equip(item);
        }

        void ShowMessage(string title, string detail, bool closable)
        {
            ClosePopup();
            var overlay = UIKit.Rect("Message", canvas);
            UIKit.Stretch(overlay);
            overlay.gameObject.AddComponent<Image>().color = new Color(0, 0, 0.05f, 0.7f);
            popup = overlay.gameObject;

            var anchor = new Vector2(0.5f, 0.5f);
            var box = UIKit.Panel("Boite", overlay, rounded, new Color(0.05f, 0.1f, 0.32f, 1));
            UIKit.Place(box, anchor, Vector2.zero, new Vector2(860, 420));
            UIKit.Place(UIKit.Label("Titre", box, title, font, 46, UIKit.Yellow, 3).rectTransform,
                anchor, new Vector2(0, closable ? 120 : 0), new Vector2(820, 60));
            UIKit.Place(UIKit.Label("Detail", box, detail, font, 30, Color.white, 2).rectTransform,
                anchor, new Vector2(0, 35), new Vector2(820, 44));

            if (closable)
                UIKit.MakeButton("Fermer", box, "OK", font, 36, UIKit.Red, rounded, anchor,
                        new Vector2(0, -110), new Vector2(330, 90))
                    .onClick.AddListener(ClosePopup);
        }

        void ClosePopup()
        {
            // Destroy is deferred, but the field is cleared at once so a later call does not
            // target the same overlay.
            if (popup != null) Destroy(popup);
            popup = null;
        }

        /// <summary>Vide le conteneur de l'écran précédent.</summary>
        static void Clear(RectTransform container)
        {
            // Walks children from last to first; each child is hidden immediately and then
            // destroyed.
            for (int i = container.childCount - 1; i >= 0; i--)
            {
                var child = container.GetChild(i).gameObject;
                child.SetActive(false);                 // effacé immédiatement, Destroy ensuite
                Destroy(child);
            }
        }

        /// <summary>
        /// e.g. true gives "PLEIN ÉCRAN : OUI".
        /// </summary>
        static string FullscreenText(bool on) => "PLEIN ÉCRAN : " + (on ? "OUI" : "NON");
    }
}
