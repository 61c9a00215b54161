/*
 * Lets a client that is not the room's master client move another player's character by sending
 * "RPCA_ReviveAtPosition" with the target position to all clients. Before sending, TryTeleport
 * records each droppable item in slots 0–3 by item ID and instance GUID. If any were recorded, a
 * PendingRestore is stored under the target view's ViewID and a coroutine polls for matching items
 * lying on the ground. For each one it asks the master client to pick it up for the target, until
 * the character holds them all or time runs out. The dictionary blocks overlapping requests for
 * the same view, and each coroutine removes only its own entry when it ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakTp
{
    internal static class NonHostTeleport
    {
        /// <summary>
        /// This is measured from StartedAt in real time and includes the first 0.8 s wait. That
        /// leaves about 24 polls at 0.3 s intervals.
        /// </summary>
        private const float RecoveryTimeoutSeconds = 8f;

        /// <summary>
        /// Keyed by PhotonView.ViewID. An entry exists only while a restore coroutine for that view
        /// is running. Reset clears entries but does not stop running coroutines.
        /// </summary>
        private static readonly Dictionary<int, PendingRestore> Pendings = new Dictionary<int, PendingRestore>();

        internal static bool IsPending(Character character)
        {
            if (character == null)
            {
                return false;
            }
            PhotonView view = null;
            // If reading refs throws, view stays null and the method reports false.
            try
            {
                view = character.refs != null ? character.refs.view : null;
            }
            catch
            {
            }
            return view != null && Pendings.ContainsKey(view.ViewID);
        }

        internal static bool TryTeleport(
            Character target,
            PhotonView view,
            Vector3 position,
            bool restoreItems)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null || view == null || target == null)
            {
                return false;
            }
            if (!PhotonNetwork.InRoom)
            {
                Teleporter.SetStatus("传送失败：不在联机房间。");
                return false;
            }
            // The master client always gets false here, with no status message.
            if (PhotonNetwork.IsMasterClient)
            {
                return false;
            }

            Photon.Realtime.Player owner;
            try
            {
                owner = view.Owner;
            }
            catch
            {
                return false;
            }
            if (owner == null || owner.IsInactive)
            {
                Teleporter.SetStatus("传送失败：目标 Owner 无效或已离线。");
                return false;
            }
            if (target.IsLocal)
            {
                Teleporter.SetStatus("传送失败：目标是本地角色。");
                return false;
            }
            // A repeat call while a restore is pending for this view returns true without sending
            // another RPC.
            if (Pendings.ContainsKey(view.ViewID))
            {
                return true;
            }
            try
            {
                if (!target.IsRegisteredToPlayer)
                {
                    Teleporter.SetStatus("传送失败：目标角色尚未注册（可能正在加载/重生）。");
                    return false;
                }
            }
            catch
            {
                return false;
            }

            Player player = null;
            try
            {
                player = target.player;
            }
            catch
            {
            }
            if (player == null)
            {
                Teleporter.SetStatus("传送失败：目标玩家数据尚未就绪。");
                return false;
            }

            PendingRestore pending = new PendingRestore
            {
                View = view,
                Character = target,
                Owner = owner,
                Room = PhotonNetwork.CurrentRoom,
                StartedAt = Time.realtimeSinceStartup
            };

            // A single droppable item without an instance GUID cancels the whole teleport before
            // any RPC is sent, because recovery matches items by GUID.
            if (restoreItems && player != null)
            {
                for (byte slot = 0; slot <= 3; slot++)
                {
                    ItemSlot itemSlot;
                    try
                    {
                        itemSlot = player.GetItemSlot(slot);
                    }
                    catch
                    {
                        continue;
                    }
                    if (itemSlot == null || itemSlot.IsEmpty() || itemSlot.prefab == null)
                    {
                        continue;
                    }
                    bool canRestore;
                    try
                    {
                        // Items whose UI data is missing or does not allow dropping are left out
                        // of the snapshot and are never searched for.
                        canRestore = itemSlot.prefab.UIData != null && itemSlot.prefab.UIData.canDrop;
                    }
                    catch
                    {
                        canRestore = false;
                    }
                    if (!canRestore)
                    {
                        continue;
                    }
                    if (itemSlot.data == null || itemSlot.data.guid == Guid.Empty)
                    {
                        Teleporter.SetStatus("传送已取消：目标身上有缺少实例 ID 的物品，无法保证物品安全。");
                        return false;
                    }
                    pending.Items.Add(new SavedItem
                    {
                        ItemId = itemSlot.prefab.itemID,
                        InstanceId = itemSlot.data.guid
                    });
                }
            }

            try
            {
                Teleporter.Stabilize(target);
                // If anything in this block throws, nothing is registered and the call returns
                // false.
                view.RPC("RPCA_ReviveAtPosition", RpcTarget.All, position, false, -1);
                Teleporter.Stabilize(target);
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("非房主传送 RPC 失败：" + ex.Message);
                return false;
            }

            // The pending entry is added only after the RPC succeeds and only if items were
            // recorded. With nothing to restore, no entry is kept.
            if (pending.Items.Count > 0)
            {
                Pendings[view.ViewID] = pending;
                plugin.StartCoroutine(RestoreItems(pending));
            }
            return true;
        }

        internal static void Reset()
        {
            Pendings.Clear();
        }

        private static IEnumerator RestoreItems(PendingRestore pending)
        {
            try
            {
                // Waits 0.8 s of real time before the first scan. Each pass checks IsCurrent and
                // stops as soon as the room, owner or registration has changed.
                yield return new WaitForSecondsRealtime(0.8f);
                while (Time.realtimeSinceStartup - pending.StartedAt < RecoveryTimeoutSeconds)
                {
                    if (!IsCurrent(pending))
                    {
                        yield break;
                    }

                    bool complete = true;
                    Item[] items = null;
                    for (int index = 0; index < pending.Items.Count; index++)
                    {
                        SavedItem saved = pending.Items[index];
                        if (HasItem(pending.Character, saved))
                        {
                            continue;
                        }
                        complete = false;
                        if (items == null)
                        {
                            try
                            {
                                // Ground items are looked up at most once per pass, and only when
                                // at least one saved item is still missing.
                                items = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None);
                            }
                            catch
                            {
                                items = new Item[0];
                            }
                        }
                        PhotonView requester = null;
                        try
                        {
                            requester = pending.Character.refs != null ? pending.Character.refs.view : null;
                        }
                        catch
                        {
                        }
                        if (requester == null)
                        {
                            yield break;
                        }
                        for (int itemIndex = 0; itemIndex < items.Length; itemIndex++)
                        {
                            Item item = items[itemIndex];
                            if (item == null || item.itemState != ItemState.Ground || item.data == null)
                            {
                                continue;
                            }
                            if (item.itemID != saved.ItemId || item.data.guid != saved.InstanceId)
                            {
                                continue;
                            }
                            PhotonView view = item.photonView;
                            // RequestedViews.Add returns false for a view already requested, so
                            // each ground item's view is sent RequestPickup at most once during
                            // this restore.
                            if (view == null || !pending.RequestedViews.Add(view.ViewID))
                            {
                                continue;
                            }
                            try
                            {
                                view.RPC("RequestPickup", RpcTarget.MasterClient, requester);
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Complete stays true only if every saved item was found in the character's
                    // slots during this pass.
                    if (complete)
                    {
                        yield break;
                    }
                    yield return new WaitForSecondsRealtime(0.3f);
                }
                // Reached only when the time runs out. Every yield break path skips this log.
                Plugin.LogWarning("[传送] 非房主物品回收超时，部分原物品可能仍留在原地。");
            }
            finally
            {
                PendingRestore current;
                // The entry is removed only if it is still this same object, so an older coroutine
                // cannot drop a newer entry stored for the same view.
                if (pending != null && pending.View != null &&
                    Pendings.TryGetValue(pending.View.ViewID, out current) && ReferenceEquals(current, pending))
                {
                    Pendings.Remove(pending.View.ViewID);
                }
            }
        }

        /// <summary>
        /// Every condition must hold: still in a room, the same Room object, the view's owner
        /// unchanged and active, and the character still registered. Any exception counts as not
        /// current.
        /// </summary>
        private static bool IsCurrent(PendingRestore pending)
        {
            if (pending == null || pending.Character == null || pending.View == null)
            {
                return false;
            }
            try
            {
                return PhotonNetwork.InRoom &&
                    ReferenceEquals(PhotonNetwork.CurrentRoom, pending.Room) &&
                    ReferenceEquals(pending.View.Owner, pending.Owner) &&
                    pending.Owner != null && !pending.Owner.IsInactive &&
                    pending.Character.IsRegisteredToPlayer;
            }
            catch
            {
                return false;
            }
        }

        private static bool HasItem(Character character, SavedItem saved)
        {
            Player player;
            try
            {
                player = character.player;
            }
            catch
            {
                return false;
            }
            if (player == null)
            {
                return false;
            }
            // Slots 0–3 are read directly, and slot 250 is checked inside its own try block, where
            // a failure just means the item was not found there.
            for (byte slot = 0; slot <= 3; slot++)
            {
                if (Matches(player.GetItemSlot(slot), saved))
                {
                    return true;
                }
            }
            try
            {
                if (Matches(player.GetItemSlot(250), saved))
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        private static bool Matches(ItemSlot slot, SavedItem saved)
        {
            if (slot == null || slot.IsEmpty() || slot.prefab == null || slot.data == null)
            {
                return false;
            }
            // Both the prefab's item ID and the instance GUID must match, so an identical item of
            // another instance does not count.
            return slot.prefab.itemID == saved.ItemId && slot.data.guid == saved.InstanceId;
        }

        private sealed class SavedItem
        {
            internal ushort ItemId;
            internal Guid InstanceId;
        }

        /// <summary>
        /// Owner and Room are captured when the teleport starts, so IsCurrent can detect an owner
        /// change or a room switch by comparing references.
        /// </summary>
        private sealed class PendingRestore
        {
            internal PhotonView View;
            internal Character Character;
            internal Photon.Realtime.Player Owner;
            internal Room Room;
            internal float StartedAt;
            internal readonly List<SavedItem> Items = new List<SavedItem>();
            internal readonly HashSet<int> RequestedViews = new HashSet<int>();
        }
    }
}
