using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PeakTp.Tests
{
    /// <summary>
    /// J12 me → player, J13 player → me as master, J14 player → me as non-master (stick), J15 revive
    /// teleport with item recovery, J16 batches and the queue, J18 clear status.
    /// </summary>
    public class TeleportTests
    {
        // The room every run starts from: a local player, the master and further players, then the
        // plugin loads and the panel opens. Waiting out the 4 s "panel opened" flash lets the
        // status line show the teleporter's own status.
        private const string Open = "load\nkey F5\nwait 4\n";

        [Fact]
        public void MeToPlayerLandsOneAndAQuarterMetresOutOnTheSideICameFromAndOneUp()
        {
            string output = HostRun.Run(
                "room R eu\nplayer 1 Ann local master at=0,5,0\nplayer 2 Bob at=8,5,6\n" + Open
                + "click 我→ 2\nframes 1\nshow 1\nscreen\n");

            Assert.Contains("RPC WarpPlayerRPC -> All (view ", output);
            Assert.Contains("show: 1 Ann at (7.00, 6.00, 5.25) alive", output);
            Assert.Contains("[传送] 已传送到 Bob 附近。", output);
            Assert.Contains("\"已传送到 Bob 附近。\"", output);
        }

        [Fact]
        public void PlayerToMeAsMasterWarpsTheTargetBesideMeFromTheRowAndFromTheFooter()
        {
            string output = HostRun.Run(
                "room R eu\nplayer 1 Ann local master at=0,5,0\nplayer 2 Bob at=10,5,0\nplayer 3 Cat at=20,5,3\n" + Open
                + "click →我 2\nframes 1\nshow 2\nclick Cat\nclick 目标 → 我\nframes 1\nshow 3\nscreen\n");

            Assert.Equal(2, Regex.Matches(output, @"RPC WarpPlayerRPC -> All \(view \d+\)").Count);
            Assert.DoesNotContain("RPC RPCA_Stick", output);
            Assert.Contains("show: 2 Bob at (1.35, 5.35, 0.00) alive", output);
            Assert.Contains("show: 3 Cat at (1.35, 5.35, 0.00) alive", output);
            Assert.Contains("\"已把 Cat 传送到你身边。\"", output);
        }

        [Fact]
        public void PlayerToMeAsNonMasterSticksTheHipAboveTheFloorReleasesItAndRefusesBadCases()
        {
            // Rows: Ann (master), Bob, Cat, Me. The beside spot is (1.35, 5.35, 0); a floor's top is
            // at y 4.5, so the hip (0.35 m under the spot, y 5.0) is lifted to 0.95 m above it.
            string game = Game("StickTeleportMaxDistance = 20\n");
            string output = HostRun.Run(
                "room R eu\nplayer 1 Me local at=0,5,0\nplayer 2 Ann master at=50,5,0\nplayer 3 Bob at=10,5,0\nplayer 4 Cat at=15,5,0\n"
                + "box 0,4,0 10,1,10\n" + Open
                + "click →我 2\nwait 0.3\nshow 3\nwait 0.1\nshow 3\n"
                + "click →我 1\nframes 1\n"
                + "box 1.35,6,0 2,3,2\nclick →我 3\nframes 1\nshow 4\n", game);

            Assert.Contains("RPC RPCA_Stick -> All (view ", output);
            Assert.DoesNotContain("RPC WarpPlayerRPC", output);
            Assert.Contains("show: 3 Bob at (1.35, 5.45, 0.00) alive statuses=0,0,0,0,0,0,0,0,0 items=none stuck=yes", output);
            // The joint clears after the default 350 ms: still stuck at 0.3 s, free at 0.4 s.
            Assert.Matches(@"stuck=yes\r?\nRPC RPCA_ClearJoint -> All \(view \d+\)\r?\nshow: 3 Bob at \(1\.35, 5\.45, 0\.00\) alive .* stuck=no", output);
            Assert.Contains("[传送] 传送失败：硬传送失败（未回退复活，避免状态重置）：目标超过硬传送最大距离 20m", output);
            Assert.Contains("[传送] 传送失败：硬传送失败（未回退复活，避免状态重置）：落点位于几何体内部", output);
            Assert.Contains("show: 4 Cat at (15.00, 5.00, 0.00) alive", output);
            Assert.Single(Regex.Matches(output, "RPC RPCA_Stick"));

            string dead = HostRun.Run(
                "room R eu\nplayer 1 Me local dead at=0,5,0\nplayer 2 Ann master at=50,5,0\nplayer 3 Bob at=10,5,0\n" + Open
                + "click →我 2\nframes 1\nshow 3\n");
            Assert.Contains("[传送] 传送失败：硬传送失败（未回退复活，避免状态重置）：本地角色不可用", dead);
            Assert.DoesNotContain("RPC RPCA_", dead);
            Assert.Contains("show: 3 Bob at (10.00, 5.00, 0.00) alive", dead);
        }

        [Fact]
        public void ReviveTeleportAsNonMasterRecoversDroppedItemsAndRevivesALivingTargetOnlyWithTheFallback()
        {
            // Rows: Ann (master), Bob (dead, holding items), Cat, Me.
            const string room = "room R eu\nplayer 1 Me local at=0,5,0\nplayer 2 Ann master at=50,5,0\nplayer 3 Bob dead at=10,5,0\nplayer 4 Cat at=20,5,0\n"
                + "item 3 0 11\nitem 3 2 22\nitem 3 250 33\n";
            string output = HostRun.Run(room + Open
                + "click →我 2\nframes 1\nshow 3\nwait 2\nshow 3\n"
                + "box 1.35,6,0 2,3,2\nclick →我 3\nframes 1\nshow 4\n", Game("AllowReviveFallback = true\n"));

            string[] bob = HostRun.Lines(output, "show: 3 Bob ");
            Assert.Equal("show: 3 Bob at (1.35, 5.35, 0.00) alive statuses=0,0,0,0,0,0,0,0,0 items=250:33 stuck=no", bob[0]);
            Assert.Equal("show: 3 Bob at (1.35, 5.35, 0.00) alive statuses=0,0,0,0,0,0,0,0,0 items=0:11,1:22,250:33 stuck=no", bob[1]);
            Assert.Equal(2, Regex.Matches(output, @"RPC RequestPickup -> MasterClient \(view \d+\)").Count);
            // Cat is alive but the spot is inside a box: the stick fails and the fallback revives her there.
            Assert.Contains("[传送] 保留状态的硬传送失败：落点位于几何体内部", output);
            Assert.Equal(2, Regex.Matches(output, @"RPC RPCA_ReviveAtPosition -> All \(view \d+\)").Count);
            Assert.Contains("show: 4 Cat at (1.35, 5.35, 0.00) alive", output);
            Assert.Contains("[传送] 已把 Cat 传送到你身边。", output);

            string kept = HostRun.Run(room + Open + "click →我 2\nwait 3\nshow 3\n", Game("NonHostItemRecovery = false\n"));
            Assert.Contains("RPC RPCA_ReviveAtPosition -> All (view ", kept);
            Assert.DoesNotContain("RPC RequestPickup", kept);
            Assert.Contains("show: 3 Bob at (1.35, 5.35, 0.00) alive statuses=0,0,0,0,0,0,0,0,0 items=250:33 stuck=no", kept);
        }

        [Fact]
        public void BatchesQueueEachPlayerOnceBesideTheAnchorOneEveryDelayAndReport()
        {
            // Rows: Ann (local master), Bob, Cat, Dan, Eve; everyone faces +z, so "beside" is +x.
            string output = HostRun.Run(
                "room R eu\nplayer 1 Ann local master at=0,5,0\nplayer 2 Bob at=10,5,0\nplayer 3 Cat at=20,5,0\nplayer 4 Dan at=30,5,0\nplayer 5 Eve at=40,5,0\n"
                + "load\nkey F5\nframes 2\n"
                // Bob is the target and checked with Cat and Dan: the anchor is skipped.
                + "click Bob\nclick Cat ctrl\nclick Dan ctrl\nclick 勾选 → 目标\nframes 1\nshow 3\nwait 0.45\nshow 4\nwait 0.1\nshow 4\n"
                // Checked to me, with myself checked too: I am skipped.
                + "wait 1\nclick \"Ann （你）\" ctrl\nclick 勾选 → 我\nwait 1.2\nshow 2\nshow 3\nshow 4\n"
                // All to Bob: Dan leaves after the first warp.
                + "wait 1\nclick 全部 → 目标\nframes 1\nleave 4\nwait 2\nshow 1\nshow 3\nshow 5\n"
                // All to me, cleared after the first warp.
                + "wait 1\nclick 全部 → 我\nframes 1\nclick 清空队列\nwait 2\nscreen\n"
                // All to Bob again: Bob, the anchor, leaves after the first warp; the rest stay put.
                + "wait 1\nclick 全部 → 目标\nframes 1\nleave 2\nwait 2\nshow 3\nshow 5\n",
                Game("BatchDelayMs = 500\n"));

            string[] shows = output.Split('\n').Where(l => l.StartsWith("show: ")).Select(l => l.Substring(6, l.IndexOf(" alive") - 6)).ToArray();
            Assert.Equal(new[]
            {
                "3 Cat at (11.35, 5.35, 0.00)", "4 Dan at (30.00, 5.00, 0.00)", "4 Dan at (11.97, 5.35, 0.00)",
                "2 Bob at (1.35, 5.35, 0.00)", "3 Cat at (1.97, 5.35, 0.00)", "4 Dan at (2.59, 5.35, 0.00)",
                "1 Ann at (2.70, 5.70, 0.00)", "3 Cat at (3.32, 5.70, 0.00)", "5 Eve at (2.70, 5.70, 0.55)",
                "3 Cat at (3.32, 5.70, 0.00)", "5 Eve at (2.70, 5.70, 0.55)"
            }, shows);
            Assert.Contains("[传送] 勾选玩家 → Bob：已排队 2 人。", output);
            Assert.Contains("[传送] 勾选玩家 → Bob完成：成功 2，失败 0。", output);
            Assert.Contains("[传送] 勾选玩家 → 我：已排队 3 人。", output);
            Assert.Contains("[传送] 勾选玩家 → 我完成：成功 3，失败 0。", output);
            Assert.Contains("[传送] 全部玩家 → Bob：已排队 4 人。", output);
            Assert.Contains("批量传送失败（全部玩家 → Bob）：目标角色已消失", output);
            Assert.Contains("[传送] 全部玩家 → Bob完成：成功 3，失败 1。", output);
            Assert.Contains("[传送] 全部玩家 → Bob完成：成功 1，失败 2。", output);

            int cleared = output.IndexOf("全部玩家 → 我：已排队 3 人。");
            string last = output.Substring(cleared, output.IndexOf("全部玩家 → Bob：已排队 3 人。") - cleared);
            Assert.Single(Regex.Matches(last, "RPC WarpPlayerRPC"));
            Assert.DoesNotContain("全部玩家 → 我完成", last);
            Assert.Contains("\"已清空传送队列。\"", last);
            Assert.DoesNotContain("\"清空队列\"", last);
        }

        [Fact]
        public void ClearStatusZeroesMineAndAsMasterARemotePlayersButIsRefusedOtherwise()
        {
            // Rows: Ann (local master), Bob, Cat; once Bob is master, Bob and Ann swap.
            string output = HostRun.Run(
                "room R eu\nplayer 1 Ann local master at=0,5,0 status=0.5,0.2\nplayer 2 Bob at=10,5,0 status=0.3,0,0.4\nplayer 3 Cat at=20,5,0 status=0.1\n"
                + "load\nkey F5\nframes 2\n"
                + "click 清状态 1\nframes 1\nshow 1\nscreen\n"
                + "click 清状态 2\nframes 1\nshow 2\n"
                + "master 2\nwait 1\nclick 清状态 3\nframes 1\nshow 3\nscreen\n");

            Assert.Contains("show: 1 Ann at (0.00, 5.00, 0.00) alive statuses=0,0,0,0,0,0,0,0,0", output);
            Assert.Contains("\"已清除 Ann 的状态。\"", output);
            Assert.Single(Regex.Matches(output, @"RPC RPC_ApplyStatusesFromFloatArray -> All \(view \d+\)"));
            Assert.Contains("show: 2 Bob at (10.00, 5.00, 0.00) alive statuses=0,0,0,0,0,0,0,0,0", output);
            Assert.Contains("show: 3 Cat at (20.00, 5.00, 0.00) alive statuses=0.1,0,0,0,0,0,0,0,0", output);
            Assert.Contains("\"清除状态失败：只有房主可以清除远程玩家状态（非房主只能清自己）\"", output);
        }

        /// <summary>A new game whose cfg holds the given teleport settings, written before `load`.</summary>
        private static string Game(string teleportSettings)
        {
            string game = HostRun.NewGame();
            HostRun.WriteCfg(game, "[" + ModConfig.SectionTeleport + "]\n" + teleportSettings);
            return game;
        }
    }
}
