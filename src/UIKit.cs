/*
 * Builds the game's interface from code: a shared palette, sprites whose textures are generated
 * pixel by pixel on first read and then kept in static fields, and helpers that create and lay out
 * RectTransform objects. Panel, Label and MakeSlider create their objects through Rect. MakeButton
 * and MakeSlider combine Panel, Place, Stretch and Label into whole controls. Each generated
 * sprite is computed once and the same instance is handed to every later caller.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace CaddiesBattle
{
    // Fabrique d'interface partagée : charte (bleu marine + jaune) et helpers de
    // construction. Les éléments sont créés par code, sans assets graphiques.
    public static class UIKit
    {
        public static readonly Color Navy = new Color(0.06f, 0.12f, 0.35f);
        public static readonly Color Yellow = new Color(1f, 0.83f, 0.22f);
        public static readonly Color Red = new Color(0.9f, 0.2f, 0.2f);
        public static readonly Color Green = new Color(0.25f, 0.75f, 0.35f);
        public static readonly Color Grey = new Color(0.45f, 0.5f, 0.6f);

        /// <summary>
        /// Lazy caches: null until the matching property is first read, after which that one Sprite
        /// is returned.
        /// </summary>
        static Sprite roundedSprite;
        static Sprite gradientSprite;
        static Sprite gearSprite;

        // Police par défaut de Unity (Legacy Runtime) : disponible côté runtime sans asset.
        public static Font DefaultFont => Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        public static Sprite RoundedSprite
        {
            get
            {
                if (roundedSprite == null)
                {
                    // A 96-pixel texture with corner radius 36; the 40-pixel border on each side
                    // keeps the corners unstretched when Image.Type.Sliced scales the sprite,
                    // leaving a 16-pixel middle band to stretch.
                    roundedSprite = Sprite.Create(RoundedRectTexture(96, 36), new Rect(0, 0, 96, 96),
                        new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect, Vector4.one * 40);
                }
                return roundedSprite;
            }
        }

        public static Sprite GradientSprite
        {
            get
            {
                if (gradientSprite == null)
                    gradientSprite = Sprite.Create(GradientTexture(256), new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f));
                return gradientSprite;
            }
        }

        public static Texture2D RoundedRectTexture(int size, float radius)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float outer = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // How far the pixel centre lies beyond an inner square of half-size outer -
                    // radius; for size 96 and radius 36 that square has half-size 12.
                    var distance = new Vector2(Mathf.Abs(x + 0.5f - outer), Mathf.Abs(y + 0.5f - outer))
                     - Vector2.one * (outer - radius);
                    // Signed distance to the rounded edge, negative inside. Pixel (95, 48) gives
                    // distance (35.5, -11.5), so d = 35.5 - 36 = -0.5; corner pixel (95, 95) gives
                    // a magnitude of about 50.2, so d ≈ 14.2.
                    float d = Vector2.Max(distance, Vector2.zero).magnitude
                     + Mathf.Min(Mathf.Max(distance.x, distance.y), 0) - radius;
                    // The alpha ramp 0.5 - d is opaque for d ≤ -0.5 and transparent for d ≥ 0.5,
                    // which gives about one pixel of antialiasing. The two pixels above get alpha
                    // 1 and 0.
                    texture.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(0.5f - d)));
                }
            }
            texture.Apply();
            return texture;
        }

        // Dégradé radial : bleu clair au centre, bleu profond vers les bords.
        public static Texture2D GradientTexture(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var light = new Color(0.20f, 0.75f, 1.00f);
            var dark = new Color(0.04f, 0.22f, 0.75f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The normalised distance from the centre, scaled so that 0.7 maps to 1. A
                    // corner is about 0.707 away, so its value is about 1.01 and SmoothStep clamps
                    // it to the dark colour. An edge midpoint gives 0.714, which is about 0.80
                    // after SmoothStep.
                    float rings = Vector2.Distance(new Vector2(x, y) / size, new Vector2(0.5f, 0.5f)) / 0.7f;
                    texture.SetPixel(x, y, Color.Lerp(light, dark, Mathf.SmoothStep(0, 1, rings)));
                }
            }
            texture.Apply();
            return texture;
        }

        public static Sprite GearSprite
        {
            get
            {
                if (gearSprite == null)
                    gearSprite = Sprite.Create(GearTexture(128), new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
                return gearSprite;
            }
        }

        static Texture2D GearTexture(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            float mid = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    var offset = new Vector2(x + 0.5f - mid, y + 0.5f - mid);
                    float radius = offset.magnitude;
                    // cos(8θ) makes eight teeth around the circle; multiplying by 4 and adding 0.5
                    // before clamping flattens it into nearly square teeth.
                    float tooth = Mathf.Clamp01(Mathf.Cos(Mathf.Atan2(offset.y, offset.x) * 8) * 4 + 0.5f);
                    // The outer edge sits at 0.70·mid between teeth and 0.95·mid on them (44.8 and
                    // 60.8 pixels for size 128), fading to transparent over one pixel.
                    float body = Mathf.Clamp01(Mathf.Lerp(0.70f, 0.95f, tooth) * mid - radius);
                    // The second ramp is zero inside 0.3·mid (19.2 pixels for size 128), which
                    // cuts the central hole.
                    texture.SetPixel(x, y, new Color(1, 1, 1, body * Mathf.Clamp01(radius - 0.3f * mid)));
                }
            }
            texture.Apply();
            return texture;
        }

        public static void EnsureEventSystem()
        {
            // Returns when an EventSystem is already current, so repeated calls do not add another
            // while one is active.
            if (EventSystem.current != null)
                return;

            var go = new GameObject("EventSystem", typeof(EventSystem));
            // Hooks the Input System UI module to its default UI actions, so pointer and
            // navigation input reach the widgets.
            go.AddComponent<InputSystemUIInputModule>().AssignDefaultActions();
        }

        public static RectTransform Rect(string name, Transform parent)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // Passing false keeps the local values instead of compensating for the parent's
            // transform, which matters under a scaled canvas.
            rect.SetParent(parent, false);
            return rect;
        }

        public static void Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
        {
            // With one anchor point and a centred pivot, position is an offset from that point of
            // the parent, and size is absolute.
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        public static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Zero offsets with full anchors make the rect cover its parent exactly, at any parent
            // size.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        public static RectTransform Panel(string name, Transform parent, Sprite sprite, Color color)
        {
            var rect = Rect(name, parent);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            // Sliced uses the sprite's borders, so RoundedSprite panels keep their corner radius
            // at any size.
            image.type = Image.Type.Sliced;
            image.color = color;
            return rect;
        }

        public static Text Label(string name, Transform parent, string content, Font font, int size,
         Color color, float outline = 0)
        {
            var text = Rect(name, parent).gameObject.AddComponent<Text>();
            text.text = content;
            text.font = font;
            text.fontSize = size;
            text.fontStyle = FontStyle.Bold;
            text.color = color;
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            // A positive outline adds a navy Outline offset by (outline, -outline) and a
            // half-transparent black Shadow twice as far straight down.
            if (outline > 0)
            {
                var navy = text.gameObject.AddComponent<Outline>();
                navy.effectColor = Navy;
                navy.effectDistance = new Vector2(outline, -outline);
                var shadow = text.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0, 0, 0, 0.5f);
                shadow.effectDistance = new Vector2(0, -outline * 2);
            }
            return text;
        }

        public static Button MakeButton(string name, Transform parent, string text, Font font, int fontSize,
         Color color, Sprite sprite, Vector2 anchor, Vector2 position, Vector2 size)
        {
            var bg = Panel(name, parent, sprite, color);
            Place(bg, anchor, position, size);
            // Relief : ombre portée plus sombre que le bouton.
            var relief = bg.gameObject.AddComponent<Shadow>();
            relief.effectColor = Color.Lerp(color, Color.black, 0.45f);
            // Depth is 8% of the height, clamped to 4–10: a height of 46 gives 3.68, raised to 4;
            // 100 gives 8; 200 gives 10.
            relief.effectDistance = new Vector2(0, -Mathf.Clamp(size.y * 0.08f, 4, 10));
            var button = bg.gameObject.AddComponent<Button>();
            button.targetGraphic = bg.GetComponent<Image>();
            bg.gameObject.AddComponent<MenuButton>();

            // The caption outline grows with font size but never drops below 2: size 40 gives 1.8,
            // raised to 2; size 60 gives 2.7.
            var caption = Label("Texte", bg, text, font, fontSize, Color.white, Mathf.Max(2, fontSize * 0.045f));
            Stretch(caption.rectTransform);
            return button;
        }

        // Slider horizontal tout en Image : rail, remplissage et poignée.
        public static Slider MakeSlider(string name, Transform parent, Sprite sprite,
         Vector2 anchor, Vector2 position, Vector2 size)
        {
            var root = Rect(name, parent);
            Place(root, anchor, position, size);
            var slider = root.gameObject.AddComponent<Slider>();

            // The rail and the fill area share the vertical band from 0.3 to 0.7, so the fill is
            // drawn exactly over the rail.
            var rail = Panel("Rail", root, sprite, new Color(0, 0, 0, 0.45f));
            rail.anchorMin = new Vector2(0, 0.3f);
            rail.anchorMax = new Vector2(1, 0.7f);
            rail.offsetMin = rail.offsetMax = Vector2.zero;

            var fillArea = Rect("ZoneRemplissage", root);
            fillArea.anchorMin = new Vector2(0, 0.3f);
            fillArea.anchorMax = new Vector2(1, 0.7f);
            fillArea.offsetMin = fillArea.offsetMax = Vector2.zero;
            var fill = Panel("Remplissage", fillArea, sprite, Yellow);
            // A zero sizeDelta makes the fill follow its anchors, which Slider rewrites from the
            // value.
            fill.sizeDelta = Vector2.zero;

            var handleArea = Rect("ZonePoignee", root);
            Stretch(handleArea);
            // Insets the handle area by half the height on each side, so the square handle (size.y
            // wide) stays inside the root at values 0 and 1.
            handleArea.offsetMin = new Vector2(size.y * 0.5f, 0);
            handleArea.offsetMax = new Vector2(-size.y * 0.5f, 0);
            var handle = Panel("Poignee", handleArea, sprite, Color.white);
            handle.anchorMin = new Vector2(0, 0);
            handle.anchorMax = new Vector2(0, 1);
            handle.sizeDelta = new Vector2(size.y, 0);

            // Slider moves these two rects by setting their anchors from the value in the range 0
            // to 1; the handle image also receives the press transitions.
            slider.fillRect = fill;
            slider.handleRect = handle;
            slider.targetGraphic = handle.GetComponent<Image>();
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = 0;
            slider.maxValue = 1;
            return slider;
        }
    }
}
