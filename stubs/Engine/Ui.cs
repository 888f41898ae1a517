// Stand-in for the Unity engine's UI (canvas, texts, buttons, toggles, drop-downs, input fields and
// their events), so the mod runs here. Holders of what the mod sets; a user's change fires the
// control's event, a ...WithoutNotify change doesn't.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public bool overrideSorting;
        public int sortingOrder;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void Invoke() { foreach (var l in _listeners.ToList()) l(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void Invoke(T0 arg) { foreach (var l in _listeners.ToList()) l(arg); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class CanvasScaler : MonoBehaviour { public float referencePixelsPerUnit = 100; }
    public class GraphicRaycaster : MonoBehaviour { }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool supportRichText = true;

        /// <summary>Wrapped lines estimated from the text's length, the font size and the width.</summary>
        public float preferredHeight
        {
            get
            {
                var plain = supportRichText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
                var width = Math.Max(1f, rectTransform.sizeDelta.x);
                // Unity lays the text out with the font's real glyphs, but this stub counts every
                // character as half the font size wide. For example, 40 characters at size 14 in a
                // width of 100 give ceil(280/100) = 3 lines, so the height is 3 × 14 × 1.15 =
                // 48.3.
                var lines = plain.Split('\n').Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length * fontSize * 0.5f / width)));
                return lines * fontSize * 1.15f;
            }
        }
    }

    public class Shadow : Behaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public class Outline : Shadow { }

    public class Selectable : MonoBehaviour { public bool interactable = true; }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        private bool _on;

        public bool isOn
        {
            get => _on;
            set { if (_on == value) return; _on = value; onValueChanged.Invoke(value); }
        }

        public void SetIsOnWithoutNotify(bool value) => _on = value;
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }
        public DropdownEvent onValueChanged = new DropdownEvent();
        public List<OptionData> options = new List<OptionData>();
        private int _value;

        public int value
        {
            get => _value;
            // Unity clamps the index to the options' range and ignores the change when there are
            // no options. This setter and SetValueWithoutNotify store any int, even with an empty
            // list, and the setter fires the event with it.
            set { if (_value == value) return; _value = value; onValueChanged.Invoke(value); }
        }

        public void SetValueWithoutNotify(int value) => _value = value;
        public void ClearOptions() => options.Clear();
        public void AddOptions(List<string> texts) => options.AddRange(texts.Select(t => new OptionData(t)));
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public ContentType contentType;
        private string _text = "";

        public string text
        {
            get => _text;
            // Unity also filters the new text by the content type, the line type and the character
            // limit. Here contentType is never read, so any string is stored as given.
            set { if (_text == value) return; _text = value ?? ""; onValueChanged.Invoke(_text); }
        }
    }
}
