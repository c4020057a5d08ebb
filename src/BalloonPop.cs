/*
 * Adds a hold-to-pop interaction to balloons tied to the local player. When a tied balloon is
 * initialized and this client owns it, a BalloonPop component is attached and remembers it. The
 * game's interaction search then finds the component as an interactable, and completing the hold
 * pops the balloon. A postfix on the raycast search can repeat it with every own balloon moved off
 * raycasts, preferring whatever lies behind them. Init must run before any patch fires, since
 * every patch and property reads the entries it binds.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SomeTweaks.Features
{
    /// <summary>
    /// Lets you pop a balloon tied to your own body: look at it and hold the
    /// interaction key (default E) for a moment.
    /// With LowPriority on, other interactables found behind your balloon win
    /// over it: the interactable search is re-run with your balloons' colliders
    /// temporarily moved to the IgnoreRaycast layer (layer 2).
    /// </summary>
    [HarmonyPatch]
    public class BalloonPop : MonoBehaviour, IInteractibleConstant
    {
        private const string Section = "BalloonPop";

        private static ConfigEntry<bool> s_enabled = null!;
        private static ConfigEntry<float> s_holdTime = null!;
        private static ConfigEntry<bool> s_lowPriority = null!;

        public static void Init(ConfigFile config, Harmony harmony)
        {
            s_enabled = config.Bind(Section, "Enabled", true, "Lets you pop a balloon tied to you by looking at it and holding E.");
            // The acceptable range limits the hold to 0.1–3 seconds; GetInteractTime hands the
            // value straight to the game as the hold duration.
            s_holdTime = config.Bind(Section, "HoldTime", 0.6f, new ConfigDescription("How long to hold E (seconds).", new AcceptableValueRange<float>(0.1f, 3f)));
            s_lowPriority = config.Bind(Section, "LowPriority", true,
                "Your balloons are only targeted when nothing else can be interacted with there, so a balloon in front of a rope or chain does not block grabbing it. Works like arrows stuck in you.");
            harmony.PatchAll(typeof(BalloonPop));
        }

        // Low priority: when the search picked one of our balloons, run it again with
        // our balloons hidden from raycasts and take that result if it found anything.
        private static bool s_retrying;

        private const int IgnoreRaycastLayer = 2;

        /// <summary>
        /// Set only by RpcInitPostfix; when it is null, IsInteractible is false and Center and
        /// GetTransform fall back to this component's own transform.
        /// </summary>
        private TiedBalloon? _balloon;
        /// <summary>
        /// Filled on the first SetIgnored call and reused afterwards, so colliders added to the
        /// balloon later are never moved.
        /// </summary>
        private Collider[]? _colliders;
        private int[]? _layers;

        [HarmonyPatch(typeof(Interaction), nameof(Interaction.DoInteractableRaycasts))]
        [HarmonyPostfix]
        private static void DoInteractableRaycastsPostfix(Interaction __instance,
            ref IInteractible? interactableResult, float overrideDistance, bool ignoreInteractable)
        {
            // The retry below re-enters this postfix; s_retrying stops that inner call from
            // retrying again, and only a result that is one of these components starts a retry.
            if (s_retrying || !s_lowPriority.Value || interactableResult is not BalloonPop)
            {
                return;
            }
            var balloons = Character.localCharacter != null ? Character.localCharacter.refs.balloons : null;
            if (balloons == null)
            {
                return;
            }
            // Every balloon tied to the local player is hidden, not just the one that was hit, so
            // the second search cannot simply land on another of them.
            var tied = balloons.tiedBalloons;
            for (int i = 0; i < tied.Count; i++)
            {
                if (tied[i] != null && tied[i].TryGetComponent<BalloonPop>(out var pop))
                {
                    pop.SetIgnored(true);
                }
            }
            IInteractible? alt = null;
            s_retrying = true;
            try
            {
                // Runs the game's whole search again with the same distance and flag; its result
                // goes into alt, leaving the balloon result in place for now.
                __instance.DoInteractableRaycasts(ref alt, overrideDistance, ignoreInteractable);
            }
            finally
            {
                // The finally block restores the layers even if the search throws, so balloons do
                // not stay off raycasts.
                s_retrying = false;
                for (int i = 0; i < tied.Count; i++)
                {
                    if (tied[i] != null && tied[i].TryGetComponent<BalloonPop>(out var pop))
                    {
                        pop.SetIgnored(false);
                    }
                }
            }
            // If nothing lies behind the balloons, the balloon result is kept, so a balloon that
            // is the only target can still be popped.
            if (alt != null)
            {
                interactableResult = alt;
            }
        }

        // Moves the balloon's colliders to the IgnoreRaycast layer, or restores their layers.
        private void SetIgnored(bool ignored)
        {
            if (_colliders == null)
            {
                // includeInactive: also collect colliders on inactive children.
                _colliders = GetComponentsInChildren<Collider>(true);
                _layers = new int[_colliders.Length];
            }
            if (ignored)
            {
                // All layers are read before any is changed: if two colliders share a GameObject,
                // a single combined loop would record the already-changed layer 2 for the second
                // one and later restore that instead.
                for (int i = 0; i < _colliders.Length; i++)
                {
                    if (_colliders[i] != null)
                    {
                        _layers[i] = _colliders[i].gameObject.layer;
                    }
                }
                for (int i = 0; i < _colliders.Length; i++)
                {
                    if (_colliders[i] != null)
                    {
                        _colliders[i].gameObject.layer = IgnoreRaycastLayer;
                    }
                }
            }
            else
            {
                for (int i = _colliders.Length - 1; i >= 0; i--)
                {
                    if (_colliders[i] != null)
                    {
                        _colliders[i].gameObject.layer = _layers[i];
                    }
                }
            }
        }

        // Give our own balloons the pop capability when they are initialized.
        [HarmonyPatch(typeof(TiedBalloon), nameof(TiedBalloon.RPC_Init))]
        [HarmonyPostfix]
        private static void RpcInitPostfix(TiedBalloon __instance)
        {
            // Only the owning client adds the component, and only once, so repeated initialization
            // does not stack components.
            if (__instance.photonView.IsMine && __instance.GetComponent<BalloonPop>() == null)
            {
                __instance.gameObject.AddComponent<BalloonPop>()._balloon = __instance;
            }
        }

        private bool IsMyBalloon =>
            _balloon != null && _balloon.photonView.IsMine;

        public bool IsInteractible(Character interactor) =>
            s_enabled.Value && IsMyBalloon && interactor != null && interactor.IsLocal;

        /// <summary>
        /// Pressing does nothing by itself; the pop happens only when the full hold completes.
        /// </summary>
        public void Interact(Character interactor) { }
        public bool holdOnFinish => false;
        public bool IsConstantlyInteractable(Character interactor) => IsInteractible(interactor);
        public float GetInteractTime(Character interactor) => s_holdTime.Value;

        public void Interact_CastFinished(Character interactor)
        {
            // Checked again at completion because the config or ownership can change during the
            // hold; the check also guarantees _balloon is not null.
            if (IsInteractible(interactor))
            {
                _balloon.Pop();
            }
        }

        public void CancelCast(Character interactor) { }
        public void ReleaseInteract(Character interactor) { }
        public void HoverEnter() { }
        public void HoverExit() { }
        public Vector3 Center() =>
            _balloon != null && _balloon.rb != null ? _balloon.rb.position : transform.position;
        public Transform GetTransform() =>
            _balloon != null && _balloon.rb != null ? _balloon.rb.transform : transform;
        public string GetInteractionText() => Loc.Get(Loc.Key.BalloonInteract);
        public string GetName() => Loc.Get(Loc.Key.BalloonName);
    }
}
