// Stand-in for the Unity engine's automatic IMGUI layout: GUILayout, GUILayoutUtility and
// GUILayoutOption. The Layout pass of each OnGUI call records the layout calls as a tree of groups
// and measures it; the pass that follows replays the same calls in the same order and takes each
// control's rect from that tree. Written from what the plugin and the example host call. Not the
// engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Kind
        {
            Width,
            Height,
            ExpandWidth,
            ExpandHeight
        }

        internal readonly Kind What;
        internal readonly float Value;

        internal GUILayoutOption(Kind what, float value)
        {
            What = what;
            Value = value;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

        /// <summary>A fixed screen region (in the current space) laid out as a vertical group; it clips.</summary>
        public static void BeginArea(Rect screenRect)
        {
            LayoutEngine.BeginArea(screenRect);
        }

        public static void EndArea()
        {
            LayoutEngine.EndArea();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            LayoutEngine.BeginGroup(false, null, options);
        }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
        {
            LayoutEngine.BeginGroup(false, style, options);
        }

        public static void EndHorizontal()
        {
            LayoutEngine.EndGroup();
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
            LayoutEngine.BeginGroup(true, null, options);
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
            LayoutEngine.BeginGroup(true, style, options);
        }

        public static void EndVertical()
        {
            LayoutEngine.EndGroup();
        }

        /// <summary>
        /// The two alwaysShow flags are ignored here; in Unity they make the horizontal and
        /// vertical scrollbars show even when the content fits.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            return LayoutEngine.BeginScrollView(scrollPosition, options);
        }

        public static void EndScrollView()
        {
            LayoutEngine.EndScrollView();
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Label(LayoutEngine.TextRect(text, style, options), text, style);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Button(LayoutEngine.TextRect(text, style, options), text, style);
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Toggle(LayoutEngine.TextRect(text, style, options), value, text, style);
        }

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.TextField(LayoutEngine.TextRect(text, style, options), text, maxLength, style);
        }

        /// <summary>A gap of that many pixels along the group's direction.</summary>
        public static void Space(float pixels)
        {
            LayoutEngine.Space(pixels);
        }

        /// <summary>A gap that takes a share of the space left along the group's direction.</summary>
        public static void FlexibleSpace()
        {
            LayoutEngine.FlexibleSpace();
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>Reserves a width×height rect in the current group (a stand-in rect in the Layout pass).</summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return LayoutEngine.Reserve(width, height, options);
        }
    }

    /// <summary>Text size: ~0.6 em per narrow char, 1 em per CJK/full-width char, lines 1.4 em high.</summary>
    internal static class TextMetrics
    {
        internal const int DefaultFontSize = 13;

        internal static float FontSize(GUIStyle style)
        {
            if (style != null && style.fontSize > 0)
            {
                return style.fontSize;
            }
            if (style != null && style.font is object && style.font.fontSize > 0)
            {
                return style.font.fontSize;
            }
            return DefaultFontSize;
        }

        internal static float LineHeight(GUIStyle style)
        {
            return (float)Math.Ceiling(FontSize(style) * 1.4f);
        }

        /// <summary>
        /// The size comes from fixed proportions of the font size, not from the font's glyphs, so
        /// it can differ from what Unity's GUIStyle.CalcSize measures for the same text.
        /// </summary>
        internal static Vector2 Size(string text, GUIStyle style)
        {
            float size = FontSize(style);
            string[] lines = (text ?? string.Empty).Split('\n');
            float width = 0f;
            foreach (string line in lines)
            {
                width = Mathf.Max(width, LineWidth(line, size));
            }
            return new Vector2((float)Math.Ceiling(width), lines.Length * LineHeight(style));
        }

        /// <summary>Height of word-wrapped text in `width` pixels (line breaks at any char).</summary>
        internal static float WrappedHeight(string text, GUIStyle style, float width)
        {
            // Breaking at any character can give a different line count from Unity, which wraps
            // wrapped text between words.
            float size = FontSize(style);
            int count = 0;
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                float w = LineWidth(line, size);
                count += width > 0f ? Math.Max(1, (int)Math.Ceiling(w / width - 0.001f)) : 1;
            }
            return count * LineHeight(style);
        }

        private static float LineWidth(string line, float size)
        {
            float width = 0f;
            foreach (char c in line)
            {
                width += IsWide(c) ? size : size * 0.6f;
            }
            return width;
        }

        private static bool IsWide(char c)
        {
            return (c >= '\u1100' && c <= '\u115F') || (c >= '\u2E80' && c <= '\uA4CF') || (c >= '\uAC00' && c <= '\uD7A3')
                || (c >= '\uF900' && c <= '\uFAFF') || (c >= '\uFE30' && c <= '\uFE4F') || (c >= '\uFF00' && c <= '\uFF60')
                || (c >= '\uFFE0' && c <= '\uFFE6');
        }
    }

    /// <summary>
    /// One laid-out item. Sizes are found in four steps: widths bottom-up, widths placed top-down,
    /// then heights (which may depend on the width, for wrapped text) bottom-up and top-down.
    /// Rect is in the space of the enclosing area or scroll view content.
    /// </summary>
    internal abstract class LayoutEntry
    {
        private static readonly RectOffset NoOffset = new RectOffset();

        internal float FixedWidth = -1f;
        internal float FixedHeight = -1f;
        internal bool? ExpandWidth;
        internal bool? ExpandHeight;
        internal RectOffset Margin = NoOffset;
        internal float MinWidth;
        internal float PrefWidth;
        internal float MinHeight;
        internal float PrefHeight;
        internal bool StretchWidth;
        internal bool StretchHeight;
        internal Rect Rect;

        /// <summary>False for areas, which sit at their own rect outside the group's flow.</summary>
        internal virtual bool InFlow => true;

        /// <summary>Whether it takes the whole inner width of a vertical group.</summary>
        internal bool FillsWidth => FixedWidth < 0f && ExpandWidth != false;

        /// <summary>Whether it takes the whole inner height of a horizontal group.</summary>
        internal virtual bool FillsHeight => FixedHeight < 0f && ExpandHeight != false;

        internal void Apply(GUIStyle style, GUILayoutOption[] options)
        {
            if (style != null)
            {
                Margin = style.margin ?? NoOffset;
            }
            if (options != null)
            {
                foreach (GUILayoutOption option in options)
                {
                    if (option == null)
                    {
                        continue;
                    }
                    switch (option.What)
                    {
                        case GUILayoutOption.Kind.Width:
                            FixedWidth = option.Value;
                            break;
                        case GUILayoutOption.Kind.Height:
                            FixedHeight = option.Value;
                            break;
                        case GUILayoutOption.Kind.ExpandWidth:
                            ExpandWidth = option.Value != 0f;
                            break;
                        case GUILayoutOption.Kind.ExpandHeight:
                            ExpandHeight = option.Value != 0f;
                            break;
                    }
                }
            }
            if (style != null && FixedWidth < 0f && style.fixedWidth > 0f)
            {
                FixedWidth = style.fixedWidth;
            }
            if (style != null && FixedHeight < 0f && style.fixedHeight > 0f)
            {
                FixedHeight = style.fixedHeight;
            }
        }

        internal abstract void CalcWidth();

        internal abstract void CalcHeight();

        internal virtual void SetHorizontal(float x, float width)
        {
            Rect.x = x;
            Rect.width = width;
        }

        internal virtual void SetVertical(float y, float height)
        {
            Rect.y = y;
            Rect.height = height;
        }

        /// <summary>A fixed size overrides the measured one and stops stretching.</summary>
        protected void FixWidth()
        {
            if (FixedWidth >= 0f)
            {
                MinWidth = PrefWidth = FixedWidth;
                StretchWidth = false;
            }
        }

        protected void FixHeight()
        {
            if (FixedHeight >= 0f)
            {
                MinHeight = PrefHeight = FixedHeight;
                StretchHeight = false;
            }
        }
    }

    /// <summary>A control, a reserved rect or a (flexible) space.</summary>
    internal sealed class LayoutLeaf : LayoutEntry
    {
        internal float NaturalWidth;
        internal float NaturalHeight;
        /// <summary>How narrow a text control may get when room is short (its text is then clipped).</summary>
        internal float ShrinkWidth = -1f;
        /// <summary>Set for word-wrapped text, whose height follows the width it gets.</summary>
        internal string WrapText;
        internal GUIStyle WrapStyle;

        /// <summary>A leaf keeps its own height in a row unless it expands.</summary>
        internal override bool FillsHeight => StretchHeight;

        internal override void CalcWidth()
        {
            PrefWidth = NaturalWidth;
            MinWidth = ShrinkWidth >= 0f ? Mathf.Min(PrefWidth, ShrinkWidth) : PrefWidth;
            StretchWidth = ExpandWidth == true;
            FixWidth();
        }

        internal override void CalcHeight()
        {
            PrefHeight = NaturalHeight;
            if (WrapText != null)
            {
                float inner = Rect.width - WrapStyle.padding.horizontal;
                PrefHeight = TextMetrics.WrappedHeight(WrapText, WrapStyle, inner) + WrapStyle.padding.vertical;
            }
            MinHeight = PrefHeight;
            StretchHeight = ExpandHeight == true;
            FixHeight();
        }
    }

    /// <summary>A horizontal or vertical group: children stack along it and fill across it.</summary>
    internal sealed class LayoutGroup : LayoutEntry
    {
        private static readonly RectOffset NoOffset = new RectOffset();

        internal bool Vertical;
        internal RectOffset Padding = NoOffset;
        internal readonly List<LayoutEntry> Children = new List<LayoutEntry>();

        internal override void CalcWidth()
        {
            List<LayoutEntry> flow = Flow();
            foreach (LayoutEntry child in flow)
            {
                child.CalcWidth();
            }
            MinWidth = PrefWidth = 0f;
            bool anyStretch = false;
            if (Vertical)
            {
                foreach (LayoutEntry child in flow)
                {
                    MinWidth = Mathf.Max(MinWidth, child.MinWidth + child.Margin.horizontal);
                    PrefWidth = Mathf.Max(PrefWidth, child.PrefWidth + child.Margin.horizontal);
                    anyStretch |= child.StretchWidth;
                }
            }
            else
            {
                float gaps = Gaps(flow, false);
                MinWidth = PrefWidth = gaps;
                foreach (LayoutEntry child in flow)
                {
                    MinWidth += child.MinWidth;
                    PrefWidth += child.PrefWidth;
                    anyStretch |= child.StretchWidth;
                }
            }
            MinWidth += Padding.horizontal;
            PrefWidth += Padding.horizontal;
            StretchWidth = ExpandWidth ?? anyStretch;
            FixWidth();
        }

        internal override void SetHorizontal(float x, float width)
        {
            base.SetHorizontal(x, width);
            List<LayoutEntry> flow = Flow();
            float innerX = x + Padding.left;
            float innerWidth = width - Padding.horizontal;
            if (Vertical)
            {
                foreach (LayoutEntry child in flow)
                {
                    float room = Mathf.Max(innerWidth - child.Margin.horizontal, child.MinWidth);
                    child.SetHorizontal(innerX + child.Margin.left, child.FillsWidth ? room : Mathf.Min(child.PrefWidth, room));
                }
                return;
            }
            float[] sizes = Distribute(flow, innerWidth - Gaps(flow, false), false);
            float cursor = innerX;
            for (int i = 0; i < flow.Count; i++)
            {
                cursor += i == 0 ? flow[i].Margin.left : Mathf.Max(flow[i - 1].Margin.right, flow[i].Margin.left);
                flow[i].SetHorizontal(cursor, sizes[i]);
                cursor += sizes[i];
            }
        }

        internal override void CalcHeight()
        {
            List<LayoutEntry> flow = Flow();
            foreach (LayoutEntry child in flow)
            {
                child.CalcHeight();
            }
            MinHeight = PrefHeight = 0f;
            bool anyStretch = false;
            if (Vertical)
            {
                float gaps = Gaps(flow, true);
                MinHeight = PrefHeight = gaps;
                foreach (LayoutEntry child in flow)
                {
                    MinHeight += child.MinHeight;
                    PrefHeight += child.PrefHeight;
                    anyStretch |= child.StretchHeight;
                }
            }
            else
            {
                foreach (LayoutEntry child in flow)
                {
                    MinHeight = Mathf.Max(MinHeight, child.MinHeight + child.Margin.vertical);
                    PrefHeight = Mathf.Max(PrefHeight, child.PrefHeight + child.Margin.vertical);
                    anyStretch |= child.StretchHeight;
                }
            }
            MinHeight += Padding.vertical;
            PrefHeight += Padding.vertical;
            StretchHeight = ExpandHeight ?? anyStretch;
            FixHeight();
        }

        internal override void SetVertical(float y, float height)
        {
            base.SetVertical(y, height);
            List<LayoutEntry> flow = Flow();
            float innerY = y + Padding.top;
            float innerHeight = height - Padding.vertical;
            if (!Vertical)
            {
                foreach (LayoutEntry child in flow)
                {
                    float room = Mathf.Max(innerHeight - child.Margin.vertical, child.MinHeight);
                    child.SetVertical(innerY + child.Margin.top, child.FillsHeight ? room : Mathf.Min(child.PrefHeight, room));
                }
                return;
            }
            float[] sizes = Distribute(flow, innerHeight - Gaps(flow, true), true);
            float cursor = innerY;
            for (int i = 0; i < flow.Count; i++)
            {
                cursor += i == 0 ? flow[i].Margin.top : Mathf.Max(flow[i - 1].Margin.bottom, flow[i].Margin.top);
                flow[i].SetVertical(cursor, sizes[i]);
                cursor += sizes[i];
            }
        }

        /// <summary>Lays the group out as the content of an area or scroll view of that size.</summary>
        internal void LayoutAt(float width, float height)
        {
            CalcWidth();
            SetHorizontal(0f, Mathf.Max(width, MinWidth));
            CalcHeight();
            SetVertical(0f, Mathf.Max(height, MinHeight));
        }

        private List<LayoutEntry> Flow()
        {
            var flow = new List<LayoutEntry>(Children.Count);
            foreach (LayoutEntry child in Children)
            {
                if (child.InFlow)
                {
                    flow.Add(child);
                }
            }
            return flow;
        }

        /// <summary>Margins along the stack: outer margins count, neighbours share the larger one.</summary>
        private static float Gaps(List<LayoutEntry> flow, bool vertical)
        {
            float gaps = 0f;
            for (int i = 0; i < flow.Count; i++)
            {
                RectOffset m = flow[i].Margin;
                if (i == 0)
                {
                    gaps += vertical ? m.top : m.left;
                }
                else
                {
                    RectOffset p = flow[i - 1].Margin;
                    gaps += vertical ? Mathf.Max(p.bottom, m.top) : Mathf.Max(p.right, m.left);
                }
                if (i == flow.Count - 1)
                {
                    gaps += vertical ? m.bottom : m.right;
                }
            }
            return gaps;
        }

        /// <summary>
        /// Sizes along the stack: room beyond the preferred sizes is shared equally by the
        /// stretching children; a shortfall is taken from what each can give up down to its minimum.
        /// </summary>
        private static float[] Distribute(List<LayoutEntry> flow, float room, bool vertical)
        {
            var sizes = new float[flow.Count];
            float sumMin = 0f;
            float sumPref = 0f;
            int stretching = 0;
            foreach (LayoutEntry child in flow)
            {
                sumMin += vertical ? child.MinHeight : child.MinWidth;
                sumPref += vertical ? child.PrefHeight : child.PrefWidth;
                if (vertical ? child.StretchHeight : child.StretchWidth)
                {
                    stretching++;
                }
            }
            for (int i = 0; i < flow.Count; i++)
            {
                LayoutEntry child = flow[i];
                float min = vertical ? child.MinHeight : child.MinWidth;
                float pref = vertical ? child.PrefHeight : child.PrefWidth;
                bool stretch = vertical ? child.StretchHeight : child.StretchWidth;
                if (room >= sumPref)
                {
                    sizes[i] = pref + (stretch ? (room - sumPref) / stretching : 0f);
                }
                else if (room > sumMin && sumPref > sumMin)
                {
                    sizes[i] = pref - (pref - min) * (sumPref - room) / (sumPref - sumMin);
                }
                else
                {
                    sizes[i] = min;
                }
            }
            return sizes;
        }
    }

    /// <summary>A scroll view: its own size comes from its options and group, its content is laid out apart.</summary>
    internal sealed class LayoutScroll : LayoutEntry
    {
        internal readonly LayoutGroup Content = new LayoutGroup { Vertical = true };

        internal Vector2 ContentSize => new Vector2(Content.Rect.width, Content.Rect.height);

        internal override void CalcWidth()
        {
            Content.CalcWidth();
            PrefWidth = Content.PrefWidth;
            MinWidth = 0f;
            StretchWidth = ExpandWidth == true;
            FixWidth();
        }

        internal override void SetHorizontal(float x, float width)
        {
            base.SetHorizontal(x, width);
            Content.SetHorizontal(0f, Mathf.Max(width, Content.MinWidth));
        }

        internal override void CalcHeight()
        {
            Content.CalcHeight();
            PrefHeight = Content.PrefHeight;
            MinHeight = 0f;
            StretchHeight = ExpandHeight == true;
            FixHeight();
        }

        internal override void SetVertical(float y, float height)
        {
            base.SetVertical(y, height);
            Content.SetVertical(0f, Mathf.Max(height, Content.PrefHeight));
        }
    }

    /// <summary>An area: in its parent's list (so calls stay in step) but not in its flow.</summary>
    internal sealed class LayoutArea : LayoutEntry
    {
        internal readonly LayoutGroup Content = new LayoutGroup { Vertical = true };
        internal Vector2 Size;

        internal override bool InFlow => false;

        internal override void CalcWidth()
        {
        }

        internal override void CalcHeight()
        {
        }
    }

    /// <summary>
    /// The layout state of the OnGUI calls. In the Layout pass each call builds a fresh tree
    /// (keyed by its behaviour) and EndCall measures it; in the other passes the calls walk the
    /// same tree in order. A call that does not match the tree throws, unless the pass's event has
    /// been used already (a click that changed what is drawn), when it gets an empty rect.
    /// </summary>
    internal static class LayoutEngine
    {
        private sealed class Tree
        {
            internal readonly LayoutGroup Root = new LayoutGroup { Vertical = true };
            internal readonly List<LayoutArea> Areas = new List<LayoutArea>();
        }

        private struct Frame
        {
            internal LayoutGroup Group;
            internal int Next;
            internal bool OwnsClip;
        }

        private static readonly Rect LayoutStandIn = new Rect(0f, 0f, 1f, 1f);
        private static readonly Dictionary<int, Tree> Trees = new Dictionary<int, Tree>();
        private static readonly List<Frame> Frames = new List<Frame>();
        private static Tree _tree;

        internal static void BeginPass(EventType type)
        {
            if (type == EventType.Layout)
            {
                Trees.Clear();
            }
        }

        internal static void BeginCall(int ownerId)
        {
            if (GUIState.IsLayoutPass || !Trees.TryGetValue(ownerId, out _tree))
            {
                _tree = new Tree();
                if (GUIState.IsLayoutPass)
                {
                    Trees[ownerId] = _tree;
                }
            }
            Frames.Clear();
            Frames.Add(new Frame { Group = _tree.Root });
        }

        internal static void EndCall()
        {
            if (GUIState.IsLayoutPass && _tree != null)
            {
                _tree.Root.LayoutAt(Screen.width, Screen.height);
                foreach (LayoutArea area in _tree.Areas)
                {
                    area.Content.LayoutAt(area.Size.x, area.Size.y);
                }
            }
            Frames.Clear();
            _tree = null;
        }

        internal static Rect TextRect(string text, GUIStyle style, GUILayoutOption[] options)
        {
            if (!GUIState.IsLayoutPass)
            {
                return Next<LayoutLeaf>().Rect;
            }
            var leaf = new LayoutLeaf();
            leaf.Apply(style, options);
            Vector2 size = TextMetrics.Size(text, style);
            RectOffset padding = style?.padding ?? new RectOffset();
            leaf.NaturalWidth = size.x + padding.horizontal;
            leaf.NaturalHeight = size.y + padding.vertical;
            leaf.ShrinkWidth = padding.horizontal + TextMetrics.FontSize(style);
            if (style != null && style.wordWrap)
            {
                leaf.WrapText = text ?? string.Empty;
                leaf.WrapStyle = style;
            }
            return Add(leaf);
        }

        internal static Rect Reserve(float width, float height, GUILayoutOption[] options)
        {
            if (!GUIState.IsLayoutPass)
            {
                return Next<LayoutLeaf>().Rect;
            }
            var leaf = new LayoutLeaf { NaturalWidth = width, NaturalHeight = height };
            leaf.Apply(null, options);
            return Add(leaf);
        }

        internal static void Space(float pixels)
        {
            if (!GUIState.IsLayoutPass)
            {
                Next<LayoutLeaf>();
                return;
            }
            bool vertical = Top.Group.Vertical;
            Add(new LayoutLeaf { NaturalWidth = vertical ? 0f : pixels, NaturalHeight = vertical ? pixels : 0f });
        }

        internal static void FlexibleSpace()
        {
            if (!GUIState.IsLayoutPass)
            {
                Next<LayoutLeaf>();
                return;
            }
            bool vertical = Top.Group.Vertical;
            var leaf = new LayoutLeaf();
            if (vertical)
            {
                leaf.ExpandHeight = true;
            }
            else
            {
                leaf.ExpandWidth = true;
            }
            Add(leaf);
        }

        internal static void BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            LayoutGroup group;
            if (GUIState.IsLayoutPass)
            {
                group = new LayoutGroup { Vertical = vertical, Padding = style?.padding ?? new RectOffset() };
                group.Apply(style, options);
                Add(group);
            }
            else
            {
                group = Next<LayoutGroup>();
            }
            Frames.Add(new Frame { Group = group });
        }

        internal static void EndGroup()
        {
            Pop();
        }

        internal static void BeginArea(Rect rect)
        {
            LayoutArea area;
            if (GUIState.IsLayoutPass)
            {
                area = new LayoutArea { Size = new Vector2(rect.width, rect.height) };
                Add(area);
                _tree?.Areas.Add(area);
            }
            else
            {
                area = Next<LayoutArea>();
            }
            GUIClip.Push(rect, Vector2.zero);
            Frames.Add(new Frame { Group = area.Content, OwnsClip = true });
        }

        internal static void EndArea()
        {
            Pop();
        }

        internal static Vector2 BeginScrollView(Vector2 scroll, GUILayoutOption[] options)
        {
            LayoutScroll view;
            if (GUIState.IsLayoutPass)
            {
                GUIStyle style = GUI.skin.scrollView;
                view = new LayoutScroll();
                view.Apply(style, options);
                view.Content.Padding = style?.padding ?? new RectOffset();
                Add(view);
                GUIClip.Push(new Rect(0f, 0f, Screen.width, Screen.height), Vector2.zero);
            }
            else
            {
                view = Next<LayoutScroll>();
                scroll = GUI.ClampScroll(scroll, view.ContentSize, view.Rect);
                GUIClip.Push(view.Rect, scroll);
            }
            Frames.Add(new Frame { Group = view.Content, OwnsClip = true });
            return scroll;
        }

        internal static void EndScrollView()
        {
            Pop();
        }

        private static Frame Top => Frames[Frames.Count - 1];

        private static Rect Add(LayoutEntry entry)
        {
            if (Frames.Count > 0)
            {
                Top.Group.Children.Add(entry);
            }
            return LayoutStandIn;
        }

        private static void Pop()
        {
            // The call's root frame stays; an End without its Begin does nothing.
            if (Frames.Count <= 1)
            {
                return;
            }
            Frame top = Top;
            Frames.RemoveAt(Frames.Count - 1);
            if (top.OwnsClip)
            {
                GUIClip.Pop();
            }
        }

        private static T Next<T>() where T : LayoutEntry, new()
        {
            if (Frames.Count > 0)
            {
                Frame top = Top;
                if (top.Next < top.Group.Children.Count && top.Group.Children[top.Next] is T entry)
                {
                    top.Next++;
                    Frames[Frames.Count - 1] = top;
                    return entry;
                }
            }
            Event e = Event.current;
            if (e == null || e.type != EventType.Used)
            {
                throw new ArgumentException("GUILayout: the " + GUIState.PassType + " pass asked for a "
                    + typeof(T).Name + " the Layout pass did not make (the layout calls differ between the passes)");
            }
            return new T();
        }
    }
}
