// Stand-in for the game's characters: Character with its data and parts (body parts, ragdoll, animations,
// items, movement, network syncer, afflictions, balloons, customization, backpack), the player's inventory
// owner Player, and the afflictions (Peak.Afflictions).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace Peak.Afflictions
{
    public abstract class Affliction { }
    public class Affliction_PoisonOverTime : Affliction { }
    public class Affliction_ZombieBite : Affliction { }
}

public enum BodypartType
{
    Hip, Chest, Head,
    Arm_L, Arm_R, Elbow_L, Elbow_R, Elbow_L_Twist, Elbow_R_Twist, Hand_L, Hand_R, Hand_L_Twist, Hand_R_Twist,
}

[Serializable]
public class CharacterData
{
    public bool isGrounded;
    public bool isJumping;
    public bool dead;
    public bool fullyConscious = true;
    public bool isClimbingAnything;
    public float currentRagdollControll = 1f;
    public float fallSeconds;
    public float sinceGrounded;
    public float sinceJump;
    public float sinceItemAttach;
    public float lastBouncedTime;
    public Vector3 groundNormal = Vector3.up;
    public Vector3 groundPos;
    public Vector3 avarageVelocity;
    public Vector3 worldMovementInput_Lerp;
    public Item currentItem;
    public Character carrier;
    public Character carriedPlayer;
    public Condor carrierCondor;
    public Rope heldRope;
    public JungleVine heldVine;
    public ClimbHandle currentClimbHandle;

    public bool isCarried => carrier != null;

    /// <summary>The ragdoll control the character is heading for: none while dead or passed out.</summary>
    public float GetTargetRagdollControll() => dead || !fullyConscious ? 0f : 1f;
}

[Serializable]
public class CharacterRefs
{
    public PhotonView view;
    public Animator animator;
    public Bodypart hip;
    public CharacterRagdoll ragdoll;
    public CharacterItems items;
    public CharacterMovement movement;
    public CharacterBalloons balloons;
    public CharacterCustomization customization;
}

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static Character observedCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public bool isBot;
    public bool isZombie;
    public bool warping;

    public bool IsLocal => photonView != null && photonView.IsMine;

    public string characterName
    {
        get
        {
            var view = photonView;
            return view != null && view.Owner != null ? view.Owner.NickName : name;
        }
    }

    public Vector3 Center => refs.hip != null ? refs.hip.transform.position : transform.position;

    private void Awake()
    {
        if (refs.view == null) refs.view = photonView;
        AllCharacters.Add(this);
        if (IsLocal) localCharacter = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        AllCharacters.Remove(this);
    }

    public Bodypart GetBodypart(BodypartType type)
    {
        foreach (var part in GetComponentsInChildren<Bodypart>(true))
            if (part.partType == type) return part;
        return null;
    }

    public Rigidbody GetBodypartRig(BodypartType type)
    {
        var part = GetBodypart(type);
        return part != null ? part.Rig : null;
    }

    /// <summary>True when the game's own gravity applies (not held up by a rope, vine or carrier).</summary>
    public bool CheckGravity() => !data.isClimbingAnything && data.carrier == null;

    /// <summary>Sends the push to every client (to this one directly when the character has no view).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddForceAtPosition(Vector3 force, Vector3 forcePosition, float radius)
    {
        if (photonView != null) photonView.RPC(nameof(RPCA_AddForceAtPosition), RpcTarget.All, force, forcePosition, radius);
        else RPCA_AddForceAtPosition(force, forcePosition, radius);
    }

    /// <summary>Pushes every body part within the radius of the position.</summary>
    public void RPCA_AddForceAtPosition(Vector3 force, Vector3 forcePosition, float radius)
    {
        foreach (var part in GetComponentsInChildren<Bodypart>())
        {
            var rig = part.Rig;
            if (rig == null || Vector3.Distance(rig.position, forcePosition) > radius) continue;
            rig.linearVelocity += force * (Time.fixedDeltaTime / rig.mass);
        }
    }

    public void StopRopeClimbingRpc(bool fall)
    {
        data.heldRope = null;
        data.isClimbingAnything = data.heldVine != null || data.currentClimbHandle != null;
    }

    public void StopVineClimbingRpc(bool fall)
    {
        data.heldVine = null;
        data.isClimbingAnything = data.heldRope != null || data.currentClimbHandle != null;
    }
}

