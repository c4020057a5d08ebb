/*
 * Ownership is checked twice: once when the component is added, and again on every interactibility
 * query. The enable switch and the hold time are read from config on each call, so changes take
 * effect while the game runs. A pop goes through only if the checks still pass when the hold
 * completes.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SomeTweaks.Features;

/// Lets you pop the balloon tied to you: look at it and hold E.
/// `TiedBalloon` itself is not interactable, so this component is attached at runtime and
/// popping calls the game's own `Pop`.
[HarmonyPatch]
public class BalloonPop : MonoBehaviour, IInteractibleConstant
{
    const string Section = "BalloonPop";

    static ConfigEntry<bool> s_enabled = null!;
    static ConfigEntry<float> s_holdTime = null!;

    TiedBalloon _balloon = null!;

    public static void Init(ConfigFile config, Harmony harmony)
    {
        s_enabled = config.Bind(Section, "Enabled", true,
            "Lets you pop a balloon tied to you by looking at it and holding E.");
        s_holdTime = config.Bind(Section, "HoldTime", 0.6f, new ConfigDescription(
            "How long to hold E (seconds).", new AcceptableValueRange<float>(0.1f, 3f)));
        harmony.PatchAll(typeof(BalloonPop));
    }

    /// Adds the component to balloons owned by this client once they are initialized.
    [HarmonyPatch(typeof(TiedBalloon), nameof(TiedBalloon.RPC_Init))]
    [HarmonyPostfix]
    static void RpcInitPostfix(TiedBalloon __instance)
    {
        // The GetComponent check stops a repeated RPC_Init on the same balloon from adding a
        // second component.
        if (__instance.photonView.IsMine && __instance.GetComponent<BalloonPop>() == null)
            __instance.gameObject.AddComponent<BalloonPop>()._balloon = __instance;
    }

    /// <summary>
    /// Ownership is checked again here because the component stays on the balloon once added.
    /// </summary>
    bool IsMyBalloon => _balloon != null && _balloon.photonView.IsMine;

    /// <summary>
    /// Only a local character qualifies, so the interaction is offered only to the player on this
    /// client.
    /// </summary>
    public bool IsInteractible(Character interactor)
        => s_enabled.Value && IsMyBalloon && interactor != null && interactor.IsLocal;

    /// <summary>
    /// Nothing happens on the initial press; the pop is done only in Interact_CastFinished after
    /// the full hold.
    /// </summary>
    public void Interact(Character interactor) { }
    public bool holdOnFinish => false;
    public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);
    /// <summary>
    /// Seconds from the HoldTime setting, limited to 0.1 to 3.
    /// </summary>
    public float GetInteractTime(Character interactor) => s_holdTime.Value;

    public void Interact_CastFinished(Character interactor)
    {
        // Checking again at the end means a pop is dropped if the feature was turned off or
        // ownership changed during the hold.
        if (IsInteractible(interactor)) _balloon.Pop();
    }

    public void CancelCast(Character interactor) { }
    public void ReleaseInteract(Character interactor) { }
    public void HoverEnter() { }
    public void HoverExit() { }
    /// <summary>
    /// Uses the balloon's Rigidbody when it exists, and otherwise this object's own transform.
    /// </summary>
    public Vector3 Center() => _balloon != null && _balloon.rb != null ? _balloon.rb.position : transform.position;
    public Transform GetTransform() => _balloon != null && _balloon.rb != null ? _balloon.rb.transform : transform;
    public string GetInteractionText() => Loc.Get(Loc.Key.BalloonInteract);
    public string GetName() => Loc.Get(Loc.Key.BalloonName);
}
