/*
 * Tests the teleporter's placement geometry, its timed batch queue and the checks that stick
 * teleport runs before moving a target. Tests build characters in a RuleWorld, call Teleporter or
 * StickTeleport directly, and advance time with EngineLoop.Frame followed by Teleporter.Tick, as
 * the queue only moves inside Tick. Warps are observed through final positions or by capturing
 * PhotonNetwork.RpcLog.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PeakTp.Tests
{
    /// <summary>Rules of teleport positions, the batch queue and the stick teleport's refusals.</summary>
    [Collection("InProcess")]
    public class RulesTeleport
    {
        private static void AssertNear(Vector3 expected, Vector3 actual)
        {
            // 1 mm tolerance absorbs float rounding in the trigonometric positions.
            Assert.True((expected - actual).magnitude < 1e-3f, "expected " + expected + " but was " + actual);
        }

        /// <summary>Runs frames and the queue until it drains; `each` runs after every tick.</summary>
        private static void Drain(Action each = null)
        {
            // The 600-frame cap ends a stuck queue instead of hanging the test; the loop stops as
            // soon as IsBusy turns false.
            for (int i = 0; i < 600 && Teleporter.IsBusy; i++)
            {
                EngineLoop.Frame();
                Teleporter.Tick();
                // The callback runs after each tick, so a test can change the world between two
                // jobs of a batch.
                each?.Invoke();
            }
        }

        /// <summary>
        /// Columns step 0.62 m from 1.35 m and rows step 0.55 m: slot 4 is column 1, row 1, giving
        /// 1.97 and 0.55, and slot 9 wraps back to slot 0.
        /// </summary>
        [Theory]
        [InlineData(0, 1.35f, 0f)]
        [InlineData(2, 2.59f, 0f)]
        [InlineData(4, 1.97f, 0.55f)]
        [InlineData(8, 2.59f, 1.1f)]
        [InlineData(9, 1.35f, 0f)]
        public void BesideSlotsFillAThreeByThreeGridToTheAnchorsRight(int slot, float side, float depth)
        {
            using var world = new RuleWorld();
            world.Join(1, 1);
            Character anchor = world.AddCharacter(PhotonNetwork.LocalPlayer, new Vector3(10f, 5f, 20f));
            // Facing +x, the anchor's right is -z.
            anchor.transform.forward = new Vector3(1f, 0f, 0f);
            Assert.True(Teleporter.TryGetBesidePosition(anchor, slot, out Vector3 position));
            // Depth goes along the anchor's forward (+x), the side along its right (-z), and
            // height is the anchor's 5 plus 0.35.
            AssertNear(new Vector3(10f + depth, 5.35f, 20f - side), position);
        }

        [Fact]
        public void QueueSpreadsPlayersPastTheFirstRingOnceEachAndWarpsRefuseBadCoordinates()
        {
            using var world = new RuleWorld();
            world.Join(1, 1);
            Character p1 = world.AddCharacter(world.AddPlayer(2, "P1"), new Vector3(1f, 0f, 1f));
            Character p2 = world.AddCharacter(world.AddPlayer(3, "P2"), new Vector3(2f, 0f, 1f));
            Character p3 = world.AddCharacter(world.AddPlayer(4, "P3"), new Vector3(3f, 0f, 1f));
            var spots = new[] { new Vector3(100f, 0f, 0f), new Vector3(200f, 0f, 0f) };

            // The repeated p1 and the null are skipped, so three players are queued.
            Assert.Equal(3, Teleporter.QueuePlayersToPositions(new[] { p1, p2, p1, null, p3 }, spots, "测试"));
            Assert.Equal("测试：已排队 3 人。", Teleporter.Status);
            Drain();

            AssertNear(spots[0], p1.transform.position);
            AssertNear(spots[1], p2.transform.position);
            // Slot 2 is ring 1: radius 0.55 + 0.45 m at the golden angle of slot 2.
            float angle = 2 * 2.39996f;
            // Radius 1 around the first spot, on the flat plane.
            AssertNear(spots[0] + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)), p3.transform.position);

            // NaN and infinity in any axis are refused with the same message.
            Assert.False(Teleporter.TryWarp(p1, new Vector3(float.NaN, 0f, 0f), out string error));
            Assert.Equal("坐标无效", error);
            Assert.False(Teleporter.TryWarp(p1, new Vector3(0f, float.PositiveInfinity, 0f), out error));
            Assert.Equal("坐标无效", error);
        }

        [Fact]
        public void BatchRunsFifoOneJobPerDelayCountsVanishedTargetsAndClearDropsTheRest()
        {
            using var world = new RuleWorld();
            world.Join(1, 1);
            ModConfig.BatchDelayMs.Value = 500;
            var targets = new List<Character>();
            for (int i = 0; i < 4; i++)
            {
                targets.Add(world.AddCharacter(world.AddPlayer(2 + i, "T" + i), new Vector3(i, 0f, 1f)));
            }
            var warps = new List<(string Line, float At)>();
            Action<string> rpcLog = PhotonNetwork.RpcLog;
            // Each RPC line is captured with the unscaled time it was sent; the finally block puts
            // the original logger back for later tests.
            PhotonNetwork.RpcLog = line => warps.Add((line, Time.unscaledTime));
            try
            {
                Teleporter.QueuePlayersToPositions(targets, new[] { new Vector3(50f, 0f, 0f) }, "批量");
                Character doomed = targets[2];
                Drain(() =>
                {
                    if (warps.Count == 1 && doomed != null)
                    {
                        // Target 2 is destroyed after the first warp, so its job finds no
                        // character when its turn comes.
                        UnityEngine.Object.Destroy(doomed.gameObject);
                    }
                });

                int[] order = { 0, 1, 3 };
                Assert.Equal(order.Length, warps.Count);
                for (int i = 0; i < order.Length; i++)
                {
                    Assert.Equal("RPC WarpPlayerRPC -> All (view " + targets[order[i]].refs.view.ViewID + ")", warps[i].Line);
                }
                // With a 500 ms delay the first gap is one delay; the second is two, because the
                // vanished target's job still takes its slot before target 3 runs.
                Assert.InRange(warps[1].At - warps[0].At, 0.499f, 0.52f);
                Assert.InRange(warps[2].At - warps[1].At, 0.999f, 1.04f);
                // The final status counts three successes and one failure.
                Assert.Equal("批量完成：成功 3，失败 1。", Teleporter.Status);

                warps.Clear();
                Teleporter.QueuePlayersToPositions(new[] { targets[0], targets[1], targets[3] }, new[] { new Vector3(60f, 0f, 0f) }, "二批");
                Drain(() =>
                {
                    if (warps.Count == 1)
                    {
                        // The queue is cleared after the first warp of the second batch.
                        Teleporter.ClearQueue();
                    }
                });
                for (int i = 0; i < 60; i++)
                {
                    EngineLoop.Frame();
                    Teleporter.Tick();
                }
                // Extra frames after clearing prove that no dropped job is warped later.
                Assert.Single(warps);
                Assert.False(Teleporter.IsBusy);
                // Clearing does not overwrite the queued-count status.
                Assert.Equal("二批：已排队 3 人。", Teleporter.Status);
            }
            finally
            {
                PhotonNetwork.RpcLog = rpcLog;
            }
        }

        [Fact]
        public void StickTeleportRefusesEachInvalidCaseAndSticksOtherwise()
        {
            using var world = new RuleWorld();
            // The local player is actor 1 and the host is actor 2, so stick teleport runs as a
            // non-host.
            world.Join(1, 2);
            world.AddPlayer(2, "Host");
            Character local = world.AddCharacter(PhotonNetwork.LocalPlayer, new Vector3(3000f, 100f, 3000f));
            Character target = world.AddCharacter(world.AddPlayer(3, "Target"), new Vector3(3010f, 100f, 3000f));
            var dest = new Vector3(3020f, 100f, 3000f);

            string Refusal(Character who, Vector3 to)
            {
                Assert.False(StickTeleport.TryTeleport(who, to, out string error));
                return error;
            }

            // Each refusal is checked with only the condition before it undone, so the expected
            // messages also fix the order of the checks.
            PhotonNetwork.CurrentRoom = null;
            Assert.Equal("不在联机房间", Refusal(target, dest));
            PhotonNetwork.CurrentRoom = world.Room;
            world.Room.MasterClientId = 1;
            Assert.Equal("房主应使用 WarpPlayerRPC", Refusal(target, dest));
            world.Room.MasterClientId = 2;
            local.data.dead = true;
            Assert.Equal("本地角色不可用", Refusal(target, dest));
            local.data.dead = false;
            Assert.Equal("目标不能是本地角色", Refusal(local, dest));
            target.isBot = true;
            Assert.Equal("目标不是玩家", Refusal(target, dest));
            target.isBot = false;
            target.data.dead = true;
            Assert.Equal("目标已死亡", Refusal(target, dest));
            target.data.dead = false;
            ModConfig.StickTeleportMaxDistance.Value = 5f;
            // The target is 10 m from dest, beyond the 5 m limit; setting the limit back to 0
            // disables it for the remaining cases.
            Assert.Equal("目标超过硬传送最大距离 5m", Refusal(target, dest));
            ModConfig.StickTeleportMaxDistance.Value = 0f;
            var boxed = new Vector3(3000f, 100f, 3100f);
            // The 10 m box centred on the destination puts the landing point inside geometry.
            Physics.AddBox(boxed, new Vector3(10f, 10f, 10f));
            for (int i = 0; i < 10; i++)
            {
                EngineLoop.Frame();
            }
            Assert.Equal("落点位于几何体内部", Refusal(target, boxed));

            Assert.True(StickTeleport.TryTeleport(target, dest, out string none), none);
            // The target is placed 0.35 m below the requested point and marked pending.
            AssertNear(dest - new Vector3(0f, 0.35f, 0f), target.transform.position);
            Assert.True(StickTeleport.IsPending(target));
        }
    }
}
