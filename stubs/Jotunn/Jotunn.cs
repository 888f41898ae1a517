// Stand-in for the Jotunn library's GUIManager, so the mod runs here. Its Create... calls build real
// GameObjects with the UI components on them (a button holds a child Text); the front canvas is a
// plain canvas object with a parent; BlockInput records the block.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Managers
{
    public sealed class GUIManager
    {
        private static GUIManager _instance;
        private static GameObject _front;

        public static GUIManager Instance => _instance ??= new GUIManager();

        /// <summary>The front canvas, under the GUI root. Made on first use, and again after the scene is cleared.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (_front == null)
                {
                    var gui = new GameObject("GUI", typeof(RectTransform));
                    _front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
                    _front.transform.SetParent(gui.transform, false);
                }
                return _front;
            }
        }

        /// <summary>Whether the game's input is blocked, as the last BlockInput left it.</summary>
        public static bool InputBlocked { get; private set; }

        public static event Action OnCustomGUIAvailable;

        /// <summary>The host rebuilding the GUI (a language change): the old canvases go, and listeners are told.</summary>
        public static void RebuildGui()
        {
            if (_front != null) UnityEngine.Object.Destroy(_front.transform.root.gameObject);
            Host.Flush();
            _front = null;
            OnCustomGUIAvailable?.Invoke();
        }

        public static void BlockInput(bool block) => InputBlocked = block;

        public Color ValheimOrange => new Color(1f, 0.631f, 0.235f);
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        private static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }

        /// <summary>
        /// The draggable flag is ignored in this stub, while in Jotunn a draggable panel also gets
        /// a component that lets the player drag it.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable) =>
            Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));

        /// <summary>
        /// addContentSizeFitter is ignored in this stub, while Jotunn adds a ContentSizeFitter to
        /// the text when it is true.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize,
            Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Make("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            var t = go.GetComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = Make("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false);
            return go;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            var go = Make("Toggle", parent, Vector2.zero, Vector2.zero, Vector2.zero, width, height, typeof(Toggle));
            CreateText("Toggle", go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false);
            return go;
        }

        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, int fontSize, float width, float height) =>
            Make("Dropdown", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Dropdown));

        /// <summary>
        /// placeholderText and fontSize are ignored in this stub, while Jotunn's input field shows
        /// the placeholder text at that size.
        /// </summary>
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType,
            string placeholderText, int fontSize, float width, float height)
        {
            var go = Make("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(InputField));
            go.GetComponent<InputField>().contentType = contentType;
            return go;
        }
    }
}
