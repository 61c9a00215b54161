/*
 * Tests the list selection model by registering four rows in one layout pass and then feeding it
 * synthetic Unity mouse events. Rows builds and freezes the layout; Send and Click set
 * Event.current around HandleEvents; assertions read Selected, AnchorKey and FocusKey.
 * GUIUtility.hotControl is set by hand to act as another control holding the mouse.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace PeakTp.Tests
{
    /// <summary>Rules of the explorer-style selection: clicks with modifiers, marquee, hot controls.</summary>
    [Collection("InProcess")]
    public class RulesSelection
    {
        private static readonly string[] Keys = { "a", "b", "c", "d" };

        /// <summary>Rows a-d, 20 px high from y 0, their point-select area 200 px wide, frozen by a Repaint pass.</summary>
        private static ExplorerSelection Rows(params string[] order)
        {
            // Row registration has to sit between BeginPass and EndPass. SetOrder gives the
            // display order that shift ranges follow, which may differ from registration order.
            var selection = new ExplorerSelection();
            selection.SetViewport(new Rect(0f, 0f, 400f, 400f));
            selection.BeginPass();
            for (int i = 0; i < Keys.Length; i++)
            {
                // Full row 380 px wide, point-select area the first 200 px; hits are aimed at x
                // 100 so they land inside both.
                selection.RegisterRow(Keys[i], new Rect(0f, i * 20f, 380f, 20f), new Rect(0f, i * 20f, 200f, 20f));
            }
            selection.SetOrder(new List<string>(order));
            // EndPass sees a Repaint event, so the rows registered in this pass become the layout
            // later events are tested against.
            Event.current = new Event { type = EventType.Repaint };
            selection.EndPass();
            return selection;
        }

        private static void Send(ExplorerSelection selection, EventType type, Vector2 at, bool ctrl = false, bool shift = false)
        {
            Event.current = new Event { type = type, mousePosition = at, control = ctrl, shift = shift };
            selection.HandleEvents();
            // Clearing Event.current keeps one test's event from being read by the next.
            Event.current = null;
        }

        private static void Click(ExplorerSelection selection, Vector2 at, bool ctrl = false, bool shift = false)
        {
            Send(selection, EventType.MouseDown, at, ctrl, shift);
            Send(selection, EventType.MouseUp, at, ctrl, shift);
        }

        /// <summary>
        /// Centre of the row inside its point area; for "c", index 2 gives (100, 50).
        /// </summary>
        private static Vector2 Row(string key) => new Vector2(100f, System.Array.IndexOf(Keys, key) * 20f + 10f);

        /// <summary>
        /// Rows end at y 80, so this point hits no row.
        /// </summary>
        private static readonly Vector2 Empty = new Vector2(300f, 300f);

        [Fact]
        public void ClicksToggleWithCtrlExtendWithShiftAndClearOnEmptySpace()
        {
            using var world = new RuleWorld();
            ExplorerSelection selection = Rows("a", "c", "b", "d");

            // A shift-click with no anchor yet selects only the clicked row and makes it both
            // anchor and focus.
            Click(selection, Row("b"), shift: true);
            Assert.Equal(new[] { "b" }, selection.Selected);
            Assert.Equal(("b", "b"), (selection.AnchorKey, selection.FocusKey));

            Click(selection, Row("d"), ctrl: true);
            Click(selection, Row("b"), ctrl: true);
            Assert.Equal(new[] { "d" }, selection.Selected);

            Click(selection, Row("c"));
            // The range runs from anchor c to d in the display order a, c, b, d, so it covers c, b
            // and d; registration order would give only c and d.
            Click(selection, Row("d"), shift: true);
            Assert.Equal(new[] { "b", "c", "d" }, new SortedSet<string>(selection.Selected));
            Assert.Equal(("c", "d"), (selection.AnchorKey, selection.FocusKey));

            Click(selection, Empty);
            Assert.Empty(selection.Selected);
            Assert.Equal((string.Empty, string.Empty), (selection.AnchorKey, selection.FocusKey));
        }

        [Fact]
        public void EmptyCtrlMarqueeAndHotControlsLeaveTheSelectionAlone()
        {
            using var world = new RuleWorld();
            ExplorerSelection selection = Rows("a", "b", "c", "d");
            Click(selection, Row("a"));

            // Ctrl plus a marquee that encloses no row changes neither the selection nor anchor
            // and focus.
            Send(selection, EventType.MouseDown, Empty, ctrl: true);
            Send(selection, EventType.MouseDrag, Empty + new Vector2(50f, 50f), ctrl: true);
            Send(selection, EventType.MouseUp, Empty + new Vector2(50f, 50f), ctrl: true);
            Assert.Equal(new[] { "a" }, selection.Selected);
            Assert.Equal(("a", "a"), (selection.AnchorKey, selection.FocusKey));

            Send(selection, EventType.MouseDown, Row("b"));
            // Another control owning the mouse at MouseUp cancels the click on b.
            GUIUtility.hotControl = 7;
            Send(selection, EventType.MouseUp, Row("b"));
            Assert.Equal(new[] { "a" }, selection.Selected);

            GUIUtility.hotControl = 0;
            Send(selection, EventType.MouseDown, Row("c"));
            // Taking the hot control during the drag cancels the gesture even though it is
            // released again before MouseUp.
            GUIUtility.hotControl = 7;
            Send(selection, EventType.MouseDrag, Row("c") + new Vector2(1f, 0f));
            GUIUtility.hotControl = 0;
            Send(selection, EventType.MouseUp, Row("c"));
            Assert.Equal(new[] { "a" }, selection.Selected);
        }
    }
}