[Serializable]
public class BodypartCollider
{
    public Collider col;
}

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public List<BodypartCollider> colliders = new List<BodypartCollider>();

    public Rigidbody Rig => GetComponent<Rigidbody>();

    /// <summary>Stops the part's own motion so it follows the animated pose again.</summary>
    public void SnapToAnim()
    {
        var rig = Rig;
        if (rig == null) return;
        rig.linearVelocity = Vector3.zero;
        rig.angularVelocity = Vector3.zero;
    }
}

public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = new List<Bodypart>();

    public void FixedUpdate() { }

    public void SnapToAnimation()
    {
        foreach (var part in partList)
            if (part != null) part.SnapToAnim();
    }
}

public class CharacterAnimations : MonoBehaviour
{
    public Character character;
    public bool emoting;

    private void Awake()
    {
        if (character == null) character = GetComponentInParent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayEmote(string emoteName)
    {
        RPCA_PlayRemove(emoteName, true);
    }

    /// <summary>Every client plays the emote on the character's animator.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_PlayRemove(string emoteName, bool succeeded)
    {
        if (!succeeded) return;
        emoting = true;
        if (character != null && character.refs.animator != null) character.refs.animator.SetState(0, emoteName);
    }
}

public class CharacterItems : MonoBehaviour
{
    private static readonly Vector3 HoldOffset = new Vector3(0f, 1.2f, 0.5f);

    /// <summary>The item attached to the hands, moved to the hold pose each update.</summary>
    public Item attachedItem;

    public Vector3 GetItemHoldPos(Item item, bool useLastPosition) => transform.TransformPoint(HoldOffset);

    public Quaternion GetItemHoldRotation(Item item) => transform.rotation;

    public void AttachItem(Item item)
    {
        attachedItem = item;
        UpdateAttachedItem();
    }

    public void UnAttachItem() => attachedItem = null;

    public void UpdateAttachedItem()
    {
        if (attachedItem != null) attachedItem.Move(GetItemHoldPos(attachedItem, false), GetItemHoldRotation(attachedItem));
    }
}

public class CharacterMovement : MonoBehaviour
{
    public Character character;
    public float movementForce = 10f;
    public float fallDamageTime = 1.5f;
    public float drag = 0.85f;
    public float balloonFloatMultiplier = 1f;
    public AnimationCurve jumpGravityCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
    public float gravityCurveSpeed = 1f;
    public float jumpGravity = -10f;
    public float maxGravity = -30f;

    private void Awake()
    {
        if (character == null) character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (character == null) return;
        EvaluateGroundChecks();
        UpdateVariables();
    }

    /// <summary>Ground under the body within a short ray from its centre, on terrain or map layers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EvaluateGroundChecks()
    {
        bool grounded = Physics.Raycast(character.Center, Vector3.down, out RaycastHit hit, 1.2f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        if (grounded)
        {
            if (!character.data.isGrounded) Land();
            character.data.groundPos = hit.point;
            character.data.groundNormal = hit.normal;
        }
        character.data.isGrounded = grounded;
    }

    /// <summary>Timers and the mean velocity of the body parts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVariables()
    {
        var data = character.data;
        data.sinceGrounded = data.isGrounded ? 0f : data.sinceGrounded + Time.fixedDeltaTime;
        data.sinceJump += Time.fixedDeltaTime;
        data.sinceItemAttach += Time.fixedDeltaTime;
        var parts = character.refs.ragdoll != null ? character.refs.ragdoll.partList : null;
        if (parts == null || parts.Count == 0) return;
        var sum = Vector3.zero;
        foreach (var part in parts)
            if (part != null && part.Rig != null) sum += part.Rig.linearVelocity;
        data.avarageVelocity = sum / parts.Count;
    }

    public void Land()
    {
        character.data.isJumping = false;
        character.data.sinceGrounded = 0f;
    }

    public float GetMovementForce() => movementForce;
}

[Serializable]
public struct CharacterSyncData
{
    public Vector3 hipLocation;
    public bool isGrounded;
    public Vector3 groundNormal;
    public Vector3 groundPos;
    public Vector3 averageVelocity;
}

/// <summary>Receives the owner's state of a remote character and pulls its hip toward it.</summary>
public class CharacterSyncer : MonoBehaviourPun
{
    public Character m_character;
    public Optionable<CharacterSyncData> RemoteValue;
    public Optionable<Vector3> lastPosition;
    public float sinceLastPackageUpdate;

