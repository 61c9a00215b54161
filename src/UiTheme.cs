/*
 * Builds and caches the dark IMGUI look used by PeakTp's windows: one-pixel solid-color textures,
 * OS fonts cached by pixel size, and a set of GUIStyle objects held in static fields shared by
 * every caller. Prepare has to run before any style field is read, and it reads GUI.skin, which
 * Unity only allows inside OnGUI. Textures are made once. Styles are rebuilt only when the scale
 * moves by at least 0.01. Px turns design pixels into screen pixels at the current Scale, and
 * Fill, Swatch and Line draw flat rectangles by tinting the white texture.
 */
using UnityEngine;

namespace PeakTp
{

/// <summary>
/// Dark dashboard style for PeakTp's GUI. Colors, window decoration, cards,
/// badges, buttons and list rows are drawn as solid legacy-IMGUI textures.
/// </summary>
internal static class UiTheme
{
    internal static readonly Color TextMain = new Color(0.93f, 0.95f, 0.98f, 1f);
    internal static readonly Color TextDim = new Color(0.60f, 0.64f, 0.71f, 1f);
    internal static readonly Color Accent = new Color(0.20f, 0.80f, 0.72f, 1f);
    internal static readonly Color AccentDark = new Color(0.09f, 0.30f, 0.29f, 1f);
    internal static readonly Color Warn = new Color(0.92f, 0.62f, 0.24f, 1f);
    internal static readonly Color Danger = new Color(0.80f, 0.30f, 0.27f, 1f);
    internal static readonly Color Gold = new Color(0.94f, 0.78f, 0.36f, 1f);
    /// <summary>
    /// Current UI multiplier. Prepare stores it with a floor of 0.6, and Px applies the same floor
    /// again in case the field is assigned directly.
    /// </summary>
    internal static float Scale = 1f;

    /// <summary>
    /// Base font at 16 px times Scale, assigned to every MakeBox style. It can be null when no OS
    /// font could be created, and a null font leaves the skin's default font in use.
    /// </summary>
    internal static Font UiFont;

    /// <summary>
    /// Each texture is a 1x1 pixel that GUIStyle backgrounds and GUI.DrawTexture stretch over the
    /// whole rect. They are created together by EnsureTextures.
    /// </summary>
    internal static Texture2D TexWindow;
    internal static Texture2D TexCard;
    internal static Texture2D TexRow;
    internal static Texture2D TexRowAlt;
    internal static Texture2D TexRowSel;
    internal static Texture2D TexDim;
    internal static Texture2D TexWhite;
    internal static Texture2D TexAccent;
    internal static Texture2D TexBtn;
    internal static Texture2D TexBtnHover;
    internal static Texture2D TexBtnActive;
    internal static Texture2D TexSearch;
    internal static Texture2D TexWarn;
    internal static Texture2D TexGold;
    internal static Texture2D TexInfo;
    internal static Texture2D TexDanger;
    internal static Texture2D TexTransparent;
    internal static Texture2D TexScrollTrack;
    internal static Texture2D TexScrollThumb;
    internal static Texture2D TexScrollThumbHover;

    internal static GUIStyle Window;
    internal static GUIStyle Card;
    internal static GUIStyle Title;
    internal static GUIStyle Subtitle;
    internal static GUIStyle Label;
    internal static GUIStyle LabelStrong;
    internal static GUIStyle Small;
    internal static GUIStyle Tiny;
    internal static GUIStyle Header;
    internal static GUIStyle Button;
    internal static GUIStyle ButtonActive;
    internal static GUIStyle ButtonDanger;
    internal static GUIStyle ButtonGhost;
    internal static GUIStyle BadgeWarn;
    internal static GUIStyle BadgeGold;
    internal static GUIStyle BadgeInfo;
    internal static GUIStyle BadgeDanger;
    internal static GUIStyle Search;
    internal static GUIStyle Row;
    internal static GUIStyle RowSelected;
    internal static GUIStyle RowAlt;
    internal static GUIStyle Check;
    internal static GUIStyle Separator;
    internal static GUIStyle BadgeWarnLabel;
    internal static GUIStyle Wrap;
    internal static GUIStyle VScrollbar;
    internal static GUIStyle VScrollbarThumb;
    internal static GUIStyle VScrollbarUp;
    internal static GUIStyle VScrollbarDown;
    internal static GUIStyle VScrollbarTrack;
    internal static GUIStyle ScrollView;
    internal static GUIStyle AboutDedication;
    internal static GUIStyle RowName;
    internal static GUIStyle RowDetail;

