using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CaddiesBattle
{
    /// <summary>
    /// Donne vie à un bouton du menu : il grossit sous le curseur et se presse quand on clique.
    /// Agit sur tout objet avec un Selectable, y compris désactivé (il ne bouge alors pas).
    /// </summary>
    public class MenuButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public float hoverScale = 1.1f;
        public float pressedScale = 0.92f;
        public float speed = 18f;

        private Selectable selectable;
        private bool hovered;
        private bool pressed;

        private void Awake()
        {
            selectable = GetComponent<Selectable>();
        }

        private void OnDisable()
        {
            hovered = pressed = false;
            transform.localScale = Vector3.one;
        }

        private void Update()
        {
            // A button without a Selectable is always treated as active.
            bool active = selectable == null || selectable.interactable;
            // A non-interactable button goes back to normal size even under the cursor or a click.
            float target = active ? (pressed ? pressedScale : hovered ? hoverScale : 1f) : 1f;

            // The lerp factor grows with speed; at 18 and 60 frames per second it covers about 30%
            // of the gap each frame.
            transform.localScale = Vector3.Lerp(transform.localScale, Vector3.one * target, Time.unscaledDeltaTime * speed);
        }

        public void OnPointerEnter(PointerEventData eventData) { hovered = true; }
        public void OnPointerExit(PointerEventData eventData) { hovered = false; }
        public void OnPointerDown(PointerEventData eventData) { pressed = true; }
        public void OnPointerUp(PointerEventData eventData) { pressed = false; }
    }
}