    private void Awake()
    {
        if (m_character == null) m_character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (photonView != null && !photonView.IsMine) sinceLastPackageUpdate += Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (photonView == null || photonView.IsMine || m_character == null || RemoteValue.IsNone || lastPosition.IsNone) return;
        var hip = m_character.refs.hip;
        if (hip == null || hip.Rig == null) return;
        var goal = Vector3.Lerp(lastPosition.Value, RemoteValue.Value.hipLocation, sinceLastPackageUpdate * PhotonNetwork.SerializationRate);
        hip.Rig.linearVelocity = (goal - hip.Rig.position) / Time.fixedDeltaTime;
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public Character character;
    public List<Affliction> afflictionList = new List<Affliction>();

    private void Awake()
    {
        if (character == null) character = GetComponentInParent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearPoisonAfflictions()
    {
        afflictionList.RemoveAll(a => a is Affliction_PoisonOverTime || a is Affliction_ZombieBite);
        // The owner syncs its afflictions to the others after every clear.
        if (character != null && character.photonView != null) character.photonView.RPC("RPCA_SyncAfflictions", RpcTarget.Others, afflictionList.Count);
    }
}

public class CharacterBalloons : MonoBehaviour
{
    public List<TiedBalloon> tiedBalloons = new List<TiedBalloon>();
    public bool _isParachuteOpen;
    public float balloonSinceGroundedCapAmount = 0.25f;

    public int currentBalloonCount => tiedBalloons.Count;
}

[Serializable]
public class CustomizationRefs
{
    public Renderer[] AllRenderers = new Renderer[0];
}

public class CharacterCustomization : MonoBehaviour
{
    public CustomizationRefs refs = new CustomizationRefs();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDataChange() { }
}

public class PlayerCustomizationDummy : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerCostume() { }
}

public class CharacterBackpackHandler : MonoBehaviour
{
    public GameObject fuelFlame;
    public SFX_Instance fuelFlameSFX;
}

/// <summary>A sound effect; playing it leaves a short-lived audio source at the position.</summary>
public class SFX_Instance
{
    public void Play(Vector3 pos)
    {
        var go = new GameObject("SFX", typeof(AudioSource));
        go.transform.position = pos;
        UnityEngine.Object.Destroy(go, 2f);
    }
}

/// <summary>The player's inventory, synced to the other clients.</summary>
public class Player : MonoBehaviourPun
{
    public static Player localPlayer;

    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public ItemSlot backpackSlot = new ItemSlot(3);
    public ItemSlot tempFullSlot = new ItemSlot(250);

    private void Awake()
    {
        if (photonView != null && photonView.IsMine) localPlayer = this;
    }

    public bool HasInAnySlot(ushort itemID)
    {
        foreach (var slot in itemSlots)
            if (slot != null && !slot.IsEmpty() && slot.prefab.itemID == itemID) return true;
        return !backpackSlot.IsEmpty() && backpackSlot.prefab.itemID == itemID
            || !tempFullSlot.IsEmpty() && tempFullSlot.prefab.itemID == itemID;
    }
}
