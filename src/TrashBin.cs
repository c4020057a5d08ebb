/*
 * Lets the local player hold E on a lobby trash bin to destroy the ground items touching it, then
 * shows a flame copied from the local character's backpack; it can also enlarge the bins and move
 * them to another layer. Init binds the settings and subscribes to scene loads. When the Airport
 * scene loads, the Photon event handler is hooked once, and Setup finds the bin transforms,
 * attaches this component, records each bin's starting height scale and scales nearby bins as
 * groups. When the hold finishes, Interact_CastFinished gathers overlapping ground items and hands
 * each one to ItemNet. It then plays the flame and raises a Photon event so that other clients
 * with this handler play the flame at their nearest registered bin. Instances join a shared static
 * list in Awake and leave it in OnDestroy, and all instances share one static overlap buffer.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SomeTweaks.Features
{
    /// <summary>
    /// 로비 쓰레기통을 "들고 있지 않은 아이템을 태워버려서" 사용할 수 있게 한다.
    /// E를 일정 시간 누르면(기본 1.5초) 쓰레기통과 겹치는 아이템을 그 자리에서 파괴한다.
    /// </summary>
    public class TrashBin : MonoBehaviour, IInteractibleConstant
    {
        private const string Section = "TrashBin";
        private const string LobbyScene = "Airport";
        /// <summary>
        /// Added to every half-extent in OverlapTrash, so the query box reaches 0.1 m past each
        /// face and also catches items resting against the bin.
        /// </summary>
        private const float TouchMargin = 0.1f; // 콜라이더에 닿아 있는 정도로 치는 여유 (m)
        /// <summary>
        /// Seconds before the cloned flame object is destroyed.
        /// </summary>
        private const float EffectLifetime = 5f;

        private static ConfigEntry<bool> s_enabled;
        private static ConfigEntry<float> s_holdTime;
        private static ConfigEntry<bool> s_debugLog;
        private static ConfigEntry<bool> s_syncEffect;

        // --- 쓰레기통 더 크게 ---
        private static ConfigEntry<bool> s_biggerEnabled;
        private static ConfigEntry<float> s_biggerScale;
        private static ConfigEntry<bool> s_climbable;

        private MaterialPropertyBlock _mpb;
        private Renderer[] _renderers;

        // --- 쓰레기통 더 크게: 화염 스케일 ---
        private static ConfigEntry<float> s_flameScale;
        /// <summary>
        /// Measured between bounds centers. Grouping is transitive, so a chain of bins, each within
        /// 1.5 m of the next, forms one group.
        /// </summary>
        private const float GroupDistance = 1.5f;   // 이보다 가까운 통은 한 줄로 묶는다 (m, 월드 단위)
        /// <summary>
        /// With a 0.01 m step up to 1.5 m, FindClearShift tests about 150 distances in each
        /// direction.
        /// </summary>
        private const float ClearStep = 0.01f;      // 빈자리를 찾을 때 한 번에 움직이는 거리 (m, 월드 단위)
        private const float ClearMaxDistance = 1.5f; // 최대 이 거리(m, 월드 단위)까지 빈자리를 찾아서 옮긴다
        /// <summary>
        /// Subtracted from each half-extent in OverlapsOf, so boxes that only graze a neighbour are
        /// not counted as overlapping.
        /// </summary>
        private const float ClearShrink = 0.02f;    // 겹침 체크 박스를 살짝 줄여서 스침은 허용 (월드 단위)

        // --- 화염 네트워크 동기화: 누가 태우면 다른 SomeTweaks 사용자도 화염을 본다 ---
        // 아이템 파괴는 ItemNet에 맡기고, 화염만 보낸다.
        private const byte BurnEventCode = 173;
        /// <summary>
        /// The receiver also requires this string as the first payload element, so other events
        /// that use code 173 are ignored.
        /// </summary>
        private const string BurnEventTag = "SomeTweaks.TrashBurn";
        /// <summary>
        /// A received burn position only matches a local bin whose position lies within this many
        /// metres.
        /// </summary>
        private const float BinMatchDistance = 1f;
        /// <summary>
        /// Keeps the handler from being added again on later Airport loads.
        /// </summary>
        private static bool s_eventHooked;
        /// <summary>
        /// Multiplied by the bin's scale ratio in PlayBurnEffect, so the gap grows with the bin.
        /// </summary>
        private const float MouthOffset = 0.05f; // 화염을 쓰레기통 입구 바로 위에 둔다 (m)

        public static void Init(ConfigFile config)
        {
            // Enabled, HoldTime, SyncEffect, DebugLog and FlameScale are read through Value each
            // time they are used. BiggerTrashBin and Climbable are only read in Setup, so changes
            // to them apply at the next Airport load.
            s_enabled = config.Bind(Section, "Enabled", true,
                "Lets you use the lobby trash bins by holding E, destroying the items touching the bin.");
            s_holdTime = config.Bind(Section, "HoldTime", 1.5f,
                new ConfigDescription("How long to hold E (seconds).",
                    new AcceptableValueRange<float>(0.2f, 5f)));
            s_syncEffect = config.Bind(Section, "SyncEffect", true,
                "SomeTweaks users can see each other's flame effect when someone burns items in a trash bin (applies to both sending and receiving).");
            s_debugLog = config.Bind(Section, "DebugLog", false,
                "Logs the trash bins found and the items destroyed.");
            s_flameScale = config.Bind(Section, "FlameScale", 1f,
                new ConfigDescription(
                    "Size multiplier for the burn flame. The flame appears at the bin's opening and also grows with the opening's area (the square of the BiggerTrashBin scale).",
                    new AcceptableValueRange<float>(0.2f, 5f)));

            s_biggerEnabled = config.Bind("BiggerTrashBin", "Enabled", true,
                "Makes the Airport trash bins bigger (only on your screen). Bins standing side by side keep their overall center and are spread apart by the same factor so they don't overlap.");
            s_biggerScale = config.Bind("BiggerTrashBin", "Scale", 1.2f,
                new ConfigDescription("Trash bin size multiplier.",
                    new AcceptableValueRange<float>(0.5f, 3f)));
            s_climbable = config.Bind("BiggerTrashBin", "Climbable", true,
                "Lets you climb the Airport trash bins like walls (only for you; prevents getting stuck inside them).");

            // Only the Airport scene is handled. If the networking client is null, HookEvents
            // returns without setting the flag and tries again on the next Airport load.
            SceneManager.sceneLoaded += (scene, _) =>
            {
                if (scene.name != LobbyScene) return;
                HookEvents();
                Setup(scene);
            };
        }

        private static void Setup(Scene scene)
        {
            var primaries = new List<Transform>();
            foreach (var root in scene.GetRootGameObjects())
            {
                foreach (var tr in root.GetComponentsInChildren<Transform>(true))
                {
                    // Keeps transforms whose names start with "Trash" and that carry a collider. A
                    // transform is skipped when its direct parent also qualifies, so the child
                    // pieces of a bin don't get their own component.
                    if (!tr.name.StartsWith("Trash")) continue;
                    if (tr.GetComponent<Collider>() == null) continue;
                    if (tr.parent != null && tr.parent.name.StartsWith("Trash")
                        && tr.parent.GetComponent<Collider>() != null) continue;
                    primaries.Add(tr);
                }
            }

            foreach (var p in primaries)
            {
                // Reuses a TrashBin already on the object, otherwise adds one.
                var bin = p.GetComponent<TrashBin>() ?? p.gameObject.AddComponent<TrashBin>();
                // Recorded before ScaleGroups enlarges the bin, so PlayBurnEffect can later
                // compute the enlargement, e.g. 1.2 for the default scale.
                bin._baseScale = p.lossyScale.y;
                if (s_debugLog.Value)
                    Plugin.Log.LogInfo($"[TrashBin] found {p.name} at {p.position} (layer {LayerMask.LayerToName(p.gameObject.layer)})");
            }

            if (s_debugLog.Value)
                Plugin.Log.LogInfo($"[TrashBin] {primaries.Count} trash bin(s) set up");

            if (s_climbable.Value)
            {
                // NameToLayer returns -1 when no "Map" layer exists, and the bins are then left on
                // their own layer.
                var mapLayer = LayerMask.NameToLayer("Map");
                if (mapLayer >= 0)
                    foreach (var p in primaries)
                        p.gameObject.layer = mapLayer;
            }

            // A multiplier of about 1 would change nothing, so the grouping and overlap work is
            // skipped.
            if (s_biggerEnabled.Value && !Mathf.Approximately(s_biggerScale.Value, 1f))
                ScaleGroups(primaries, s_biggerScale.Value);
        }

        // 가까운 통끼리 묶어서 전체 중심은 유지한 채 크게 하고, 간격도 같은 배율로 벌린다.
        private static void ScaleGroups(List<Transform> bins, float s)
        {
            var remaining = new List<Transform>(bins);
            while (remaining.Count > 0)
            {
                var group = new List<Transform> { remaining[0] };
                remaining.RemoveAt(0);
                // The group grows while this loop runs, so bins added later are searched from as
                // well, which flood-fills chains. The inner loop runs backwards so that RemoveAt
                // does not skip entries.
                for (int i = 0; i < group.Count; i++)
                {
                    var c = BoundsOf(group[i]).center;
                    for (int j = remaining.Count - 1; j >= 0; j--)
                    {
                        if (Vector3.Distance(BoundsOf(remaining[j]).center, c) <= GroupDistance)
                        {
                            group.Add(remaining[j]);
                            remaining.RemoveAt(j);
                        }
                    }
                }

                // 겹침 체크에서 예외인 콜라이더: 그룹 멤버 전부
                var ignore = new HashSet<Collider>();
                // The group's own colliders, children included, are exempt from the overlap test.
                foreach (var t in group) ignore.UnionWith(t.GetComponentsInChildren<Collider>(true));
                // Colliders the bins already touched before scaling, such as the floor they stand
                // on, are exempt as well, so only contact that scaling creates counts.
                foreach (var t in group)
                    foreach (var c in OverlapsOf(t, Vector3.zero)) ignore.Add(c); // 원래부터 겹쳐 있던 콜라이더도 포함

                // Centers and bottoms are taken before scaling, because the placement below is
                // computed from the original layout.
                var centers = new Vector3[group.Count];
                var bottoms = new float[group.Count];
                var centroid = Vector3.zero;
                for (int i = 0; i < group.Count; i++)
                {
                    var b = BoundsOf(group[i]);
                    centers[i] = b.center;
                    bottoms[i] = b.min.y;
                    centroid += b.center;
                }
                centroid /= group.Count;

                // 먼저 각자 제자리에서 크게(바닥은 유지)
                for (int i = 0; i < group.Count; i++)
                {
                    var t = group[i];
                    // Example: bins centered at x=0 and x=1 have their centroid at 0.5. With s=1.2
                    // the targets are -0.1 and 1.1, so the 1 m gap becomes 1.2 m. Each bin's y is
                    // shifted so its new bottom equals its old min.y.
                    t.localScale *= s;
                    var b = BoundsOf(t);
                    var target = centroid + (centers[i] - centroid) * s;
                    t.position += new Vector3(target.x - b.center.x, bottoms[i] - b.min.y, target.z - b.center.z);
                }
                // Physics queries use transform data from the last sync, so without this the
                // overlap checks would test the old size and positions.
                Physics.SyncTransforms();

                var clearShift = Vector3.zero;
                // The clear shift is only searched for when the scaled layout is blocked, and the
                // same shift moves every member of the group.
                if (Blocked(group, Vector3.zero, ignore)) // 기본 위치에서 다른 물체와 겹치면 비켜준다
                {
                    clearShift = FindClearShift(group, ignore, centers);
                    foreach (var t in group) t.position += clearShift;
                    Physics.SyncTransforms();
                }

                if (s_debugLog.Value)
                    Plugin.Log.LogInfo($"[TrashBin] scaled group of {group.Count} ×{s:F2} around {centroid}, " +
                        $"shift {clearShift} ({clearShift.magnitude:F2} m)");
            }
        }

        // 다른 물체와 겹치지 않는 가장 가까운 자리로 통들을 옮긴다 — 줄에 수직인 방향(혼자면 옆/앞)으로, 이동 거리 상한 있음 (월드 단위)
        private static Vector3 FindClearShift(List<Transform> group, HashSet<Collider> ignore, Vector3[] centers)
        {
            var dirs = new List<Vector3>();
            if (group.Count >= 2)
            {
                // The row direction runs from the first-found to the last-found center and is
                // flattened to the ground. If those centers share x and z, the cross product is
                // zero and both directions are skipped later.
                var lineDir = centers[centers.Length - 1] - centers[0];
                lineDir.y = 0f;
                var perp = Vector3.Cross(Vector3.up, lineDir).normalized; // 줄에 수직인 방향
                dirs.Add(perp);
                dirs.Add(-perp);
            }
            else
            {
                // 혼자면 옆 → 앞 순서로
                dirs.Add(group[0].right);
                // A single bin tries right, left, forward and back, in that order, at each
                // distance.
                dirs.Add(-group[0].right);
                dirs.Add(group[0].forward);
                dirs.Add(-group[0].forward);
            }
            // Directions are flattened and normalized. One that was purely vertical becomes zero
            // and is skipped in the search.
            for (int i = 0; i < dirs.Count; i++) { var d = dirs[i]; d.y = 0f; dirs[i] = d.normalized; }

            // The distance is the outer loop, so the smallest clear distance wins. At equal
            // distance, earlier directions are preferred. If nothing is clear by 1.5 m, zero is
            // returned and the group stays at its scaled positions.
            for (float d = ClearStep; d <= ClearMaxDistance; d += ClearStep)
                foreach (var dir in dirs)
                    if (dir != Vector3.zero && !Blocked(group, dir * d, ignore)) return dir * d;

            if (s_debugLog.Value) Plugin.Log.LogWarning("[TrashBin] no clear position found; keeping centroid position");
            return Vector3.zero;
        }

        /// <summary>
        /// Returns true at the first overlapping collider that is not exempt, not an item and not
        /// part of a Character. Walls, floors and terrain count as blocking.
        /// </summary>
        private static bool Blocked(List<Transform> group, Vector3 offset, HashSet<Collider> ignore)
        {
            foreach (var t in group)
                foreach (var c in OverlapsOf(t, offset))
                {
                    if (ignore.Contains(c)) continue; // 그룹 자신과 원래부터 겹쳐 있던 물체는 예외
                    if (Item.TryGetItemFromCollider(c, out _)) continue; // 아이템은 비켜설 수 있으니 예외
                    if (c.GetComponentInParent<Character>() != null) continue; // 캐릭터도 예외 (벽/바닥/지형은 비킴)
                    return true;
                }
            return false;
        }

        // 통의 박스 콜라이더들을 offset만큼 옮긴 자리(살짝 줄인 박스)에서 겹치는 콜라이더들
        private static IEnumerable<Collider> OverlapsOf(Transform t, Vector3 offset)
        {
            // Only BoxColliders on t itself are tested, not those on its children, so a bin with
            // none never reports a block. Example: size 1 at scale 1.2 gives a half-extent of 0.6
            // − 0.02 = 0.58, and the result never drops below 0.001.
            var gs = t.lossyScale;
            var absScale = new Vector3(Mathf.Abs(gs.x), Mathf.Abs(gs.y), Mathf.Abs(gs.z));
            foreach (var bc in t.GetComponents<BoxCollider>())
            {
                var half = Vector3.Scale(bc.size * 0.5f, absScale) - Vector3.one * ClearShrink;
                half = Vector3.Max(half, Vector3.one * 0.001f);
                var center = t.TransformPoint(bc.center) + offset;
                foreach (var c in Physics.OverlapBox(center, half, t.rotation, ~0, QueryTriggerInteraction.Ignore))
                    yield return c;
            }
        }

        /// <summary>
        /// Uses renderer bounds first, then collider bounds, and otherwise a zero-size box at the
        /// bin's position.
        /// </summary>
        private static Bounds BoundsOf(Transform t)
        {
            if (t.TryGetComponent<Renderer>(out var r)) return r.bounds;
            var col = t.GetComponent<Collider>();
            return col != null ? col.bounds : new Bounds(t.position, Vector3.zero);
        }

        /// <summary>
        /// Caches the renderers for SetHighlight and registers the bin so that received burns can
        /// find it.
        /// </summary>
        private void Awake()
        {
            _mpb = new MaterialPropertyBlock();
            _renderers = GetComponentsInChildren<Renderer>();
            s_bins.Add(this);
        }

        private void OnDestroy() => s_bins.Remove(this);

        /// <summary>
        /// Shared by all bins. OverlapBoxNonAlloc fills at most 128 entries, so colliders beyond
        /// that in a single query are not seen.
        /// </summary>
        private static readonly Collider[] s_overlap = new Collider[128];
        private static readonly List<TrashBin> s_bins = new List<TrashBin>();

        // --- 화염 네트워크 동기화: 다른 SomeTweaks 사용자로부터 받기 (송신은 SendBurn) ---
        private static void HookEvents()
        {
            if (s_eventHooked || PhotonNetwork.NetworkingClient == null) return;
            PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;
            s_eventHooked = true;
        }

        // 내 쓰레기통에서 태운 직후를 다른 플레이어에게 알린다 (SomeTweaks 설치자만 듣는다)
        private void SendBurn()
        {
            // Only sent while in a room with SyncEffect on. The payload is the tag plus this bin's
            // position, sent reliably to the other players only.
            if (!PhotonNetwork.InRoom || !s_syncEffect.Value) return;
            object[] content = { BurnEventTag, transform.position };
            PhotonNetwork.RaiseEvent(BurnEventCode, content,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        private static void OnPhotonEvent(EventData ev)
        {
            // The received payload must carry the code, the tag and a Vector3, and SyncEffect must
            // be on here as well; otherwise the event is dropped.
            if (ev.Code != BurnEventCode || !s_syncEffect.Value) return;
            var data = ev.CustomData as object[];
            if (data == null || data.Length < 2 || (data[0] as string) != BurnEventTag) return;
            if (!(data[1] is Vector3 pos)) return;

            TrashBin nearest = null;
            // Because the search starts at BinMatchDistance, only bins within 1 m can match.
            // Example: bins 0.3 m and 0.8 m away give the 0.3 m one. On an exact tie, the later
            // bin in the list wins because of <=.
            float best = BinMatchDistance;
            foreach (var b in s_bins)
            {
                if (b == null) continue;
                var d = Vector3.Distance(b.transform.position, pos);
                if (d <= best) { best = d; nearest = b; }
            }
            if (s_debugLog.Value)
                Plugin.Log.LogInfo($"[TrashBin] received burn from actor {ev.Sender} at {pos} → {(nearest != null ? nearest.name : "no bin")}");
            nearest?.PlayBurnEffect();
        }

        // --- IInteractibleConstant ---
        public bool IsInteractible(Character interactor) => s_enabled.Value;
        /// <summary>
        /// Nothing happens on a plain press; burning occurs in Interact_CastFinished after
        /// GetInteractTime seconds of holding.
        /// </summary>
        public void Interact(Character interactor) { }
        public void HoverEnter() => SetHighlight(1f);
        public void HoverExit() => SetHighlight(0f);

        // 안내 표시가 뜨는 위치
        public Vector3 Center() => GetWorldBounds().center;
        public Transform GetTransform() => transform;
        public string GetInteractionText() => Loc.Get(Loc.Key.TrashBinInteract);
        public string GetName() => Loc.Get(Loc.Key.TrashBinName);

        public bool holdOnFinish => false;
        public bool IsConstantlyInteractable(Character interactor) => s_enabled.Value;
        public float GetInteractTime(Character interactor) => s_holdTime.Value;

        public void Interact_CastFinished(Character interactor)
        {
            // 내 캐릭터가 태우는 경우에만
            if (interactor == null || !interactor.IsLocal) return;

            // Only the local interactor burns, so each client acts only for its own player.
            int burned = 0;
            foreach (var item in FindTouchingItems())
            {
                DestroyForEveryone(item);
                burned++;
            }

            if (s_debugLog.Value)
                Plugin.Log.LogInfo($"[TrashBin] burned {burned} item(s) in {name}");

            // The flame and the network event only happen when at least one item was destroyed.
            if (burned > 0)
            {
                PlayBurnEffect();
                SendBurn();
            }
        }

        public void CancelCast(Character interactor) { }
        public void ReleaseInteract(Character interactor) { }

        // 쓰레기통에 닿아 있는 바닥 아이템 (손에 든 것 제외)
        private List<Item> FindTouchingItems()
        {
            // An item can own several colliders, so it is added only once.
            var items = new List<Item>();
            int count = OverlapTrash();
            for (int i = 0; i < count; i++)
            {
                var col = s_overlap[i];
                if (col == null) continue;
                Item item;
                if (!Item.TryGetItemFromCollider(col, out item) || item == null) continue;
                if (item.itemState != ItemState.Ground) continue; // 플레이어가 들고 있는 아이템은 그대로 둔다
                if (!items.Contains(item)) items.Add(item);
            }
            return items;
        }

        // 쓰레기통의 박스 콜라이더(들)에 겹치는 콜라이더 수집
        private int OverlapTrash()
        {
            // Merges all BoxColliders on the bin, in local space, into one rotated query box.
            // Example: boxes of size 1 centered at y=0.5 and y=1.5 give lo.y=0 and hi.y=2, so the
            // center is at y=1 and the half-height is 1, before lossy scale and TouchMargin are
            // applied.
            var cols = GetComponents<BoxCollider>();
            if (cols.Length > 0)
            {
                var lo = Vector3.positiveInfinity;
                var hi = Vector3.negativeInfinity;
                foreach (var bc in cols)
                {
                    lo = Vector3.Min(lo, bc.center - bc.size * 0.5f);
                    hi = Vector3.Max(hi, bc.center + bc.size * 0.5f);
                }
                var center = transform.TransformPoint((lo + hi) * 0.5f);
                var gs = transform.lossyScale;
                var half = Vector3.Scale((hi - lo) * 0.5f,
                    new Vector3(Mathf.Abs(gs.x), Mathf.Abs(gs.y), Mathf.Abs(gs.z)));
                half += Vector3.one * TouchMargin;
                return Physics.OverlapBoxNonAlloc(center, half, s_overlap, transform.rotation, ~0, QueryTriggerInteraction.Ignore);
            }

            // 박스 콜라이더가 없으면 월드 범위로 대체
            var bounds = GetWorldBounds();
            // Expand grows the size by 0.2, which is 0.1 per side, matching TouchMargin. This
            // fallback box is axis-aligned.
            bounds.Expand(0.2f);
            return Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, s_overlap, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Covers child colliders too. A bin with none gets a 1 m cube at its position.
        /// </summary>
        private Bounds GetWorldBounds()
        {
            var cols = GetComponentsInChildren<Collider>();
            if (cols.Length == 0) return new Bounds(transform.position, Vector3.one);
            var b = cols[0].bounds;
            for (int i = 1; i < cols.Length; i++) b.Encapsulate(cols[i].bounds);
            return b;
        }

        private static void DestroyForEveryone(Item item) =>
            ItemNet.DestroyForEveryone(item, s_debugLog.Value, Section);

        // --- 화염 (백팩의 화염을 복제, 소리도 백팩의 것을 재생) ---
        private float _baseScale = 1f; // 활성화 시점의 쓰레기통 크기(lossyScale.y) — 변경 배율 기준

        private void PlayBurnEffect()
        {
            // Example: _baseScale 1 and a current height scale of 1.2 give a ratio of 1.2 and a
            // flame multiplier of 1.44 × FlameScale. The guard keeps a near-zero base from
            // dividing.
            float scaleRatio = _baseScale > 0.0001f ? transform.lossyScale.y / _baseScale : 1f; // BiggerTrashBin 변경 배율
            float flameScale = scaleRatio * scaleRatio * s_flameScale.Value; // 가로×세로 넓이 비율 × FlameScale

            var bounds = GetWorldBounds();
            // 쓰레기통 입구 바로 위
            var pos = new Vector3(bounds.center.x, bounds.max.y + MouthOffset * scaleRatio, bounds.center.z);

            // Without a local character or a backpack handler, neither the flame nor the sound
            // plays.
            var character = Character.localCharacter;
            var backpack = character != null ? character.GetComponentInChildren<CharacterBackpackHandler>(true) : null;
            if (backpack == null) return;

            if (backpack.fuelFlame != null)
            {
                // 백팩의 화염을 입구 위에 위쪽을 향하게 복제
                var flame = backpack.fuelFlame.transform;
                // Turns the copy so the source flame's up axis points to world up, keeping the
                // rest of its orientation.
                var rot = Quaternion.FromToRotation(flame.up, Vector3.up) * flame.rotation;
                var copy = Object.Instantiate(flame.gameObject, pos, rot);
                // Scales from the source's world scale, since the copy is created without a
                // parent.
                copy.transform.localScale = flame.lossyScale * flameScale;
                copy.SetActive(true);
                // 복제본의 파티클 설정: Custom 시뮬레이션 스페이스는 World로, 크기는 Hierarchy로
                foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ps.gameObject.SetActive(true);
                    var main = ps.main;
                    if (s_debugLog.Value)
                        Plugin.Log.LogInfo(
                            $"[TrashBin] flame part {ps.name}: space={main.simulationSpace}, scaling={main.scalingMode}, " +
                            $"shape={ps.shape.shapeType} (enabled={ps.shape.enabled}), local pos={ps.transform.localPosition}");
                    if (main.simulationSpace == ParticleSystemSimulationSpace.Custom)
                        main.simulationSpace = ParticleSystemSimulationSpace.World;
                    // With Hierarchy scaling, particles follow the copy's transform scale, which
                    // is how flameScale takes effect.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                var rootParticles = copy.GetComponent<ParticleSystem>();
                if (rootParticles != null) rootParticles.Play(true);
                // The copy removes itself after EffectLifetime seconds.
                Object.Destroy(copy, EffectLifetime);
                if (s_debugLog.Value)
                    Plugin.Log.LogInfo($"[TrashBin] flame at {pos} (bin top {bounds.max.y:0.00}, bin x{scaleRatio:0.00}, flame x{flameScale:0.00})");
            }

            // The sound plays at the same spot, even when no flame object exists.
            if (backpack.fuelFlameSFX != null)
                backpack.fuelFlameSFX.Play(pos);
        }

        private void SetHighlight(float value)
        {
            // Sets Item.PROPERTY_INTERACTABLE to 1 on hover enter and 0 on exit, through one
            // shared property block, and skips renderers that have been destroyed.
            if (_mpb == null || _renderers == null) return;
            _mpb.SetFloat(Item.PROPERTY_INTERACTABLE, value);
            foreach (var r in _renderers)
                if (r != null) r.SetPropertyBlock(_mpb);
        }
    }
}
