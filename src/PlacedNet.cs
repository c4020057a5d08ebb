using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace SomeTweaks.Features
{
    // Multiplayer-safe deletion of already-placed objects (ropes, anchors, vines, spikes) around a
    // point: the matching PhotonViews inside the radius are collected, every character climbing
    // them is released, then each object is removed for everyone via ItemNet.
    internal static class PlacedNet
    {
        /// <summary>
        /// Built lazily on first use and never rebuilt afterwards.
        /// </summary>
        private static HashSet<string> s_placedPrefabNames;

        // Finds placed objects inside the radius and removes them for everyone. Tag is just for
        // the log line.
        public static int DestroyInside(Vector3 pos, float radius, bool log, string tag)
        {
            // A set, so a view reached through several child colliders is collected once.
            var doomed = new HashSet<PhotonView>();
            // Includes every layer and trigger colliders, so objects with only trigger colliders
            // are still found.
            foreach (Collider c in Physics.OverlapSphere(pos, radius, ~0,
                         QueryTriggerInteraction.Collide))
            {
                PhotonView v = c != null ? c.GetComponentInParent<PhotonView>() : null;
                if (v != null && IsDeletablePlaced(v))
                {
                    doomed.Add(v);
                }
            }

            // A rope takes its runtime-spawned anchor along, and an anchor takes every
            // runtime-spawned rope attached to it. An anchor taken along is checked in turn, so
            // its other ropes go too.
            var pending = new List<PhotonView>(doomed);
            for (int i = 0; i < pending.Count; i++)
            {
                PhotonView v = pending[i];
                if (v.TryGetComponent(out Rope rope) && rope.attachedToAnchor != null)
                {
                    PhotonView anchorView = rope.attachedToAnchor.GetComponent<PhotonView>();
                    if (anchorView != null && anchorView.isRuntimeInstantiated && doomed.Add(anchorView))
                    {
                        pending.Add(anchorView);
                    }
                }
                else if (v.TryGetComponent(out RopeAnchor anchor))
                {
                    // Scans every rope in the scene once for each anchor collected.
                    foreach (Rope r in Object.FindObjectsByType<Rope>(FindObjectsSortMode.None))
                    {
                        if (r.attachedToAnchor == anchor && r.photonView != null &&
                            r.photonView.isRuntimeInstantiated)
                        {
                            doomed.Add(r.photonView);
                        }
                    }
                }
            }

            foreach (PhotonView v in doomed)
            {
                // Unity's == reports destroyed objects as null. Views destroyed since they were
                // collected are skipped here but still counted in the return value.
                if (v == null)
                {
                    continue;
                }

                if (log)
                {
                    Plugin.Log.LogInfo($"[{tag}] destroy placed {v.name} (view {v.ViewID}, owner: " +
                                       $"{v.Owner?.NickName}, mine: {v.IsMine})");
                }

                // Climbers are released before removal, so no character keeps holding an object
                // that is gone.
                ReleaseClimbers(v);
                DestroyForEveryone(v);
            }

            return doomed.Count;
        }

        // Deletable = runtime-instantiated, neither an item nor a character, and a rope, anchor,
        // vine, climb handle or a known placed prefab.
        private static bool IsDeletablePlaced(PhotonView view)
        {
            // Items and characters never match, even when runtime-spawned.
            if (!view.isRuntimeInstantiated || view.GetComponent<Item>() != null ||
                view.GetComponent<Character>() != null)
            {
                return false;
            }

            // Attached ropes are left alone, as are ropes hanging from an anchor that was not
            // spawned at runtime.
            if (view.TryGetComponent(out Rope rope))
            {
                if (rope.attachmenState == Rope.ATTACHMENT.ATTACHED)
                {
                    return false;
                }

                if (rope.attachedToAnchor != null)
                {
                    PhotonView anchorView = rope.attachedToAnchor.GetComponent<PhotonView>();
                    if (anchorView == null || !anchorView.isRuntimeInstantiated)
                    {
                        return false;
                    }
                }

                return true;
            }

            return view.GetComponent<RopeAnchor>() != null ||
                   view.GetComponent<JungleVine>() != null ||
                   view.GetComponent<MagicBeanVine>() != null ||
                   view.GetComponent<ClimbHandle>() != null ||
                   PlacedPrefabNames().Contains(StripClone(view.gameObject.name));
        }

        // Prefab names of every placeable-item variant, resolved once: Constructables' placed
        // prefabs plus climbing-spike hammered versions.
        private static HashSet<string> PlacedPrefabNames()
        {
            if (s_placedPrefabNames != null)
            {
                return s_placedPrefabNames;
            }

            var names = new HashSet<string>();
            foreach (Item item in SingletonAsset<ItemDatabase>.Instance.itemLookup.Values)
            {
                if (item == null)
                {
                    continue;
                }

                if (item.TryGetComponent(out Constructable constructable) &&
                    constructable.constructedPrefab != null)
                {
                    names.Add(constructable.constructedPrefab.name);
                }

                if (item.TryGetComponent(out ClimbingSpikeComponent spike) &&
                    spike.hammeredVersionPrefab != null)
                {
                    names.Add(spike.hammeredVersionPrefab.name);
                }
            }

            s_placedPrefabNames = names;
            return names;
        }

        private static string StripClone(string name)
        {
            if (!name.EndsWith("(Clone)"))
            {
                return name;
            }

            return name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
        }

        // Releases every character climbing this rope, vine or handle, by RPC to all clients.
        private static void ReleaseClimbers(PhotonView view)
        {
            Rope rope = view.GetComponent<Rope>();
            JungleVine vine = view.GetComponent<JungleVine>();
            ClimbHandle handle = view.GetComponent<ClimbHandle>();

            // Separate checks, because one view can carry more than one climbable component.
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || c.data == null)
                {
                    continue;
                }

                if (rope != null && c.data.heldRope == rope)
                {
                    c.refs.view.RPC("StopRopeClimbingRpc", RpcTarget.All, false);
                }

                if (vine != null && c.data.heldVine == vine)
                {
                    c.refs.view.RPC("StopVineClimbingRpc", RpcTarget.All, false);
                }

                if (handle != null && c.data.currentClimbHandle == handle)
                {
                    // Sent on the handle's own view with the climber's view as the argument,
                    // unlike the rope and vine RPCs, which go through the character's view.
                    view.RPC("RPCA_UnHang", RpcTarget.All, c.refs.view);
                }
            }
        }

        private static void DestroyForEveryone(PhotonView view)
        {
            ItemNet.ForceDestroyForEveryone(view);
        }
    }
}
