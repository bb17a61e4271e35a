// Stand-in for UnityEngine.UI's Selectable, Button, Slider and InputField: they hold their values and
// raise their events as Unity does. The host clicks with onClick.Invoke(), slides by setting
// Slider.value and types with InputField.Append(char).
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;

        // Keyboard focus is not modelled: the host names the control it acts on.
        public void Select()
        {
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight }

        public class SliderEvent : UnityEvent<float>
        {
        }

        public RectTransform fillRect;
        public RectTransform handleRect;
        public Direction direction;
        public float minValue;
        public float maxValue = 1;
        public SliderEvent onValueChanged = new SliderEvent();
        float current;

        public float value
        {
            get => current;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) { Set(input, false); }

        void Set(float input, bool notify)
        {
            input = Mathf.Clamp(input, minValue, maxValue);
            if (input == current)
                return;
            current = input;
            if (notify)
                onValueChanged.Invoke(input);
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Alphanumeric }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        public ContentType contentType;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        string current = "";

        public string text
        {
            get => current;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) { SetText(input, false); }

        // Focus is not modelled (see Select).
        public void ActivateInputField()
        {
        }

        // One typed keystroke from the host; the content type and character limit apply.
        public void Append(char c) { text = current + c; }

        void SetText(string input, bool notify)
        {
            input ??= "";
            if (contentType == ContentType.Alphanumeric)
                input = string.Concat(input.Where(char.IsAsciiLetterOrDigit));
            if (characterLimit > 0 && input.Length > characterLimit)
                input = input.Substring(0, characterLimit);
            if (input == current)
                return;
            current = input;
            // The label shows the text; the placeholder only while it is empty.
            if (textComponent != null)
                textComponent.text = input;
            if (placeholder != null)
                placeholder.enabled = input.Length == 0;
            if (notify)
                onValueChanged.Invoke(input);
        }
    }
}
