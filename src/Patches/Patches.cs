using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace PeakTp.Patches
{

/// <summary>Stops the game from recapturing (= hiding) the cursor while the panel is open.</summary>
[HarmonyPatch(typeof(CursorHandler), "Update")]
internal static class CursorHandlerPatch
{
    /// <summary>
    /// Returning false skips CursorHandler.Update entirely while the panel is open. The cursor is
    /// only forced free while the game window has focus. The checks avoid rewriting cursor state
    /// that is already correct.
    /// </summary>
    private static bool Prefix()
    {
        if (!TeleportPanel.IsOpen) return true;
        if (Application.isFocused)
        {
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }
        return false;
    }
}

/// <summary>Skips the game's pause update while the panel is open.</summary>
[HarmonyPatch(typeof(GUIManager), "UpdatePaused")]
internal static class GuiPausePatch
{
    /// <summary>
    /// False skips the game's own pause handling for as long as the panel is open.
    /// </summary>
    private static bool Prefix()
    {
        return !TeleportPanel.IsOpen;
    }
}

/// <summary>Makes the panel block game input for the local player (no jumping / moving / crouching while typing).</summary>
[HarmonyPatch(typeof(Character), "CanDoInput")]
internal static class CharacterCanDoInputPatch
{
    /// <summary>
    /// Only overrides the result while the panel is open. Otherwise the game's answer passes
    /// through unchanged.
    /// </summary>
    private static void Postfix(ref bool __result)
    {
        if (TeleportPanel.IsOpen) __result = false;
    }
}

/// <summary>Defense in depth: clears all sampled input while the panel is open.</summary>
[HarmonyPatch(typeof(CharacterInput), "Sample")]
internal static class CharacterInputPatch
{
    /// <summary>
    /// A postfix runs after Sample has filled these fields, so the zeroing wins for this frame.
    /// Held ("IsPressed") and edge ("WasPressed"/"WasReleased") flags are both cleared so no action
    /// starts or continues.
    /// </summary>
    private static void Postfix(CharacterInput __instance)
    {
        if (!TeleportPanel.IsOpen || __instance == null) return;
        __instance.movementInput = Vector2.zero;
        __instance.lookInput = Vector2.zero;
        __instance.scrollInput = 0f;

        __instance.crouchIsPressed = false; __instance.crouchWasPressed = false; __instance.crouchToggleWasPressed = false;
        __instance.sprintIsPressed = false; __instance.sprintToggleIsPressed = false; __instance.sprintWasPressed = false; __instance.sprintToggleWasPressed = false;
        __instance.pauseWasPressed = false;
        __instance.jumpWasPressed = false; __instance.jumpIsPressed = false;
        __instance.interactWasPressed = false; __instance.interactIsPressed = false; __instance.interactWasReleased = false;
        __instance.dropWasPressed = false; __instance.dropIsPressed = false; __instance.dropWasReleased = false;
        __instance.usePrimaryWasPressed = false; __instance.usePrimaryIsPressed = false; __instance.usePrimaryWasReleased = false;
        __instance.useSecondaryWasPressed = false; __instance.useSecondaryIsPressed = false; __instance.useSecondaryWasReleased = false;
        __instance.pingWasPressed = false;
        __instance.selectSlotForwardWasPressed = false; __instance.selectSlotBackwardWasPressed = false;
        __instance.unselectSlotWasPressed = false; __instance.selectBackpackWasPressed = false;
        __instance.scrollBackwardWasPressed = false; __instance.scrollForwardWasPressed = false;
        __instance.scrollBackwardIsPressed = false; __instance.scrollForwardIsPressed = false;
        __instance.emoteIsPressed = false;
        __instance.spectateLeftWasPressed = false; __instance.spectateRightWasPressed = false;
    }
}

/// <summary>
/// Records the position and normal of each ping the local player makes,
/// taken from the ping RPC as it arrives.
/// </summary>
[HarmonyPatch(typeof(PointPinger), "ReceivePoint_Rpc")]
internal static class PingCapturePatch
{
    /// <summary>
    /// The RPC arrives for every player's ping, so only pings whose character is the local one are
    /// recorded. If reading the character throws, the ping is dropped.
    /// </summary>
    private static void Postfix(PointPinger __instance, Vector3 point, Vector3 hitNormal)
    {
        if (__instance == null) return;
        Character pinger = null;
        try { pinger = __instance.character; } catch { return; }
        var local = Character.localCharacter;
        if (local == null || pinger == null || pinger != local) return;
        PingMarker.Set(point, hitNormal);
    }
}
}
