// Stand-in for the game's own assembly: items and inventory, the ping, campfires, the cursor and
// pause handlers, and the static helpers the plugin reads. Written from the plugin's callers.
// Patched methods carry NoInlining so that the plugin's Harmony patches hold.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum ItemState
{
    Ground = 0,
    Held = 1,
    InBackpack = 2
}

public sealed class ItemInstanceData
{
    public Guid guid;
}

public sealed class ItemUIData
{
    public bool canDrop = true;
}

public class Item : MonoBehaviourPun
{
    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemState itemState;
    public ItemInstanceData data;
    public Rigidbody rig;

    /// <summary>The master hands a ground item to the requester: it goes into the first free slot 0-3.</summary>
    [PunRPC]
    public void RequestPickup(PhotonView requester)
    {
        Character character = requester != null ? requester.GetComponent<Character>() : null;
        if (itemState != ItemState.Ground || character == null || character.player == null)
        {
            return;
        }
        for (byte slot = 0; slot <= 3; slot++)
        {
            ItemSlot target = character.player.GetItemSlot(slot);
            if (target.IsEmpty())
            {
                target.prefab = new Item { itemID = itemID, UIData = UIData };
                target.data = data;
                itemState = ItemState.Held;
                Destroy(gameObject);
                return;
            }
        }
    }
}

public sealed class ItemSlot
{
    public Item prefab;
    public ItemInstanceData data;

    public bool IsEmpty()
    {
        return prefab == null;
    }
}

/// <summary>The game's player object: the inventory slots 0-3 and the backpack slot 250.</summary>
public class Player : MonoBehaviour
{
    private readonly ItemSlot[] _slots = { new ItemSlot(), new ItemSlot(), new ItemSlot(), new ItemSlot() };
    private readonly ItemSlot _backpack = new ItemSlot();

    public ItemSlot GetItemSlot(byte slotID)
    {
        if (slotID == 250)
        {
            return _backpack;
        }
        return slotID < _slots.Length ? _slots[slotID] : null;
    }

    /// <summary>Drops the slot's item to the ground at the position as a world item with its own view.</summary>
    internal void DropSlot(byte slotID, Vector3 position)
    {
        ItemSlot slot = GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty() || !slot.prefab.UIData.canDrop)
        {
            return;
        }
        var go = new GameObject("Item " + slot.prefab.itemID);
        go.AddComponent<PhotonView>();
        Item dropped = go.AddComponent<Item>();
        dropped.itemID = slot.prefab.itemID;
        dropped.UIData = slot.prefab.UIData;
        dropped.data = slot.data;
        dropped.itemState = ItemState.Ground;
        go.transform.position = position;
        slot.prefab = null;
        slot.data = null;
    }
}

public class PointPinger : MonoBehaviourPun
{
    public Character character;

    /// <summary>Every client receives each ping and shows it.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceivePoint_Rpc(Vector3 point, Vector3 hitNormal)
    {
        UnityEngine.Debug.Log((character != null ? character.characterName : "?") + " pinged " + point);
    }
}

public class Campfire : MonoBehaviour
{
    public bool Lit;

    public Vector3 Center()
    {
        return transform.position;
    }

    public string GetName()
    {
        return name;
    }
}

/// <summary>Locks and hides the cursor every frame while the game is played.</summary>
public class CursorHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (GUIManager.instance != null && GUIManager.instance.paused)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return;
        }
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

/// <summary>Opens the pause menu when the pause key goes down.</summary>
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public bool paused;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        UpdatePaused();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePaused()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            paused = !paused;
            UnityEngine.Debug.Log(paused ? "pause menu opened" : "pause menu closed");
        }
    }
}

public static class PlayerHandler
{
    public static List<Character> GetAllPlayerCharacters()
    {
        return Character.AllCharacters.FindAll(c => c != null && c.IsRegisteredToPlayer);
    }
}

public static class LoadingScreenHandler
{
    public static bool loading { get; set; }
}

public static class HelperFunctions
{
    public static LayerMask terrainMapMask = ~0;
    public static LayerMask AllPhysicalExceptCharacter = ~0;
}
