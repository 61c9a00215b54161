/*
 * Draws and drives a full-screen IMGUI panel for teleporting players, with tabs for players, a
 * ping marker, campfires, settings and an about page. Update handles the toggle key, Escape,
 * deferred roster refreshes, the ping-driven reopen and auto-warp, and forces the cursor visible
 * while the panel is open. OnGUI rebuilds the filtered player lists on every event pass and then
 * draws the header, the search bar and the active tab. Two ExplorerSelection objects hold
 * multi-select state, one for players and one for campfires; each pass gives them a key order and
 * row rectangles in screen space. Button clicks go to Teleporter, Favorites and StatusActions,
 * while the Favorites, PlayerRoster and PingMarker events only set fields that later Update or
 * OnGUI passes act on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace PeakTp;

// 大面板 UI：列表 / 搜索 / 分类 / 传送 / 设置 / 关于。
internal sealed class TeleportPanel : MonoBehaviour
{
    /// <summary>
    /// Control name given to the search field through SetNextControlName and later passed to
    /// GUI.FocusControl; both uses must share this exact string, or auto-focus does nothing.
    /// </summary>
    private const string SearchControl = "PeakTp_Search";
    /// <summary>
    /// Keys of the two fixed chips. Group chips get keys of the form "mode:group" from
    /// CategoryKeyFor, and those always contain a colon, so they cannot equal these two.
    /// </summary>
    private const string CatAll = "all";
    private const string CatFav = "fav";
    /// <summary>
    /// Tab indices that OnGUI switches on. The settings and about tabs have no search bar and are
    /// excluded from search auto-focus.
    /// </summary>
    private const int TabPlayers = 0;
    private const int TabPing = 1;
    private const int TabCampfire = 2;
    private const int TabSettings = 3;
    private const int TabAbout = 4;
    /// <summary>
    /// Row heights in unscaled pixels. Each list passes them through UiTheme.Px both for the scroll
    /// content height and for each row rectangle, so rows and content stay in step at any scale.
    /// </summary>
    private const float PlayerRowHeight = 58f;
    private const float CampfireRowHeight = 46f;

    /// <summary>
    /// Set in Awake, set again by Update when it has become null, and cleared in OnDestroy only
    /// when it still points at this object.
    /// </summary>
    private static TeleportPanel _instance;

    /// <summary>
    /// Static mirror of _open for code outside this class. Only Open and Close write it.
    /// </summary>
    internal static bool IsOpen { get; private set; }

    private bool _open;
    private int _tab;
    private bool _showDetails;
    /// <summary>
    /// While true, Update only runs UpdateKeyCapture and OnGUI shows the capture overlay in place
    /// of the tabs.
    /// </summary>
    private bool _capturingKey;
    /// <summary>
    /// Frame in which Escape cancelled key capture. OnGUI compares it with the current frame so
    /// that the same Escape press does not also close the panel.
    /// </summary>
    private int _captureCancelFrame = -1;
    /// <summary>
    /// Frame in which the rebind button was pressed. UpdateKeyCapture ignores input until two
    /// frames later.
    /// </summary>
    private int _captureArmedFrame = -1;
    /// <summary>
    /// Set by the favourites event and by the refresh button, then consumed exactly once at the
    /// next Update, which calls PlayerRoster.RefreshNow.
    /// </summary>
    private bool _refreshPending;
    /// <summary>
    /// Requests keyboard focus on the search field. OnGUI clears it after one Layout event, so
    /// focus is applied once per open or tab switch and is never forced again after that.
    /// </summary>
    private bool _autoFocusPending = true;
    /// <summary>
    /// True only between BeginPingCapture and the next ping capture. Open clears it, so reopening
    /// the panel by hand stops the panel from reopening after a ping.
    /// </summary>
    private bool _awaitingPing;
    /// <summary>
    /// Both set by OnPingCaptured and consumed at the start of the next Update, which keeps the
    /// reopen and the warp on the main loop.
    /// </summary>
    private bool _reopenAfterPing;
    private bool _autoWarpAfterPing;

    private string _search = string.Empty;
    /// <summary>
    /// Holds Color, Status, Platform or None. Comparisons with it ignore case, and GroupOf treats
    /// any value other than Status or Platform as Color.
    /// </summary>
    private string _categoryMode = "Color";  // Color / Status / Platform / None
    private string _categoryKey = CatAll;
    private string _targetKey = string.Empty;     // 单选传送目标（详情 / 焦点）
    private string _campfireFocusKey = string.Empty; // 焦点篝火（右键传送等）

    /// <summary>
    /// Each list remembers its own scroll offset. The player and campfire offsets are also used to
    /// map rows from content space to screen space for hit-testing.
    /// </summary>
    private Vector2 _playerListScroll;
    private Vector2 _campfireListScroll;
    private Vector2 _categoryScroll;
    private Vector2 _detailScroll;
    private Vector2 _aboutScroll;
    private Vector2 _settingsScroll;

    // 资源管理器式多选（玩家 / 篝火各一份，互不干扰）
    private readonly ExplorerSelection _playerSelection = new ExplorerSelection();
    private readonly ExplorerSelection _campfireSelection = new ExplorerSelection();

    /// <summary>
    /// Last status message and the unscaled time it was set. StatusText shows it for 4 seconds; the
    /// start value of -100 keeps the first pass outside that window.
    /// </summary>
    private string _flash = string.Empty;
    private float _flashAt = -100f;

    /// <summary>
    /// Cursor visibility saved by Open and restored by Close.
    /// </summary>
    private bool _savedCursorVisible;
    /// <summary>
    /// -1 means no cursor state has been saved. Open stores the CursorLockMode as an int, and
    /// Close restores it only when the value is 0 or more.
    /// </summary>
    private int _savedLockState = -1;

    /// <summary>
    /// Players that pass the show-self setting and the search text, before the category filter. The
    /// chip counts are built from this list.
    /// </summary>
    private readonly List<PlayerEntry> _searchFiltered = new List<PlayerEntry>();
    /// <summary>
    /// What the player list draws: _searchFiltered narrowed by the chosen chip, followed by
    /// matching offline favourites when the favourites chip is chosen.
    /// </summary>
    private readonly List<PlayerEntry> _visibleEntries = new List<PlayerEntry>();
    private readonly List<CategoryChip> _chips = new List<CategoryChip>();
    /// <summary>
    /// Reused buffers of keys passed to ExplorerSelection.SetOrder each pass, so Shift ranges
    /// follow the order of the drawn rows.
    /// </summary>
    private readonly List<string> _playerOrder = new List<string>();
    private readonly List<string> _campfireOrder = new List<string>();

    /// <summary>
    /// Skin styles saved by ApplyScrollSkin and put back by RestoreScrollSkin in OnGUI's finally
    /// block.
    /// </summary>
    private GUIStyle _oldVScrollbar;
    private GUIStyle _oldVThumb;
    private GUIStyle _oldVUp;
    private GUIStyle _oldVDown;
    private GUIStyle _oldScrollView;

    private void Awake()
    {
        _instance = this;
        // Load the persisted default category mode before the first draw, so BuildLists groups
        // players correctly from the start.
        _categoryMode = ModConfig.NormalizeCategoryMode(ModConfig.DefaultCategoryMode.Value);
        // These handlers only set flags or clear state. Each subscription here is matched by an
        // unsubscription in OnDestroy, so a destroyed panel does not keep receiving events.
        Favorites.Changed += OnFavoritesChanged;
        PlayerRoster.RoomChanged += OnRoomChanged;
        PingMarker.Captured += OnPingCaptured;
    }

    private void OnDestroy()
    {
        Favorites.Changed -= OnFavoritesChanged;
        PlayerRoster.RoomChanged -= OnRoomChanged;
        PingMarker.Captured -= OnPingCaptured;
        // Clear the static reference only when it is this object, so a newer panel that already
        // set itself is not cleared.
        if (_instance == this)
        {
            _instance = null;
        }
        // Closing here puts back the saved cursor state, so a panel destroyed while open does not
        // leave the cursor unlocked.
        if (_open)
        {
            Close();
        }
    }

    private void Update()
    {
        // 场景切换销毁后，OnDestroy 可能晚于新单例的 Awake 执行。
        // 若单例已丢失，不要设 IsOpen=false，否则热键会闪烁（机场 ↔ 和平镇）。
        if (_instance == null)
        {
            _instance = this;
        }

        // Runs before the toggle-key check so the ping result shows on the frame after capture.
        // Open clears _reopenAfterPing itself, and the Flash that follows replaces Open's own
        // "panel opened" message.
        if (_reopenAfterPing)
        {
            _reopenAfterPing = false;
            if (!_open)
            {
                Open();
            }
            Flash($"已捕获 Ping 标点：{PingMarker.CoordText}");
        }

        // The config value is checked again when the flag is consumed, so turning auto-teleport
        // off between the capture and this frame stops the warp.
        if (_autoWarpAfterPing)
        {
            _autoWarpAfterPing = false;
            if (ModConfig.AutoTeleportOnPing != null && ModConfig.AutoTeleportOnPing.Value)
            {
                Teleporter.TryWarpLocalToPosition(PingMarker.Point, "已自动传送到 Ping 标点。");
            }
        }

        // Returning here also skips the toggle key, Escape, the pending refresh, cursor forcing,
        // the campfire tick and stale-key cleanup for as long as capture runs.
        if (_capturingKey)
        {
            UpdateKeyCapture();
            return;
        }

        // The toggle key takes priority; because of the else-if, Escape is not checked on a frame
        // in which the toggle key was pressed.
        if (KeyUtil.GetKeyDown(ModConfig.ToggleKeyCode))
        {
            Toggle();
        }
        else if (_open && ModConfig.CloseOnEscape != null && ModConfig.CloseOnEscape.Value && KeyUtil.GetKeyDown(KeyCode.Escape))
        {
            Close();
        }

        // Favourite changes and the refresh button only set this flag, so the roster rebuild
        // happens here, outside OnGUI's many event passes.
        if (_refreshPending)
        {
            _refreshPending = false;
            PlayerRoster.RefreshNow();
        }

        if (_open)
        {
            // 面板打开时强制显示鼠标光标（GUI 仍可用）。
            // 游戏中失焦时保存的锁定状态常为 None，若不在失焦时恢复，
            // 切回游戏光标会停留在 None 直到再次打开面板。
            if (Application.isFocused && (Cursor.lockState != CursorLockMode.None || !Cursor.visible))
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            // The campfire roster is ticked only while the panel is open.
            CampfireRoster.Tick();

            // Drop a target or campfire focus whose key is no longer in its roster, so the footer,
            // the details column and the action bars never act on a missing entry.
            if (!string.IsNullOrEmpty(_targetKey) && PlayerRoster.FindByKey(_targetKey) == null)
            {
                _targetKey = string.Empty;
            }
            if (!string.IsNullOrEmpty(_campfireFocusKey) && CampfireRoster.Find(_campfireFocusKey) == null)
            {
                _campfireFocusKey = string.Empty;
            }
        }
    }

    internal void Toggle()
    {
        if (_open)
        {
            Close();
        }
        else
        {
            Open();
        }
    }

    /// <summary>
    /// Reset capture and ping-wait state, save the current cursor state, unlock the cursor, and
    /// refresh both rosters at once so the first drawn frame has data.
    /// </summary>
    internal void Open()
    {
        _open = true;
        IsOpen = true;
        _autoFocusPending = true;
        _capturingKey = false;
        _awaitingPing = false;
        _reopenAfterPing = false;
        // The lock mode is stored as an int so -1 can mean "nothing saved". Each Open overwrites
        // the saved values.
        _savedLockState = (int)Cursor.lockState;
        _savedCursorVisible = Cursor.visible;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // Fallback for an empty mode value, using the same normalisation as Awake.
        if (string.IsNullOrEmpty(_categoryMode))
        {
            _categoryMode = ModConfig.NormalizeCategoryMode(ModConfig.DefaultCategoryMode.Value);
        }
        PlayerRoster.RefreshNow();
        CampfireRoster.RefreshNow();
        Flash($"面板已打开：{KeyUtil.Describe(ModConfig.ToggleKeyCode)} 关闭");
    }

    /// <summary>
    /// Clears _open and the capture flag but leaves _awaitingPing alone, which is what lets
    /// BeginPingCapture close the panel and still wait for a ping.
    /// </summary>
    internal void Close()
    {
        _open = false;
        IsOpen = false;
        _capturingKey = false;
        // The cursor is restored only while the application has focus; when it is unfocused, the
        // cursor values are left as they are.
        if (Application.isFocused)
        {
            if (_savedLockState >= 0)
            {
                Cursor.lockState = (CursorLockMode)_savedLockState;
            }
            Cursor.visible = _savedCursorVisible;
        }
    }

    /// <summary>
    /// Input is ignored on the frame capture was armed and the frame after it. For example, armed
    /// at frame 100 means frames 100 and 101 return early and frame 102 is the first one read.
    /// </summary>
    private void UpdateKeyCapture()
    {
        if (Time.frameCount <= _captureArmedFrame + 1)
        {
            return;
        }

        // Recording the cancel frame stops OnGUI's Escape handling in this same frame from closing
        // the panel too.
        if (KeyUtil.GetKeyDown(KeyCode.Escape))
        {
            _capturingKey = false;
            _captureCancelFrame = Time.frameCount;
            Flash("已取消改键。");
            return;
        }

        // A key that cannot be captured or is not bindable leaves capture running, so the user can
        // keep pressing keys until one is accepted.
        if (!KeyUtil.TryCaptureKey(out KeyCode captured) || !KeyUtil.IsBindable(captured))
        {
            return;
        }

        // Capture ends only after the new key is stored. From the next frame, Update checks
        // ModConfig.ToggleKeyCode against the new key.
        ModConfig.SetToggleKey(captured);
        _capturingKey = false;
        Flash("开关按键已改为 " + KeyUtil.Describe(captured) + "。");
    }

    /// <summary>
    /// Only sets a flag; Update does the refresh, because this event can fire while OnGUI is
    /// iterating lists.
    /// </summary>
    private void OnFavoritesChanged()
    {
        _refreshPending = true;
    }

    /// <summary>
    /// After a room change, the stored keys, the ping point and the scroll offsets belong to the
    /// old room, so they are all reset. The campfire list is rebuilt at once.
    /// </summary>
    private void OnRoomChanged()
    {
        _playerSelection.Clear();
        _campfireSelection.Clear();
        _campfireFocusKey = string.Empty;
        _targetKey = string.Empty;
        PingMarker.Clear();
        _playerListScroll = Vector2.zero;
        _campfireListScroll = Vector2.zero;
        Flash("检测到房间切换：选择、标点已清空。");
        CampfireRoster.RefreshNow();
    }

    /// <summary>
    /// Null is stored as empty text. The time uses the unscaled clock, so the 4-second display in
    /// StatusText is not affected by time scale.
    /// </summary>
    private void Flash(string text)
    {
        _flash = text ?? string.Empty;
        _flashAt = Time.unscaledTime;
    }

    /// <summary>
    /// The flag must be set before Close, because Close leaves it untouched while the next Open
    /// clears it.
    /// </summary>
    private void BeginPingCapture()
    {
        _awaitingPing = true;
        Close();
        Plugin.LogInfo("[标点] 面板已暂时关闭，等待本机 Ping。");
    }

    /// <summary>
    /// The auto-warp flag is set for every capture, whether or not the panel asked for one, so
    /// auto-teleport also works with the panel closed. Reopening happens only when BeginPingCapture
    /// started the wait.
    /// </summary>
    private void OnPingCaptured()
    {
        if (ModConfig.AutoTeleportOnPing != null && ModConfig.AutoTeleportOnPing.Value)
        {
            _autoWarpAfterPing = true;
        }
        if (!_awaitingPing)
        {
            return;
        }
        _awaitingPing = false;
        _reopenAfterPing = true;
    }

    /// <summary>
    /// IMGUI calls this several times per frame, once per event. The scale is the screen height
    /// over 1080, clamped to 0.72–2.2 and multiplied by the user scale: at 1440 it is about 1.33,
    /// at 720 it clamps to 0.72, at 2160 it is 2.0.
    /// </summary>
    private void OnGUI()
    {
        // 始终准备样式（快捷键提示条等也要用），不只在面板打开时。
        UiTheme.Prepare(Mathf.Clamp(Screen.height / 1080f, 0.72f, 2.2f) * ModConfig.ScaleMultiplier);

        if (!_open)
        {
            return;
        }

        // Escape is also handled here and the event is consumed, so no later IMGUI code sees the
        // key press. During key capture Escape is left for UpdateKeyCapture to cancel, and so is
        // the Escape of the frame in which it cancelled, which leaves the panel open.
        if (Event.current != null && Event.current.type == EventType.KeyDown
            && Event.current.keyCode == KeyCode.Escape && !_capturingKey && _captureCancelFrame != Time.frameCount
            && ModConfig.CloseOnEscape != null && ModConfig.CloseOnEscape.Value)
        {
            Close();
            Event.current.Use();
            return;
        }

        // Lists are rebuilt on every event pass, so Layout and Repaint see the same rows. The
        // selection passes and the skin change are undone in finally, even when drawing throws.
        BuildLists();
        _playerSelection.BeginPass();
        _campfireSelection.BeginPass();
        ApplyScrollSkin();
        try
        {
            // The panel is at most 1120×760 scaled pixels, keeps a 36 px margin and is centred. At
            // 1920×1080 with a scale of 1 it is 1120×760 at (400, 160).
            float width = Mathf.Min(Screen.width - UiTheme.Px(36f), UiTheme.Px(1120f));
            float height = Mathf.Min(Screen.height - UiTheme.Px(36f), UiTheme.Px(760f));
            Rect rect = new Rect(Mathf.Round((Screen.width - width) * 0.5f), Mathf.Round((Screen.height - height) * 0.5f), width, height);

            // Draws a full-screen dim layer, the window background, a 2 px accent line along the
            // top and a faint 1 px line along the bottom.
            UiTheme.Fill(new Rect(0f, 0f, Screen.width, Screen.height), UiTheme.TexDim);
            UiTheme.Fill(rect, UiTheme.TexWindow);
            UiTheme.Fill(new Rect(rect.x, rect.y, rect.width, UiTheme.Px(2f)), UiTheme.Accent);
            UiTheme.Fill(new Rect(rect.x, rect.yMax - UiTheme.Px(1f), rect.width, UiTheme.Px(1f)), UiTheme.WithAlpha(UiTheme.Accent, 0.35f));

            GUILayout.BeginArea(new Rect(rect.x + UiTheme.Px(14f), rect.y + UiTheme.Px(12f), rect.width - UiTheme.Px(28f), rect.height - UiTheme.Px(24f)));
            DrawHeader();
            // During key capture the overlay replaces both the search bar and the tab content.
            if (_capturingKey)
            {
                DrawCaptureOverlay();
            }
            else
            {
                if (_tab != TabAbout && _tab != TabSettings)
                {
                    DrawSearchBar();
                }
                switch (_tab)
                {
                    case TabPlayers:
                        DrawPlayersTab();
                        break;
                    case TabPing:
                        DrawPingTab();
                        break;
                    case TabCampfire:
                        DrawCampfireTab();
                        break;
                    case TabSettings:
                        DrawSettingsTab();
                        break;
                    case TabAbout:
                        DrawAboutTab();
                        break;
                }
            }
            GUILayout.EndArea();

            // 只在 OnGUI Layout 阶段聚焦，避免和输入事件互相打架。
            if (_autoFocusPending && Event.current != null && Event.current.type == EventType.Layout
                && _tab != TabAbout && _tab != TabSettings)
            {
                // The flag is cleared before focusing, so focus is requested once and not on each
                // later Layout event.
                _autoFocusPending = false;
                GUI.FocusControl(SearchControl);
            }
        }
        finally
        {
            RestoreScrollSkin();
            _playerSelection.EndPass();
            _campfireSelection.EndPass();
        }
    }

    /// <summary>
    /// Changes the shared GUI.skin, so every call must be matched by RestoreScrollSkin in the same
    /// OnGUI pass. Without that, other IMGUI code drawn later would get the panel's scrollbars.
    /// </summary>
    private void ApplyScrollSkin()
    {
        GUISkin skin = GUI.skin;
        _oldVScrollbar = skin.verticalScrollbar;
        _oldVThumb = skin.verticalScrollbarThumb;
        _oldVUp = skin.verticalScrollbarUpButton;
        _oldVDown = skin.verticalScrollbarDownButton;
        _oldScrollView = skin.scrollView;

        skin.verticalScrollbar = UiTheme.VScrollbar;
        skin.verticalScrollbarThumb = UiTheme.VScrollbarThumb;
        skin.verticalScrollbarUpButton = UiTheme.VScrollbarUp;
        skin.verticalScrollbarDownButton = UiTheme.VScrollbarDown;
        skin.scrollView = UiTheme.ScrollView;
    }

    private void RestoreScrollSkin()
    {
        // The four scrollbar styles are put back together, based only on whether the first was
        // saved. The scroll view style is checked on its own.
        GUISkin skin = GUI.skin;
        if (_oldVScrollbar != null)
        {
            skin.verticalScrollbar = _oldVScrollbar;
            skin.verticalScrollbarThumb = _oldVThumb;
            skin.verticalScrollbarUpButton = _oldVUp;
            skin.verticalScrollbarDownButton = _oldVDown;
        }
        if (_oldScrollView != null)
        {
            skin.scrollView = _oldScrollView;
        }
    }

    /// <summary>
    /// Draws the title, the version badge, five tab buttons and a network line. The Photon reads
    /// sit in a try block, so any exception there shows a fallback text.
    /// </summary>
    private void DrawHeader()
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label("玩家传送", UiTheme.Title, GUILayout.Width(UiTheme.Px(96f)));
        Badge("v" + Plugin.Version, UiTheme.BadgeInfo, 54f);
        GUILayout.Space(UiTheme.Px(8f));
        TabButton("玩家", TabPlayers);
        TabButton("标点", TabPing);
        TabButton("篝火", TabCampfire);
        TabButton("设置", TabSettings);
        TabButton("关于", TabAbout);
        GUILayout.FlexibleSpace();

        string net;
        try
        {
            // Example output when in a room: the room name followed by the player count, e.g. "房间
            // X · 4 人".
            net = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                ? "房间 " + PhotonNetwork.CurrentRoom.Name + " · " + PhotonNetwork.PlayerList.Length + " 人"
                : "未进入房间（菜单 / 机场）";
        }
        catch
        {
            net = "网络状态未知";
        }
        GUILayout.Label(net, UiTheme.Small);
        GUILayout.EndHorizontal();
        GUILayout.Space(UiTheme.Px(4f));
    }

    /// <summary>
    /// A click on the tab that is already active does nothing. Switching to the campfire tab
    /// refreshes campfires first; switching to settings or about drops keyboard focus so the search
    /// field does not keep taking keystrokes.
    /// </summary>
    private void TabButton(string label, int tab)
    {
        bool active = _tab == tab;
        if (GUILayout.Button(label, active ? UiTheme.ButtonActive : UiTheme.Button,
            GUILayout.Width(UiTheme.Px(52f)), GUILayout.Height(UiTheme.Px(24f))) && !active)
        {
            _tab = tab;
            if (tab == TabCampfire)
            {
                CampfireRoster.RefreshNow();
            }
            bool focusSearch = tab != TabAbout && tab != TabSettings;
            _autoFocusPending = focusSearch;
            if (!focusSearch)
            {
                GUI.FocusControl(null);
            }
        }
    }

    /// <summary>
    /// The search text is capped at 64 characters. The refresh button queues the player refresh for
    /// Update but refreshes campfires immediately. The rebind button records the arming frame that
    /// UpdateKeyCapture waits on.
    /// </summary>
    private void DrawSearchBar()
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label("搜索", UiTheme.Small, GUILayout.Width(UiTheme.Px(34f)));
        GUI.SetNextControlName(SearchControl);
        _search = GUILayout.TextField(_search ?? string.Empty, 64, UiTheme.Search, GUILayout.Height(UiTheme.Px(26f)), GUILayout.Width(UiTheme.Px(280f)));
        if (GUILayout.Button("清空", UiTheme.ButtonGhost, GUILayout.Width(UiTheme.Px(44f)), GUILayout.Height(UiTheme.Px(24f))))
        {
            _search = string.Empty;
        }

        GUILayout.Space(UiTheme.Px(8f));
        GUILayout.Label("分类", UiTheme.Small, GUILayout.Width(UiTheme.Px(30f)));
        ModeButton("颜色", "Color");
        ModeButton("状态", "Status");
        ModeButton("平台", "Platform");
        ModeButton("不分类", "None");

        GUILayout.FlexibleSpace();
        if (GUILayout.Button(_showDetails ? "隐藏详情" : "显示详情", UiTheme.Button, GUILayout.Width(UiTheme.Px(70f)), GUILayout.Height(UiTheme.Px(24f))))
        {
            _showDetails = !_showDetails;
        }
        if (GUILayout.Button("刷新", UiTheme.Button, GUILayout.Width(UiTheme.Px(48f)), GUILayout.Height(UiTheme.Px(24f))))
        {
            _refreshPending = true;
            CampfireRoster.RefreshNow();
            Flash("正在刷新玩家与篝火…");
        }
        if (GUILayout.Button(_capturingKey ? "按键…" : "改键", UiTheme.Button, GUILayout.Width(UiTheme.Px(52f)), GUILayout.Height(UiTheme.Px(24f))))
        {
            _capturingKey = true;
            _captureArmedFrame = Time.frameCount;
            Flash("请按下新的开关按键（Esc 取消）。");
        }
        if (GUILayout.Button("关闭", UiTheme.ButtonDanger, GUILayout.Width(UiTheme.Px(48f)), GUILayout.Height(UiTheme.Px(24f))))
        {
            Close();
        }
        GUILayout.EndHorizontal();
        GUILayout.Space(UiTheme.Px(6f));
    }

    /// <summary>
    /// The mode is compared without case. Changing it returns to the "all" chip, because the old
    /// group keys have the old mode prefix, and saves the mode as the new default.
    /// </summary>
    private void ModeButton(string label, string mode)
    {
        bool active = string.Equals(_categoryMode, mode, StringComparison.OrdinalIgnoreCase);
        if (GUILayout.Button(label, active ? UiTheme.ButtonActive : UiTheme.Button,
            GUILayout.Width(UiTheme.Px(52f)), GUILayout.Height(UiTheme.Px(24f))) && !active)
        {
            _categoryMode = mode;
            _categoryKey = CatAll;
            _categoryScroll = Vector2.zero;
            if (ModConfig.DefaultCategoryMode != null)
            {
                ModConfig.DefaultCategoryMode.Value = mode;
                ModConfig.Save();
            }
        }
    }

    /// <summary>
    /// The players tab has the category column, the shared player card, the optional details
    /// column, and the footer with the batch buttons.
    /// </summary>
    private void DrawPlayersTab()
    {
        GUILayout.BeginHorizontal();
        DrawCategoryColumn();
        GUILayout.Space(UiTheme.Px(8f));
        DrawPlayerCard();
        if (_showDetails)
        {
            GUILayout.Space(UiTheme.Px(8f));
            DrawDetailsColumn();
        }
        GUILayout.EndHorizontal();
        DrawPlayerFooter();
    }

    /// <summary>
    /// The ping and campfire tabs reuse the same player card and _playerSelection, so players
    /// checked on one tab stay checked on the others.
    /// </summary>
    private void DrawPingTab()
    {
        GUILayout.BeginHorizontal();
        DrawPingCard();
        GUILayout.Space(UiTheme.Px(8f));
        DrawPlayerCard();
        GUILayout.EndHorizontal();

        DrawPingActionBar();
    }

    private void DrawCampfireTab()
    {
        GUILayout.BeginHorizontal();
        DrawCampfireCard();
        GUILayout.Space(UiTheme.Px(8f));
        DrawPlayerCard();
        GUILayout.EndHorizontal();

        DrawCampfireActionBar();
    }

    /// <summary>
    /// The chips come from BuildLists. The headline count is _searchFiltered, i.e. after search and
    /// show-self but before the category filter. Choosing a chip scrolls the player list back to
    /// the top.
    /// </summary>
    private void DrawCategoryColumn()
    {
        GUILayout.BeginVertical(UiTheme.Card, GUILayout.Width(UiTheme.Px(186f)), GUILayout.ExpandHeight(true));
        GUILayout.Label("分类", UiTheme.Header);
        GUILayout.Label("共 " + _searchFiltered.Count + " 人在线", UiTheme.Tiny);
        GUILayout.Space(UiTheme.Px(2f));
        _categoryScroll = GUILayout.BeginScrollView(_categoryScroll, false, false, GUILayout.ExpandHeight(true));
        for (int i = 0; i < _chips.Count; i++)
        {
            CategoryChip chip = _chips[i];
            bool selected = string.Equals(_categoryKey, chip.Key, StringComparison.Ordinal);
            GUILayout.BeginHorizontal(selected ? UiTheme.RowSelected : UiTheme.Row);
            if (chip.HasSwatch)
            {
                Rect sw = GUILayoutUtility.GetRect(UiTheme.Px(10f), UiTheme.Px(14f), GUILayout.Width(UiTheme.Px(10f)), GUILayout.Height(UiTheme.Px(14f)));
                UiTheme.Swatch(new Rect(sw.x, sw.y + UiTheme.Px(2f), UiTheme.Px(8f), UiTheme.Px(10f)), chip.Swatch);
                GUILayout.Space(UiTheme.Px(3f));
            }
            else
            {
                GUILayout.Space(UiTheme.Px(2f));
            }

            if (GUILayout.Button(chip.Label + "  " + chip.Count.ToString(CultureInfo.InvariantCulture), UiTheme.ButtonGhost, GUILayout.Height(UiTheme.Px(22f))))
            {
                _categoryKey = chip.Key;
                _playerListScroll = Vector2.zero;
            }
            GUILayout.EndHorizontal();
        }
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
    }

    private void DrawPingCard()
    {
        GUILayout.BeginVertical(UiTheme.Card, GUILayout.Width(UiTheme.Px(320f)), GUILayout.ExpandHeight(true));
        GUILayout.Label("Ping 标点", UiTheme.Header);
        GUILayout.Space(UiTheme.Px(4f));

        // 自动传送开关：只落配置，面板关闭时 OnPingCaptured 也会结算。
        bool autoTeleport = ModConfig.AutoTeleportOnPing != null && ModConfig.AutoTeleportOnPing.Value;
        // Changing this toggle writes the same config entry as the settings tab, so both always
        // show the same value.
        bool nextAuto = GUILayout.Toggle(autoTeleport, " Ping 成功后自动传送自己", UiTheme.Check, GUILayout.Height(UiTheme.Px(20f)));
        if (nextAuto != autoTeleport)
        {
            if (ModConfig.AutoTeleportOnPing != null)
            {
                ModConfig.AutoTeleportOnPing.Value = nextAuto;
                ModConfig.Save();
            }
            Flash(nextAuto ? "已开启 Ping 自动传送。" : "已关闭 Ping 自动传送。");
        }
        GUILayout.Label(nextAuto
            ? "开启后：本机 Ping 成功会立刻传送到标点；面板关闭时也生效。"
            : "关闭时只记录标点，需要手动点“我 → 标点”。", UiTheme.Tiny);
        GUILayout.Space(UiTheme.Px(6f));

        // Closes the panel through BeginPingCapture, because the panel blocks game input while it
        // is open.
        if (GUILayout.Button(PingMarker.HasPoint ? "重新标记（自动关闭面板）" : "标记位置（自动关闭面板）", UiTheme.ButtonActive, GUILayout.Height(UiTheme.Px(28f))))
        {
            BeginPingCapture();
        }

        GUILayout.Space(UiTheme.Px(6f));
        if (PingMarker.HasPoint)
        {
            GUILayout.Label("已记录位置", UiTheme.Small);
            GUILayout.Label(PingMarker.CoordText, UiTheme.LabelStrong);
            GUILayout.Label("标记点：" + PingMarker.SurfaceCoordText, UiTheme.Tiny);
            GUILayout.Label("时间：" + PingMarker.AgeText + " · 第 " + PingMarker.CaptureCount + " 次捕获", UiTheme.Tiny);
            GUILayout.Space(UiTheme.Px(6f));
            if (GUILayout.Button("我 → 标点", UiTheme.ButtonActive, GUILayout.Height(UiTheme.Px(28f))))
            {
                Teleporter.TryWarpLocalToPosition(PingMarker.Point, "已传送到 Ping 标点。");
            }
            if (GUILayout.Button("清除标点", UiTheme.Button, GUILayout.Height(UiTheme.Px(24f))))
            {
                PingMarker.Clear();
                Flash("已清除标点。");
            }
        }
        else
        {
            GUILayout.Label("尚未记录标点", UiTheme.LabelStrong);
            GUILayout.Label("位置只保存在内存中，切换房间或重启后清除。", UiTheme.Small);
        }

        GUILayout.Space(UiTheme.Px(10f));
        // A one-pixel full-width line used as a divider.
        UiTheme.Fill(GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true)), UiTheme.TexRowSel);
        GUILayout.Space(UiTheme.Px(8f));
        GUILayout.Label("用法", UiTheme.Header);
        GUILayout.Label("1. 点上方按钮，面板会自动关闭；", UiTheme.Small);
        GUILayout.Label("2. 在游戏里对准地面按鼠标中键标记；", UiTheme.Small);
        GUILayout.Label("3. 捕获成功后会自动打开面板。", UiTheme.Small);
        GUILayout.Space(UiTheme.Px(6f));
        GUILayout.Label("提示：面板打开时会屏蔽游戏输入，所以标记时必须先关面板。", UiTheme.Tiny);
        GUILayout.FlexibleSpace();
        GUILayout.Label("标点来源：本机 Ping", UiTheme.Tiny);
        GUILayout.EndVertical();
    }

    /// <summary>
    /// The campfire selection is pruned after the list is drawn, so keys that vanished from the
    /// roster leave the selection and the focus.
    /// </summary>
    private void DrawCampfireCard()
    {
        GUILayout.BeginVertical(UiTheme.Card, GUILayout.Width(UiTheme.Px(360f)), GUILayout.ExpandHeight(true));
        GUILayout.BeginHorizontal();
        GUILayout.Label("篝火位置", UiTheme.Header);
        GUILayout.Label("（" + CampfireRoster.Entries.Count + "） · 已选 " + _campfireSelection.Selected.Count, UiTheme.Small);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("刷新", UiTheme.ButtonGhost, GUILayout.Width(UiTheme.Px(44f)), GUILayout.Height(UiTheme.Px(22f))))
        {
            CampfireRoster.RefreshNow();
            Flash("篝火列表已刷新。");
        }
        GUILayout.EndHorizontal();
        GUILayout.Label("单击 · Ctrl 多选 · Shift 连选 · 左键拖动框选", UiTheme.Tiny);
        GUILayout.Space(UiTheme.Px(2f));

        Rect list = GUILayoutUtility.GetRect(UiTheme.Px(80f), UiTheme.Px(80f), GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        DrawCampfireListView(list);
        PruneCampfireSelection();
        GUILayout.EndVertical();
    }

    /// <summary>
    /// The list viewport is a layout rect that fills the remaining space, at least 80×80 scaled
    /// pixels. Rows inside it are placed by hand with GUI calls.
    /// </summary>
    private void DrawPlayerCard()
    {
        GUILayout.BeginVertical(UiTheme.Card, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        GUILayout.BeginHorizontal();
        GUILayout.Label("玩家列表", UiTheme.Header);
        GUILayout.Label("（" + _visibleEntries.Count + "）", UiTheme.Small);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("全选可见", UiTheme.ButtonGhost, GUILayout.Width(UiTheme.Px(68f)), GUILayout.Height(UiTheme.Px(22f))))
        {
            SelectVisible();
        }
        if (GUILayout.Button("清空勾选", UiTheme.ButtonGhost, GUILayout.Width(UiTheme.Px(68f)), GUILayout.Height(UiTheme.Px(22f))))
        {
            _playerSelection.Clear();
        }
        GUILayout.EndHorizontal();
        GUILayout.Label("单击 · Ctrl 多选 · Shift 连选 · 左键拖动框选", UiTheme.Tiny);
        GUILayout.Space(UiTheme.Px(2f));

        Rect list = GUILayoutUtility.GetRect(UiTheme.Px(80f), UiTheme.Px(80f), GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        DrawPlayerListView(list);
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Offline favourites are left out of the order, so Shift ranges and marquee drags never select
    /// them. Only a plain click, without Ctrl or Shift, makes the clicked row the single target.
    /// </summary>
    private void DrawPlayerListView(Rect viewport)
    {
        _playerSelection.SetViewport(viewport);
        _playerOrder.Clear();
        for (int i = 0; i < _visibleEntries.Count; i++)
        {
            if (_visibleEntries[i].IsOfflineFavorite)
            {
                continue;
            }
            _playerOrder.Add(_visibleEntries[i].Key);
        }

        _playerSelection.SetOrder(_playerOrder);
        string clickedKey = _playerSelection.HandleEvents();
        if (!string.IsNullOrEmpty(clickedKey) && Event.current != null && !Event.current.control && !Event.current.shift)
        {
            _targetKey = clickedKey;
        }

        // The content height covers every row plus an 8 px pad and is at least the viewport
        // height. For example, 5 rows at scale 1 give 8 + 5×58 = 298. The width leaves 14 px for
        // the scrollbar.
        float height = Mathf.Max(viewport.height, UiTheme.Px(8f) + _visibleEntries.Count * UiTheme.Px(PlayerRowHeight));
        float width = Mathf.Max(UiTheme.Px(120f), viewport.width - UiTheme.Px(14f));
        _playerListScroll = GUI.BeginScrollView(viewport, _playerListScroll, new Rect(0f, 0f, width, height), false, false);

        if (_visibleEntries.Count == 0)
        {
            GUI.Label(new Rect(UiTheme.Px(6f), UiTheme.Px(8f), width - UiTheme.Px(12f), UiTheme.Px(24f)),
                string.IsNullOrEmpty(_search) ? "当前分类没有玩家。" : "没有匹配“" + _search + "”的玩家。", UiTheme.Small);
        }

        // Row i starts at 4 + i×58 in content space and is 56 tall, leaving a 2 px gap between
        // rows.
        for (int i = 0; i < _visibleEntries.Count; i++)
        {
            Rect row = new Rect(UiTheme.Px(2f), UiTheme.Px(4f) + i * UiTheme.Px(PlayerRowHeight), width - UiTheme.Px(4f), UiTheme.Px(PlayerRowHeight) - UiTheme.Px(2f));
            DrawPlayerRow(row, _visibleEntries[i], i, viewport);
        }

        GUI.EndScrollView();
        // The marquee is drawn after EndScrollView, in screen space, so the scroll view does not
        // clip or offset it.
        DrawMarquee(viewport, _playerSelection);
    }

    /// <summary>
    /// Background colour comes from the selected state or alternates with the row index. An accent
    /// bar on the left marks the selection focus and a gold bar on the right marks the single
    /// target.
    /// </summary>
    private void DrawPlayerRow(Rect row, PlayerEntry entry, int index, Rect viewport)
    {
        bool selected = _playerSelection.IsSelected(entry.Key);
        bool focus = string.Equals(entry.Key, _playerSelection.FocusKey, StringComparison.Ordinal);
        bool isTarget = string.Equals(entry.Key, _targetKey, StringComparison.Ordinal);

        UiTheme.Fill(row, selected ? UiTheme.TexRowSel : (index % 2 == 0 ? UiTheme.TexRow : UiTheme.TexRowAlt));
        if (focus)
        {
            UiTheme.Fill(new Rect(row.x, row.y, UiTheme.Px(3f), row.height), UiTheme.Accent);
        }
        if (isTarget)
        {
            UiTheme.Fill(new Rect(row.xMax - UiTheme.Px(3f), row.y, UiTheme.Px(3f), row.height), UiTheme.TexGold);
        }

        float x = row.x + UiTheme.Px(8f);
        bool prevChecked = selected;
        bool nextChecked;
        // Offline favourites get a disabled checkbox that always shows unchecked, and its result
        // never reaches the selection.
        if (entry.IsOfflineFavorite)
        {
            GUI.enabled = false;
            nextChecked = GUI.Toggle(new Rect(x, row.y + UiTheme.Px(19f), UiTheme.Px(18f), UiTheme.Px(18f)), false, string.Empty, UiTheme.Check);
            GUI.enabled = true;
        }
        else
        {
            nextChecked = GUI.Toggle(new Rect(x, row.y + UiTheme.Px(19f), UiTheme.Px(18f), UiTheme.Px(18f)), prevChecked, string.Empty, UiTheme.Check);
            if (nextChecked != prevChecked)
            {
                _playerSelection.OnCheckbox(entry.Key, nextChecked);
            }
        }
        x += UiTheme.Px(24f);

        UiTheme.Swatch(new Rect(x, row.y + UiTheme.Px(15f), UiTheme.Px(5f), UiTheme.Px(26f)), entry.Color);
        x += UiTheme.Px(12f);

        // Buttons are placed from the right edge leftward, each step moving by its width plus 4.
        // With row.xMax 900 at scale 1, the favourite button is at 838, target at 770, clear at
        // 714, "→我" at 672 and "我→" at 630, and rightTags ends at 626.
        float rightEdge = row.xMax - UiTheme.Px(8f);
        Rect favoriteRect = new Rect(rightEdge - UiTheme.Px(54f), row.y + UiTheme.Px(16f), UiTheme.Px(54f), UiTheme.Px(24f)); rightEdge -= UiTheme.Px(58f);
        Rect targetRect = new Rect(rightEdge - UiTheme.Px(64f), row.y + UiTheme.Px(16f), UiTheme.Px(64f), UiTheme.Px(24f)); rightEdge -= UiTheme.Px(68f);
        Rect clearRect = new Rect(rightEdge - UiTheme.Px(52f), row.y + UiTheme.Px(16f), UiTheme.Px(52f), UiTheme.Px(24f)); rightEdge -= UiTheme.Px(56f);
        Rect towardLocal = new Rect(rightEdge - UiTheme.Px(38f), row.y + UiTheme.Px(16f), UiTheme.Px(38f), UiTheme.Px(24f)); rightEdge -= UiTheme.Px(42f);
        Rect towardTarget = new Rect(rightEdge - UiTheme.Px(38f), row.y + UiTheme.Px(16f), UiTheme.Px(38f), UiTheme.Px(24f)); rightEdge -= UiTheme.Px(42f);
        float rightTags = rightEdge;

        // Badges stack leftward from just left of the buttons. Each one present moves the name's
        // right limit further left.
        float badges = rightTags - UiTheme.Px(4f);
        if (entry.NameMismatch)
        {
            GUI.Label(new Rect(badges - UiTheme.Px(64f), row.y + UiTheme.Px(7f), UiTheme.Px(64f), UiTheme.Px(16f)), "名称不一致", UiTheme.BadgeWarn);
            badges -= UiTheme.Px(68f);
        }
        if (entry.IsHost)
        {
            GUI.Label(new Rect(badges - UiTheme.Px(38f), row.y + UiTheme.Px(7f), UiTheme.Px(38f), UiTheme.Px(16f)), "房主", UiTheme.BadgeInfo);
            badges -= UiTheme.Px(42f);
        }
        if (isTarget)
        {
            GUI.Label(new Rect(badges - UiTheme.Px(34f), row.y + UiTheme.Px(7f), UiTheme.Px(34f), UiTheme.Px(16f)), "目标", UiTheme.BadgeGold);
            badges -= UiTheme.Px(38f);
        }

        // The name is at least 60 px wide even when badges crowd it. The second line ignores the
        // badges because they sit on the top line only.
        float textWidth = Mathf.Max(UiTheme.Px(60f), badges - x - UiTheme.Px(4f));
        string shownName = ShortName(entry.PreferredName) + (entry.IsLocal ? " （你）" : string.Empty);
        GUI.Label(new Rect(x, row.y + UiTheme.Px(3f), textWidth, UiTheme.Px(24f)), shownName, UiTheme.RowName);
        GUI.Label(new Rect(x, row.y + UiTheme.Px(27f), Mathf.Max(UiTheme.Px(60f), rightTags - x - UiTheme.Px(4f)), UiTheme.Px(22f)), BuildSecondaryLine(entry), UiTheme.RowDetail);

        // An offline favourite gets only a remove-favourite button and returns early, so it is
        // never registered for click or marquee hit-testing.
        if (entry.IsOfflineFavorite)
        {
            if (GUI.Button(favoriteRect, "移除收藏", UiTheme.Button))
            {
                Favorites.Toggle(entry);
                Flash("已移除收藏：" + entry.DisplayName);
            }
            return;
        }

        // Each of these buttons also makes the row the target and the only selection focus, so the
        // footer and the details column follow the player just acted on.
        if (entry.CanTeleport)
        {
            if (GUI.Button(towardTarget, "我→", UiTheme.Button))
            {
                _targetKey = entry.Key;
                _playerSelection.FocusOnly(entry.Key);
                Teleporter.TryTeleportLocalTo(entry.Character);
            }
            if (GUI.Button(towardLocal, "→我", UiTheme.Button))
            {
                _targetKey = entry.Key;
                _playerSelection.FocusOnly(entry.Key);
                Teleporter.TryTeleportToLocal(entry.Character);
            }
            if (GUI.Button(targetRect, string.Equals(_targetKey, entry.Key, StringComparison.Ordinal) ? "目标 ✓" : "设为目标", UiTheme.Button))
            {
                _targetKey = entry.Key;
                _playerSelection.FocusOnly(entry.Key);
            }
        }

        // The status-clear button is drawn only when the entry has a character. A failure shows
        // the error text returned by TryClear.
        if (entry.HasCharacter && GUI.Button(clearRect, "清状态", UiTheme.Button))
        {
            if (StatusActions.TryClear(entry.Character, out string error))
            {
                Flash("已清除 " + entry.DisplayName + " 的状态。");
            }
            else
            {
                Flash("清除状态失败：" + error);
            }
        }

        if (GUI.Button(favoriteRect, Favorites.Contains(entry) ? "★ 已藏" : "☆ 收藏", UiTheme.Button))
        {
            bool fav = Favorites.Toggle(entry);
            Flash((fav ? "已收藏：" : "已取消收藏：") + entry.DisplayName);
        }

        if (!entry.IsOfflineFavorite)
        {
            RegisterPlayerRow(entry, row, rightTags, viewport);
        }
    }

    /// <summary>
    /// Turns the content-space row into screen space by adding the viewport origin and subtracting
    /// the scroll offset. For example, viewport y 200, row y 120 and scroll 60 give a screen y of
    /// 260. The text hit area stops where the buttons begin and is at least 40 px wide.
    /// </summary>
    private void RegisterPlayerRow(PlayerEntry entry, Rect row, float buttonsLeft, Rect viewport)
    {
        float rowWidth = Mathf.Max(UiTheme.Px(40f), buttonsLeft - row.x);
        Rect screenRow = new Rect(
            viewport.x + row.x,
            viewport.y + row.y - _playerListScroll.y,
            row.width,
            row.height);
        Rect screenText = new Rect(screenRow.x, screenRow.y, Mathf.Min(rowWidth, screenRow.width), screenRow.height);
        _playerSelection.RegisterRow(entry.Key, screenRow, screenText);
    }

    /// <summary>
    /// Every campfire in roster order becomes a selectable key. Unlike the player list, any click
    /// that HandleEvents reports, including Ctrl or Shift, moves the campfire focus.
    /// </summary>
    private void DrawCampfireListView(Rect viewport)
    {
        _campfireSelection.SetViewport(viewport);
        _campfireOrder.Clear();
        for (int i = 0; i < CampfireRoster.Entries.Count; i++)
        {
            _campfireOrder.Add(CampfireRoster.Entries[i].Key);
        }

        _campfireSelection.SetOrder(_campfireOrder);
        string focused = _campfireSelection.HandleEvents();
        if (!string.IsNullOrEmpty(focused))
        {
            _campfireFocusKey = focused;
        }

        float height = Mathf.Max(viewport.height, UiTheme.Px(8f) + CampfireRoster.Entries.Count * UiTheme.Px(CampfireRowHeight));
        float width = Mathf.Max(UiTheme.Px(120f), viewport.width - UiTheme.Px(14f));
        _campfireListScroll = GUI.BeginScrollView(viewport, _campfireListScroll, new Rect(0f, 0f, width, height), false, false);

        if (CampfireRoster.Entries.Count == 0)
        {
            GUI.Label(new Rect(UiTheme.Px(6f), UiTheme.Px(8f), width - UiTheme.Px(12f), UiTheme.Px(24f)), "当前场景没有找到篝火。", UiTheme.Small);
        }

        for (int i = 0; i < CampfireRoster.Entries.Count; i++)
        {
            CampfireEntry entry = CampfireRoster.Entries[i];
            Rect row = new Rect(UiTheme.Px(2f), UiTheme.Px(4f) + i * UiTheme.Px(CampfireRowHeight), width - UiTheme.Px(4f), UiTheme.Px(CampfireRowHeight) - UiTheme.Px(2f));

            bool selected = _campfireSelection.IsSelected(entry.Key);
            bool focus = string.Equals(entry.Key, _campfireFocusKey, StringComparison.Ordinal);
            UiTheme.Fill(row, selected ? UiTheme.TexRowSel : (i % 2 == 0 ? UiTheme.TexRow : UiTheme.TexRowAlt));
            if (focus)
            {
                UiTheme.Fill(new Rect(row.x, row.y, UiTheme.Px(3f), row.height), UiTheme.Accent);
            }

            bool prev = selected;
            bool next = GUI.Toggle(new Rect(row.x + UiTheme.Px(8f), row.y + UiTheme.Px(13f), UiTheme.Px(18f), UiTheme.Px(18f)), prev, string.Empty, UiTheme.Check);
            // Checking a box moves the focus to that campfire; unchecking leaves the focus where
            // it was.
            if (next != prev)
            {
                _campfireSelection.OnCheckbox(entry.Key, next);
                if (next)
                {
                    _campfireFocusKey = entry.Key;
                }
            }

            float rowX = row.x + UiTheme.Px(32f);
            float buttonWidth = UiTheme.Px(40f);
            float textWidth = row.width - (rowX - row.x) - buttonWidth - UiTheme.Px(12f);

            // The label number is the 1-based position in the current roster, so it can change
            // when the roster is rebuilt.
            GUI.Label(new Rect(rowX, row.y + UiTheme.Px(3f), textWidth, UiTheme.Px(22f)), "篝火 #" + (i + 1), UiTheme.RowName);
            GUI.Label(new Rect(rowX, row.y + UiTheme.Px(24f), textWidth, UiTheme.Px(20f)), entry.Detail, UiTheme.RowDetail);

            // The row's teleport button makes this campfire the only selection and the focus
            // before warping.
            if (GUI.Button(new Rect(row.xMax - buttonWidth - UiTheme.Px(6f), row.y + UiTheme.Px(11f), buttonWidth, UiTheme.Px(24f)), "我→", UiTheme.Button))
            {
                _campfireFocusKey = entry.Key;
                _campfireSelection.SelectSingle(entry.Key);
                TeleportLocalToCampfire(entry);
            }

            // The text hit area stops short of the teleport button by its width plus 10 px, so
            // clicking the button does not start a row selection.
            float rowWidth = row.width - buttonWidth - UiTheme.Px(10f);
            Rect screenRow = new Rect(viewport.x + row.x, viewport.y + row.y - _campfireListScroll.y, row.width, row.height);
            Rect screenText = new Rect(screenRow.x, screenRow.y, rowWidth, screenRow.height);
            _campfireSelection.RegisterRow(entry.Key, screenRow, screenText);
        }

        GUI.EndScrollView();
        DrawMarquee(viewport, _campfireSelection);
    }

    // 绘制拖选框（聚合滚动容器内画在裁剪视口上方）。
    private void DrawMarquee(Rect viewport, ExplorerSelection selection)
    {
        // The marquee is clipped to the viewport. When they do not overlap, nothing is drawn: a
        // marquee at x 50–90 against a viewport starting at x 100 gives right ≤ left.
        if (!selection.Dragging)
        {
            return;
        }
        Rect marquee = selection.Marquee;
        float left = Mathf.Max(viewport.xMin, marquee.xMin);
        float top = Mathf.Max(viewport.yMin, marquee.yMin);
        float right = Mathf.Min(viewport.xMax, marquee.xMax);
        float bottom = Mathf.Min(viewport.yMax, marquee.yMax);
        if (right <= left || bottom <= top)
        {
            return;
        }

        Rect visible = new Rect(left, top, right - left, bottom - top);
        // Fills the area with low alpha and draws four 1 px edges at higher alpha.
        UiTheme.Fill(visible, UiTheme.WithAlpha(UiTheme.Accent, 0.16f));
        Color edge = UiTheme.WithAlpha(UiTheme.Accent, 0.75f);
        UiTheme.Fill(new Rect(visible.x, visible.y, visible.width, 1f), edge);
        UiTheme.Fill(new Rect(visible.x, visible.yMax - 1f, visible.width, 1f), edge);
        UiTheme.Fill(new Rect(visible.x, visible.y, 1f, visible.height), edge);
        UiTheme.Fill(new Rect(visible.xMax - 1f, visible.y, 1f, visible.height), edge);
    }

    /// <summary>
    /// The first button needs a ping point and at least one checked or target player; the second
    /// needs only a point. GUI.enabled is set back to true afterwards so later controls stay
    /// active.
    /// </summary>
    private void DrawPingActionBar()
    {
        GUILayout.BeginVertical(UiTheme.Card, GUILayout.Height(UiTheme.Px(66f)));
        GUILayout.BeginHorizontal();
        GUILayout.Label("标点：", UiTheme.Small);
        GUILayout.Label(PingMarker.HasPoint ? PingMarker.CoordText : "未记录", PingMarker.HasPoint ? UiTheme.LabelStrong : UiTheme.Small);
        GUILayout.Label("（" + PingMarker.AgeText + "）", UiTheme.Tiny);
        GUILayout.FlexibleSpace();

        // This list is rebuilt on every OnGUI event, so the button's enabled state follows the
        // current selection exactly.
        GUI.enabled = PingMarker.HasPoint && SelectedOrTargetCharacters().Count > 0;
        if (GUILayout.Button("勾选/目标 → 标点", UiTheme.ButtonActive, GUILayout.Width(UiTheme.Px(126f)), GUILayout.Height(UiTheme.Px(26f))))
        {
            TeleportPlayersToPing(false);
        }
        GUI.enabled = PingMarker.HasPoint;
        if (GUILayout.Button("全部玩家 → 标点", UiTheme.Button, GUILayout.Width(UiTheme.Px(118f)), GUILayout.Height(UiTheme.Px(26f))))
        {
            TeleportPlayersToPing(true);
        }
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        GUILayout.Label(StatusText(), UiTheme.Small);
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Every button needs a focus campfire from FocusCampfire, which falls back to the first
    /// selected campfire still in the roster.
    /// </summary>
    private void DrawCampfireActionBar()
    {
        GUILayout.BeginVertical(UiTheme.Card, GUILayout.Height(UiTheme.Px(66f)));
        GUILayout.BeginHorizontal();
        CampfireEntry focus = FocusCampfire();
        GUILayout.Label("焦点篝火：", UiTheme.Small);
        GUILayout.Label(focus != null ? "篝火 #" + FocusCampfireIndex() : "未选择", focus != null ? UiTheme.LabelStrong : UiTheme.Small);
        GUILayout.Label("已选 " + _campfireSelection.Selected.Count + " 个", UiTheme.Tiny);
        GUILayout.FlexibleSpace();

        GUI.enabled = focus != null;
        if (GUILayout.Button("我 → 篝火", UiTheme.Button, GUILayout.Width(UiTheme.Px(86f)), GUILayout.Height(UiTheme.Px(26f))))
        {
            TeleportLocalToCampfire(focus);
        }
        GUI.enabled = focus != null && SelectedOrTargetCharacters().Count > 0;
        if (GUILayout.Button("勾选/目标 → 篝火", UiTheme.ButtonActive, GUILayout.Width(UiTheme.Px(126f)), GUILayout.Height(UiTheme.Px(26f))))
        {
            TeleportPlayersToCampfires(false);
        }
        GUI.enabled = focus != null;
        if (GUILayout.Button("全部玩家 → 篝火", UiTheme.Button, GUILayout.Width(UiTheme.Px(118f)), GUILayout.Height(UiTheme.Px(26f))))
        {
            TeleportPlayersToCampfires(true);
        }
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        GUILayout.Label(StatusText(), UiTheme.Small);
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Shows the single target from _targetKey, not the checked rows. Without a target it shows
    /// only the help text and returns before the scroll view begins.
    /// </summary>
    private void DrawDetailsColumn()
    {
        GUILayout.BeginVertical(UiTheme.Card, GUILayout.Width(UiTheme.Px(286f)), GUILayout.ExpandHeight(true));
        GUILayout.Label("玩家详情", UiTheme.Header);
        GUILayout.Space(UiTheme.Px(2f));

        PlayerEntry entry = PlayerRoster.FindByKey(_targetKey);
        if (entry == null)
        {
            GUILayout.Label("先在列表里单击或点“设为目标”，这里会显示身份与名称核对信息。", UiTheme.Small);
            GUILayout.Space(UiTheme.Px(6f));
            GUILayout.Label("名称核对规则：", UiTheme.Label);
            GUILayout.Label("· 同时读取 Photon 昵称与 Steam 昵称", UiTheme.Small);
            GUILayout.Label("· 忽略 <color>、§、& 等颜色代码后比较", UiTheme.Small);
            GUILayout.Label("· 不一致会显示“名称不一致”标记", UiTheme.Small);
            GUILayout.EndVertical();
            return;
        }

        _detailScroll = GUILayout.BeginScrollView(_detailScroll, false, false, GUILayout.ExpandHeight(true));

        GUILayout.BeginHorizontal();
        Rect swatch = GUILayoutUtility.GetRect(UiTheme.Px(16f), UiTheme.Px(16f), GUILayout.Width(UiTheme.Px(16f)), GUILayout.Height(UiTheme.Px(16f)));
        UiTheme.Swatch(new Rect(swatch.x, swatch.y + UiTheme.Px(3f), UiTheme.Px(12f), UiTheme.Px(10f)), entry.Color);
        GUILayout.Label(entry.PreferredName, UiTheme.LabelStrong);
        GUILayout.EndHorizontal();

        if (entry.NameMismatch)
        {
            Badge("名称不一致", UiTheme.BadgeWarn, 72f);
        }
        else
        {
            Badge("名称一致", UiTheme.BadgeInfo, 64f);
        }

        GUILayout.Space(UiTheme.Px(4f));
        DetailRow("Photon 名", entry.PhotonName.Length > 0 ? entry.PhotonName : "—");
        DetailRow("Steam 名", entry.SteamName.Length > 0 ? entry.SteamName : "未获取（非好友 / 未缓存）");
        DetailRow("SteamID", entry.SteamIdText);
        DetailRow("Photon ID", entry.PhotonUserId.Length > 0 ? entry.PhotonUserId : "—");
        DetailRow("Actor", entry.ActorText);
        DetailRow("状态", entry.StatusText);
        DetailRow("颜色", entry.ColorName + " " + ColorCategory.Describe(entry.Color).Hex);
        DetailRow("平台", entry.Platform);
        // The local player has no distance, so a dash is shown; everyone else shows one decimal,
        // e.g. 12.34 becomes "12.3 m".
        DetailRow("距离", entry.IsLocal ? "—" : entry.Distance.ToString("0.0", CultureInfo.InvariantCulture) + " m");
        DetailRow("收藏", Favorites.Contains(entry) ? "是" : "否");

        GUILayout.Space(UiTheme.Px(6f));
        GUILayout.Label("身份键（收藏主键）", UiTheme.Small);
        GUILayout.Label(entry.Key, UiTheme.Tiny);

        // The normalised names are shown only when a mismatch was flagged, so the user can see
        // what was compared.
        if (entry.NameMismatch)
        {
            GUILayout.Space(UiTheme.Px(6f));
            GUILayout.Label("名称对比（已去掉颜色代码）", UiTheme.Small);
            GUILayout.Label("Photon: " + NameUtil.Normalize(entry.PhotonName), UiTheme.Tiny);
            GUILayout.Label("Steam : " + NameUtil.Normalize(entry.SteamName), UiTheme.Tiny);
        }

        GUILayout.Space(UiTheme.Px(8f));
        if (GUILayout.Button(Favorites.Contains(entry) ? "取消收藏" : "收藏该玩家", UiTheme.Button, GUILayout.Height(UiTheme.Px(26f))))
        {
            bool fav = Favorites.Toggle(entry);
            Flash((fav ? "已收藏：" : "已取消收藏：") + entry.DisplayName);
        }

        // Unlike the row button, this does not check HasCharacter first; TryClear's result and
        // error decide the message.
        if (GUILayout.Button("清除该玩家状态", UiTheme.ButtonDanger, GUILayout.Height(UiTheme.Px(26f))))
        {
            if (StatusActions.TryClear(entry.Character, out string error))
            {
                Flash("已清除 " + entry.DisplayName + " 的状态。");
            }
            else
            {
                Flash("清除状态失败：" + error);
            }
        }

        GUILayout.Label("房主可以清除任意玩家状态；非房主只能清自己。", UiTheme.Tiny);
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
    }

    /// <summary>
    /// A null value shows as a dash, so detail rows never print an empty cell for missing data.
    /// </summary>
    private void DetailRow(string label, string value)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, UiTheme.Small, GUILayout.Width(UiTheme.Px(62f)));
        GUILayout.Label(value ?? "—", UiTheme.Label);
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// The target buttons are disabled when there is no teleportable target. A disabled IMGUI
    /// button returns false, so target.Character is read only when a target exists.
    /// </summary>
    private void DrawPlayerFooter()
    {
        GUILayout.BeginVertical(UiTheme.Card, GUILayout.Height(UiTheme.Px(142f)));
        PlayerEntry target = PlayerRoster.FindByKey(_targetKey);

        GUILayout.BeginHorizontal();
        GUILayout.Label("目标(单选)：", UiTheme.Small, GUILayout.Width(UiTheme.Px(78f)));
        GUILayout.Label(target != null ? target.PreferredName + "  " + target.ActorText : "未选择（单击行或“设为目标”）", UiTheme.LabelStrong);
        if (target != null && target.NameMismatch)
        {
            Badge("名称不一致", UiTheme.BadgeWarn, 64f);
        }
        GUILayout.FlexibleSpace();
        GUI.enabled = target != null && target.CanTeleport;
        if (GUILayout.Button("我 → 目标", UiTheme.Button, GUILayout.Width(UiTheme.Px(82f)), GUILayout.Height(UiTheme.Px(26f))))
        {
            Teleporter.TryTeleportLocalTo(target.Character);
        }
        if (GUILayout.Button("目标 → 我", UiTheme.Button, GUILayout.Width(UiTheme.Px(82f)), GUILayout.Height(UiTheme.Px(26f))))
        {
            Teleporter.TryTeleportToLocal(target.Character);
        }
        GUI.enabled = target != null;
        if (GUILayout.Button(target != null && Favorites.Contains(target) ? "取消收藏" : "收藏目标", UiTheme.Button, GUILayout.Width(UiTheme.Px(82f)), GUILayout.Height(UiTheme.Px(26f))))
        {
            bool fav = Favorites.Toggle(target);
            Flash((fav ? "已收藏：" : "已取消收藏：") + target.DisplayName);
        }
        GUI.enabled = true;
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label("勾选(批量) " + _playerSelection.Selected.Count + " 人", UiTheme.Small, GUILayout.Width(UiTheme.Px(112f)));
        // Needs a teleportable target and at least one checked key. The checked keys can still
        // belong to players who cannot teleport, which QueueCheckedToTarget reports when none
        // remain.
        GUI.enabled = target != null && target.CanTeleport && _playerSelection.Selected.Count > 0;
        if (GUILayout.Button("勾选 → 目标", UiTheme.ButtonActive, GUILayout.Width(UiTheme.Px(94f)), GUILayout.Height(UiTheme.Px(24f))))
        {
            QueueCheckedToTarget(target);
        }
        GUI.enabled = _playerSelection.Selected.Count > 0;
        if (GUILayout.Button("勾选 → 我", UiTheme.Button, GUILayout.Width(UiTheme.Px(84f)), GUILayout.Height(UiTheme.Px(24f))))
        {
            QueueCheckedToLocal();
        }
        GUI.enabled = target != null && target.CanTeleport;
        if (GUILayout.Button("全部 → 目标", UiTheme.Button, GUILayout.Width(UiTheme.Px(94f)), GUILayout.Height(UiTheme.Px(24f))))
        {
            QueueAllToTarget(target);
        }
        GUI.enabled = true;
        if (GUILayout.Button("全部 → 我", UiTheme.Button, GUILayout.Width(UiTheme.Px(84f)), GUILayout.Height(UiTheme.Px(24f))))
        {
            QueueAllToLocal();
        }
        GUILayout.FlexibleSpace();
        // The clear-queue button appears only while Teleporter reports work in progress.
        if (Teleporter.IsBusy && GUILayout.Button("清空队列", UiTheme.ButtonDanger, GUILayout.Width(UiTheme.Px(74f)), GUILayout.Height(UiTheme.Px(24f))))
        {
            Teleporter.ClearQueue();
            Flash("已清空传送队列。");
        }
        GUILayout.EndHorizontal();

        GUILayout.Label("单击行 = 设为单选目标；Ctrl/Shift/拖动 = 只勾选批量，不改变目标。", UiTheme.Tiny);
        GUILayout.Label("非房主：活着的目标自动用 Stick（不重置状态）；死亡目标用复活传送。", UiTheme.Tiny);
        GUILayout.Space(UiTheme.Px(3f));
        GUILayout.Label(StatusText(), UiTheme.Small);
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Each control writes its config entry and saves at once. Entries that are null are skipped by
    /// the helper methods, label included.
    /// </summary>
    private void DrawSettingsTab()
    {
        GUILayout.BeginVertical(UiTheme.Card, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        _settingsScroll = GUILayout.BeginScrollView(_settingsScroll, false, false, GUILayout.ExpandHeight(true));

        GUILayout.Label("设置", UiTheme.Title);
        GUILayout.Label("所有实验功能都在这里有显式开关，不使用隐藏配置；修改会立即保存到自动生成的 cfg。", UiTheme.Small);
        GUILayout.Label("实验功能只建议在自己的私房使用，可能被第三方防护拦截。", UiTheme.Tiny);
        GUILayout.Space(UiTheme.Px(8f));

        GUILayout.Label("常规", UiTheme.Header);
        FloatStepper("界面缩放", ModConfig.UiScale, 0.75f, 1.75f, 0.05f, "x", "与屏幕分辨率缩放相乘；范围 0.75-1.75。", "0.00");
        FloatStepper("列表刷新间隔", ModConfig.RefreshSeconds, 0.2f, 5.0f, 0.05f, "s", "玩家列表刷新间隔；范围 0.2-5 秒。", "0.00");
        IntStepper("批量传送间隔", ModConfig.BatchDelayMs, 80, 2000, 20, "ms", "批量传送时每个人的间隔；范围 80-2000。");
        SettingToggle("优先显示 Steam 昵称", ModConfig.PreferSteamName, "名称一致时优先显示 Steam 昵称，否则优先显示 Photon 昵称。");
        SettingToggle("Esc 关闭面板", ModConfig.CloseOnEscape, "面板打开时按 Esc 关闭，不会打开游戏暂停菜单。");
        SettingToggle("启动时运行自检", ModConfig.SelfTest, "下次启动游戏生效；结果写入 BepInEx 日志。");

        GUILayout.Space(UiTheme.Px(8f));
        GUILayout.Label("非房主传送", UiTheme.Header);
        GUILayout.Label("活着的目标自动使用 RPCA_Stick：只移动 Hip，不复活、不丢物品、不清状态。", UiTheme.Small);
        SettingToggle("硬传送失败时回退复活", ModConfig.AllowReviveFallback, "Stick 失败时改用 RPCA_ReviveAtPosition；会复活/丢物品/重置状态。默认关闭。");
        // With format "0", a value of 0 shows as "不限"; the range 0–5000 in steps of 50 lets the
        // user reach that value.
        FloatStepper("硬传送最大距离", ModConfig.StickTeleportMaxDistance, 0f, 5000f, 50f, "m", "0 = 不限制；超过距离的 Stick 会被拒绝。", "0");
        IntStepper("硬传送释放延迟", ModConfig.StickUnstickDelayMs, 100, 2000, 50, "ms", "钉住 Hip 后多久发送 ClearJoint；范围 100-2000。");
        SettingToggle("复活传送时回收物品", ModConfig.NonHostItemRecovery, "走 RPCA_ReviveAtPosition 时按物品 Guid 尝试捡回原物品。");

        GUILayout.Space(UiTheme.Px(8f));
        GUILayout.Label("其他", UiTheme.Header);
        SettingToggle("Ping 成功后自动传送自己", ModConfig.AutoTeleportOnPing, "与标点页的开关同步；本机 Ping 成功会立刻落到标点。");
        SettingToggle("传送烟雾特效", ModConfig.TeleportPoof, "本地传送时播放原版 poof 特效。");

        GUILayout.Space(UiTheme.Px(12f));
        if (GUILayout.Button("恢复实验功能默认值", UiTheme.ButtonDanger, GUILayout.Height(UiTheme.Px(26f))))
        {
            ResetExperimentalSettings();
        }
        GUILayout.Space(UiTheme.Px(4f));
        GUILayout.Label("配置文件：" + ModConfig.ConfigPath, UiTheme.Wrap);
        GUILayout.Label("修改立即写入；删除后重启会恢复默认。", UiTheme.Tiny);

        GUILayout.EndScrollView();
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Saves and logs only on an actual change. A null entry draws nothing, not even the
    /// description.
    /// </summary>
    private static void SettingToggle(string label, ConfigEntry<bool> entry, string description)
    {
        if (entry == null)
        {
            return;
        }
        bool current = entry.Value;
        bool next = GUILayout.Toggle(current, " " + label, UiTheme.Check, GUILayout.Height(UiTheme.Px(20f)));
        if (next != current)
        {
            entry.Value = next;
            ModConfig.Save();
            Plugin.LogInfo("[设置] " + label + " = " + next);
        }
        GUILayout.Label(description, UiTheme.Tiny);
        GUILayout.Space(UiTheme.Px(2f));
    }

    /// <summary>
    /// Each press moves the value by step and clamps it. For example, a batch delay of 90 minus 20
    /// is clamped to 80. A value outside the range read from the file is shown unchanged until a
    /// button is pressed.
    /// </summary>
    private static void IntStepper(string label, ConfigEntry<int> entry, int min, int max, int step, string suffix, string description)
    {
        if (entry == null)
        {
            return;
        }
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, UiTheme.Small, GUILayout.Width(UiTheme.Px(150f)));
        if (GUILayout.Button("-", UiTheme.Button, GUILayout.Width(UiTheme.Px(26f)), GUILayout.Height(UiTheme.Px(22f))))
        {
            entry.Value = Mathf.Clamp(entry.Value - step, min, max);
            ModConfig.Save();
            Plugin.LogInfo("[设置] " + label + " = " + entry.Value);
        }
        GUILayout.Label(entry.Value.ToString(CultureInfo.InvariantCulture) + suffix, UiTheme.LabelStrong, GUILayout.Width(UiTheme.Px(74f)));
        if (GUILayout.Button("+", UiTheme.Button, GUILayout.Width(UiTheme.Px(26f)), GUILayout.Height(UiTheme.Px(22f))))
        {
            entry.Value = Mathf.Clamp(entry.Value + step, min, max);
            ModConfig.Save();
            Plugin.LogInfo("[设置] " + label + " = " + entry.Value);
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Label(description, UiTheme.Tiny);
        GUILayout.Space(UiTheme.Px(2f));
    }

    /// <summary>
    /// The "不限" text appears only with the default "0" format and a value of 0 or below. Steppers
    /// given "0.00" always show the number. Clamping keeps values inside the range after any press.
    /// </summary>
    private static void FloatStepper(string label, ConfigEntry<float> entry, float min, float max, float step, string suffix, string description, string format = "0")
    {
        if (entry == null)
        {
            return;
        }
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, UiTheme.Small, GUILayout.Width(UiTheme.Px(150f)));
        if (GUILayout.Button("-", UiTheme.Button, GUILayout.Width(UiTheme.Px(26f)), GUILayout.Height(UiTheme.Px(22f))))
        {
            entry.Value = Mathf.Clamp(entry.Value - step, min, max);
            ModConfig.Save();
            Plugin.LogInfo("[设置] " + label + " = " + entry.Value);
        }
        string shown = format == "0" && entry.Value <= 0f
            ? "不限"
            : entry.Value.ToString(format, CultureInfo.InvariantCulture) + suffix;
        GUILayout.Label(shown, UiTheme.LabelStrong, GUILayout.Width(UiTheme.Px(74f)));
        if (GUILayout.Button("+", UiTheme.Button, GUILayout.Width(UiTheme.Px(26f)), GUILayout.Height(UiTheme.Px(22f))))
        {
            entry.Value = Mathf.Clamp(entry.Value + step, min, max);
            ModConfig.Save();
            Plugin.LogInfo("[设置] " + label + " = " + entry.Value);
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Label(description, UiTheme.Tiny);
        GUILayout.Space(UiTheme.Px(2f));
    }

    /// <summary>
    /// Resets only these six entries; scale, refresh interval, batch delay and the general toggles
    /// keep their values. One Save at the end writes them all.
    /// </summary>
    private static void ResetExperimentalSettings()
    {
        if (ModConfig.AllowReviveFallback != null)
        {
            ModConfig.AllowReviveFallback.Value = false;
        }
        if (ModConfig.StickTeleportMaxDistance != null)
        {
            ModConfig.StickTeleportMaxDistance.Value = 0f;
        }
        if (ModConfig.StickUnstickDelayMs != null)
        {
            ModConfig.StickUnstickDelayMs.Value = 350;
        }
        if (ModConfig.NonHostItemRecovery != null)
        {
            ModConfig.NonHostItemRecovery.Value = true;
        }
        if (ModConfig.AutoTeleportOnPing != null)
        {
            ModConfig.AutoTeleportOnPing.Value = false;
        }
        if (ModConfig.TeleportPoof != null)
        {
            ModConfig.TeleportPoof.Value = true;
        }
        ModConfig.Save();
        Plugin.LogInfo("[设置] 已恢复实验功能默认值。");
    }

    /// <summary>
    /// Static text plus the live key name and file paths; these labels change no state.
    /// </summary>
    private void DrawAboutTab()
    {
        GUILayout.BeginVertical(UiTheme.Card, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        _aboutScroll = GUILayout.BeginScrollView(_aboutScroll, false, false, GUILayout.ExpandHeight(true));

        GUILayout.Label(Plugin.DisplayName, UiTheme.Title);
        GUILayout.Label("为阿青制作", UiTheme.AboutDedication);
        GUILayout.Space(UiTheme.Px(10f));
        GUILayout.Label("作者：" + Plugin.Author, UiTheme.Label);
        GUILayout.Label("GUID：" + Plugin.Guid, UiTheme.Label);
        GUILayout.Label("文件：com.github.jallaria.peaktp.dll", UiTheme.Label);
        GUILayout.Label("版本：v" + Plugin.Version, UiTheme.Label);
        GUILayout.Space(UiTheme.Px(8f));
        UiTheme.Fill(GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true)), UiTheme.TexRowSel);
        GUILayout.Space(UiTheme.Px(8f));

        GUILayout.Label("功能", UiTheme.Header);
        GUILayout.Label("· 玩家搜索：名字 / SteamID / #编号 / 颜色 / 平台", UiTheme.Wrap);
        GUILayout.Label("· 分类：玩家颜色、状态、平台、收藏", UiTheme.Wrap);
        GUILayout.Label("· 玩家传送：我 → 目标、目标 → 我", UiTheme.Wrap);
        GUILayout.Label("· 批量：勾选或框选玩家，送到目标 / 我 / 标点 / 篝火", UiTheme.Wrap);
        GUILayout.Label("· 收藏：按 SteamID 保存；Steam 名与 Photon 名不一致会标记", UiTheme.Wrap);
        GUILayout.Label("· Ping 标点：点标记按钮关闭面板，用中键标记后自动回来", UiTheme.Wrap);
        GUILayout.Label("· Ping 自动传送：可在标点页开启，Ping 成功立刻落到标点", UiTheme.Wrap);
        GUILayout.Label("· 篝火：多选篝火位置，把玩家分配过去", UiTheme.Wrap);
        GUILayout.Label("· 资源管理器式多选：单击 / Ctrl / Shift / 按住左键拖动框选", UiTheme.Wrap);

        GUILayout.Space(UiTheme.Px(8f));
        GUILayout.Label("非房主传送", UiTheme.Header);
        GUILayout.Label("· 活着的目标自动用 Stick：不丢物品、不复活、不清状态；可能出现物理抖动。", UiTheme.Wrap);
        GUILayout.Label("· 死亡/昏迷目标用复活传送，会重置状态并丢物品（可回收）。", UiTheme.Wrap);
        GUILayout.Label("· 详情页“清除该玩家状态”：房主可清任意玩家，非房主只能清自己。", UiTheme.Wrap);

        GUILayout.Space(UiTheme.Px(8f));
        GUILayout.Label("按键", UiTheme.Header);
        GUILayout.Label("· " + KeyUtil.Describe(ModConfig.ToggleKeyCode) + "：打开 / 关闭面板", UiTheme.Wrap);
        GUILayout.Label("· Esc：关闭面板（可在配置中关闭）", UiTheme.Wrap);
        GUILayout.Label("· 鼠标中键：游戏内 Ping 标点（先点“标记位置”）", UiTheme.Wrap);

        GUILayout.Space(UiTheme.Px(8f));
        GUILayout.Label("文件", UiTheme.Header);
        GUILayout.Label("配置：" + ModConfig.ConfigPath, UiTheme.Wrap);
        GUILayout.Label("收藏：" + Favorites.FilePath, UiTheme.Wrap);
        GUILayout.Label("标点：仅内存，切换房间 / 重启后清除", UiTheme.Small);

        GUILayout.Space(UiTheme.Px(8f));
        GUILayout.Label("请在自己的房间或私人局使用；公开房间传送可能违反游戏规则。", UiTheme.Small);

        GUILayout.EndScrollView();
        GUILayout.EndVertical();
    }

    /// <summary>
    /// The cancel button stops capture without recording a cancel frame, unlike the Escape path in
    /// UpdateKeyCapture.
    /// </summary>
    private void DrawCaptureOverlay()
    {
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical(UiTheme.Card, GUILayout.ExpandWidth(true));
        GUILayout.Label("改键", UiTheme.Title);
        GUILayout.Label("请按下新的开关按键。", UiTheme.Label);
        GUILayout.Label("Esc 取消 · 当前按键：" + KeyUtil.Describe(ModConfig.ToggleKeyCode), UiTheme.Small);
        GUILayout.Space(UiTheme.Px(8f));
        if (GUILayout.Button("取消", UiTheme.Button, GUILayout.Width(UiTheme.Px(80f)), GUILayout.Height(UiTheme.Px(26f))))
        {
            _capturingKey = false;
        }
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
    }

    /// <summary>
    /// A panel flash wins for 4 seconds, then Teleporter's status for 8 seconds after it was set,
    /// then a fixed hint. A flash 5 s old with a teleport status 3 s old therefore shows the
    /// teleport status.
    /// </summary>
    private string StatusText()
    {
        if (!string.IsNullOrEmpty(_flash) && Time.unscaledTime - _flashAt < 4f)
        {
            return _flash;
        }
        if (Time.unscaledTime - Teleporter.StatusAt < 8f && !string.IsNullOrEmpty(Teleporter.Status))
        {
            return Teleporter.Status;
        }
        return "就绪：单击选中，Ctrl/Shift 多选，拖动框选。";
    }

    /// <summary>
    /// A 24 px high button of the given scaled width in the default button style.
    /// </summary>
    private static bool SmallButton(string text, float width)
    {
        return GUILayout.Button(text, UiTheme.Button, GUILayout.Width(UiTheme.Px(width)), GUILayout.Height(UiTheme.Px(24f)));
    }

    private static void Badge(string text, GUIStyle style, float width)
    {
        GUILayout.Label(text, style, GUILayout.Width(UiTheme.Px(width)), GUILayout.Height(UiTheme.Px(16f)));
    }

    /// <summary>
    /// Names longer than 34 characters are cut to 33 plus an ellipsis, so a 40-character name comes
    /// out 34 characters long. Null comes back as an empty string.
    /// </summary>
    private static string ShortName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length <= 34)
        {
            return name ?? string.Empty;
        }
        return name.Substring(0, 33) + "…";
    }

    /// <summary>
    /// One entry in the category column: its filter key, label, count after search, and an optional
    /// colour swatch used in Color mode.
    /// </summary>
    private sealed class CategoryChip
    {
        internal string Key;
        internal string Label;
        internal int Count;
        internal bool HasSwatch;
        internal Color Swatch;
    }

    /// <summary>
    /// Runs on every OnGUI event. Order matters: filter by show-self and search, build chips, check
    /// that the chosen chip still exists, filter by category, append offline favourites, and
    /// finally prune selections of players that left.
    /// </summary>
    private void BuildLists()
    {
        _searchFiltered.Clear();
        _visibleEntries.Clear();
        _chips.Clear();

        // A missing ShowSelf entry counts as showing the local player.
        bool showSelf = ModConfig.ShowSelf == null || ModConfig.ShowSelf.Value;
        for (int i = 0; i < PlayerRoster.Entries.Count; i++)
        {
            PlayerEntry entry = PlayerRoster.Entries[i];
            if (!showSelf && entry.IsLocal)
            {
                continue;
            }
            if (entry.MatchesQuery(_search))
            {
                _searchFiltered.Add(entry);
            }
        }

        _chips.Add(new CategoryChip { Key = CatAll, Label = "全部", Count = _searchFiltered.Count });
        int favCount = 0;
        for (int i = 0; i < _searchFiltered.Count; i++)
        {
            if (Favorites.Contains(_searchFiltered[i]))
            {
                favCount++;
            }
        }
        // The favourites count adds offline favourites that match the search, so it matches what
        // the favourites chip will list.
        favCount += CountOfflineFavorites(_search);
        _chips.Add(new CategoryChip { Key = CatFav, Label = "收藏", Count = favCount });

        if (!string.Equals(_categoryMode, "None", StringComparison.OrdinalIgnoreCase))
        {
            BuildGroupChips();
        }

        // When the chosen chip no longer exists (a group emptied, the search changed, or the mode
        // changed), fall back to "all" so the list is never filtered by a missing key.
        bool keyValid = false;
        for (int i = 0; i < _chips.Count; i++)
        {
            if (string.Equals(_chips[i].Key, _categoryKey, StringComparison.Ordinal))
            {
                keyValid = true;
                break;
            }
        }
        if (!keyValid)
        {
            _categoryKey = CatAll;
        }

        for (int i = 0; i < _searchFiltered.Count; i++)
        {
            PlayerEntry entry = _searchFiltered[i];
            if (MatchesCategory(entry))
            {
                _visibleEntries.Add(entry);
            }
        }

        if (string.Equals(_categoryKey, CatFav, StringComparison.Ordinal))
        {
            AppendOfflineFavorites();
        }

        PrunePlayerSelection();
    }

    // 房间重建 / 刷新后 key 可能消失，需裁剪选择集合。
    private void PruneCampfireSelection()
    {
        // Missing keys are collected first and removed afterwards, so the selection is not changed
        // while it is being enumerated.
        if (_campfireSelection.Selected.Count == 0)
        {
            return;
        }
        List<string> drop = null;
        foreach (string key in _campfireSelection.Selected)
        {
            if (CampfireRoster.Find(key) != null)
            {
                continue;
            }
            if (drop == null)
            {
                drop = new List<string>();
            }
            drop.Add(key);
        }
        if (drop == null)
        {
            return;
        }
        for (int i = 0; i < drop.Count; i++)
        {
            _campfireSelection.Selected.Remove(drop[i]);
            if (string.Equals(_campfireFocusKey, drop[i], StringComparison.Ordinal))
            {
                _campfireFocusKey = string.Empty;
            }
        }
    }

    /// <summary>
    /// Keys gone from the roster are also cleared as focus and anchor, so a later Shift range does
    /// not start from a player who left.
    /// </summary>
    private void PrunePlayerSelection()
    {
        if (_playerSelection.Selected.Count == 0)
        {
            return;
        }
        List<string> drop = null;
        foreach (string key in _playerSelection.Selected)
        {
            if (PlayerRoster.FindByKey(key) != null)
            {
                continue;
            }
            if (drop == null)
            {
                drop = new List<string>();
            }
            drop.Add(key);
        }
        if (drop == null)
        {
            return;
        }
        for (int i = 0; i < drop.Count; i++)
        {
            _playerSelection.Selected.Remove(drop[i]);
            if (string.Equals(_playerSelection.FocusKey, drop[i], StringComparison.Ordinal))
            {
                _playerSelection.FocusKey = string.Empty;
            }
            if (string.Equals(_playerSelection.AnchorKey, drop[i], StringComparison.Ordinal))
            {
                _playerSelection.AnchorKey = string.Empty;
            }
        }
    }

    /// <summary>
    /// Counts players per group and takes the colour of the first player in each group as its
    /// swatch. Groups are sorted by GroupOrder, then by name without case: "蓝色", "红色" and "X" come
    /// out as 红色, 蓝色, X.
    /// </summary>
    private void BuildGroupChips()
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var firstColor = new Dictionary<string, Color>(StringComparer.Ordinal);
        for (int i = 0; i < _searchFiltered.Count; i++)
        {
            PlayerEntry entry = _searchFiltered[i];
            string group = GroupOf(entry);
            counts.TryGetValue(group, out int c);
            counts[group] = c + 1;
            if (!firstColor.ContainsKey(group))
            {
                firstColor[group] = entry.Color;
            }
        }

        var groups = new List<string>(counts.Keys);
        groups.Sort(delegate (string a, string b)
        {
            int oa = GroupOrder(a);
            int ob = GroupOrder(b);
            if (oa != ob)
            {
                return oa.CompareTo(ob);
            }
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        });

        for (int i = 0; i < groups.Count; i++)
        {
            string g = groups[i];
            _chips.Add(new CategoryChip
            {
                Key = CategoryKeyFor(g),
                Label = g,
                Count = counts[g],
                HasSwatch = string.Equals(_categoryMode, "Color", StringComparison.OrdinalIgnoreCase),
                Swatch = firstColor[g]
            });
        }
    }

    /// <summary>
    /// Status and Platform modes use those fields; any other mode groups by colour name. An offline
    /// favourite goes into its own group in Status and Platform modes.
    /// </summary>
    private string GroupOf(PlayerEntry entry)
    {
        if (string.Equals(_categoryMode, "Status", StringComparison.OrdinalIgnoreCase))
        {
            return entry.IsOfflineFavorite ? "离线收藏" : entry.StatusText;
        }
        if (string.Equals(_categoryMode, "Platform", StringComparison.OrdinalIgnoreCase))
        {
            return entry.IsOfflineFavorite ? "离线收藏" : entry.Platform;
        }
        return entry.ColorName;
    }

    /// <summary>
    /// Prefixes the group with the lower-cased mode, e.g. mode "Color" and group "红色" give
    /// "color:红色", so keys from different modes never collide.
    /// </summary>
    private string CategoryKeyFor(string group)
    {
        return _categoryMode.ToLowerInvariant() + ":" + group;
    }

    /// <summary>
    /// "All" matches everything and "favourites" asks Favorites. In None mode no group chips exist,
    /// so any other key also matches. Otherwise the entry's own group key must equal the chosen
    /// chip.
    /// </summary>
    private bool MatchesCategory(PlayerEntry entry)
    {
        if (string.Equals(_categoryKey, CatAll, StringComparison.Ordinal))
        {
            return true;
        }
        if (string.Equals(_categoryKey, CatFav, StringComparison.Ordinal))
        {
            return Favorites.Contains(entry);
        }
        if (string.Equals(_categoryMode, "None", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return string.Equals(_categoryKey, CategoryKeyFor(GroupOf(entry)), StringComparison.Ordinal);
    }

    private static int GroupOrder(string group)
    {
        // Colour and status indices share one number range, which only works because a single mode
        // is active at a time. Any group in neither list sorts with rank 100, after all known
        // names.
        string[] colorOrder = { "红色", "橙色", "黄色", "绿色", "青色", "蓝色", "紫色", "粉色", "白色", "灰色", "浅灰", "深灰", "黑色", "未知" };
        string[] statusOrder = { "存活", "倒地", "昏迷", "死亡", "加载中", "无角色", "离线收藏" };
        int idx = Array.IndexOf(colorOrder, group);
        if (idx >= 0)
        {
            return idx;
        }
        idx = Array.IndexOf(statusOrder, group);
        return idx < 0 ? 100 : idx;
    }

    // 离线收藏（不在当前房间）计数 / 追加。
    private int CountOfflineFavorites(string query)
    {
        int n = 0;
        for (int i = 0; i < Favorites.Records.Count; i++)
        {
            FavoriteRecord rec = Favorites.Records[i];
            if (IsRecordOnline(rec))
            {
                continue;
            }
            if (MatchesQuery(rec, query))
            {
                n++;
            }
        }
        return n;
    }

    private void AppendOfflineFavorites()
    {
        for (int i = 0; i < Favorites.Records.Count; i++)
        {
            FavoriteRecord rec = Favorites.Records[i];
            if (IsRecordOnline(rec))
            {
                continue;
            }
            if (!MatchesQuery(rec, _search))
            {
                continue;
            }
            _visibleEntries.Add(CreateOfflineEntry(rec));
        }
    }

    /// <summary>
    /// A record counts as online when any roster entry maps to this exact record object, checked by
    /// reference. Cost is one FindFor per roster entry for each record.
    /// </summary>
    private bool IsRecordOnline(FavoriteRecord record)
    {
        for (int i = 0; i < PlayerRoster.Entries.Count; i++)
        {
            FavoriteRecord mapped = Favorites.FindFor(PlayerRoster.Entries[i]);
            if (ReferenceEquals(mapped, record))
            {
                return true;
            }
        }
        return false;
    }

    private static bool MatchesQuery(FavoriteRecord record, string query)
    {
        // 离线收藏仍按名字 / SteamID 过滤。
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }
        // Normalised query text is matched as a substring of the normalised display, Steam and
        // Photon names. The SteamID is matched against the raw trimmed query, so " 7656 " is
        // searched as "7656". A SteamID of 0 is skipped.
        string q = NameUtil.Normalize(query);
        if (q.Length == 0)
        {
            return true;
        }
        if (NameUtil.Normalize(record.DisplayName).IndexOf(q, StringComparison.Ordinal) >= 0)
        {
            return true;
        }
        if (NameUtil.Normalize(record.SteamName).IndexOf(q, StringComparison.Ordinal) >= 0)
        {
            return true;
        }
        if (NameUtil.Normalize(record.PhotonName).IndexOf(q, StringComparison.Ordinal) >= 0)
        {
            return true;
        }
        string raw = query.Trim();
        if (record.SteamId != 0UL && record.SteamId.ToString(CultureInfo.InvariantCulture).IndexOf(raw, StringComparison.Ordinal) >= 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds a placeholder entry that cannot teleport: the record id is its key, it has no
    /// character, its actor number is -1, and its colour comes from the id so it stays the same
    /// across passes.
    /// </summary>
    private static PlayerEntry CreateOfflineEntry(FavoriteRecord record)
    {
        var entry = new PlayerEntry
        {
            Key = record.Id,
            SteamId = record.SteamId
        };
        entry.PhotonUserId = record.PhotonUserId ?? string.Empty;
        entry.PhotonName = NameUtil.Clean(record.PhotonName);
        entry.SteamName = NameUtil.Clean(record.SteamName);
        entry.NameMismatch = record.NameMismatch;
        entry.HasCharacter = false;
        entry.IsLoading = false;
        entry.IsOfflineFavorite = true;
        entry.ActorNumber = -1;
        entry.Platform = "离线";
        entry.Color = PlayerEntry.FallbackColor(record.Id);
        entry.ColorName = ColorCategory.Describe(entry.Color).Name;
        return entry;
    }

    /// <summary>
    /// Offline rows show a SteamID or a dash text plus the colour name. Online rows add actor,
    /// status, colour, platform and, for other players more than 0.5 m away, the distance rounded
    /// to whole metres: 12.6 shows as "13m".
    /// </summary>
    private string BuildSecondaryLine(PlayerEntry entry)
    {
        if (entry.IsOfflineFavorite)
        {
            string sid = entry.SteamId != 0UL ? entry.SteamIdText : "无 SteamID";
            string offline = "离线收藏 · " + sid + " · " + entry.ColorName;
            if (entry.NameMismatch && entry.SteamName.Length > 0)
            {
                offline += " · Steam: " + ShortName(entry.SteamName);
            }
            return offline;
        }

        var sb = new StringBuilder();
        sb.Append(entry.ActorText).Append(" · ").Append(entry.StatusText);
        sb.Append(" · ").Append(entry.ColorName);
        if (!entry.IsLocal && entry.Distance > 0.5f)
        {
            sb.Append(" · ").Append(entry.Distance.ToString("0", CultureInfo.InvariantCulture)).Append("m");
        }
        sb.Append(" · ").Append(entry.Platform);
        if (entry.NameMismatch && entry.SteamName.Length > 0)
        {
            sb.Append(" · Steam: ").Append(ShortName(entry.SteamName));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Skips offline and non-teleportable entries and removes duplicates by the character's
    /// instance id. An entry whose id lookup throws is skipped and does not stop the batch.
    /// </summary>
    private List<Character> AllTeleportableCharacters()
    {
        var result = new List<Character>();
        var seen = new HashSet<int>();
        for (int i = 0; i < PlayerRoster.Entries.Count; i++)
        {
            PlayerEntry entry = PlayerRoster.Entries[i];
            if (entry == null || entry.IsOfflineFavorite || !entry.CanTeleport)
            {
                continue;
            }
            int id;
            try
            {
                id = entry.Character.GetInstanceID();
            }
            catch
            {
                continue;
            }
            if (!seen.Add(id))
            {
                continue;
            }
            result.Add(entry.Character);
        }
        return result;
    }

    /// <summary>
    /// Returns characters for checked keys still in the roster and able to teleport, in the order
    /// the selection is enumerated, without removing duplicates.
    /// </summary>
    private List<Character> CheckedCharacters()
    {
        var result = new List<Character>();
        foreach (string key in _playerSelection.Selected)
        {
            PlayerEntry entry = PlayerRoster.FindByKey(key);
            if (entry == null || !entry.CanTeleport)
            {
                continue;
            }
            result.Add(entry.Character);
        }
        return result;
    }

    /// <summary>
    /// Checked players take priority; the single target is used only when no checked player can
    /// teleport. The result can be empty.
    /// </summary>
    private List<Character> SelectedOrTargetCharacters()
    {
        List<Character> selected = CheckedCharacters();
        if (selected.Count > 0)
        {
            return selected;
        }
        PlayerEntry target = PlayerRoster.FindByKey(_targetKey);
        if (target != null && target.CanTeleport)
        {
            selected.Add(target.Character);
        }
        return selected;
    }

    /// <summary>
    /// The success message shows only when Teleporter reports at least one queued player.
    /// </summary>
    private void QueueCheckedToTarget(PlayerEntry target)
    {
        List<Character> sources = CheckedCharacters();
        if (sources.Count == 0)
        {
            Flash("没有可传送的勾选玩家。");
            return;
        }
        int count = Teleporter.QueueBatchToAnchor(sources, target.Character, "勾选玩家 → " + target.DisplayName);
        if (count > 0)
        {
            Flash("已排队 " + count + " 人 → " + target.DisplayName);
        }
    }

    private void QueueCheckedToLocal()
    {
        List<Character> sources = CheckedCharacters();
        if (sources.Count == 0)
        {
            Flash("没有可传送的勾选玩家。");
            return;
        }
        int count = Teleporter.QueueBatchToLocal(sources, "勾选玩家 → 我");
        if (count > 0)
        {
            Flash("已排队 " + count + " 人 → 你");
        }
    }

    /// <summary>
    /// Called only from a button enabled when the target exists and can teleport, so target is not
    /// null here.
    /// </summary>
    private void QueueAllToTarget(PlayerEntry target)
    {
        int count = Teleporter.QueueBatchToAnchor(AllTeleportableCharacters(), target.Character, "全部玩家 → " + target.DisplayName);
        if (count > 0)
        {
            Flash("已排队 " + count + " 人 → " + target.DisplayName);
        }
    }

    private void QueueAllToLocal()
    {
        int count = Teleporter.QueueBatchToLocal(AllTeleportableCharacters(), "全部玩家 → 我");
        if (count > 0)
        {
            Flash("已排队 " + count + " 人 → 你");
        }
    }

    /// <summary>
    /// Writes keys straight into the selection set without changing focus or anchor. The message
    /// reports both the new total and how many this click added.
    /// </summary>
    private void SelectVisible()
    {
        int added = 0;
        for (int i = 0; i < _visibleEntries.Count; i++)
        {
            PlayerEntry entry = _visibleEntries[i];
            if (entry.IsOfflineFavorite)
            {
                continue;
            }
            if (!_playerSelection.Selected.Contains(entry.Key))
            {
                _playerSelection.Selected.Add(entry.Key);
                added++;
            }
        }
        Flash("已勾选 " + _playerSelection.Selected.Count + " 人（本次新增 " + added + "）。");
    }

    // 焦点篝火：优先焦点，否则取选集首个。
    private CampfireEntry FocusCampfire()
    {
        CampfireEntry focus = CampfireRoster.Find(_campfireFocusKey);
        if (focus != null)
        {
            return focus;
        }
        foreach (string key in _campfireSelection.Selected)
        {
            focus = CampfireRoster.Find(key);
            if (focus != null)
            {
                return focus;
            }
        }
        return null;
    }

    // 焦点篝火在当前 Roster 中的序号（1 开始；找不到返回 0）。
    private int FocusCampfireIndex()
    {
        CampfireEntry focus = FocusCampfire();
        if (focus == null)
        {
            return 0;
        }
        for (int i = 0; i < CampfireRoster.Entries.Count; i++)
        {
            if (ReferenceEquals(CampfireRoster.Entries[i], focus))
            {
                return i + 1;
            }
        }
        return 0;
    }

    // 有效篝火目标：选集 ∪ 焦点，按 Roster 顺序、去重。
    private List<CampfireEntry> SelectedCampfires()
    {
        var result = new List<CampfireEntry>();
        for (int i = 0; i < CampfireRoster.Entries.Count; i++)
        {
            CampfireEntry entry = CampfireRoster.Entries[i];
            if (_campfireSelection.Selected.Contains(entry.Key) || string.Equals(entry.Key, _campfireFocusKey, StringComparison.Ordinal))
            {
                result.Add(entry);
            }
        }
        return result;
    }

    /// <summary>
    /// Warps the local player to slot 0 of the campfire's teleport positions, or shows a message
    /// when no campfire is given.
    /// </summary>
    private void TeleportLocalToCampfire(CampfireEntry entry)
    {
        if (entry == null)
        {
            Flash("没有选中的篝火。");
            return;
        }
        Vector3 pos = CampfireRoster.TeleportPosition(entry, 0);
        Teleporter.TryWarpLocalToPosition(pos, "已传送到篝火：" + entry.Name + "。");
    }

    /// <summary>
    /// Uses the selected campfires plus the focus, in roster order. When that is empty it falls
    /// back to FocusCampfire. Each campfire gives its slot-0 position, and Teleporter spreads the
    /// players over those positions.
    /// </summary>
    private void TeleportPlayersToCampfires(bool all)
    {
        List<CampfireEntry> fires = SelectedCampfires();
        if (fires.Count == 0)
        {
            CampfireEntry focus = FocusCampfire();
            if (focus != null)
            {
                fires.Add(focus);
            }
        }
        if (fires.Count == 0)
        {
            Flash("请先选择至少一个篝火。");
            return;
        }

        List<Character> sources = all ? AllTeleportableCharacters() : SelectedOrTargetCharacters();
        if (sources.Count == 0)
        {
            Flash(all ? "没有可传送的玩家。" : "请先勾选玩家或设置目标。");
            return;
        }

        var positions = new List<Vector3>(fires.Count);
        for (int i = 0; i < fires.Count; i++)
        {
            positions.Add(CampfireRoster.TeleportPosition(fires[i], 0));
        }

        string reason = all ? "全部玩家 → 篝火" : "勾选/目标 → 篝火";
        int queued = Teleporter.QueuePlayersToPositions(sources, positions, reason);
        if (queued > 0)
        {
            Flash("已排队 " + queued + " 人 → " + fires.Count + " 个篝火。");
        }
    }

    /// <summary>
    /// Sends the chosen players, or all teleportable players, to the single ping point. Without a
    /// point it only shows a message and queues nothing.
    /// </summary>
    private void TeleportPlayersToPing(bool all)
    {
        if (!PingMarker.HasPoint)
        {
            Flash("还没有记录标点：先关闭面板，用鼠标中键标记。");
            return;
        }

        List<Character> sources = all ? AllTeleportableCharacters() : SelectedOrTargetCharacters();
        if (sources.Count == 0)
        {
            Flash(all ? "没有可传送的玩家。" : "请先勾选玩家或设置目标。");
            return;
        }

        var positions = new List<Vector3> { PingMarker.Point };
        string reason = all ? "全部玩家 → 标点" : "勾选/目标 → 标点";
        int queued = Teleporter.QueuePlayersToPositions(sources, positions, reason);
        if (queued > 0) Flash("已排队 " + queued + " 人 → 标点。");
    }

}
