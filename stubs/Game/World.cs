// Stand-in for the game's world objects: water zones, condors, vines, status emitters, ropes and climbing
// handles, interaction (IInteractible and the camera raycast that finds one), the main camera and the
// layer masks of HelperFunctions.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static class HelperFunctions
{
    public static readonly LayerMask terrainMapMask = (1 << LayerMask.NameToLayer("Terrain")) | (1 << LayerMask.NameToLayer("Map"));
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    private void Awake() => instance = this;
}

public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter();
    void HoverExit();
    Vector3 Center();
    Transform GetTransform();
    string GetInteractionText();
    string GetName();
}

public interface IInteractibleConstant : IInteractible
{
    bool holdOnFinish { get; }
    bool IsConstantlyInteractable(Character interactor);
    float GetInteractTime(Character interactor);
    void Interact_CastFinished(Character interactor);
    void CancelCast(Character interactor);
    void ReleaseInteract(Character interactor);
}

public class Interaction : MonoBehaviour
{
    public float distance = 3f;

    /// <summary>
    /// The IInteractible on the first collider the camera looks at (or on its parents); with
    /// ignoreInteractable it need not be interactible for the local character right now.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoInteractableRaycasts(ref IInteractible interactableResult, float overrideDistance, bool ignoreInteractable)
    {
        interactableResult = null;
        Transform cam = MainCamera.instance != null ? MainCamera.instance.transform : Camera.main != null ? Camera.main.transform : null;
        if (cam == null) return;
        float maxDistance = overrideDistance > 0f ? overrideDistance : distance;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, maxDistance)) return;
        var found = hit.collider.GetComponentInParent<IInteractible>();
        if (found != null && (ignoreInteractable || found.IsInteractible(Character.localCharacter)))
            interactableResult = found;
    }
}

/// <summary>Tracks the characters in the water; each physics step one of them is checked, in turn.</summary>
public class WaterZone : MonoBehaviour
{
    public enum InWaterState { Swimming, DeepWater, Air }

    public Bounds zoneBounds;
    public Dictionary<Character, InWaterState> trackedCharacters = new Dictionary<Character, InWaterState>();
    [System.NonSerialized] private int m_next;

    private void FixedUpdate() => UpdateCharacters();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCharacters()
    {
        if (trackedCharacters.Count == 0) return;
        m_next %= trackedCharacters.Count;
        var c = trackedCharacters.Keys.ElementAt(m_next++);
        if (c == null || c.data == null) return;
        var chest = c.GetBodypart(BodypartType.Chest);
        var head = c.GetBodypart(BodypartType.Head);
        if (zoneBounds.Contains(c.Center))
            trackedCharacters[c] = InWaterState.Swimming;
        else if (chest != null && zoneBounds.Contains(chest.transform.position) || head != null && zoneBounds.Contains(head.transform.position))
            trackedCharacters[c] = InWaterState.DeepWater;
        else if (c.data.isGrounded)
            trackedCharacters[c] = InWaterState.Air;
    }
}

public class Condor : MonoBehaviourPun
{
    public enum CondorState { Circling, LockOn, Carrying }

    public CondorState _state;
    public Character _targetChar;

    /// <summary>Every client takes the condor's new state and target (a character's view id, or -1).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_CondorAction(int newState, int targetViewID)
    {
        _state = (CondorState)newState;
        var view = targetViewID >= 0 ? PhotonView.Find(targetViewID) : null;
        _targetChar = view != null ? view.GetComponent<Character>() : null;
    }
}

public class JungleVine : MonoBehaviour
{
    public Transform colliderRoot;
    public float colliderOffset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceBuildVine() { }
}

public class MagicBeanVine : MonoBehaviour { }

public class StatusEmitter : MonoBehaviour
{
    public float radius = 5f;
    public float outerFade = 1f;
    public bool emitterDisabledByWind;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class WindAffectedStatusEmitter : StatusEmitter { }

public class RopeAnchor : MonoBehaviour { }

public class Rope : MonoBehaviourPun
{
    public enum ATTACHMENT { UNATTACHED, ATTACHED }

    public ATTACHMENT attachmenState;
    public RopeAnchor attachedToAnchor;
}

public class ClimbHandle : MonoBehaviour
{
    /// <summary>The character of that view lets go of this handle.</summary>
    public void RPCA_UnHang(PhotonView view)
    {
        var c = view != null ? view.GetComponent<Character>() : null;
        if (c == null || c.data.currentClimbHandle != this) return;
        c.data.currentClimbHandle = null;
        c.data.isClimbingAnything = c.data.heldRope != null || c.data.heldVine != null;
    }
}
