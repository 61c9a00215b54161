/*
 * Moves characters to new positions, either right away or through a timed queue that handles one
 * job per BatchDelay. Single teleports and queued jobs both end in TryWarp, which picks a route.
 * The local character is moved through the WarpPlayer method cached by Init. The master client
 * sends WarpPlayerRPC to all clients. Other clients try StickTeleport first and, if allowed, fall
 * back to NonHostTeleport. Queued jobs hold a delegate instead of a fixed point, so destinations
 * near an anchor are worked out when the job runs. Tick must be called repeatedly to drain the
 * queue, and Status and StatusAt record the latest outcome message.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace PeakTp
{
    internal static class Teleporter
    {
        /// <summary>
        /// True while any job is still waiting. A job is removed from the list before it runs, so
        /// the last job no longer counts as busy while it is being warped.
        /// </summary>
        internal static bool IsBusy => Jobs.Count > 0;

        private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Null until Init finds a matching method, or when the lookup fails. In that case every
        /// teleport of the local character fails with an error.
        /// </summary>
        private static MethodInfo _warpPlayerMethod;

        /// <summary>
        /// A queued teleport. Position is evaluated only when Tick reaches the job, so it can
        /// follow an anchor that has moved since queuing.
        /// </summary>
        private sealed class Job
        {
            internal Character Target;
            internal Func<Vector3> Position;
            internal string Label;
        }

        private static readonly List<Job> Jobs = new List<Job>();

        /// <summary>
        /// Last status message and the unscaled time it was set. The start value of -100 lies
        /// before any real unscaled timestamp.
        /// </summary>
        internal static string Status = string.Empty;
        internal static float StatusAt = -100f;

        /// <summary>
        /// State shared by Enqueue, Tick and ClearQueue. The counters describe the batch that
        /// started when the queue was last empty.
        /// </summary>
        private static float _nextJobAt;
        private static int _batchTotal;
        private static int _batchDone;
        private static int _batchFailed;
        private static string _batchLabel = string.Empty;

        internal static void Init()
        {
            try
            {
                // Looks up the overload taking a position and a bool, public or not. Each later
                // local warp reuses this result.
                _warpPlayerMethod = typeof(Character).GetMethod("WarpPlayer", InstanceFlags, null, new[] { typeof(Vector3), typeof(bool) }, null);
            }
            catch (Exception ex)
            {
                _warpPlayerMethod = null;
                Plugin.LogWarning("缓存 Character.WarpPlayer 失败：" + ex.Message);
            }

            if (_warpPlayerMethod == null)
            {
                Plugin.LogWarning("未找到 Character.WarpPlayer(Vector3,bool)，本地传送将不可用。");
            }
        }

        internal static void SetStatus(string text)
        {
            Status = text ?? string.Empty;
            // Unscaled time, so the timestamp still advances while the game's time scale is slowed
            // or paused.
            StatusAt = Time.unscaledTime;
            Plugin.LogInfo("[传送] " + Status);
        }

        /// <summary>
        /// Drops pending jobs and resets the batch totals without setting a summary status.
        /// </summary>
        internal static void ClearQueue()
        {
            Jobs.Clear();
            _batchTotal = 0;
            _batchDone = 0;
            _batchFailed = 0;
            _batchLabel = string.Empty;
        }

        /// <summary>推进已排队的下一次传送。</summary>
        internal static void Tick()
        {
            if (Jobs.Count == 0)
            {
                return;
            }

            if (Time.unscaledTime < _nextJobAt)
            {
                return;
            }

            // The next slot is booked before this job runs. With the default 180 ms, jobs run
            // about 0.18 s apart, and a new queue starts at once if the previous slot has passed.
            _nextJobAt = Time.unscaledTime + ModConfig.BatchDelay / 1000f;
            Job job = Jobs[0];
            Jobs.RemoveAt(0);

            string error;
            bool ok;
            // A character destroyed after queuing compares equal to null through Unity's equality,
            // so it counts as a failure instead of throwing.
            if (job.Target == null)
            {
                ok = false;
                error = "目标角色已消失";
            }
            else
            {
                Vector3 dest;
                try
                {
                    dest = job.Position != null ? job.Position() : Vector3.zero;
                }
                catch (Exception ex)
                {
                    // A throwing position delegate becomes NaN, which makes TryWarp fail with an
                    // invalid-coordinate error, so the job counts as failed.
                    dest = new Vector3(float.NaN, float.NaN, float.NaN);
                    Plugin.LogWarning("计算传送坐标失败：" + ex.Message);
                }

                ok = TryWarp(job.Target, dest, out error);
            }

            if (ok)
            {
                _batchDone++;
            }
            else
            {
                _batchFailed++;
                Plugin.LogWarning("批量传送失败（" + job.Label + "）：" + error);
            }

            // The summary is written only when the last job finishes. A pending or already-warping
            // target counts as a success because TryWarp returns true for it.
            if (Jobs.Count == 0)
            {
                SetStatus(_batchLabel + "完成：成功 " + _batchDone + "，失败 " + _batchFailed + "。");
                _batchTotal = 0;
                _batchDone = 0;
                _batchFailed = 0;
                _batchLabel = string.Empty;
            }
        }

        internal static bool TryTeleportLocalTo(Character target)
        {
            if (target == null)
            {
                SetStatus("目标玩家没有角色，无法传送。");
                return false;
            }

            Vector3 position;
            // With no local character the offset is only upward, and TryWarp then reports the
            // missing character.
            if (!TryGetTeleportToPlayerPosition(Character.localCharacter, target, out position))
            {
                SetStatus("无法计算目标附近的位置。");
                return false;
            }

            string error;
            if (TryWarp(Character.localCharacter, position, out error))
            {
                SetStatus("已传送到 " + SafeName(target) + " 附近。");
                return true;
            }

            SetStatus("传送失败：" + error);
            return false;
        }

        internal static bool TryTeleportToLocal(Character target)
        {
            if (target == null)
            {
                SetStatus("目标玩家没有角色，无法传送。");
                return false;
            }

            Character local = Character.localCharacter;
            if (local == null)
            {
                SetStatus("本地角色不存在。");
                return false;
            }

            Vector3 position;
            // Slot 0 is the nearest spot in the grid built by TryGetBesidePosition.
            if (!TryGetBesidePosition(local, 0, out position))
            {
                SetStatus("无法计算本地角色附近的位置。");
                return false;
            }

            string error;
            if (TryWarp(target, position, out error))
            {
                SetStatus("已把 " + SafeName(target) + " 传送到你身边。");
                return true;
            }

            SetStatus("传送失败：" + error);
            return false;
        }

        internal static bool TryWarpLocalToPosition(Vector3 position, string successMessage)
        {
            Character local = Character.localCharacter;
            if (local == null)
            {
                SetStatus("本地角色不存在。");
                return false;
            }

            string error;
            if (TryWarp(local, position, out error))
            {
                SetStatus(successMessage ?? "已传送。");
                return true;
            }

            SetStatus("传送失败：" + error);
            return false;
        }

        /// <summary>
        /// Players are matched to destinations in order and deduplicated by instance ID. Null
        /// entries and duplicates do not use up a slot. Destinations are fixed at queue time,
        /// unlike the anchor-based helpers.
        /// </summary>
        internal static int QueuePlayersToPositions(IList<Character> players, IList<Vector3> positions, string label)
        {
            if (positions == null || positions.Count == 0)
            {
                SetStatus("没有可用的目标位置。");
                return 0;
            }

            if (players == null)
            {
                SetStatus("没有可传送的玩家。");
                return 0;
            }

            int count = 0;
            var queued = new HashSet<int>();
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (player == null)
                {
                    continue;
                }

                int id;
                try
                {
                    id = player.GetInstanceID();
                }
                catch
                {
                    continue;
                }

                if (!queued.Add(id))
                {
                    continue;
                }

                // Positions are reused in rounds, and later rounds are pushed outward. With 3
                // positions and 7 players, slots 0–2 land exactly, slots 3–5 are ring 1 with
                // radius 1.0, and slot 6 is ring 2 with radius 1.45 at angle 6 × 2.39996 rad.
                int slot = count;
                Vector3 basePos = positions[slot % positions.Count];
                int ring = slot / positions.Count;
                if (ring > 0)
                {
                    float angle = slot * 2.39996f;
                    float radius = 0.55f + 0.45f * ring;
                    basePos += new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                }

                // basePos is declared inside the loop, so each closure keeps its own destination.
                Enqueue(player, () => basePos, label);
                count++;
            }

            if (count == 0)
            {
                SetStatus("没有需要传送的玩家。");
                return 0;
            }

            SetStatus(label + "：已排队 " + count + " 人。");
            return count;
        }

        internal static void EnqueueToLocal(Character target, string label)
        {
            Character me = Character.localCharacter;
            if (me == null)
            {
                SetStatus("本地角色不存在。");
                return;
            }

            // Slot is the queue length at call time. A job added behind 2 others takes grid spot
            // 2, even across batches.
            int slot = Jobs.Count;
            Enqueue(target, () =>
            {
                Vector3 dest;
                // The local character is checked when the job runs. If it is gone, NaN makes the
                // job fail rather than warping to the origin.
                if (!IsAnchorValid(me))
                {
                    return new Vector3(float.NaN, float.NaN, float.NaN);
                }

                if (!TryGetBesidePosition(me, slot, out dest))
                {
                    dest = SafeCenter(me) + Vector3.up;
                }
                return dest;
            }, label);
        }

        internal static void EnqueueToAnchor(Character target, Character anchor, int slot, string label)
        {
            Enqueue(target, () =>
            {
                Vector3 dest;
                if (!IsAnchorValid(anchor))
                {
                    return new Vector3(float.NaN, float.NaN, float.NaN);
                }

                if (!TryGetBesidePosition(anchor, slot, out dest))
                {
                    dest = SafeCenter(anchor) + Vector3.up;
                }
                return dest;
            }, label);
        }

        /// <summary>
        /// Uses Unity's null comparison, so a destroyed anchor is also treated as invalid.
        /// </summary>
        private static bool IsAnchorValid(Character anchor)
        {
            return anchor != null;
        }

        private static void Enqueue(Character target, Func<Vector3> position, string label)
        {
            if (target == null)
            {
                return;
            }

            // A job added to an empty queue starts a new batch and names it. Jobs added while
            // others are pending join that batch and its label.
            if (Jobs.Count == 0)
            {
                _batchTotal = 0;
                _batchDone = 0;
                _batchFailed = 0;
                _batchLabel = string.IsNullOrEmpty(label) ? "批量传送" : label;
            }

            _batchTotal++;
            Jobs.Add(new Job
            {
                Target = target,
                Position = position,
                Label = label ?? SafeName(target)
            });
        }

        /// <summary>
        /// Skips the anchor itself, nulls and repeated instance IDs. Each kept target gets the next
        /// grid slot next to the anchor, starting at 0.
        /// </summary>
        internal static int QueueBatchToAnchor(IEnumerable<Character> targets, Character anchor, string label)
        {
            if (anchor == null)
            {
                SetStatus("没有可用的目标玩家。");
                return 0;
            }

            int count = 0;
            var queued = new HashSet<int>();
            foreach (Character target in targets)
            {
                if (target == null || target == anchor)
                {
                    continue;
                }

                int id;
                try
                {
                    id = target.GetInstanceID();
                }
                catch
                {
                    continue;
                }

                if (!queued.Add(id))
                {
                    continue;
                }

                EnqueueToAnchor(target, anchor, count, label);
                count++;
            }

            if (count == 0)
            {
                SetStatus("没有需要传送的玩家。");
                return 0;
            }

            SetStatus(label + "：已排队 " + count + " 人。");
            return count;
        }

        /// <summary>
        /// Same filtering as QueueBatchToAnchor, but the slots come from EnqueueToLocal's queue
        /// position.
        /// </summary>
        internal static int QueueBatchToLocal(IEnumerable<Character> targets, string label)
        {
            Character me = Character.localCharacter;
            if (me == null)
            {
                SetStatus("本地角色不存在。");
                return 0;
            }

            int count = 0;
            var queued = new HashSet<int>();
            foreach (Character target in targets)
            {
                if (target == null || target == me)
                {
                    continue;
                }

                int id;
                try
                {
                    id = target.GetInstanceID();
                }
                catch
                {
                    continue;
                }

                if (!queued.Add(id))
                {
                    continue;
                }

                EnqueueToLocal(target, label);
                count++;
            }

            if (count == 0)
            {
                SetStatus("没有需要传送的玩家。");
                return 0;
            }

            SetStatus(label + "：已排队 " + count + " 人。");
            return count;
        }

        /// <summary>
        /// Checks run from cheapest to most specific: target, then finite position, then local or
        /// remote. Remote targets then need a PhotonView, then a room, then a not-already-warping
        /// check, before the route is chosen by master-client status.
        /// </summary>
        internal static bool TryWarp(Character target, Vector3 position, out string error)
        {
            error = string.Empty;

            if (target == null)
            {
                error = "目标角色不存在";
                return false;
            }

            if (!IsFinite(position))
            {
                error = "坐标无效";
                return false;
            }

            bool local;
            try
            {
                local = target == Character.localCharacter;
            }
            catch
            {
                local = false;
            }

            if (local)
            {
                if (_warpPlayerMethod == null)
                {
                    error = "Character.WarpPlayer 不可用";
                    return false;
                }

                try
                {
                    // A warp already in progress is refused, so a second call cannot overlap it.
                    if (target.warping)
                    {
                        error = "本地角色正在传送中";
                        return false;
                    }

                    // Velocity is halted before and after the warp so existing motion is not
                    // carried to the new spot.
                    Stabilize(target);
                    _warpPlayerMethod.Invoke(target, new object[]
                    {
                        position,
                        ModConfig.TeleportPoof != null && ModConfig.TeleportPoof.Value
                    });
                    Stabilize(target);
                    return true;
                }
                catch (Exception ex)
                {
                    // Invoke wraps exceptions from the called method, so the inner message names
                    // the actual cause.
                    error = "本地传送异常：" + (ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                    return false;
                }
            }

            PhotonView view = null;
            try
            {
                if (target.refs != null)
                {
                    view = target.refs.view;
                }
            }
            catch
            {
            }

            if (view == null)
            {
                error = "目标没有 PhotonView";
                return false;
            }

            if (!PhotonNetwork.InRoom)
            {
                error = "不在联机房间内";
                return false;
            }

            try
            {
                // A remote target already warping is reported as success without sending another
                // request.
                if (target.warping)
                {
                    // 目标正在传送，视为已排队，无需再请求。
                    return true;
                }
            }
            catch
            {
            }

            bool poof = ModConfig.TeleportPoof == null || ModConfig.TeleportPoof.Value;

            // As master client a single RPC to every client moves the target, and it is then
            // stabilized locally.
            if (PhotonNetwork.IsMasterClient)
            {
                try
                {
                    view.RPC("WarpPlayerRPC", RpcTarget.All, new object[] { position, poof });
                    Stabilize(target);
                    return true;
                }
                catch (Exception ex)
                {
                    error = "RPC 发送失败：" + ex.Message;
                    return false;
                }
            }

            // A pending transfer from either non-host route also returns true, so repeated clicks
            // do not start overlapping requests.
            if (StickTeleport.IsPending(target))
            {
                // 目标正在硬传送中，避免重复请求
                return true;
            }

            if (NonHostTeleport.IsPending(target))
            {
                // 目标正在走非房主传送，避免并发冲突
                return true;
            }

            bool targetDead = false;
            try
            {
                // Missing data counts as dead, so such targets skip the hard teleport and go
                // straight to the revive route.
                targetDead = target.data == null || target.data.dead || target.data.fullyPassedOut;
            }
            catch
            {
            }

            // ---- 步骤1：Stick 硬传送（不复活）----
            if (!targetDead)
            {
                string stickError;
                if (StickTeleport.TryTeleport(target, position, out stickError))
                {
                    return true;
                }
                Plugin.LogWarning("[传送] 保留状态的硬传送失败：" + stickError);
                // An alive target reaches the revive route only when AllowReviveFallback is bound
                // and true.
                if (ModConfig.AllowReviveFallback == null || !ModConfig.AllowReviveFallback.Value)
                {
                    error = "硬传送失败（未回退复活，避免状态重置）：" + stickError;
                    return false;
                }
            }

            // ---- 步骤2：回退到复活传送 ----
            if (NonHostTeleport.TryTeleport(target, view, position,
                ModConfig.NonHostItemRecovery != null && ModConfig.NonHostItemRecovery.Value))
            {
                return true;
            }

            // The message depends on whether the revive route was reached directly because the
            // target was down, or after a failed hard teleport.
            error = targetDead
                ? "非房主复活传送被拒绝（目标未就绪或正在传送）"
                : "非房主传送被拒绝（硬传送失败，目标未就绪或正在传送）";
            return false;
        }

        /// <summary>
        /// Places the local player 1.25 m from the target on the horizontal line toward where they
        /// stand now, plus 1 m up.
        /// </summary>
        internal static bool TryGetTeleportToPlayerPosition(Character local, Character target, out Vector3 position)
        {
            position = Vector3.zero;
            if (target == null)
            {
                return false;
            }

            Vector3 center = SafeCenter(target);
            Vector3 offset = Vector3.up;

            if (local != null)
            {
                try
                {
                    // For example, local at (3,0,4) relative to the target gives a unit direction
                    // (0.6,0,0.8), so the offset is (0.75,1,1.0). Closer than 0.1 m falls back to
                    // behind the target.
                    Vector3 outward = local.transform.position - target.transform.position;
                    outward.y = 0f;
                    if (outward.sqrMagnitude < 0.01f)
                    {
                        outward = -target.transform.forward;
                    }
                    offset += outward.normalized * 1.25f;
                }
                catch
                {
                }
            }

            position = center + offset;
            return IsFinite(position);
        }

        /// <summary>
        /// Builds a 3×3 grid to the anchor's right. Unusable transform axes fall back to world
        /// right and forward.
        /// </summary>
        internal static bool TryGetBesidePosition(Character anchor, int slot, out Vector3 position)
        {
            position = Vector3.zero;
            if (anchor == null)
            {
                return false;
            }

            Vector3 center = SafeCenter(anchor);
            Vector3 right;
            Vector3 forward;
            try
            {
                right = anchor.transform.right;
                forward = anchor.transform.forward;
            }
            catch
            {
                right = Vector3.right;
                forward = Vector3.forward;
            }

            if (right.sqrMagnitude < 0.01f)
            {
                right = Vector3.right;
            }

            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }

            // Slot 4 gives column 4, so side is 1.35 + 0.62 = 1.97 and depth is 0.55. Slot 9 wraps
            // back to the same spot as slot 0.
            int column = slot % 9;
            float side = 1.35f + 0.62f * (column % 3);
            float depth = 0.55f * (column / 3);
            position = center + right.normalized * side + forward.normalized * depth + Vector3.up * 0.35f;
            return IsFinite(position);
        }

        /// <summary>
        /// Each part has its own try block, so a failure to halt the ragdoll still lets the held
        /// item's velocity be cleared.
        /// </summary>
        internal static void Stabilize(Character character)
        {
            if (character == null)
            {
                return;
            }

            try
            {
                if (character.refs != null && character.refs.ragdoll != null)
                {
                    character.refs.ragdoll.HaltBodyVelocity(false);
                }
            }
            catch
            {
            }

            try
            {
                if (character.data != null && character.data.currentItem != null && character.data.currentItem.rig != null)
                {
                    character.data.currentItem.rig.linearVelocity = Vector3.zero;
                    character.data.currentItem.rig.angularVelocity = Vector3.zero;
                }
            }
            catch
            {
            }
        }

        internal static Vector3 SafeCenter(Character character)
        {
            if (character == null)
            {
                return Vector3.zero;
            }

            try
            {
                Vector3 center = character.Center;
                // Exactly zero is treated as an unset center and falls through to the transform
                // position plus 1 m.
                if (IsFinite(center) && center != Vector3.zero)
                {
                    return center;
                }
            }
            catch
            {
            }

            try
            {
                return character.transform.position + Vector3.up;
            }
            catch
            {
                return Vector3.zero;
            }
        }

        /// <summary>
        /// Rejects NaN and infinity in any axis. The queue relies on this to turn the NaN failure
        /// result into a rejected warp.
        /// </summary>
        internal static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                   !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        internal static string SafeName(Character character)
        {
            if (character == null)
            {
                return "未知玩家";
            }

            try
            {
                // Any exception from reading or cleaning the name is replaced by a generic label,
                // so status text can always be built.
                return NameUtil.Clean(character.characterName);
            }
            catch
            {
                return "玩家";
            }
        }
    }
}