    /// <summary>
    /// False until the first Prepare. Together with _builtScale it decides whether the styles must
    /// be rebuilt.
    /// </summary>
    private static bool _ready;

    /// <summary>
    /// Passed as one list to CreateDynamicFontFromOSFont, which tries the names in order.
    /// CJK-capable faces come first and plain Arial is the last resort.
    /// </summary>
    private static readonly string[] FontNames =
    {
        "Microsoft YaHei UI",
        "Microsoft YaHei",
        "SimHei",
        "Arial Unicode MS",
        "Arial"
    };
    /// <summary>
    /// Keyed by clamped pixel size. A size whose creation failed is stored as null and is retried
    /// on the next request.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, Font> FontCache =
        new System.Collections.Generic.Dictionary<int, Font>();
    /// <summary>
    /// The -1 sentinel never matches a real scale, because scale is floored at 0.6. The first
    /// Prepare therefore always builds both styles and fonts.
    /// </summary>
    private static float _builtScale = -1f;
    private static float _builtFontScale = -1f;
    /// <summary>
    /// Rounds value times Scale to whole pixels. For example, Px(10) is 15 at Scale 1.5, and at
    /// Scale 0.4 the 0.6 floor gives 6.
    /// </summary>
    internal static int Px(float value)
    {
        return Mathf.RoundToInt(value * Mathf.Max(0.6f, Scale));
    }
    /// <summary>
    /// Clamps the size to 8..200, so a 4 px request becomes 8. A cache hit only counts when the
    /// entry is non-null, which also catches a font Unity has already destroyed. If creation
    /// throws, null is stored and returned, and the caller's style keeps the skin font.
    /// </summary>
    private static Font GetFont(int size)
    {
        size = Mathf.Clamp(size, 8, 200);
        Font cached;
        if (FontCache.TryGetValue(size, out cached) && cached != null) return cached;
        try { cached = Font.CreateDynamicFontFromOSFont(FontNames, size); }
        catch { cached = null; }
        FontCache[size] = cached;
        return cached;
    }
    /// <summary>
    /// Floors the scale, makes sure the textures exist, then rebuilds the styles unless they were
    /// already built for a scale within 0.01. Each rebuild creates fresh GUIStyle objects, so
    /// callers must read the fields again after calling Prepare instead of keeping old references.
    /// </summary>
    internal static void Prepare(float scale)
    {
        Scale = Mathf.Max(0.6f, scale);
        EnsureTextures();
        // Textures were ensured above, so they exist even on this early-return path. For example,
        // stored 1.0 and a new 1.004 skips the rebuild.
        if (_ready && Mathf.Abs(_builtScale - Scale) < 0.01f) return;
        _builtScale = Scale;
        _ready = true;
        // Fonts depend only on the scale, so the cache is dropped only on a real scale change.
        // Its fonts are destroyed first, so stale-size fonts don't pile up.
        if (Mathf.Abs(_builtFontScale - Scale) > 0.01f)
        {
            foreach (Font font in FontCache.Values)
            {
                if (font != null) Object.Destroy(font);
            }
            FontCache.Clear();
            // Must be set before the MakeBox calls below, because they copy UiFont into their
            // styles.
            UiFont = GetFont(Mathf.RoundToInt(16f * Scale));
            _builtFontScale = Scale;
        }

        Window = MakeBox(TexWindow, 0);
        Window.padding = new RectOffset(0, 0, 0, 0);

        Card = MakeBox(TexCard, 0);
        Card.padding = new RectOffset(Px(10), Px(10), Px(8), Px(8));
        Card.margin = new RectOffset(0, 0, 0, 0);

        // Label sizes are the design size times Scale, rounded. For example, Title at Scale 1.2 is
        // 21 * 1.2 = 25.2, which rounds to 25 px.
        Title = MakeLabel(Mathf.RoundToInt(21f * Scale), TextMain);
        Title.fontStyle = FontStyle.Bold;
        Title.alignment = TextAnchor.MiddleLeft;
        Header = MakeLabel(Mathf.RoundToInt(14f * Scale), TextMain);
        Header.fontStyle = FontStyle.Bold;
        Subtitle = MakeLabel(Mathf.RoundToInt(12f * Scale), TextDim);
        Label = MakeLabel(Mathf.RoundToInt(13.5f * Scale), TextMain);
        LabelStrong = MakeLabel(Mathf.RoundToInt(14.5f * Scale), TextMain);
        LabelStrong.fontStyle = FontStyle.Bold;
        Small = MakeLabel(Mathf.RoundToInt(11.5f * Scale), TextDim);
        Tiny = MakeLabel(Mathf.RoundToInt(10f * Scale), TextDim);

        Button = MakeButton(TexBtn, TexBtnHover, TexBtnActive, TextMain, Mathf.RoundToInt(13f * Scale));
        // Dark text on the accent fill marks the selected button. MakeButton still switches hover
        // and pressed text to TextMain.
        ButtonActive = MakeButton(TexAccent, TexBtnHover, TexBtnActive, new Color(0.03f, 0.09f, 0.09f, 1f), Mathf.RoundToInt(13f * Scale));
        ButtonDanger = MakeButton(TexDanger, TexBtnHover, TexBtnActive, TextMain, Mathf.RoundToInt(13f * Scale));
        ButtonGhost = MakeButton(TexTransparent, TexBtnHover, TexBtnActive, TextDim, Mathf.RoundToInt(12.5f * Scale));

        BadgeWarn = MakeBadge(TexWarn, new Color(0.10f, 0.07f, 0.02f, 1f));
        BadgeGold = MakeBadge(TexGold, new Color(0.12f, 0.09f, 0.02f, 1f));
        BadgeInfo = MakeBadge(TexInfo, new Color(0.04f, 0.08f, 0.14f, 1f));
        BadgeDanger = MakeBadge(TexDanger, new Color(0.15f, 0.04f, 0.03f, 1f));

        // Every state uses the same background, so focusing or hovering the field does not change
        // its look. fixedHeight 0 lets the layout options decide the height.
        Search = new GUIStyle(GUI.skin.textField);
        Search.fontSize = Mathf.RoundToInt(13.5f * Scale);
        Search.font = GetFont(Search.fontSize);
        Search.normal.background = TexSearch;
        Search.focused.background = TexSearch;
        Search.hover.background = TexSearch;
        Search.active.background = TexSearch;
        Search.normal.textColor = TextMain;
        Search.focused.textColor = TextMain;
        Search.hover.textColor = TextMain;
        Search.border = new RectOffset(0, 0, 0, 0);
        Search.padding = new RectOffset(Px(8), Px(8), Px(4), Px(4));
        Search.clipping = TextClipping.Clip;
        Search.alignment = TextAnchor.MiddleLeft;
        Search.fixedHeight = 0f;

        // All three row variants get equal padding and margin, so plain, alternating and selected
        // rows line up. The 2 px bottom margin (before scaling) separates stacked rows.
        Row = MakeBox(TexRow, 0);
        Row.padding = new RectOffset(Px(6), Px(6), Px(4), Px(4));
        Row.margin = new RectOffset(0, 0, 0, Px(2));
        RowAlt = MakeBox(TexRowAlt, 0);
        RowAlt.padding = Row.padding;
        RowAlt.margin = Row.margin;
        RowSelected = MakeBox(TexRowSel, 0);
        RowSelected.padding = Row.padding;
        RowSelected.margin = Row.margin;

        // A toggle whose label turns Accent when checked and TextMain on hover.
        Check = new GUIStyle(GUI.skin.toggle);
        Check.fontSize = Mathf.RoundToInt(14f * Scale);
        Check.font = GetFont(Check.fontSize);
        Check.normal.textColor = TextDim;
        Check.onNormal.textColor = Accent;
        Check.hover.textColor = TextMain;
        Check.onHover.textColor = Accent;
        Check.margin = new RectOffset(0, Px(4), 0, 0);
        Check.padding = new RectOffset(0, 0, 0, 0);
        Check.fixedHeight = 0f;
        Check.clipping = TextClipping.Clip;
        Check.alignment = TextAnchor.MiddleLeft;

        BadgeWarnLabel = MakeLabel(Mathf.RoundToInt(10.5f * Scale), Warn);
        BadgeWarnLabel.wordWrap = false;

        Wrap = MakeLabel(Mathf.RoundToInt(11.5f * Scale), TextDim);
        Wrap.wordWrap = true;

        // A 9 px (scaled) flat track. The thumb below uses the same width so it fills the track.
        VScrollbar = new GUIStyle(GUI.skin.verticalScrollbar);
        VScrollbar.normal.background = TexScrollTrack;
        VScrollbar.hover.background = TexScrollTrack;
        VScrollbar.active.background = TexScrollTrack;
        VScrollbar.fixedWidth = Px(9);
        VScrollbar.border = new RectOffset(0, 0, 0, 0);

        VScrollbarThumb = new GUIStyle(GUI.skin.verticalScrollbarThumb);
        VScrollbarThumb.normal.background = TexScrollThumb;
        VScrollbarThumb.hover.background = TexScrollThumbHover;
        VScrollbarThumb.active.background = TexScrollThumbHover;
        VScrollbarThumb.fixedWidth = Px(9);
        VScrollbarThumb.border = new RectOffset(0, 0, 0, 0);

        // The arrow buttons are transparent and have fixedHeight 0, which leaves the scrollbar as
        // just a track and thumb.
        VScrollbarUp = new GUIStyle(GUI.skin.verticalScrollbarUpButton);
        VScrollbarUp.normal.background = TexTransparent;
        VScrollbarUp.hover.background = TexTransparent;
        VScrollbarUp.active.background = TexTransparent;
        VScrollbarUp.fixedHeight = 0f;

        // Copies the finished up-button style, so both arrows look the same.
        VScrollbarDown = new GUIStyle(VScrollbarUp);

        // Starts from the skin's thumb style but uses the track texture.
        VScrollbarTrack = new GUIStyle(GUI.skin.verticalScrollbarThumb);
        VScrollbarTrack.normal.background = TexScrollTrack;
        VScrollbarTrack.hover.background = TexScrollTrack;
        VScrollbarTrack.active.background = TexScrollTrack;

        // Transparent with no padding, so the scroll view adds nothing around the rows it
        // contains.
        ScrollView = new GUIStyle(GUI.skin.scrollView);
        ScrollView.normal.background = TexTransparent;
        ScrollView.hover.background = TexTransparent;
        ScrollView.active.background = TexTransparent;
        ScrollView.border = new RectOffset(0, 0, 0, 0);
        ScrollView.padding = new RectOffset(0, 0, 0, 0);

        AboutDedication = MakeLabel(Mathf.RoundToInt(26f * Scale), Gold);
        AboutDedication.fontStyle = FontStyle.Bold;
        AboutDedication.alignment = TextAnchor.MiddleLeft;
        // Row text uses ellipsis clipping, so long names end in "…" instead of being cut
        // mid-glyph.
        RowName = MakeLabel(Mathf.RoundToInt(13.5f * Scale), TextMain);
        RowName.fontStyle = FontStyle.Bold;
        RowName.clipping = TextClipping.Ellipsis;
        RowDetail = MakeLabel(Mathf.RoundToInt(11f * Scale), TextDim);
        RowDetail.clipping = TextClipping.Ellipsis;

        // Reuses the selected-row tint as a thin divider. Its height comes from the layout call.
        Separator = MakeBox(TexRowSel, 0);
        Separator.padding = new RectOffset(0, 0, 0, 0);
        Separator.margin = new RectOffset(0, Px(4), Px(3), Px(3));
    }
    /// <summary>
    /// Tints the white pixel through GUI.color. Restoring the previous color afterwards keeps the
    /// tint from leaking into later controls.
    /// </summary>
    internal static void Fill(Rect rect, Color color)
    {
        Color previous = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, TexWhite);
        GUI.color = previous;
    }
    /// <summary>
    /// Forces an untinted white GUI.color so the texture draws in its own colors, whatever tint the
    /// caller had set.
    /// </summary>
    internal static void Fill(Rect rect, Texture2D texture)
    {
        Color previous = GUI.color;
        GUI.color = Color.white;
        GUI.DrawTexture(rect, texture);
        GUI.color = previous;
    }
    /// <summary>
    /// Fills the rect, then draws a 1-pixel black strip at 45% alpha along its top edge.
    /// </summary>
    internal static void Swatch(Rect rect, Color color)
    {
        Fill(rect, color);
        Fill(new Rect(rect.x, rect.y, rect.width, 1), new Color(0f, 0f, 0f, 0.45f));
    }
    /// <summary>
    /// Draws a horizontal strip of the given thickness at the top of rect. The rect's own height is
    /// ignored.
    /// </summary>
    internal static void Line(Rect rect, Color color, float thickness)
    {
        Fill(new Rect(rect.x, rect.y, rect.width, thickness), color);
    }
    /// <summary>
    /// Returns a copy of the color with only alpha replaced. For example, Accent with 0.5 keeps RGB
    /// 0.20, 0.80, 0.72.
    /// </summary>
    internal static Color WithAlpha(Color color, float alpha)
    {
        return new Color(color.r, color.g, color.b, alpha);
    }
    /// <summary>
    /// Only TexWindow is checked, so all textures are recreated as a group. That also happens if
    /// TexWindow alone has been destroyed.
    /// </summary>
    private static void EnsureTextures()
    {
        if (TexWindow != null) return;
        TexWindow = MakeTex(new Color(0.035f, 0.037f, 0.043f, 0.985f));
        TexCard = MakeTex(new Color(0.065f, 0.069f, 0.080f, 1f));
        TexRow = MakeTex(new Color(0.098f, 0.104f, 0.120f, 1f));
        TexRowAlt = MakeTex(new Color(0.078f, 0.083f, 0.097f, 1f));
        TexRowSel = MakeTex(new Color(0.105f, 0.196f, 0.208f, 1f));
        TexDim = MakeTex(new Color(0f, 0f, 0f, 0.72f));
        TexWhite = MakeTex(Color.white);
        TexAccent = MakeTex(Accent);
        TexBtn = MakeTex(new Color(0.135f, 0.147f, 0.172f, 1f));
        TexBtnHover = MakeTex(new Color(0.190f, 0.208f, 0.245f, 1f));
        TexBtnActive = MakeTex(new Color(0.115f, 0.290f, 0.278f, 1f));
        TexSearch = MakeTex(new Color(0.118f, 0.126f, 0.147f, 1f));
        TexWarn = MakeTex(Warn);
        TexGold = MakeTex(Gold);
        TexInfo = MakeTex(new Color(0.35f, 0.58f, 0.85f, 1f));
        TexDanger = MakeTex(Danger);
        TexTransparent = MakeTex(new Color(0f, 0f, 0f, 0f));
        TexScrollTrack = MakeTex(new Color(0.090f, 0.095f, 0.110f, 1f));
        TexScrollThumb = MakeTex(new Color(0.270f, 0.300f, 0.360f, 1f));
        TexScrollThumbHover = MakeTex(new Color(0.360f, 0.400f, 0.470f, 1f));
    }
    /// <summary>
    /// Creates a 1x1 RGBA32 texture without mipmaps. Apply uploads the pixel to the GPU.
    /// HideAndDontSave keeps the texture out of the hierarchy and stops scene unloads from
    /// destroying it.
    /// </summary>
    private static Texture2D MakeTex(Color color)
    {
        Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        texture.SetPixel(0, 0, color);
        texture.Apply();
        texture.hideFlags = HideFlags.HideAndDontSave;
        return texture;
    }
    /// <summary>
    /// Copies the skin's box style and removes its border, so the flat texture is stretched without
    /// nine-slicing. Because it copies UiFont, the font must already be set.
    /// </summary>
    private static GUIStyle MakeBox(Texture2D background, int padding)
    {
        return new GUIStyle(GUI.skin.box)
        {
            normal = { background = background },
            border = new RectOffset(0, 0, 0, 0),
            padding = new RectOffset(padding, padding, padding, padding),
            margin = new RectOffset(0, 0, 0, 0),
            font = UiFont
        };
    }
    /// <summary>
    /// Labels are single-line, middle-left aligned, clipped, and have no padding or margin. Callers
    /// that need wrapping or bold change the returned style.
    /// </summary>
    private static GUIStyle MakeLabel(int size, Color color)
    {
        return new GUIStyle(GUI.skin.label)
        {
            fontSize = size,
            font = GetFont(size),
            normal = { textColor = color },
            clipping = TextClipping.Clip,
            wordWrap = false,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(0, 0, 0, 0),
            margin = new RectOffset(0, 0, 0, 0),
            fixedHeight = 0f
        };
    }
    /// <summary>
    /// The focused state reuses the hover background, and hover or pressed text always becomes
    /// TextMain. A zero border stretches the flat texture across the whole button.
    /// </summary>
    private static GUIStyle MakeButton(Texture2D normal, Texture2D hover, Texture2D active, Color textColor, int size)
    {
        GUIStyle style = new GUIStyle(GUI.skin.button);
        style.fontSize = size;
        style.font = GetFont(size);
        style.normal.background = normal;
        style.hover.background = hover;
        style.active.background = active;
        style.focused.background = hover;
        style.normal.textColor = textColor;
        style.hover.textColor = TextMain;
        style.active.textColor = TextMain;
        style.focused.textColor = textColor;
        style.border = new RectOffset(0, 0, 0, 0);
        style.padding = new RectOffset(Px(7), Px(7), Px(2), Px(2));
        style.margin = new RectOffset(0, Px(4), 0, 0);
        style.wordWrap = false;
        style.alignment = TextAnchor.MiddleCenter;
        style.clipping = TextClipping.Clip;
        return style;
    }
    /// <summary>
    /// Badges use a fixed 10 px design font at any style, centered in a tight scaled padding.
    /// </summary>
    private static GUIStyle MakeBadge(Texture2D background, Color textColor)
    {
        GUIStyle style = new GUIStyle(GUI.skin.box)
        {
            fontSize = Mathf.RoundToInt(10f * Scale)
        };
        style.font = GetFont(style.fontSize);
        style.normal.background = background;
        style.normal.textColor = textColor;
        style.alignment = TextAnchor.MiddleCenter;
        style.border = new RectOffset(0, 0, 0, 0);
        style.padding = new RectOffset(Px(4), Px(4), Px(1), Px(1));
        style.margin = new RectOffset(0, Px(4), 0, 0);
        style.clipping = TextClipping.Clip;
        return style;
    }
}
}
