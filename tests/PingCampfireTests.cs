/*
 * Checks, through scripted host runs, how pings become teleport points and how players are sent to
 * a ping or to campfires. A captured ping is lifted 1.1 m along the surface normal and 0.25 m up;
 * a zero or missing normal counts as straight up. Only the local player's pings count. Groups sent
 * to one point spread out on widening rings, and the campfire tab lists fires nearest first. Count
 * tallies log lines, so the tests can assert how many times an event happened.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PeakTp.Tests
{
    /// <summary>J19 ping capture, J20 auto-teleport on ping, J21 players → ping, J22 campfires.</summary>
    public class PingCampfireTests
    {
        // The local player is master, so WarpPlayerRPC moves remote players at once.
        private const string Room = "room Summit eu\nplayer 1 Me local master at=0,0,0\n";

        [Fact]
        public void PingCapturedAfterMarkReopensThePanelAndCanBeUsedAndCleared()
        {
            // The script arms capture, has Bob ping, then makes a local ping with normal (2,0,0),
            // teleports to it, clears it, and finally arms capture again but reopens the panel by
            // hand before the last ping.
            string output = HostRun.Run(Room + @"player 2 Bob at=10,0,0
    load
    key F5
    click 标点
    click 标记位置（自动关闭面板）
    screen
    ping 9,9,9 by 2
    frames 2
    screen
    ping 4,1.82,6 2,0,0
    frames 2
    screen
    click 我 → 标点
    show 1
    click 清除标点
    screen
    click 标记位置（自动关闭面板）
    key F5
    key F5
    ping 1,2.02,3
    frames 2
    screen
    ");
            List<string> screens = HostRun.Screens(output);
            // Marking closes the panel; Bob's ping neither records nor reopens it.
            Assert.Equal(new[] { "screen: cursor Locked hidden" }, screens[0].Split('\n'));
            Assert.Equal(screens[0], screens[1]);
            // The local ping reopens it: 1.1 m out along the normal and 0.25 m up, and the surface point.
            Assert.Contains("\"已捕获 Ping 标点：5.1, 2.1, 6.0\"", screens[2]);
            Assert.Contains("label 424,361 300x20 \"5.1, 2.1, 6.0\"", screens[2]);
            Assert.Contains("\"标记点：4.0, 1.8, 6.0\"", screens[2]);
            Assert.Contains("show: 1 Me at (5.10, 2.07, 6.00) alive", output);
            Assert.Contains("[传送] 已传送到 Ping 标点。", output);
            Assert.Contains("\"尚未记录标点\"", screens[3]);
            Assert.Contains("\"已清除标点。\"", screens[3]);
            // The panel opened by hand dropped the pending capture: the later ping is recorded, nothing reopens.
            Assert.Equal(new[] { "screen: cursor Locked hidden" }, screens[4].Split('\n'));
            // With no normal given, up is used: y is 2.02 + 1.1 + 0.25 = 3.37, shown as 3.4.
            Assert.Contains("[标点] 已记录位置 (1.0, 3.4, 3.0)。", output);
            Assert.Equal(2, Count(output, "[标点] 已记录位置"));
        }

        [Fact]
        public void AutoTeleportMovesTheLocalCharacterOnItsOwnPingWithoutOpeningThePanel()
        {
            // Auto-teleport is switched on from the 标点 tab and the panel is closed before either
            // ping.
            string output = HostRun.Run(Room + @"player 2 Bob at=10,0,0
    load
    key F5
    click 标点
    click "" Ping 成功后自动传送自己""
    key F5
    file cfg
    ping 9,9,9 by 2
    frames 2
    ping 4,1.82,6 2,0,0
    frames 2
    show 1
    screen
    ");
            Assert.Contains("| AutoTeleportOnPing = true", output);
            // Only the local ping causes a warp, so Bob's ping at 9,9,9 moves no one.
            Assert.Equal(1, Count(output, "RPC WarpPlayerRPC -> All"));
            Assert.Contains("[传送] 已自动传送到 Ping 标点。", output);
            Assert.Contains("show: 1 Me at (5.10, 2.07, 6.00) alive", output);
            Assert.Equal(new[] { "screen: cursor Locked hidden" }, HostRun.Screens(output).Last().Split('\n'));
        }

        [Fact]
        public void CheckedTargetAndAllPlayersGoToThePingSpreadOnRings()
        {
            // Checkboxes of the player rows on the 标点 tab: Bob 771,374, Cat 771,432.
            string output = HostRun.Run(Room + @"player 2 Bob at=10,0,0
    player 3 Cat at=20,0,0
    player 4 Dan at=30,0,0
    load
    key F5
    click 标点
    click 设为目标 4
    click 771,374
    screen
    click 标记位置（自动关闭面板）
    ping 5,0,5
    frames 2
    click 771,432
    click 勾选/目标 → 标点
    wait 1
    show 2
    show 3
    show 4
    click 清空勾选
    click 勾选/目标 → 标点
    wait 1
    show 4
    click 全部玩家 → 标点
    wait 1
    show 1
    show 2
    show 3
    show 4
    ");
            string before = HostRun.Screens(output)[0];
            Assert.Contains("\"勾选/目标 → 标点\" disabled", before);
            Assert.Contains("\"全部玩家 → 标点\" disabled", before);

            // Checked Bob and Cat, not the target Dan: the first on the point (5, 1.35, 5), the second on ring 1.
            Assert.Contains("[传送] 勾选/目标 → 标点：已排队 2 人。", output);
            // Point (5, 0, 5) lifted by 1.1 + 0.25 gives y 1.35; the second player lands about 1.0
            // m from it horizontally.
            Assert.Contains("show: 2 Bob at (5.00, 1.35, 5.00)", output);
            Assert.Contains("show: 3 Cat at (4.26, 1.35, 5.68)", output);
            Assert.Contains("show: 4 Dan at (30.00, 0.00, 0.00)", output);
            // Nothing checked: the target goes.
            Assert.Contains("[传送] 勾选/目标 → 标点：已排队 1 人。", output);
            Assert.Contains("show: 4 Dan at (5.00, 1.35, 5.00)", output);
            // Everyone, one ring wider per player after the first.
            Assert.Contains("[传送] 全部玩家 → 标点完成：成功 4，失败 0。", output);
            string all = output.Substring(output.IndexOf("全部玩家 → 标点完成"));
            // Horizontal distances from the point are 0, about 1.0, 1.45 and 1.9 m for the four
            // players, so each ring is about 0.45 m wider than the one before.
            Assert.Contains("show: 1 Me at (5.00, 1.35, 5.00)", all);
            Assert.Contains("show: 2 Bob at (4.26, 1.35, 5.68)", all);
            Assert.Contains("show: 3 Cat at (5.13, 1.35, 3.56)", all);
            Assert.Contains("show: 4 Dan at (6.16, 1.35, 6.51)", all);
        }

        [Fact]
        public void CampfiresAreListedNearestFirstAndTakeTheLocalOrTheChosenPlayers()
        {
            // Campfire checkboxes: #1 443,310, #2 443,356; player checkboxes: Bob 811,374, Cat 811,432.
            string output = HostRun.Run(Room + @"player 2 Bob at=1,0,0
    player 3 Cat at=2,0,0
    campfire Far 30,0,40 lit
    campfire Near 3,0,4
    load
    key F5
    click 篝火
    screen
    click 我→
    show 1
    click 443,356
    click 811,374
    click 811,432
    click 勾选/目标 → 篝火
    wait 1
    show 2
    show 3
    click 全部玩家 → 篝火
    wait 1
    show 1
    show 2
    show 3
    ");
            string list = HostRun.Screens(output)[0];
            // Near at (3,0,4) is 5 m from the origin and Far at (30,0,40) is 50 m, so Near becomes
            // #1 although it is listed second in the script.
            Assert.Contains("label 458,291 238x22 \"篝火 #1\"", list);
            Assert.Contains("label 458,312 238x20 \"标记点 · 熄灭 · 5m\"", list);
            Assert.Contains("label 458,337 238x22 \"篝火 #2\"", list);
            Assert.Contains("label 458,358 238x20 \"标记点 · 燃烧中 · 50m\"", list);
            Assert.Contains("\"勾选/目标 → 篝火\" disabled", list);
            Assert.Contains("\"全部玩家 → 篝火\" disabled", list);

            Assert.Contains("[传送] 已传送到篝火：Near。", output);
            // Campfire destinations sit 0.85 m above the fire's position.
            Assert.Contains("show: 1 Me at (3.00, 0.85, 4.00)", output);
            // Two campfires checked: one player on each.
            Assert.Contains("[传送] 勾选/目标 → 篝火：已排队 2 人。", output);
            Assert.Contains("show: 2 Bob at (3.00, 0.85, 4.00)", output);
            Assert.Contains("show: 3 Cat at (30.00, 0.85, 40.00)", output);
            // Everyone: the third player starts the first ring around campfire #1.
            string all = output.Substring(output.IndexOf("全部玩家 → 篝火完成：成功 3，失败 0。"));
            Assert.Contains("show: 1 Me at (3.00, 0.85, 4.00)", all);
            Assert.Contains("show: 2 Bob at (30.00, 0.85, 40.00)", all);
            // Cat is about 1.0 m from campfire #1 horizontally, so the ring starts only when there
            // are more players than fires.
            Assert.Contains("show: 3 Cat at (3.09, 0.85, 3.00)", all);

            // A separate run with no campfires checks the empty message and the zero counts.
            string empty = HostRun.Screens(HostRun.Run(Room + "load\nkey F5\nclick 篝火\nscreen\n"))[0];
            Assert.Contains("\"当前场景没有找到篝火。\"", empty);
            Assert.Contains("\"（0） · 已选 0\"", empty);
        }

        [Fact]
        public void PingAtTheOriginIsIgnoredAndAZeroNormalCountsAsUp()
        {
            string output = HostRun.Run(Room + @"load
    key F5
    click 标点
    click 标记位置（自动关闭面板）
    ping 0,0,0
    frames 2
    screen
    ping 2,3.02,4 0,0,0
    frames 2
    screen
    ");
            List<string> screens = HostRun.Screens(output);
            Assert.Equal(new[] { "screen: cursor Locked hidden" }, screens[0].Split('\n'));
            // A zero normal counts as up: y is 3.02 + 1.1 + 0.25 = 4.37, shown as 4.4; the earlier
            // ping at the origin was ignored, so capture was still armed.
            Assert.Contains("\"已捕获 Ping 标点：2.0, 4.4, 4.0\"", screens[1]);
            Assert.Contains("\"标记点：2.0, 3.0, 4.0\"", screens[1]);
        }

        private static int Count(string text, string part)
        {
            int count = 0;
            // Searches resume after each match, so matches never overlap; with no match the count
            // stays 0.
            for (int at = text.IndexOf(part); at >= 0; at = text.IndexOf(part, at + part.Length))
            {
                count++;
            }
            return count;
        }
    }
}
