// Stand-in for the Unity engine's GUI class: the controls at explicit rects (label, button,
// toggle, text field), scroll views, control names and keyboard focus, and the plain state
// (skin, color, enabled). Written from what the plugin and the example host call. Not the
// engine's code.
using System;

namespace UnityEngine
{
    public static class GUI
    {
        /// <summary>Keyboard focus: a named control by its name, an unnamed one by its id.</summary>
        private static string _focusName;
        private static int _focusId;

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        /// <summary>Textures are never drawn here, nor recorded.</summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (GUIState.PassType == EventType.Repaint)
            {
                GUIState.Record("label", position, text, false);
            }
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            int id = GUIState.NextControlId(out string _);
            bool clicked = DoClick(id, position);
            if (GUIState.PassType == EventType.Repaint)
            {
                GUIState.Record("button", position, text, false);
            }
            return clicked;
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            int id = GUIState.NextControlId(out string _);
            if (DoClick(id, position))
            {
                value = !value;
            }
            if (GUIState.PassType == EventType.Repaint)
            {
                GUIState.Record("toggle", position, text, value);
            }
            return value;
        }

        /// <summary>
        /// A text field: a press inside focuses it; while focused (and enabled) it takes the
        /// characters of KeyDown events up to maxLength, and Backspace removes the last one.
        /// </summary>
        internal static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            text = text ?? string.Empty;
            int id = GUIState.NextControlId(out string name);
            Event e = Event.current;
            if (e != null)
            {
                switch (e.type)
                {
                    case EventType.MouseDown:
                        if (enabled && e.button == 0 && Hit(position, e))
                        {
                            _focusName = name;
                            _focusId = id;
                            GUIUtility.hotControl = id;
                            e.Use();
                        }
                        break;
                    case EventType.MouseDrag:
                        if (GUIUtility.hotControl == id)
                        {
                            e.Use();
                        }
                        break;
                    case EventType.MouseUp:
                        if (GUIUtility.hotControl == id)
                        {
                            GUIUtility.hotControl = 0;
                            e.Use();
                        }
                        break;
                    case EventType.KeyDown:
                        if (enabled && IsFocused(id, name))
                        {
                            text = Edit(text, maxLength, e);
                        }
                        break;
                }
            }
            if (GUIState.PassType == EventType.Repaint)
            {
                GUIState.Record("textfield", position, text, false);
            }
            return text;
        }

        /// <summary>
        /// Content drawn until EndScrollView is clipped to `position` and moved up/left by the
        /// scroll position, which is kept within the content (viewRect) size.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            // The Layout pass may see a stand-in rect, so the scroll position is clamped only in
            // the passes that place controls.
            if (!GUIState.IsLayoutPass)
            {
                scrollPosition = ClampScroll(scrollPosition, new Vector2(viewRect.width, viewRect.height), position);
            }
            GUIClip.Push(position, scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            GUIClip.Pop();
        }

        public static void SetNextControlName(string name)
        {
            GUIState.NameNextControl(name);
        }

        /// <summary>Focuses the control of that name from its next drawing on; null clears the focus.</summary>
        public static void FocusControl(string name)
        {
            _focusName = name;
            _focusId = 0;
        }

        internal static Vector2 ClampScroll(Vector2 scroll, Vector2 content, Rect viewport)
        {
            float maxX = Mathf.Max(0f, content.x - viewport.width);
            float maxY = Mathf.Max(0f, content.y - viewport.height);
            return new Vector2(Mathf.Clamp(scroll.x, 0f, maxX), Mathf.Clamp(scroll.y, 0f, maxY));
        }

        /// <summary>
        /// Press inside takes the mouse (hotControl) and uses the event; the release uses it too and
        /// answers true when it is still inside. A control drawn disabled takes no press.
        /// </summary>
        private static bool DoClick(int id, Rect position)
        {
            Event e = Event.current;
            if (e == null)
            {
                return false;
            }
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0 && Hit(position, e))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    return false;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        e.Use();
                    }
                    return false;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id)
                    {
                        return false;
                    }
                    GUIUtility.hotControl = 0;
                    e.Use();
                    return enabled && Hit(position, e);
                default:
                    return false;
            }
        }

        /// <summary>Only the visible part of a control (inside its area and scroll views) takes the mouse.</summary>
        private static bool Hit(Rect position, Event e)
        {
            return GUIClip.VisiblePart(position).Contains(e.ScreenMousePosition);
        }

        private static bool IsFocused(int id, string name)
        {
            if (name != null)
            {
                return string.Equals(name, _focusName, StringComparison.Ordinal);
            }
            return _focusName == null && _focusId != 0 && _focusId == id;
        }

        private static string Edit(string text, int maxLength, Event e)
        {
            if (e.keyCode == KeyCode.Backspace)
            {
                e.Use();
                return text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
            }
            char c = e.character;
            if (c == '\0' || char.IsControl(c))
            {
                return text;
            }
            e.Use();
            return maxLength > 0 && text.Length >= maxLength ? text : text + c;
        }
    }
}
