// Stand-in for the game's own assembly: the player character and the parts of it the plugin
// reaches (data, refs, afflictions, ragdoll, input), with the RPCs the plugin sends. Written from
// the plugin's callers; the example host builds the world from a script. Patched methods carry
// NoInlining so that the plugin's Harmony patches hold.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum BodypartType
{
    Hip = 0,
    Torso = 1,
    Head = 2
}

public sealed class CharacterData
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public Item currentItem;
}

public sealed class CharacterRefs
{
    public PhotonView view;
    public CharacterCustomization customization;
    public CharacterAfflictions afflictions;
    public CharacterRagdoll ragdoll;
}

public class CharacterCustomization : MonoBehaviour
{
    public Color PlayerColor = Color.white;
}

public class CharacterRagdoll : MonoBehaviour
{
    /// <summary>Stops the body: the character's rigidbody loses its velocities.</summary>
    public void HaltBodyVelocity(bool resetPosition)
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
    }
}

public class CharacterAfflictions : MonoBehaviourPun
{
    public enum STATUSTYPE
    {
        Injury = 0,
        Hunger = 1,
        Cold = 2,
        Poison = 3,
        Crab = 4,
        Curse = 5,
        Drowsy = 6,
        Weight = 7,
        Hot = 8
    }

    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    public void ClearAllStatus(bool excludeCurse, bool excludeWeight)
    {
        for (int i = 0; i < currentStatuses.Length; i++)
        {
            currentStatuses[i] = 0f;
        }
    }

    /// <summary>Adds each delta to its status; a status never drops below zero.</summary>
    [PunRPC]
    public void RPC_ApplyStatusesFromFloatArray(float[] deltas)
    {
        for (int i = 0; i < currentStatuses.Length && i < deltas.Length; i++)
        {
            currentStatuses[i] = Mathf.Max(0f, currentStatuses[i] + deltas[i]);
        }
    }
}

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public string characterName = string.Empty;
    public bool isBot;
    public bool isZombie;
    public bool isScoutmaster;
    public bool warping;
    public bool inAirport;
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public Player player;

    private bool _stuck;

    public bool IsLocal => ReferenceEquals(localCharacter, this);
    public bool IsGhost => false;
    public bool IsRegisteredToPlayer => player != null;
    public Vector3 Center => transform.position;

    private void Awake()
    {
        AllCharacters.Add(this);
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this))
        {
            localCharacter = null;
        }
    }

    /// <summary>The local character acts on the input sampled this frame, when input is allowed.</summary>
    private void Update()
    {
        if (!IsLocal)
        {
            return;
        }
        CharacterInput input = GetComponent<CharacterInput>();
        if (input == null || !CanDoInput())
        {
            return;
        }
        if (input.jumpWasPressed)
        {
            transform.position += Vector3.up;
            UnityEngine.Debug.Log(characterName + " jumps");
        }
        Vector2 move = input.movementInput;
        if (move.sqrMagnitude > 0f)
        {
            transform.position += new Vector3(move.x, 0f, move.y) * 0.1f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanDoInput()
    {
        return IsLocal && !data.dead && !data.passedOut && !data.fullyPassedOut;
    }

    public bool IsStuck()
    {
        return _stuck;
    }

    /// <summary>The game's own warp: it asks every client to move this character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void WarpPlayer(Vector3 position, bool poof)
    {
        refs.view.RPC("WarpPlayerRPC", RpcTarget.All, position, poof);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void WarpPlayerRPC(Vector3 position, bool poof)
    {
        transform.position = position;
        if (poof)
        {
            UnityEngine.Debug.Log("poof at " + position);
        }
    }

    /// <summary>Pins a body part at the point; the character moves there and stays stuck until the joint clears.</summary>
    [PunRPC]
    private void RPCA_Stick(BodypartType bodyPart, Vector3 position, Vector3 normal, CharacterAfflictions.STATUSTYPE status, float amount)
    {
        transform.position = position;
        _stuck = true;
    }

    [PunRPC]
    private void RPCA_ClearJoint(BodypartType bodyPart)
    {
        _stuck = false;
    }

    /// <summary>Revives the character at the position; what it held in slots 0-3 falls to the ground.</summary>
    [PunRPC]
    private void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int segment)
    {
        data.dead = false;
        data.passedOut = false;
        data.fullyPassedOut = false;
        _stuck = false;
        transform.position = position;
        if (player != null)
        {
            for (byte slot = 0; slot <= 3; slot++)
            {
                player.DropSlot(slot, position);
            }
        }
    }
}

public class CharacterInput : MonoBehaviour
{
    public Vector2 movementInput;
    public Vector2 lookInput;
    public float scrollInput;
    public bool crouchIsPressed, crouchWasPressed, crouchToggleWasPressed;
    public bool sprintIsPressed, sprintToggleIsPressed, sprintWasPressed, sprintToggleWasPressed;
    public bool pauseWasPressed;
    public bool jumpWasPressed, jumpIsPressed;
    public bool interactWasPressed, interactIsPressed, interactWasReleased;
    public bool dropWasPressed, dropIsPressed, dropWasReleased;
    public bool usePrimaryWasPressed, usePrimaryIsPressed, usePrimaryWasReleased;
    public bool useSecondaryWasPressed, useSecondaryIsPressed, useSecondaryWasReleased;
    public bool pingWasPressed;
    public bool selectSlotForwardWasPressed, selectSlotBackwardWasPressed;
    public bool unselectSlotWasPressed, selectBackpackWasPressed;
    public bool scrollBackwardWasPressed, scrollForwardWasPressed;
    public bool scrollBackwardIsPressed, scrollForwardIsPressed;
    public bool emoteIsPressed;
    public bool spectateLeftWasPressed, spectateRightWasPressed;

    private void Update()
    {
        Sample();
    }

    /// <summary>Reads this frame's keys into the input fields.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample()
    {
        float x = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
        float y = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
        movementInput = new Vector2(x, y);
        jumpWasPressed = Input.GetKeyDown(KeyCode.Space);
        jumpIsPressed = Input.GetKey(KeyCode.Space);
        pauseWasPressed = Input.GetKeyDown(KeyCode.Escape);
        crouchWasPressed = Input.GetKeyDown(KeyCode.LeftControl);
        crouchIsPressed = Input.GetKey(KeyCode.LeftControl);
        sprintWasPressed = Input.GetKeyDown(KeyCode.LeftShift);
        sprintIsPressed = Input.GetKey(KeyCode.LeftShift);
        interactWasPressed = Input.GetKeyDown(KeyCode.E);
        interactIsPressed = Input.GetKey(KeyCode.E);
        dropWasPressed = Input.GetKeyDown(KeyCode.Q);
        dropIsPressed = Input.GetKey(KeyCode.Q);
        pingWasPressed = Input.GetKeyDown(KeyCode.Mouse2);
        emoteIsPressed = Input.GetKey(KeyCode.R);
    }
}
