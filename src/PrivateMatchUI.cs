/*
 * Builds a private-match overlay under a given canvas: a dimmed full-screen backdrop and a central
 * box whose children are swapped for each screen (menu, join form, room, busy, error). Open wires
 * the component and shows the room straight away if a network session already exists, otherwise
 * the menu. Button handlers run async NetSession calls behind a busy screen, then route the
 * returned string to the error screen, or to the room when it is null. While the room is shown,
 * Update refreshes the player count every frame and drops back to the menu once the session
 * closes.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace CaddiesBattle
{
    /// <summary>
    /// L'écran de partie privée : créer une partie et donner son code, ou en rejoindre une avec le
    /// code d'un ami. Les places encore libres au lancement sont prises par des bots.
    /// </summary>
    public class PrivateMatchUI : MonoBehaviour
    {
        /// <summary>
        /// Every element is anchored at the box centre, so each position is a pixel offset from the
        /// middle of the box.
        /// </summary>
        private static readonly Vector2 Middle = new Vector2(0.5f, 0.5f);

        private Font font;
        private Sprite rounded;
        private string arenaScene;
        private RectTransform box;
        private Text playersText;
        /// <summary>
        /// Set only at the end of ShowRoom and cleared by every Clear, so Update reads playersText
        /// only while the room screen exists.
        /// </summary>
        private bool inRoom;

        public static void Open(Transform canvas, Font font, Sprite rounded, string arenaScene)
        {
            RectTransform root = UIKit.Rect("PartiePrivee", canvas);
            UIKit.Stretch(root);
            root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0.05f, 0.75f);

            PrivateMatchUI ui = root.gameObject.AddComponent<PrivateMatchUI>();
            ui.font = font;
            ui.rounded = rounded;
            ui.arenaScene = arenaScene;

            ui.box = UIKit.Panel("Boite", root, rounded, new Color(0.05f, 0.1f, 0.32f, 1f));
            UIKit.Place(ui.box, Middle, Vector2.zero, new Vector2(980f, 640f));

            // Si un salon est déjà ouvert (retour au menu), on y retombe directement.
            if (NetSession.InSession) ui.ShowRoom();
            else ui.ShowMenu();
        }

        private void Update()
        {
            if (!inRoom) return;

            // Checked before the count refresh, so a session closed by the match launch or a lost
            // connection returns to the menu on the next frame.
            if (!NetSession.InSession)
            {
                // La session s'est refermée (lancement, ou connexion perdue).
                ShowMenu();
                return;
            }

            playersText.text = "JOUEURS : " + NetSession.PlayerCount + " / " + NetSession.MaxPlayers;
        }

        /// <summary>Efface l'écran courant pour afficher le suivant.</summary>
        private void Clear()
        {
            inRoom = false;
            // Clearing inRoom first keeps Update off the old playersText. Destroy only takes
            // effect at the end of the frame, so the old widgets coexist with the new ones for
            // that frame.
            for (int i = box.childCount - 1; i >= 0; i--) Destroy(box.GetChild(i).gameObject);
        }

        private void ShowMenu()
        {
            Clear();
            Title("PARTIE PRIVÉE", 200f);
            Line("Joue avec tes amis : crée une partie et donne-leur le code.", 110f);

            AddButton("CRÉER UNE PARTIE", UIKit.Red, new Vector2(0f, 10f), new Vector2(620f, 100f), () => Create());
            AddButton("REJOINDRE AVEC UN CODE", UIKit.Yellow, new Vector2(0f, -110f), new Vector2(620f, 100f), ShowJoin);
            AddButton("FERMER", UIKit.Navy, new Vector2(0f, -235f), new Vector2(320f, 76f), Close);
        }

        private void ShowJoin()
        {
            Clear();
            Title("REJOINDRE", 200f);
            Line("Tape le code donné par ton ami.", 110f);
            InputField input = CodeField(new Vector2(0f, 0f));
            // input.text is read when the button is clicked, not when the screen is built.
            AddButton("REJOINDRE", UIKit.Red, new Vector2(170f, -150f), new Vector2(360f, 96f), () => Join(input.text));
            AddButton("RETOUR", UIKit.Navy, new Vector2(-190f, -150f), new Vector2(300f, 96f), ShowMenu);
        }

        private void ShowRoom()
        {
            Clear();
            Title("SALON PRIVÉ", 230f);
            Line("Code à donner à tes amis :", 150f);

            Text code = UIKit.Label("Code", box, NetSession.Code, font, 130, UIKit.Yellow, 6f);
            UIKit.Place(code.rectTransform, Middle, new Vector2(0f, 50f), new Vector2(900f, 150f));

            playersText = UIKit.Label("Joueurs", box, "", font, 44, Color.white, 2f);
            UIKit.Place(playersText.rectTransform, Middle, new Vector2(0f, -60f), new Vector2(900f, 56f));
            inRoom = true;

            if (NetSession.IsHost)
            {
                Line("Les places libres seront prises par des bots.", -120f);
                // Only the host gets a start button; when the session then closes, Update sends
                // everyone back to the menu.
                AddButton("DÉMARRER", UIKit.Green, new Vector2(170f, -220f), new Vector2(360f, 100f), () => NetSession.StartMatch(arenaScene));
                AddButton("QUITTER", UIKit.Navy, new Vector2(-190f, -220f), new Vector2(300f, 100f), Leave);
            }
            else
            {
                Line("En attente du lancement par l'hôte...", -120f);
                AddButton("QUITTER", UIKit.Navy, new Vector2(0f, -220f), new Vector2(300f, 100f), Leave);
            }
        }

        private void ShowBusy(string message)
        {
            Clear();
            Title(message, 0f);
        }

        private void ShowError(string message)
        {
            Clear();
            Title("OUPS", 200f);
            Text details = Line(message, 40f);
            // Wrapping and a 220-pixel height let a long message span several lines instead of
            // running off the side.
            details.horizontalOverflow = HorizontalWrapMode.Wrap;
            details.rectTransform.sizeDelta = new Vector2(900f, 220f);
            AddButton("OK", UIKit.Red, new Vector2(0f, -220f), new Vector2(300f, 96f), ShowMenu);
        }

        private async void Create()
        {
            ShowBusy("CRÉATION...");
            await Finish(NetSession.CreatePrivate());
        }

        private async void Join(string code)
        {
            // A blank or whitespace-only code does nothing, and the join form stays up.
            if (string.IsNullOrWhiteSpace(code)) return;
            ShowBusy("CONNEXION...");
            await Finish(NetSession.Join(code));
        }

        private async Task Finish(Task<string> attempt)
        {
            // A null result means success; any other string is shown to the player as the failure
            // message.
            string error = await attempt;
            // Unity's overloaded equality makes this true once the component has been destroyed
            // during the await, for example by FERMER or a scene change. In that case no widgets
            // are built on a dead object.
            if (this == null) return;
            if (error != null) ShowError(error);
            else ShowRoom();
        }

        private async void Leave()
        {
            ShowBusy("DÉCONNEXION...");
            await NetSession.Leave();
            // Same destroyed-component check as in Finish, since the screen may be gone by the
            // time the disconnect completes.
            if (this != null) ShowMenu();
        }

        private void Close()
        {
            Destroy(gameObject);
        }

        private void Title(string text, float y)
        {
            Text label = UIKit.Label("Titre", box, text, font, 64, UIKit.Yellow, 4f);
            UIKit.Place(label.rectTransform, Middle, new Vector2(0f, y), new Vector2(920f, 80f));
        }

        private Text Line(string text, float y)
        {
            Text label = UIKit.Label("Texte", box, text, font, 30, new Color(1f, 1f, 1f, 0.85f), 0f);
            UIKit.Place(label.rectTransform, Middle, new Vector2(0f, y), new Vector2(920f, 40f));
            return label;
        }

        private void AddButton(string label, Color color, Vector2 position, Vector2 size, UnityEngine.Events.UnityAction onClick)
        {
            Button button = UIKit.MakeButton("Bouton", box, label, font, 38, color, rounded, Middle, position, size);
            button.onClick.AddListener(onClick);
        }

        private InputField CodeField(Vector2 position)
        {
            RectTransform field = UIKit.Panel("Code", box, rounded, Color.white);
            UIKit.Place(field, Middle, position, new Vector2(560f, 120f));

            Text text = UIKit.Label("Saisie", field, "", font, 72, UIKit.Navy, 0f);
            UIKit.Stretch(text.rectTransform);
            text.supportRichText = false;

            Text hint = UIKit.Label("Indice", field, "CODE", font, 72, new Color(0f, 0f, 0f, 0.25f), 0f);
            UIKit.Stretch(hint.rectTransform);

            InputField input = field.gameObject.AddComponent<InputField>();
            input.targetGraphic = field.GetComponent<Image>();
            input.textComponent = text;
            input.placeholder = hint;
            // Codes are capped at 10 alphanumeric characters, which also rules out spaces.
            input.characterLimit = 10;
            input.contentType = InputField.ContentType.Alphanumeric;
            // SetTextWithoutNotify uppercases without firing onValueChanged again, so the listener
            // does not loop; typing "ab12" shows "AB12".
            input.onValueChanged.AddListener(value => input.SetTextWithoutNotify(value.ToUpperInvariant()));
            // Focuses the field so the player can type immediately, without clicking it first.
            input.Select();
            input.ActivateInputField();
            return input;
        }
    }
}
