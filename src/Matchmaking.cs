using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CaddiesBattle
{
    /// <summary>
    /// Écran de recherche de partie, inspiré d'Agar.io : 8 places à remplir avec son nom, interface
    /// toujours posée, sans navigation masquée. La recherche joue une mise en scène, puis lance
    /// l'arène : l'écran disparaît dès que la scène est prête.
    /// </summary>
    public class Matchmaking : MonoBehaviour
    {
        private const int Slots = 8;

        public static void Search(string gameScene)
        {
            Matchmaking matchmaking = new GameObject("RechercheDePartie").AddComponent<Matchmaking>();
            matchmaking.StartCoroutine(matchmaking.Run(gameScene));
        }

        /// <summary>
        /// The screen is built before the search starts so that Fill finds the slots and the
        /// counter.
        /// </summary>
        private IEnumerator Run(string gameScene)
        {
            BuildScreen();
            MusicPlayer.Play(MusicTrack.Matchmaking);
            yield return FindPlayers();

            // From here on Update stops rewriting the status and the timer, so the found message
            // stays shown.
            found = true;
            // Cancel is disabled so that the screen cannot be destroyed while the scene is
            // loading.
            cancel.interactable = false;
            status.text = "PARTIE TROUVÉE !";

            // On laisse le temps d'admirer le complet.
            yield return new WaitForSecondsRealtime(1.2f);
            SceneLoader.Load(gameScene);
        }

        private IEnumerator FindPlayers()
        {
            // Slot 0 always belongs to the local player, with the colour of the equipped skin.
            Fill(0, PlayerProfile.EquippedSkin.color);

            // Les adversaires arrivent un par un, comme dans un vrai lobby qui s'anime.
            for (int i = 1; i < Slots; i++)
            {
                // Each arrival takes 0.6 to 2.2 seconds, so the seven opponents fill in roughly 4
                // to 15 seconds.
                yield return new WaitForSecondsRealtime(Random.Range(0.6f, 2.2f));
                Fill(i, Cosmetics.Skins[Random.Range(0, Cosmetics.Skins.Length)].color);
            }
        }

        /// <summary>
        /// Index must lie between 0 and Slots - 1; the enlarged scale is shrunk back to 1 by
        /// Update.
        /// </summary>
        private void Fill(int index, Color color)
        {
            slots[index].color = color;
            slots[index].rectTransform.localScale = Vector3.one * 1.5f;
            // The counter assumes slots fill in order, so filling slot 3 shows "4 / 8 JOUEURS".
            counter.text = (index + 1) + " / " + Slots + " JOUEURS";
        }

        /// <summary>
        /// Destroying the object also stops the running coroutines, so the scene never loads after
        /// a cancel.
        /// </summary>
        private void Cancel()
        {
            MusicPlayer.Play(MusicTrack.Menu);
            Destroy(gameObject);
        }

        private Font font;
        private Sprite rounded;
        private CanvasGroup group;
        private Text status;
        private Text counter;
        private Text timer;
        private Button cancel;
        private Image[] slots;
        private float elapsed;
        private bool found;

        private void Update()
        {
            // Update can run before BuildScreen, while group is still unset.
            if (group == null) return;

            // At 5 per second the fade-in from zero takes 0.2 seconds.
            group.alpha = Mathf.MoveTowards(group.alpha, 1f, Time.unscaledDeltaTime * 5f);
            foreach (Image slot in slots)
                slot.rectTransform.localScale = Vector3.Lerp(slot.rectTransform.localScale, Vector3.one, Time.unscaledDeltaTime * 10f);

            if (found) return;
            elapsed += Time.unscaledDeltaTime;
            // The dots cycle through one, two and three, changing every third of a second.
            status.text = "RECHERCHE DE JOUEURS" + new string('.', 1 + (int)(elapsed * 3f) % 3);
            // For example, 75 seconds elapsed gives "01:15".
            timer.text = string.Format("{0:00}:{1:00}", (int)elapsed / 60, (int)elapsed % 60);
        }

        private void BuildScreen()
        {
            // Une overlay plein écran : rien d'autre dans le jeu n'y est visible, donc plus de
            // navigation qui traîne, et tout le menu principal reste derrière.
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this screen above the other overlays.
            canvas.sortingOrder = 900;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();

            group = gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;

            font = UIKit.DefaultFont;
            rounded = UIKit.RoundedSprite;
            Vector2 middle = new Vector2(0.5f, 0.5f);

            RectTransform veil = UIKit.Rect("Voile", transform);
            UIKit.Stretch(veil);
            veil.gameObject.AddComponent<Image>().color = new Color(0.02f, 0.05f, 0.2f, 0.9f);

            status = UIKit.Label("Etat", transform, "RECHERCHE DE JOUEURS", font, 84, UIKit.Yellow, 5f);
            UIKit.Place(status.rectTransform, middle, new Vector2(0f, 240f), new Vector2(1700f, 120f));

            // Les 8 places, qui se rempliront une à une sous le regard du joueur.
            slots = new Image[Slots];
            for (int i = 0; i < Slots; i++)
            {
                RectTransform slot = UIKit.Panel("Place" + (i + 1), transform, rounded, new Color(1f, 1f, 1f, 0.15f));
                // The slots are centred on zero and 136 units apart, so slot 0 sits at -476 and
                // slot 7 at 476.
                float x = (i - (Slots - 1) / 2f) * 136f;
                UIKit.Place(slot, middle, new Vector2(x, 40f), new Vector2(110f, 110f));
                slots[i] = slot.GetComponent<Image>();
            }

            // La sienne est déjà remplie, et il est identifié.
            UIKit.Stretch(UIKit.Label("Toi", slots[0].transform, "TOI", font, 30, Color.white, 2f).rectTransform);

            counter = UIKit.Label("Compteur", transform, "", font, 48, Color.white, 3f);
            UIKit.Place(counter.rectTransform, middle, new Vector2(0f, -100f), new Vector2(900f, 60f));

            timer = UIKit.Label("Temps", transform, "00:00", font, 34, new Color(1f, 1f, 1f, 0.7f), 0f);
            UIKit.Place(timer.rectTransform, middle, new Vector2(0f, -165f), new Vector2(300f, 44f));

            cancel = UIKit.MakeButton("BoutonAnnuler", transform, "ANNULER", font, 40, UIKit.Red, rounded, new Vector2(0.5f, 0f), new Vector2(0f, 150f), new Vector2(360f, 90f));
            cancel.onClick.AddListener(Cancel);
        }
    }
}
