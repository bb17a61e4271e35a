// Typed commands in place of mouse, keyboard and screen: screen, click, type, slide, press, hold,
// release, wait and quit. Tests run the same commands, in game time rather than paced to the clock.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityStandIn;

namespace Example
{
    /// <summary>
    /// Holds the writer that every reply goes to and the button last clicked, which persists
    /// between commands; paced decides whether Wait sleeps so that frames keep step with the wall
    /// clock.
    /// </summary>
    public sealed class Commands
    {
        readonly TextWriter output;
        readonly bool paced;
        Button hovered;   // the button under the pointer since the last click

        public Commands(TextWriter output, bool paced)
        {
            this.output = output;
            this.paced = paced;
        }

        /// <summary>Runs one command line; false once the player has ended or on quit.</summary>
        public bool Execute(string line)
        {
            // Splits only at the first space, so the command word stands alone and the rest keeps
            // its inner spaces: "type Nom bonjour toi" gives rest "Nom bonjour toi". A blank line
            // gives no parts and only reports whether the player still runs.
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return !Host.HasQuit;
            string rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "screen": Screen(); break;
                case "click": Click(rest); break;
                case "type": Type(rest); break;
                case "slide": Slide(rest); break;
                case "press":
                    // The key is held for one frame time, and Wait always runs at least one frame,
                    // so the game sees the key down in at least one frame before the release.
                    Keyboard.current.Press(rest);
                    Wait(Host.FrameTime);
                    Keyboard.current.Release(rest);
                    break;
                case "hold": Keyboard.current.Press(rest); break;
                case "release": Keyboard.current.Release(rest); break;
                // The number is read in the invariant culture, so "0.5" means half a second on any
                // locale; text that is not a number throws out of Execute.
                case "wait": Wait(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "quit": return false;
                default: output.WriteLine("? commande inconnue : " + parts[0]); break;
            }
            return !Host.HasQuit;
        }

