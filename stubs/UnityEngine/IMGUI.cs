// Stand-in for the Unity engine's immediate-mode GUI: the shared types (Event, GUIStyle, GUISkin,
// RectOffset, ...) and GUIState, the hooks the player loop calls around every OnGUI pass. The
// controls live in GUI.cs, the automatic layout in GUILayout.cs. Written from what the plugin and
// the example host call. Not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    /// <summary>
    /// An input or paint event. The mouse position is kept in screen space; read inside OnGUI it is
    /// given in the coordinates of the innermost area or scroll view, as the controls see it.
    /// </summary>
    public sealed class Event
    {
        public static Event current { get; set; }

        /// <summary>Where the mouse was last seen; GUIState.BeginPass keeps it up to date.</summary>
        internal static Vector2 LastMousePosition;

        private Vector2 _screenMouse;

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public bool control { get; set; }
        public bool command { get; set; }
        public bool shift { get; set; }

        public Vector2 mousePosition
        {
            get { return _screenMouse - GUIClip.Origin; }
            set { _screenMouse = value + GUIClip.Origin; }
        }

        internal Vector2 ScreenMousePosition => _screenMouse;

        internal bool IsMouse => type == EventType.MouseDown || type == EventType.MouseUp
            || type == EventType.MouseDrag || type == EventType.MouseMove;

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }

    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
        Ellipsis = 2
    }

    public sealed class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    /// <summary>Plain state. Layout reads fontSize, padding, margin, wordWrap, fixedWidth and fixedHeight.</summary>
    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
            onNormal = Copy(other.onNormal);
            onHover = Copy(other.onHover);
            border = CopyOffset(other.border);
            padding = CopyOffset(other.padding);
            margin = CopyOffset(other.margin);
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
            fixedHeight = other.fixedHeight;
            fixedWidth = other.fixedWidth;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public float fixedHeight { get; set; }
        public float fixedWidth { get; set; }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        private static RectOffset CopyOffset(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarUpButton { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarDownButton { get; set; } = new GUIStyle();
        public GUIStyle scrollView { get; set; } = new GUIStyle();
    }

    /// <summary>One control of the last Repaint pass, as `screen` prints it.</summary>
    public sealed class GUIControlRecord
    {
        /// <summary>"label", "button", "toggle" or "textfield".</summary>
        public string Kind;
        /// <summary>The visible part of the control in screen space: where it takes a click.</summary>
        public Rect Rect;
        public string Text;
        public bool Disabled;
        public bool On;
    }

    /// <summary>Hooks the player loop calls around the OnGUI passes; holds the last Repaint's record.</summary>
    public static class GUIState
    {
        private static List<GUIControlRecord> _recording;
        private static int _nextControlId;
        private static string _nextControlName;

        public static IReadOnlyList<GUIControlRecord> LastFrame { get; private set; } = new List<GUIControlRecord>();

        /// <summary>The type the current pass began with (an event pass may have been used since).</summary>
        internal static EventType PassType { get; private set; } = EventType.Repaint;

        internal static bool IsLayoutPass => PassType == EventType.Layout;

        internal static void BeginPass(Event e)
        {
            PassType = e.type;
            _nextControlId = 0;
            GUIClip.Reset();
            if (e.IsMouse)
            {
                Event.LastMousePosition = e.ScreenMousePosition;
            }
            _recording = PassType == EventType.Repaint ? new List<GUIControlRecord>() : null;
            LayoutEngine.BeginPass(PassType);
        }

        internal static void BeginCall(int ownerId)
        {
            GUI.enabled = true;
            GUI.color = Color.white;
            _nextControlName = null;
            GUIClip.Reset();
            LayoutEngine.BeginCall(ownerId);
        }

        internal static void EndCall()
        {
            LayoutEngine.EndCall();
            GUIClip.Reset();
            _nextControlName = null;
        }

        internal static void EndPass(Event e)
        {
            if (_recording != null)
            {
                LastFrame = _recording;
                _recording = null;
            }
            // A release nobody took (its control is gone) frees the mouse for the next press.
            if (PassType == EventType.MouseUp && e.type != EventType.Used)
            {
                GUIUtility.hotControl = 0;
            }
            GUIClip.Reset();
        }

        /// <summary>Ids count up from 1 in call order within a pass, across every OnGUI of the pass.</summary>
        internal static int NextControlId(out string name)
        {
            name = _nextControlName;
            _nextControlName = null;
            return ++_nextControlId;
        }

        internal static void NameNextControl(string name)
        {
            _nextControlName = name;
        }

        /// <summary>Records a control drawn in a Repaint pass, unless it lies wholly outside its clip.</summary>
        internal static void Record(string kind, Rect local, string text, bool on)
        {
            if (_recording == null)
            {
                return;
            }
            Rect visible = GUIClip.VisiblePart(local);
            if (visible.width <= 0f || visible.height <= 0f)
            {
                return;
            }
            _recording.Add(new GUIControlRecord
            {
                Kind = kind,
                Rect = visible,
                Text = text ?? string.Empty,
                Disabled = !GUI.enabled,
                On = on
            });
        }
    }

    /// <summary>
    /// The nested coordinate spaces of areas and scroll views: where local (0,0) lies on screen and
    /// which part of the screen is visible.
    /// </summary>
    internal static class GUIClip
    {
        private struct Clip
        {
            internal Vector2 Origin;
            internal Rect Visible;
        }

        private static readonly Stack<Clip> Saved = new Stack<Clip>();
        private static Rect _visible = ScreenRect();

        internal static Vector2 Origin { get; private set; }

        internal static void Reset()
        {
            Saved.Clear();
            Origin = Vector2.zero;
            _visible = ScreenRect();
        }

        /// <summary>Enters a child space: local rect `frame` clips, content is moved by -scroll.</summary>
        internal static void Push(Rect frame, Vector2 scroll)
        {
            Saved.Push(new Clip { Origin = Origin, Visible = _visible });
            _visible = Intersect(_visible, ToScreen(frame));
            Origin = new Vector2(Origin.x + frame.x - scroll.x, Origin.y + frame.y - scroll.y);
        }

        internal static void Pop()
        {
            if (Saved.Count == 0)
            {
                return;
            }
            Clip clip = Saved.Pop();
            Origin = clip.Origin;
            _visible = clip.Visible;
        }

        internal static Rect ToScreen(Rect local)
        {
            return new Rect(local.x + Origin.x, local.y + Origin.y, local.width, local.height);
        }

        internal static Rect VisiblePart(Rect local)
        {
            return Intersect(_visible, ToScreen(local));
        }

        private static Rect ScreenRect()
        {
            return new Rect(0f, 0f, Screen.width, Screen.height);
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float left = Mathf.Max(a.xMin, b.xMin);
            float top = Mathf.Max(a.yMin, b.yMin);
            float right = Mathf.Min(a.xMax, b.xMax);
            float bottom = Mathf.Min(a.yMax, b.yMax);
            return new Rect(left, top, Mathf.Max(0f, right - left), Mathf.Max(0f, bottom - top));
        }
    }

    public static class GUIUtility
    {
        /// <summary>The control holding the mouse between its press and release; 0 when none.</summary>
        public static int hotControl { get; set; }
    }
}
