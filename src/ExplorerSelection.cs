/*
 * Tracks a file-manager style row selection for an immediate-mode GUI list. Each pass records row
 * rectangles, a repaint pass freezes them into a snapshot, and mouse events are tested only
 * against that snapshot. A press inside the viewport starts a pending gesture. Moving more than
 * four pixels turns it into a marquee drag, and release either applies the marquee or resolves a
 * click using the Ctrl/Command and Shift state captured at press. Shift ranges walk the key order
 * given to SetOrder, so that list and the registered rows must use the same keys. Selected,
 * FocusKey and AnchorKey are shared state that callers can also change through the helper methods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakTp
{
    /// <summary>
    /// 文件管理器式的选择引擎：点击高亮、Ctrl 多选、Shift 范围、拖拽框选。
    ///
    /// 工作方式：
    ///   • 每个 PASS 开始调用 BeginPass()，清空本轮收集到的行矩形。
    ///   • 行绘制时调用 RegisterRow(key, fullRect, selectRect)，登记“整行”区域（用于视觉）和
    ///     “点选区”（用于命中）两个矩形。
    ///   • PASS 末调用 EndPass()（仅 Repaint 时生效）把登记好的矩形冻结成一份快照，命中测试只读快照。
    ///   • HandleEvents() 处理鼠标按下 / 拖动 / 松开：点击命中行时按修饰键更新选择，拖拽结束时按框选矩形更新选择。
    /// </summary>
    internal sealed class ExplorerSelection
    {
        /// <summary>一行在本轮 PASS 中的两个矩形：整行（视觉）与点选区（命中）。</summary>
        private sealed class RowHit
        {
            internal Rect Full;
            internal Rect Select;
        }

        /// <summary>
        /// Rows registered during the current pass. BeginPass clears them, and so does a repaint
        /// EndPass after copying, so rows registered in a non-repaint pass are dropped at the next
        /// BeginPass.
        /// </summary>
        private readonly Dictionary<string, RowHit> _rects = new Dictionary<string, RowHit>(StringComparer.Ordinal);
        /// <summary>
        /// Frozen copy from the latest repaint pass, read by HitTest and ApplyMarquee, so clicks
        /// are tested against the layout that was last drawn. It shares RowHit instances with
        /// _rects, but RegisterRow creates a new instance every time, so later registrations never
        /// alter it.
        /// </summary>
        private readonly Dictionary<string, RowHit> _snapshot = new Dictionary<string, RowHit>(StringComparer.Ordinal);
        /// <summary>
        /// SetOrder copies the caller's list into this one, so later edits to the caller's list do
        /// not change it.
        /// </summary>
        private readonly List<string> _order = new List<string>();          // 本轮确认为可命中的 key 顺序，供 Shift 范围

        internal readonly HashSet<string> Selected = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// An empty string, not null, means no row has focus.
        /// </summary>
        internal string FocusKey = string.Empty;                            // 最后操作的那一行（高亮跟随它）
        internal string AnchorKey = string.Empty;                          // Shift 范围的锚点

        private Rect _viewport;
        private bool _hasViewport;
        private bool _pending;        // 按下后还没确认是点击还是拖拽
        private bool _dragging;       // 已经移动超过阈值 -> 正在绘框
        /// <summary>
        /// Also set by the Command key, so it covers Ctrl on one platform and Command on another.
        /// </summary>
        private bool _additive;        // Ctrl 是否按下（待确认时的修饰键快照）
        private bool _range;          // Shift 是否按下
        private Vector2 _start;      // 按下点
        private Vector2 _current;     // 最近一次鼠标位置（拖拽绘框）

        /// <summary>是否正在拖拽框选（供调用方渲染选择框）。</summary>
        internal bool Dragging { get { return _dragging; } }

        /// <summary>当前框选矩形（由按下点与最近一次鼠标位置围成）。</summary>
        internal Rect Marquee
        {
            // Normalises the two corners so width and height are never negative. For example,
            // start (50,80) and current (20,100) give x 20, y 80, width 30, height 20.
            get
            {
                float x = Mathf.Min(_start.x, _current.x);
                float y = Mathf.Min(_start.y, _current.y);
                float x2 = Mathf.Max(_start.x, _current.x);
                float y2 = Mathf.Max(_start.y, _current.y);
                return new Rect(x, y, x2 - x, y2 - y);
            }
        }

        internal void SetViewport(Rect viewport)
        {
            _viewport = viewport;
            // Both sides must exceed 4 px. A collapsed or not-yet-laid-out viewport leaves
            // _hasViewport false, and HandleEvents ignores all input until a larger one is set.
            _hasViewport = viewport.width > 4f && viewport.height > 4f;
        }

        internal void BeginPass()
        {
            _rects.Clear();
        }

        /// <summary>本轮 PASS 里可命中的行顺序（列表顺序），供 Shift 范围选择用。</summary>
        internal void SetOrder(List<string> order)
        {
            _order.Clear();
            if (order != null)
            {
                _order.AddRange(order);
            }
        }

        /// <summary>
        /// 登记一行的两个矩形。full 是整行，select 是点选区（命中测试与框选都用它）。
        /// 两者应与鼠标位置处于同一坐标系。
        /// </summary>
        internal void RegisterRow(string key, Rect full, Rect select)
        {
            // Rows with a null or empty key are not registered, so they can never be hit or
            // marquee-selected.
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            // Registering the same key again in one pass replaces its earlier rectangles.
            _rects[key] = new RowHit
            {
                Full = full,
                Select = select
            };
        }

        internal void EndPass()
        {
            Event current = Event.current;
            // Only a Repaint pass commits. During Layout or input events, the snapshot from the
            // last repaint stays in place for hit testing.
            if (current == null || current.type != EventType.Repaint)
            {
                return;
            }
            _snapshot.Clear();
            foreach (KeyValuePair<string, RowHit> pair in _rects)
            {
                _snapshot[pair.Key] = pair.Value;
            }
            _rects.Clear();
        }

        /// <summary>
        /// 处理鼠标按下 / 拖动 / 松开事件并更新选择，返回点击命中的行 key（没命中 / 是拖拽则返回 null）。
        /// 点击命中行或完成框选时，事件会被 Use 掉。
        /// </summary>
        internal string HandleEvents()
        {
            Event current = Event.current;
            if (current == null || !_hasViewport)
            {
                return null;
            }
            Vector2 mouse = current.mousePosition;

            // A press only arms the gesture and is not Used, so other controls still receive it.
            // The selection changes only on release.
            if (current.type == EventType.MouseDown && current.button == 0)
            {
                // 按下点必须落在滚动区内，别把标题栏/按钮区上的点击抢去做框选起点。
                if (_viewport.Contains(mouse))
                {
                    // 已有控件拿着鼠标（hotControl 非 0）时，不开始选择。
                    if (GUIUtility.hotControl == 0)
                    {
                        _pending = true;
                        _dragging = false;
                        _start = mouse;
                        _current = mouse;
                        // Captured at press time, so releasing Ctrl or Shift before the mouse
                        // button does not change how the click is applied.
                        _additive = current.control || current.command;
                        _range = current.shift;
                    }
                }
                return null;
            }

            if (current.type == EventType.MouseDrag)
            {
                if (!_pending)
                {
                    return null;
                }
                // 输入框 / 弹窗拿走焦点（hotControl 非 0）后，让尚未确认的按下作废，别误当框选。
                if (GUIUtility.hotControl != 0)
                {
                    _pending = false;
                    _dragging = false;
                    return null;
                }
                _current = mouse;
                // A squared distance above 16 means the pointer moved more than 4 px from the
                // press point. For example, a move of (3,3) gives 18 and starts a drag, while
                // (2,3) gives 13 and stays a click.
                if ((_current - _start).sqrMagnitude > 16f)
                {
                    _dragging = true;
                }
                return null;
            }

            if (current.type == EventType.MouseUp && current.button == 0)
            {
                if (!_pending)
                {
                    return null;
                }
                // The gesture state is copied and reset before the selection is applied, so every
                // return below leaves the next press starting clean.
                bool wasDrag = _dragging;
                bool additive = _additive;
                bool range = _range;
                Rect marquee = Marquee;
                _pending = false;
                _dragging = false;

                if (wasDrag)
                {
                    // A finished drag is applied whatever hotControl holds, because this branch
                    // comes before the hotControl check below.
                    ApplyMarquee(marquee, additive);
                    current.Use();
                    return null;
                }

                // 松开时输入框 / 弹窗已经抢走鼠标（hotControl 非 0）的情况下，让这次松开由它们处理，
                // 这里不吃掉事件、也不改选择状态（否则会“点按钮结果反而清了已有的选择”）。
                if (GUIUtility.hotControl != 0)
                {
                    return null;
                }
                // Hit testing uses the release position, not the press position, against the last
                // repainted snapshot.
                string hit = HitTest(mouse);
                if (!string.IsNullOrEmpty(hit))
                {
                    // 点击命中一行：范围 -> Shift；Ctrl 切换；否则这行成为（新的）唯一选中
                    if (range && !string.IsNullOrEmpty(AnchorKey))
                    {
                        SelectRange(hit);
                    }
                    else if (additive)
                    {
                        // HashSet.Add returns false when the key is already present, so this turns
                        // an already selected row off.
                        if (!Selected.Add(hit))
                        {
                            Selected.Remove(hit);
                        }
                        AnchorKey = hit;
                        FocusKey = hit;
                    }
                    else
                    {
                        Selected.Clear();
                        Selected.Add(hit);
                        AnchorKey = hit;
                        FocusKey = hit;
                    }
                    current.Use();
                    return hit;
                }

                // 点击在命中行之外（空白区）：
                // - 按住 Ctrl 操作空白处：不选新行，也不清已有的选择；
                // - 没 Ctrl：点一下空白清空选择。
                if (_viewport.Contains(mouse) && !additive)
                {
                    Selected.Clear();
                    FocusKey = string.Empty;
                    AnchorKey = string.Empty;
                }
                return null;
            }

            return null;
        }

        /// <summary>把给定的行全部加入选择（不改焦点与锚点）。</summary>
        internal void SelectAll(IEnumerable<string> keys)
        {
            // Empty keys are skipped, and focus and anchor stay as they were.
            if (keys == null)
            {
                return;
            }
            foreach (string key in keys)
            {
                if (!string.IsNullOrEmpty(key))
                {
                    Selected.Add(key);
                }
            }
        }

        internal void Clear()
        {
            Selected.Clear();
            FocusKey = string.Empty;
            AnchorKey = string.Empty;
        }

        /// <summary>单行精确选中：清空后只选这一行。</summary>
        internal void SelectSingle(string key)
        {
            // With a null or empty key the selection ends up empty, while FocusKey and AnchorKey
            // keep their previous values.
            Selected.Clear();
            if (!string.IsNullOrEmpty(key))
            {
                Selected.Add(key);
                FocusKey = key;
                AnchorKey = key;
            }
        }

        /// <summary>只聚焦某行（同时设为锚点），不改选择成员。</summary>
        internal void FocusOnly(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            FocusKey = key;
            AnchorKey = key;
        }

        internal void OnCheckbox(string key, bool on)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            if (on)
            {
                Selected.Add(key);
                FocusKey = key;
            }
            else
            {
                Selected.Remove(key);
                if (string.Equals(FocusKey, key, StringComparison.Ordinal))
                {
                    FocusKey = string.Empty;    // 当前焦点行取消勾选后，高亮跟随消失
                }
            }
            // The anchor moves to the toggled row whether it was checked or unchecked, so a later
            // Shift click ranges from the last checkbox touched.
            AnchorKey = key;
        }

        internal bool IsSelected(string key)
        {
            return !string.IsNullOrEmpty(key) && Selected.Contains(key);
        }

        // ── 内部 ──────────────────────────────────────────────

        private string HitTest(Vector2 mouse)
        {
            // Returns the first entry, in the snapshot dictionary's enumeration order, whose
            // select rectangle contains the point. Overlapping rows resolve to whichever entry
            // comes first.
            foreach (KeyValuePair<string, RowHit> pair in _snapshot)
            {
                if (pair.Value.Select.Contains(mouse))
                {
                    return pair.Key;
                }
            }
            return null;
        }

        /// <summary>框选矩形与各行点选区相交的行按顺序纳入；普通框选替换成员，Ctrl 叠加。</summary>
        private void ApplyMarquee(Rect marquee, bool additive)
        {
            // 框选宽或高不足 2px 时忽略，不改选择
            if (marquee.width < 2f || marquee.height < 2f)
            {
                return;
            }
            // 与点选区相交（或点选区中心落在框内）的全部 key，按快照顺序收集
            var hit = new List<string>();
            // Rows are collected in snapshot enumeration order, and that order decides the focus
            // and anchor chosen below.
            foreach (KeyValuePair<string, RowHit> pair in _snapshot)
            {
                if (pair.Value.Select.Overlaps(marquee) || marquee.Contains(pair.Value.Select.center))
                {
                    hit.Add(pair.Key);
                }
            }
            if (!additive)
            {
                Selected.Clear();
            }
            for (int i = 0; i < hit.Count; i++)
            {
                Selected.Add(hit[i]);
            }
            // Focus goes to the last collected row and the anchor to the first. For example, hits
            // [r3, r4, r5] give anchor r3 and focus r5.
            if (hit.Count > 0)
            {
                FocusKey = hit[hit.Count - 1];
                AnchorKey = hit[0];
                return;
            }

            // A plain marquee that hit nothing has already cleared the selection, so focus and
            // anchor are cleared too. An empty Ctrl marquee leaves everything as it was.
            if (!additive)
            {
                FocusKey = string.Empty;
                AnchorKey = string.Empty;
            }
        }

        private void SelectRange(string clicked)
        {
            // Both ends are looked up in the list from SetOrder, not in the snapshot.
            int a = _order.IndexOf(AnchorKey);
            int b = _order.IndexOf(clicked);
            // If either key is missing from the order, the click becomes a single selection of the
            // clicked row, and AnchorKey is left unchanged.
            if (a < 0 || b < 0)
            {
                Selected.Clear();
                Selected.Add(clicked);
                FocusKey = clicked;
                return;
            }
            Selected.Clear();
            int min = Mathf.Min(a, b);
            int max = Mathf.Max(a, b);
            // Selects the inclusive range in either direction. For example, with order [a,b,c,d,e]
            // and anchor b, a click on e selects b through e. A following Shift click on a then
            // selects a and b, because the anchor does not move.
            for (int i = min; i <= max; i++)
            {
                Selected.Add(_order[i]);
            }
            FocusKey = clicked;
        }
    }
}