        public void Wait(float seconds)
        {
            // Seconds become whole frames, with a minimum of one: with a frame time of 0.02, "wait
            // 0.1" runs 5 frames and "wait 0" still runs 1.
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / Host.FrameTime));
            var clock = Stopwatch.StartNew();
            for (int i = 1; i <= frames && !Host.HasQuit; i++)
            {
                Host.Frame();
                if (!paced) continue;
                // Frame i should end i frame times after the start, and ahead is how many
                // milliseconds early it is; a loop running late does not sleep until it is back on
                // schedule. Unpaced runs play the frames back to back in game time.
                int ahead = (int)(i * Host.FrameTime * 1000 - clock.ElapsedMilliseconds);
                if (ahead > 0) Thread.Sleep(ahead);
            }
        }

        /// <summary>
        /// Recurses up the parents, so the root's name comes first and the names are joined with
        /// slashes.
        /// </summary>
        static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        // Shown: active, under an enabled canvas, not hidden by a transparent canvas group.
        static bool Shows(Graphic graphic)
        {
            // After the early rejections, the walk up the parents also requires at least one
            // Canvas on the graphic or above it; a graphic outside any canvas counts as hidden.
            if (!graphic.isActiveAndEnabled || graphic.color.a <= 0f) return false;
            bool canvas = false;
            for (var t = graphic.transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.alpha <= 0f) return false;
                var c = t.GetComponent<Canvas>();
                if (c != null && !c.enabled) return false;
                canvas |= c != null;
            }
            return canvas;
        }

        void Screen()
        {
            output.WriteLine("=== " + SceneManager.GetActiveScene().name);
            foreach (var text in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
            {
                if (!Shows(text) || string.IsNullOrEmpty(text.text)) continue;
                // A text is marked as a button caption only when its direct parent carries the
                // Button.
                var button = text.transform.parent == null ? null : text.transform.parent.GetComponent<Button>();
                // Line breaks become " / " so that each text stays on one output line.
                output.WriteLine(PathOf(text.transform) + (button != null ? " [bouton]" : "") + " : " + text.text.Replace("\n", " / "));
            }
            foreach (var body in UnityEngine.Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                // Only bodies at the hierarchy root are listed; bodies nested under another object
                // are skipped.
                if (body.transform.parent == null) output.WriteLine("corps " + body.name + " " + body.transform.position);
            }
            foreach (var source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (source.isPlaying && source.clip != null)
                    output.WriteLine("son " + source.clip.name + " " + source.volume.ToString("0.00", CultureInfo.InvariantCulture));
            }
            output.WriteLine("volume général " + AudioListener.volume.ToString("0.00", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Matches the object's own name or the tail of its path, so "Menu/BoutonJouer" picks that
        /// button under Menu. The leading slash keeps "Jouer" from matching "BoutonJouer".
        /// </summary>
        static bool Named(Component c, string name) => c.name == name || PathOf(c.transform).EndsWith("/" + name);

        void Click(string name)
        {
            // Candidates are interactable buttons with at least one shown graphic on them or below
            // them. A name matches the object, any child text, or the legend after an icon, and
            // the last match in the list wins.
            var button = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .Where(b => b.interactable && b.GetComponentsInChildren<Graphic>().Any(Shows))
                .LastOrDefault(b => Named(b, name) || b.GetComponentsInChildren<Text>().Any(t => t.text == name) || Legend(b) == name);
            if (button == null)
            {
                output.WriteLine("? aucun bouton : " + name);
                return;
            }
            var pointer = new PointerEventData(EventSystem.current);
            // The pointer leaves the button it last clicked.
            if (hovered != null && hovered != button)
            {
                foreach (var handler in hovered.GetComponents<IPointerExitHandler>()) handler.OnPointerExit(pointer);
            }
            hovered = button;
            // Enter, down and up are sent in that order before onClick, but only to components on
            // the button itself. Clicking the same button again sends enter again with no exit
            // first.
            foreach (var handler in button.GetComponents<IPointerEnterHandler>()) handler.OnPointerEnter(pointer);
            foreach (var handler in button.GetComponents<IPointerDownHandler>()) handler.OnPointerDown(pointer);
            foreach (var handler in button.GetComponents<IPointerUpHandler>()) handler.OnPointerUp(pointer);
            button.onClick.Invoke();
        }

        // A button without a caption (an icon) is named by the legend that follows it.
        static string Legend(Button b)
        {
            var parent = b.transform.parent;
            // A button counts as an icon only when none of its child texts has content; a button
            // with a caption gets no legend.
            if (parent == null || b.GetComponentsInChildren<Text>().Any(t => t.text != "")) return null;
            // The legend is the next sibling: for a button at index 2 of 5 children, index 3 is
            // read. If that sibling has no Text, or there is no next sibling, the result is null.
            int next = Enumerable.Range(0, parent.childCount).First(i => parent.GetChild(i) == b.transform) + 1;
            return next < parent.childCount ? parent.GetChild(next).GetComponent<Text>()?.text : null;
        }

        static T Find<T>(string name) where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).LastOrDefault(c => Named(c, name));

        void Type(string rest)
        {
            // Only the first space separates the field name from the text, so the text may hold
            // spaces; with no text, nothing is appended.
            var parts = rest.Split(' ', 2);
            var field = Find<InputField>(parts[0]);
            if (field == null)
            {
                output.WriteLine("? aucun champ : " + parts[0]);
                return;
            }
            foreach (char c in parts.Length > 1 ? parts[1] : "") field.Append(c);
        }

        void Slide(string rest)
        {
            // The value is the second token, and any later tokens are ignored. A missing value is
            // reported as "aucun curseur" even when the slider exists, and a value that is not a
            // number throws.
            var parts = rest.Split(' ');
            var slider = Find<Slider>(parts[0]);
            if (slider == null || parts.Length < 2)
            {
                output.WriteLine("? aucun curseur : " + parts[0]);
                return;
            }
            slider.value = float.Parse(parts[1], CultureInfo.InvariantCulture);
        }
    }
}
