/*
 * Moves another player's character for a client that is not the master client. It sends the game's
 * stick RPC to pin the target's hip at a computed spot, then clears that joint after
 * ModConfig.StickUnstickDelay milliseconds. TryTeleport validates the request, computes the hip
 * position, sends the stick and records a Job keyed by view ID. Tick, which must be called
 * regularly, sends the release for each job that is due and removes it. At most one job runs per
 * view and six overall, with 0.1 seconds between sends. Leaving the room drops all jobs on the
 * next Tick, without a release.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace PeakTp
{
    /// <summary>
    /// 硬传送：非房主时向目标角色发送 RPCA_Stick，把其髋部粘到落点，
    /// 经过 ModConfig.StickUnstickDelay 毫秒后再发送 RPCA_ClearJoint 释放。
    /// </summary>
    internal static class StickTeleport
    {
        /// <summary>
        /// Caps the jobs waiting for release at the same time.
        /// </summary>
        private const int MaxConcurrentJobs = 6;
        /// <summary>
        /// Minimum time between two stick sends, in seconds of unscaled time.
        /// </summary>
        private const float GlobalSendCooldown = 0.10f;

        private sealed class Job
        {
            internal int ViewId;
            internal int OwnerActor;
            internal float UnstickAt;
            internal Vector3 HipPosition;
        }

        private static readonly Dictionary<int, Job> Jobs = new Dictionary<int, Job>();
        /// <summary>
        /// Starts far in the past, so the first send is never blocked by the cooldown.
        /// </summary>
        private static float _lastSendAt = -100f;

        internal static int ActiveJobCount
        {
            get { return Jobs.Count; }
        }

        /// <summary>
        /// 目标是否还有未释放的硬传送任务。
        /// </summary>
        internal static bool IsPending(Character target)
        {
            if (target == null)
            {
                return false;
            }

            PhotonView view = GetView(target);
            // A target counts as pending while a job for its view ID has not yet been released by
            // Tick.
            return view != null && Jobs.ContainsKey(view.ViewID);
        }

        internal static bool TryTeleport(Character target, Vector3 destination, out string error)
        {
            error = string.Empty;

            if (!Validate(target, destination, out error))
            {
                return false;
            }

            PhotonView view = GetView(target);
            if (view == null)
            {
                error = "目标没有 PhotonView";
                return false;
            }

            int viewId = view.ViewID;
            // A second stick on the same view is refused until Tick has handled the first one.
            if (Jobs.ContainsKey(viewId))
            {
                error = "该目标已有硬传送任务";
                return false;
            }

            if (Jobs.Count >= MaxConcurrentJobs)
            {
                error = "同时进行的硬传送过多";
                return false;
            }

            if (Time.unscaledTime - _lastSendAt < GlobalSendCooldown)
            {
                error = "硬传送冷却中";
                return false;
            }

            // ComputeHipPosition returns a zero vector with an error when it fails. The extra
            // check treats a zero result without an error as failure when the destination itself
            // was not zero.
            Vector3 hipPosition = ComputeHipPosition(destination, out error);
            if (string.IsNullOrEmpty(error) && hipPosition == Vector3.zero && destination != Vector3.zero)
            {
                error = "无法计算安全落点";
            }

            if (!string.IsNullOrEmpty(error))
            {
                return false;
            }

            try
            {
                // Sent to all clients, so every client applies the stick to the target.
                view.RPC(
                    "RPCA_Stick",
                    RpcTarget.All,
                    BodypartType.Hip,
                    hipPosition,
                    hipPosition,
                    CharacterAfflictions.STATUSTYPE.Weight,
                    0f);
            }
            catch (Exception ex)
            {
                error = "RPCA_Stick 发送失败：" + ex.Message;
                return false;
            }

            Jobs[viewId] = new Job
            {
                ViewId = viewId,
                OwnerActor = view.Owner != null ? view.Owner.ActorNumber : 0,
                UnstickAt = Time.unscaledTime + ModConfig.StickUnstickDelay / 1000f,
                HipPosition = hipPosition
            };
            // The cooldown starts only after a successful send.
            _lastSendAt = Time.unscaledTime;

            Plugin.LogInfo("[硬传送] " + SafeName(target)
                + " → " + Format(hipPosition)
                + "（Stick，稍后释放）");

            return true;
        }

        internal static void Tick()
        {
            if (Jobs.Count == 0)
            {
                return;
            }

            // Outside a room, the views cannot take RPCs, so all jobs are dropped without a
            // release.
            if (!PhotonNetwork.InRoom)
            {
                Jobs.Clear();
                return;
            }

            // Finished keys are collected and removed after the loop, because a Dictionary cannot
            // be changed while it is being enumerated.
            List<int> finished = null;
            foreach (KeyValuePair<int, Job> pair in Jobs)
            {
                if (Time.unscaledTime < pair.Value.UnstickAt)
                {
                    continue;
                }

                PhotonView view = PhotonView.Find(pair.Key);
                // The release is only sent if the view still exists, belongs to the same actor and
                // that actor is still active. The job ends either way, even if the RPC throws;
                // there is no retry.
                if (view != null && view.Owner != null && view.Owner.ActorNumber == pair.Value.OwnerActor && !view.Owner.IsInactive)
                {
                    try
                    {
                        view.RPC("RPCA_ClearJoint", RpcTarget.All, BodypartType.Hip);
                    }
                    catch (Exception ex)
                    {
                        Plugin.LogWarning("[硬传送] 释放关节失败：" + ex.Message);
                    }
                }

                if (finished == null)
                {
                    finished = new List<int>();
                }
                finished.Add(pair.Key);
            }

            if (finished == null)
            {
                return;
            }

            for (int i = 0; i < finished.Count; i++)
            {
                Jobs.Remove(finished[i]);
            }
        }

        internal static void Reset()
        {
            // Drops all jobs without sending any release RPCs.
            Jobs.Clear();
        }

        private static bool Validate(Character target, Vector3 destination, out string error)
        {
            error = string.Empty;

            // Checks run in this order: network role, scene loading, local character state, target
            // identity and state, view and owner, then the destination. The first failure sets the
            // error.
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
            {
                error = "不在联机房间";
                return false;
            }

            if (PhotonNetwork.IsMasterClient)
            {
                // The master client is refused here; this path is only for other clients.
                error = "房主应使用 WarpPlayerRPC";
                return false;
            }

            if (LoadingScreenHandler.loading)
            {
                error = "正在加载场景";
                return false;
            }

            Character local = Character.localCharacter;
            if (local == null || local.data == null || local.data.dead || local.data.fullyPassedOut)
            {
                error = "本地角色不可用";
                return false;
            }

            if (local.refs == null)
            {
                error = "本地角色未初始化";
                return false;
            }

            try
            {
                if (local.inAirport)
                {
                    error = "机场内不允许硬传送";
                    return false;
                }
            }
            catch
            {
                error = "无法确认本地场景状态";
                return false;
            }

            if (target == null)
            {
                error = "目标角色为空";
                return false;
            }

            if (target == local)
            {
                error = "目标不能是本地角色";
                return false;
            }

            if (target.isBot || target.isZombie || target.isScoutmaster)
            {
                error = "目标不是玩家";
                return false;
            }

            bool boundToPlayer;
            try
            {
                // A target whose registration cannot be read is refused rather than assumed to be
                // bound.
                boundToPlayer = target.IsRegisteredToPlayer;
            }
            catch
            {
                error = "无法确认目标注册状态";
                return false;
            }

            if (!boundToPlayer)
            {
                error = "目标尚未绑定玩家";
                return false;
            }

            if (target.IsGhost)
            {
                error = "目标是幽灵状态";
                return false;
            }

            if (target.data == null || target.data.dead)
            {
                error = "目标已死亡";
                return false;
            }

            if (target.warping)
            {
                error = "目标正在传送中";
                return false;
            }

            // A target already stuck to something is refused, so this stick never replaces an
            // existing one.
            if (target.IsStuck())
            {
                error = "目标已被其它物体粘住";
                return false;
            }

            PhotonView view = GetView(target);
            if (view == null || view.ViewID <= 0)
            {
                error = "目标没有有效 PhotonView";
                return false;
            }

            Photon.Realtime.Player owner = view.Owner;
            if (owner == null || owner.IsInactive || owner.ActorNumber <= 0)
            {
                error = "目标 owner 不可用";
                return false;
            }

            // Refused when the target's view is owned by this client.
            if (owner == PhotonNetwork.LocalPlayer)
            {
                error = "目标 owner 是本地玩家";
                return false;
            }

            // A zero destination is invalid here, which is also why ComputeHipPosition can use a
            // zero result to mean failure.
            if (!PingMarker.IsFinite(destination) || destination == Vector3.zero)
            {
                error = "目标坐标无效";
                return false;
            }

            // Heights below -200 or above 3000 are refused.
            if (destination.y < -200f || destination.y > 3000f)
            {
                error = "目标坐标超出地图范围";
                return false;
            }

            // 可选上限：0 = 不限
            float max = ModConfig.StickTeleportMaxRange;
            // The distance is measured from the target's center, or from its transform when the
            // center is unavailable.
            if (max > 0f && Vector3.Distance(TargetCenter(target), destination) > max)
            {
                error = "目标超过硬传送最大距离 " + max.ToString("0") + "m";
                return false;
            }

            return true;
        }

        /// <summary>
        /// 髋部落点：比点位低 0.35m；下方有地面时至少抬到地面以上 0.95m，
        /// 若仍处在几何体内则逐步上移，最终仍被挡住就放弃。
        /// </summary>
        private static Vector3 ComputeHipPosition(Vector3 destination, out string error)
        {
            error = string.Empty;
            // Example: destination y = 10 gives hip y = 9.65. The ray starts at 11.65 and reaches
            // down 8 m. Ground at 9.2 is no higher than hip + 0.5 = 10.15, so minY = 10.15 and the
            // hip is raised to it. A hit above hip + 0.5, such as an overhang, is ignored.
            Vector3 hip = destination - Vector3.up * 0.35f;

            RaycastHit hit;
            if (Physics.Raycast(hip + Vector3.up * 2f, Vector3.down, out hit, 8f,
                    HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Ignore)
                && hit.point.y <= hip.y + 0.5f)
            {
                float minY = hit.point.y + 0.95f;
                if (hip.y < minY)
                {
                    hip.y = minY;
                }
            }

            // Each of up to four steps raises the hip 0.4 m while a 0.28 m sphere still overlaps
            // geometry, for at most 1.6 m in total.
            for (int i = 0; i < 4; i++)
            {
                if (!Physics.CheckSphere(hip, 0.28f, HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Ignore))
                {
                    break;
                }

                hip.y += 0.4f;
            }

            // A final check after the loop catches the case where the last raise is still blocked.
            if (Physics.CheckSphere(hip, 0.28f, HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Ignore))
            {
                error = "落点位于几何体内部";
                return Vector3.zero;
            }

            if (!PingMarker.IsFinite(hip))
            {
                error = "落点无效";
                return Vector3.zero;
            }

            return hip;
        }

        /// <summary>
        /// Same lookup as in the roster: refs.view first, then the PhotonView component.
        /// </summary>
        private static PhotonView GetView(Character character)
        {
            if (character == null)
            {
                return null;
            }

            try
            {
                if (character.refs != null && character.refs.view != null)
                {
                    return character.refs.view;
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                return character.GetComponent<PhotonView>();
            }
            catch
            {
                return null;
            }
        }

        private static Vector3 TargetCenter(Character character)
        {
            try
            {
                // A non-finite center falls through to the transform position; a zero vector is
                // returned if both reads throw.
                Vector3 center = character.Center;
                if (PingMarker.IsFinite(center))
                {
                    return center;
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                return character.transform.position;
            }
            catch
            {
                return Vector3.zero;
            }
        }

        private static string SafeName(Character character)
        {
            try
            {
                // If reading or cleaning the name throws, the generic label "玩家" is used instead.
                return NameUtil.Clean(character.characterName);
            }
            catch
            {
                return "玩家";
            }
        }

        private static string Format(Vector3 value)
        {
            return value.x.ToString("0.0") + ", " + value.y.ToString("0.0") + ", " + value.z.ToString("0.0");
        }
    }
}
