using System;
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace SomeTweaks.Features
{
    /// <summary>
    /// Builds and maintains the viewport + ScrollRect wrapper around the vanilla pause button
    /// container.
    /// </summary>
    internal static class PauseScrollBuilder
    {
        internal const string ViewportName = "__PSS_Viewport";
        internal const string ContentName = "__PSS_Content";
        internal const string FrameName = "__PSS_Frame";
        internal const string PadName = "__PSS_RaycastPad";
        internal const string ScrollbarName = "__PSS_Scrollbar";
        const string HelperPrefix = "__PSS_";
        const float BarWidth = 8f;

        internal sealed class WrapState
        {
            public RectTransform Holder;          // vanilla container's original parent
            public RectTransform Container;       // reparented vanilla button container (Content)
            public RectTransform Viewport;
            public RectTransform Content;         // helper, same rect as Container
            public ScrollRect ScrollRect;
            public RectMask2D Mask;
            public Scrollbar Scrollbar;
            public int OrigSiblingIndex;
            public RtSnapshot ContainerSnap;
            public bool SnapCaptured;
            public Graphic DisabledGraphic;
            public bool Scheduled;                // layout-settle coroutine running
            public bool Built;
            public bool PendingReposition;

            // World-space geometry of the button span. These drive both initial placement and
            // the per-open reposition.
            public float SpanWorldHeight;         // visible container height in WORLD units
            public float SpanWorldWidth;          // contents width in WORLD units
            public float SpanTopWorldY;           // top of the button stack
            public float SpanCenterWorldX;
            public float SpanWorldZ;

            public bool Overflowing;
            public float CanvasHeightAtPlacement;
        }

        internal struct RtSnapshot
        {
            public Vector2 AnchorMin, AnchorMax, Pivot, SizeDelta;
            public Vector3 AnchoredPos3D;
            public Vector3 LocalScale;
            public Quaternion LocalRotation;

            public static RtSnapshot Capture(RectTransform rt) => new RtSnapshot
            {
                AnchorMin = rt.anchorMin,
                AnchorMax = rt.anchorMax,
                Pivot = rt.pivot,
                SizeDelta = rt.sizeDelta,
                AnchoredPos3D = rt.anchoredPosition3D,
                LocalScale = rt.localScale,
                LocalRotation = rt.localRotation,
            };

            public readonly void ApplyTo(RectTransform rt)
            {
                rt.anchorMin = AnchorMin;
                rt.anchorMax = AnchorMax;
                rt.pivot = Pivot;
                rt.sizeDelta = SizeDelta;
                rt.anchoredPosition3D = AnchoredPos3D;
                rt.localScale = LocalScale;
                rt.localRotation = LocalRotation;
            }
        }

        /// <summary>
        /// Per-page state lives in a weak table, so it disappears along with the page object. Add
        /// throws on an existing key, which is why every Add below is preceded by a Remove.
        /// </summary>
        static readonly ConditionalWeakTable<PauseMenuMainPage, WrapState> States = new ConditionalWeakTable<PauseMenuMainPage, WrapState>();
        /// <summary>
        /// Re-entrant calls to RefreshScrollState return immediately while a refresh is running.
        /// </summary>
        static bool _refreshing;

        /// <summary>The span must exceed this multiple of a vanilla button's height to be trusted.</summary>
        const float SpanSettledRatio = 1.8f;

        // -------------------------------------------------------------------------------
        // Entry point
        // -------------------------------------------------------------------------------

        internal static void EnsureScrollWrapper(PauseMenuMainPage page)
        {
            if (!PauseMenuScroll.Active) return;
            // Skips when a wrapper is already built or a settle coroutine is still pending for
            // this page, so repeated opens do not stack coroutines.
            if (States.TryGetValue(page, out var existing) && (existing.Built || existing.Scheduled)) return;

            var resume = page.resumeButton;
            if (resume == null) { Warn("resumeButton is null; leaving pause menu untouched."); return; }

            var container = resume.transform.parent as RectTransform;
            if (container == null) { Warn("button parent is not a RectTransform; leaving pause menu untouched."); return; }
            var holder = container.parent as RectTransform;
            if (holder == null) { Warn("button container has no RectTransform parent; leaving pause menu untouched."); return; }

            // Another mod may have already wrapped a ScrollRect around the buttons.
            // Don't fight over those; give up gracefully.
            if (container.GetComponentInParent<ScrollRect>(true) is ScrollRect existingSr)
            {
                if (existingSr.name != ViewportName)
                    Plugin.Log.LogInfo($"[PauseMenuScroll] a ScrollRect already wraps the pause buttons ('{existingSr.name}'); another mod owns this. Skipping.");
                return;
            }

            int total = 0, onContainer = 0;
            foreach (var b in KnownButtons(page))
            {
                if (b == null) continue;
                total++;
                if (b.transform.parent == container) onContainer++;
            }
            // Needs at least 3 of the six known buttons as direct children of the container.
            // Otherwise the container is not treated as the button list.
            if (onContainer < 3)
            {
                Warn($"only {onContainer}/{total} known buttons are parented to the container; "
                   + "hierarchy is not what we expect. Skipping to be safe.");
                return;
            }

            // Replace any stale state for this page; ConditionalWeakTable can't overwrite.
            if (States.TryGetValue(page, out _)) States.Remove(page);

            // This placeholder has Scheduled set, so a second call blocks at the early return
            // until the coroutine builds or clears it.
            var state = new WrapState { Holder = holder, Container = container, Scheduled = true };
            States.Add(page, state);

            // Wait for the layout to settle before building; measuring too early gives a
            // collapsed span and an empty viewport.
            var host = PauseMenuScroll.Host;
            if (host != null && host.isActiveAndEnabled)
                host.StartCoroutine(BuildWhenLayoutSettled(page, resume, container, holder, onContainer));
            else
            {
                // No host to run the coroutine: force a layout pass and build right away.
                ForceLayout(container);
                TryBuildNow(page, resume, container, holder, onContainer);
            }
        }

        static IEnumerator BuildWhenLayoutSettled(PauseMenuMainPage page, Button resume,
                                                  RectTransform container, RectTransform holder,
                                                  int buttonCount)
        {
            // The probe starts at float.MaxValue, so the first frame never counts as stable.
            var lastProbe = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            int stableFrames = 0;
            // Polls for at most 120 frames before giving up.
            for (int frame = 0; frame < 120; frame++)
            {
                if (page == null || resume == null || container == null || holder == null)
                    yield break;
                if (!page.gameObject.activeInHierarchy)
                {
                    // Page closed before layout settled; allow a retry on the next open.
                    if (States.TryGetValue(page, out var pending) && pending.Scheduled && !pending.Built)
                        States.Remove(page);
                    yield break;
                }
                ForceLayout(container);
                var probe = resume.transform.position;
                // True when the resume button moved less than 0.5 world units since the previous
                // frame. stableFrames counts consecutive frames like that.
                bool stayedStill = Vector3.Distance(probe, lastProbe) < 0.5f;
                lastProbe = probe;
                if (stayedStill) stableFrames++; else stableFrames = 0;

                if (TryMeasureSpanWorld(container, out var span))
                {
                    // The settled span must be taller than a couple of button rows, and the
                    // resume button must have stayed put for a couple of frames.
                    float rowHeight = resume.transform is RectTransform resumeRect
                        ? WorldHeight(resumeRect) : 0f;
                    // Example: a 40-unit button row needs a span above 72 (40 × 1.8). With no
                    // usable row height, the span must exceed 120.
                    bool settled = rowHeight > 1f
                        ? span.Height > rowHeight * SpanSettledRatio
                        : span.Height > 120f;
                    // With the float.MaxValue start, this needs at least three probes in a row,
                    // each within 0.5 of the one before.
                    if (settled && stableFrames >= 2)
                    {
                        if (PauseMenuScroll.DebugLogging.Value)
                            Plugin.Log.LogInfo($"[PauseMenuScroll] layout settled after {frame} frames "
                                + $"(span {span.Width:F0}x{span.Height:F0}).");
                        TryBuildNow(page, resume, container, holder, buttonCount);
                        yield break;
                    }
                }
                yield return null;
            }
            Warn("button layout never settled; giving up for this open (will retry next open).");
            // Clears only an unbuilt placeholder, so the next EnsureScrollWrapper call can
            // schedule again.
            if (States.TryGetValue(page, out var st) && st.Scheduled && !st.Built)
                States.Remove(page);
        }

        static void TryBuildNow(PauseMenuMainPage page, Button resume, RectTransform container,
                                RectTransform holder, int buttonCount)
        {
            // Any exception during Build undoes whatever was already created, through the state
            // registered at the top of Build.
            try { Build(page, resume, container, holder, buttonCount); }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[PauseMenuScroll] wrapper build failed, reverting: {ex}");
                TryUnwrap(page);
            }
        }

        static void Build(PauseMenuMainPage page, Button resume, RectTransform container,
                          RectTransform holder, int onContainer)
        {
            // --- Measure the settled button span (world space) ---
            if (!TryMeasureSpanWorld(container, out var span))
            {
                Warn("could not measure the button span; leaving pause menu untouched.");
                // Drops the Scheduled placeholder so a later open can retry.
                States.Remove(page);
                return;
            }

            // The button's world position before wrapping, compared after wrapping by the
            // corruption guard.
            var beforeButton = page.resumeButton != null ? page.resumeButton.transform : container;
            var positionBefore = beforeButton.position;

            // --- State up front so TryUnwrap can undo anything below ---
            var state = new WrapState
            {
                Holder = holder,
                Container = container,
                OrigSiblingIndex = container.GetSiblingIndex(),
                ContainerSnap = RtSnapshot.Capture(container),
                SnapCaptured = true,
                SpanWorldHeight = span.Height,
                SpanWorldWidth = span.Width,
                SpanTopWorldY = span.TopY,
                SpanCenterWorldX = span.CenterX,
                SpanWorldZ = span.Z,
            };
            // The full state replaces the placeholder. Remove comes first because
            // ConditionalWeakTable.Add cannot overwrite.
            States.Remove(page);
            States.Add(page, state);

            // --- Viewport (absolute WORLD placement) ---
            float rootScaleY = container.lossyScale.y;
            // A zero scale would divide by zero when converting world sizes to local units.
            if (Mathf.Approximately(rootScaleY, 0f)) rootScaleY = 1f;

            float padPx = PauseMenuScroll.ShowScrollbar.Value ? Mathf.Max(2f, BarWidth) + 4f : 0f;
            // Example with the scrollbar on: padPx = max(2, 8) + 4 = 12, so a 300-unit span at
            // scale 1 gives 300 + 24 + 8 = 332.
            float viewportWorldWidth = span.Width + 2f * padPx * rootScaleY + 8f * rootScaleY;

            var viewportGo = new GameObject(ViewportName,
                typeof(RectTransform), typeof(RectMask2D), typeof(ScrollRect));
            var viewport = (RectTransform)viewportGo.transform;
            viewport.SetParent(holder, false);
            viewport.localScale = Vector3.one;
            viewport.localRotation = Quaternion.identity;
            viewport.anchorMin = viewport.anchorMax = new Vector2(0.5f, 0.5f);
            // Top-centre pivot, so setting position to the span's top and centre X lines the
            // viewport's top edge up with the buttons.
            viewport.pivot = new Vector2(0.5f, 1f);
            // Takes the container's old sibling slot, so draw order among the holder's children is
            // unchanged.
            viewport.SetSiblingIndex(state.OrigSiblingIndex);

            state.Viewport = viewport;
            var mask = viewportGo.GetComponent<RectMask2D>();
            mask.enabled = false;               // enable only when we actually overflow
            state.Mask = mask;

            PlaceViewportAbsolute(state, viewportWorldWidth, ResolveVisibleWorldHeight(state));
            Canvas.ForceUpdateCanvases();

            // --- Raycast pad: transparent Graphic over the whole viewport ---
            var padGo = new GameObject(PadName, typeof(RectTransform), typeof(Image));
            var pad = (RectTransform)padGo.transform;
            pad.SetParent(viewport, false);
            Stretch(pad);
            var padImage = padGo.GetComponent<Image>();
            // An alpha-0 Image still receives raycasts, so pointer and scroll events over gaps
            // between buttons land inside the viewport.
            padImage.color = new Color(0, 0, 0, 0);   // a=0: invisible, but raycastTarget still hits
            padImage.raycastTarget = true;

            // --- Content: helper rect holding the moved-in vanilla container ---
            var contentGo = new GameObject(ContentName, typeof(RectTransform));
            var content = (RectTransform)contentGo.transform;
            content.SetParent(viewport, false);
            content.localScale = Vector3.one;
            content.localRotation = Quaternion.identity;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            // Example: a 600-unit world span at lossy scale 2 becomes a 300-unit local height.
            content.sizeDelta = new Vector2(0f, span.Height / rootScaleY);  // span converted to local units
            content.anchoredPosition = Vector2.zero;
            state.Content = content;

            // worldPositionStays keeps the buttons where they are on screen.
            Canvas.ForceUpdateCanvases();
            // Content must exist before this reparent. The canvas update just before it makes the
            // world positions being preserved current.
            container.SetParent(content, true);

            // --- ScrollRect wiring ---
            var sr = viewportGo.GetComponent<ScrollRect>();   // added with the viewport GameObject
            sr.content = content;
            sr.viewport = viewport;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.inertia = PauseMenuScroll.Inertia.Value;
            sr.decelerationRate = 0.135f;
            sr.scrollSensitivity = PauseMenuScroll.ScrollSensitivity.Value;
            // RefreshScrollState enables this together with the mask and scrollbar only when the
            // span overflows.
            sr.enabled = false;                 // enable only when overflowing
            state.ScrollRect = sr;

            // --- Draw the vanilla background at the viewport level so it covers exactly
            //     the visible span instead of the full button stack ---
            ExtractBackground(state, viewport);

            // --- Scrollbar ---
            if (PauseMenuScroll.ShowScrollbar.Value)
                state.Scrollbar = BuildScrollbar(state, viewport, sr);

            // --- Watcher for re-evaluation and focus follower for keyboard/controller navigation ---
            viewportGo.AddComponent<PssViewportWatcher>().Init(page);
            viewportGo.AddComponent<PssFocusFollower>().Init(sr);

            // --- Corruption guard ---
            Canvas.ForceUpdateCanvases();
            float drift = Vector3.Distance(beforeButton.position, positionBefore);
            // More than 40 world units of movement means the reparent disturbed the layout. The
            // whole wrapper is then reverted.
            if (drift > 40f)
            {
                Warn($"wrapping shifted the buttons by {drift:F0}px — reverting, pause menu left "
                   + "as vanilla. Enable Debug/DumpHierarchy and share the log.");
                TryUnwrap(page);
                return;
            }

            // Built must be true before RefreshScrollState, which returns early on unbuilt state.
            state.Built = true;
            // Re-place the viewport on the next refresh from a fresh measurement.
            state.PendingReposition = true;
            RefreshScrollState(page);

            Plugin.Log.LogInfo($"[PauseMenuScroll] wrapped '{container.name}' under '{holder.name}' "
                + $"({onContainer} vanilla buttons; span {span.Width:F0}x{span.Height:F0} world; "
                + $"buttons moved {drift:F1}px).");
        }

        // -------------------------------------------------------------------------------
        // Per-open sync
        // -------------------------------------------------------------------------------

        /// <summary>Called every time the pause page opens: scrolls back to the top and
        /// re-evaluates.</summary>
        internal static void OnMenuOpened(PauseMenuMainPage page)
        {
            if (States.TryGetValue(page, out var state) && state.Built
                && state.ScrollRect != null && state.ScrollRect.enabled)
            {
                // Each open starts at the top of the list.
                state.ScrollRect.verticalNormalizedPosition = 1f;
            }
            RefreshScrollState(page);
        }

        /// <summary>
        /// Schedules a few unscaled-time re-checks after the page opens so overflow resolves
        /// once the geometry settles.
        /// </summary>
        internal static void ScheduleDeferredRefresh(PauseMenuMainPage page)
        {
            var host = PauseMenuScroll.Host;
            if (host != null && host.isActiveAndEnabled)
                host.StartCoroutine(DeferredRefresh(page));
        }

        /// <summary>
        /// Re-checks two frames after open, then after about 0.15 s and 0.35 s of real time. The
        /// realtime waits are unaffected by Time.timeScale.
        /// </summary>
        static IEnumerator DeferredRefresh(PauseMenuMainPage page)
        {
            yield return null;
            yield return null;
            if (page != null) RefreshScrollState(page);
            yield return new WaitForSecondsRealtime(0.15f);
            if (page != null) RefreshScrollState(page);
            yield return new WaitForSecondsRealtime(0.2f);
            if (page != null) RefreshScrollState(page);
        }

        /// <summary>
        /// Single re-evaluation point: overflow detection, viewport positioning, and
        /// ScrollRect/mask/scrollbar enablement. Safe to call from the open patch or the watcher.
        /// </summary>
        internal static void RefreshScrollState(PauseMenuMainPage page)
        {
            if (_refreshing) return;
            if (!States.TryGetValue(page, out var s) || !s.Built
                || s.Viewport == null || s.Content == null) return;
            _refreshing = true;
            try
            {
            // The span is measured from button positions, which shift when the content is
            // scrolled. Re-measuring and re-placing happen only while at the top, or while
            // scrolling is off.
            bool scrollReady = !s.ScrollRect.enabled || s.ScrollRect.verticalNormalizedPosition >= 0.999f;

            float rootScaleY = s.Container.lossyScale.y;
            if (Mathf.Approximately(rootScaleY, 0f)) rootScaleY = 1f;

            // 1) Refresh the span size only from a settled measurement (height > 1.8× a
            //    button row); otherwise the previously captured geometry stays in effect.
            if (scrollReady && TryMeasureSpanWorld(s.Container, out var span))
            {
                float rowWorldHeight = page.resumeButton != null
                    && page.resumeButton.transform is RectTransform resumeRect ? WorldHeight(resumeRect) : 0f;
                bool looksSettled = rowWorldHeight > 1f
                    ? span.Height > rowWorldHeight * SpanSettledRatio
                    : span.Height > 120f;
                // An unsettled measurement is accepted only when no usable height (above 1) has
                // been stored yet.
                if (looksSettled || s.SpanWorldHeight <= 1f)
                {
                    s.SpanWorldHeight = span.Height;
                    s.SpanWorldWidth = span.Width;
                }
            }

            // 2) If the canvas changed size since the viewport was placed (resolution change,
            //    window resize), re-place the viewport.
            float canvasHeight = CanvasHeight(s);
            // A canvas height of 0 means none was found, and that never counts as a resize. Height
            // changes of 2 world units or less are ignored.
            bool canvasResized = canvasHeight > 1f
                && Mathf.Abs(canvasHeight - s.CanvasHeightAtPlacement) > 2f;

            // The span must be taller than 120 world units before the viewport is re-placed from
            // it. Otherwise PendingReposition stays set for a later refresh.
            if ((s.PendingReposition || canvasResized) && scrollReady
                && TryMeasureSpanWorld(s.Container, out var freshSpan) && freshSpan.Height > 120f)
            {
                s.SpanTopWorldY = freshSpan.TopY;
                s.SpanCenterWorldX = freshSpan.CenterX;
                s.SpanWorldZ = freshSpan.Z;
                s.SpanWorldHeight = freshSpan.Height;
                s.SpanWorldWidth = freshSpan.Width;
                PlaceViewportAbsolute(s, ViewportWorldWidth(s, rootScaleY),
                    ResolveVisibleWorldHeight(s));
                s.PendingReposition = false;
                if (PauseMenuScroll.DebugLogging.Value)
                    Plugin.Log.LogInfo($"[PauseMenuScroll] viewport (re)placed: top={s.SpanTopWorldY:F1} "
                        + $"centerX={s.SpanCenterWorldX:F1} (canvasResized={canvasResized})");
            }

            // 3) Visible height and overflow. The visible height is capped to fit the canvas.
            float visibleWorldHeight = ResolveVisibleWorldHeight(s);

            // Overflow needs more than 1 world unit of excess, so rounding noise does not toggle
            // scrolling.
            bool overflow = s.SpanWorldHeight > visibleWorldHeight + 1f;

            // 4) Size the content to the span and the viewport to the visible part.
            s.Content.sizeDelta = new Vector2(0f, s.SpanWorldHeight / rootScaleY);

            // Without overflow, the viewport covers the full span, so nothing is clipped.
            SizeViewport(s, ViewportWorldWidth(s, rootScaleY),
                overflow ? visibleWorldHeight : s.SpanWorldHeight);

            bool wasOverflowing = s.Overflowing;
            s.Overflowing = overflow;
            s.ScrollRect.enabled = overflow;
            s.Mask.enabled = overflow;
            if (s.Scrollbar != null)
                s.Scrollbar.gameObject.SetActive(overflow);

            // 5) Keep the list at the top when overflow starts, or while it is already there.
            if (overflow && (!wasOverflowing || scrollReady))
            {
                Canvas.ForceUpdateCanvases();
                s.ScrollRect.verticalNormalizedPosition = 1f;
            }

            if (PauseMenuScroll.DebugLogging.Value)
                Plugin.Log.LogInfo($"[PauseMenuScroll] refresh: span={s.SpanWorldHeight:F1} visible={visibleWorldHeight:F1} "
                    + $"overflow={overflow} vp.y={s.Viewport.position.y:F1} "
                    + $"content.aPos.y={s.Content.anchoredPosition.y:F1} "
                    + $"norm={s.ScrollRect.verticalNormalizedPosition:F3}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[PauseMenuScroll] refresh failed: {ex}");
            }
            finally
            {
                _refreshing = false;
            }
        }

        // -------------------------------------------------------------------------------
        // Helpers
        // -------------------------------------------------------------------------------

        /// <summary>Absolute world placement: top edge at the button span's top, horizontally
        /// centred on the span. Size is in the viewport parent's LOCAL units, from world size.</summary>
        static void PlaceViewportAbsolute(WrapState s, float worldWidth, float worldHeight)
        {
            SizeViewport(s, worldWidth, worldHeight);
            // Position is set after sizing. With the top-centre pivot, the top edge sits at
            // SpanTopWorldY.
            s.Viewport.position = new Vector3(s.SpanCenterWorldX, s.SpanTopWorldY, s.SpanWorldZ);
            // The baseline used by the resize check in RefreshScrollState.
            s.CanvasHeightAtPlacement = CanvasHeight(s);
        }

        /// <summary>World → the viewport PARENT's local sizeDelta.</summary>
        static void SizeViewport(WrapState s, float worldWidth, float worldHeight)
        {
            float parentScale = s.Viewport.parent is RectTransform pr ? pr.lossyScale.y : 1f;
            if (Mathf.Approximately(parentScale, 0f)) parentScale = 1f;
            s.Viewport.sizeDelta = new Vector2(worldWidth / parentScale, worldHeight / parentScale);
        }

        static float ViewportWorldWidth(WrapState s, float scale)
        {
            float padPx = s.Scrollbar != null ? Mathf.Max(2f, BarWidth) + 4f : 0f;
            // Same formula as the initial width in Build. Here padding depends on whether a
            // scrollbar was actually built.
            return s.SpanWorldWidth + 2f * padPx * scale + 8f * scale;
        }

        /// <summary>World height of the canvas the viewport lives in, or 0 if there is none.</summary>
        static float CanvasHeight(WrapState s)
        {
            var canvas = s.Viewport != null ? s.Viewport.GetComponentInParent<Canvas>() : null;
            if (canvas != null && canvas.transform is RectTransform canvasRT)
            {
                var corners = new Vector3[4];
                canvasRT.GetWorldCorners(corners);
                // corners[1] is top-left and corners[0] is bottom-left, so this is the world
                // height.
                return corners[1].y - corners[0].y;
            }
            return 0f;
        }

        // Visible viewport height in WORLD units: the span, capped so its bottom stays 3% of
        // the canvas above the canvas bottom, and capped to 80% of the canvas height.
        static float ResolveVisibleWorldHeight(WrapState s)
        {
            float resolvedH = s.SpanWorldHeight;

            var canvas = s.Viewport.GetComponentInParent<Canvas>();
            var canvasRT = canvas != null ? canvas.transform as RectTransform : null;
            if (canvasRT != null)
            {
                var cc = new Vector3[4];
                canvasRT.GetWorldCorners(cc);
                float canvasBottom = cc[0].y;
                float canvasH = cc[1].y - cc[0].y;
                // Keep the bottom of the visible window at 3% of canvas above the bottom edge.
                float cap = s.SpanTopWorldY - canvasBottom - canvasH * 0.03f;
                // A cap of 1 or less (span top at or below the 3% line) is ignored.
                if (cap > 1f) resolvedH = Mathf.Min(resolvedH, cap);

                // Canvas-proportional cap. 0.80.
                float fitH = canvasH * Mathf.Clamp01(PauseMenuScroll.MaxViewportScreenFraction);
                if (fitH > 1f) resolvedH = Mathf.Min(resolvedH, fitH);
            }

            return resolvedH;
        }

        internal static bool TryMeasureSpanWorld(RectTransform container, out SpanWorld span)
        {
            span = default;
            float top = float.NegativeInfinity;
            float bottom = float.PositiveInfinity;
            float left = float.PositiveInfinity;
            float right = float.NegativeInfinity;
            float zSum = 0f;
            int n = 0;
            // Inactive buttons are excluded, so hidden entries do not enlarge the span.
            var selectables = container.GetComponentsInChildren<Selectable>(false);
            var corners = new Vector3[4];
            foreach (var sel in selectables)
            {
                if (sel == null) continue;
                if (!(sel.transform is RectTransform rt)) continue;
                // Objects named with the helper prefix never count toward the span.
                if (rt.name.StartsWith(HelperPrefix, StringComparison.Ordinal)) continue;
                rt.GetWorldCorners(corners);  // corners: bottom-left, top-left, top-right, bottom-right
                top = Mathf.Max(top, corners[1].y);
                bottom = Mathf.Min(bottom, corners[0].y);
                left = Mathf.Min(left, corners[0].x);
                right = Mathf.Max(right, corners[2].x);
                // Z is averaged over the measured buttons and reused as the viewport's world Z.
                zSum += corners[0].z;
                n++;
            }
            if (n == 0) return false;
            span.Height = Mathf.Max(0f, top - bottom);
            span.Width = Mathf.Max(0f, right - left);
            span.TopY = top;
            span.CenterX = (left + right) * 0.5f;
            span.Z = zSum / n;
            // A span of 1 unit or less reports failure, though span still holds the values
            // measured.
            return span.Height > 1f;
        }

        /// <summary>Disables the vanilla container's background graphic and draws a copy of it
        /// on a frame stretched over the viewport.</summary>
        static void ExtractBackground(WrapState state, RectTransform viewport)
        {
            var bg = state.Container.GetComponent<Graphic>();
            if (bg == null) return;

            bg.enabled = false;
            state.DisabledGraphic = bg;

            var frameGo = new GameObject(FrameName, typeof(RectTransform));
            var frame = (RectTransform)frameGo.transform;
            frame.SetParent(viewport, false);
            Stretch(frame);
            // First sibling draws the frame behind the pad and the content.
            frame.SetAsFirstSibling();           // behind our (alpha-0) raycast pad; hitbox stays ours

            // Copy only known graphic types; anything else keeps the vanilla graphic.
            switch (bg)
            {
                case Image src:
                    var img = frameGo.AddComponent<Image>();
                    img.sprite = src.sprite;
                    img.type = src.type;
                    img.color = src.color;
                    img.material = src.material;
                    img.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier;
                    img.preserveAspect = src.preserveAspect;
                    // The copy never takes raycasts, so hits still go to the pad and buttons.
                    img.raycastTarget = false;
                    break;
                case RawImage src:
                    var raw = frameGo.AddComponent<RawImage>();
                    raw.texture = src.texture;
                    raw.color = src.color;
                    raw.material = src.material;
                    raw.uvRect = src.uvRect;
                    raw.raycastTarget = false;
                    break;
                default:
                    // Unknown graphic type: restore vanilla source so visuals stay correct.
                    bg.enabled = true;
                    state.DisabledGraphic = null;
                    UnityEngine.Object.Destroy(frameGo);
                    break;
            }
        }

        static Scrollbar BuildScrollbar(WrapState state, RectTransform viewport, ScrollRect sr)
        {
            float width = Mathf.Max(2f, BarWidth);

            var track = new GameObject(ScrollbarName,
                typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            var trackRT = (RectTransform)track.transform;
            trackRT.SetParent(viewport, false);
            trackRT.anchorMin = new Vector2(1f, 0f);
            trackRT.anchorMax = new Vector2(1f, 1f);
            trackRT.pivot = new Vector2(1f, 0.5f);
            trackRT.sizeDelta = new Vector2(width, 0f);
            trackRT.anchoredPosition = Vector2.zero;
            var trackImg = track.GetComponent<Image>();
            trackImg.color = new Color(1f, 1f, 1f, 0.10f);
            trackImg.raycastTarget = true;

            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            var handleRT = (RectTransform)handle.transform;
            handleRT.SetParent(trackRT, false);
            handleRT.anchorMin = Vector2.zero;
            handleRT.anchorMax = Vector2.one;
            handleRT.sizeDelta = Vector2.zero;
            handleRT.anchoredPosition = Vector2.zero;
            var handleImg = handle.GetComponent<Image>();
            handleImg.color = new Color(1f, 1f, 1f, 0.35f);

            var bar = track.GetComponent<Scrollbar>();
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = handleRT;
            bar.targetGraphic = handleImg;

            sr.verticalScrollbar = bar;
            // Visibility is Permanent. RefreshScrollState shows and hides the bar by toggling the
            // track's active state instead.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            sr.verticalScrollbarSpacing = 0f;

            track.SetActive(false);              // enabled only when overflowing
            return bar;
        }

        /// <summary>Failsafe revert: restore the container (and its placement) to where it
        /// was, before the wrapper existed. Idempotent.</summary>
        internal static void TryUnwrap(PauseMenuMainPage page)
        {
            if (!States.TryGetValue(page, out var state)) return;
            try
            {
                if (state.Container != null && state.Holder != null && state.SnapCaptured)
                {
                    // Local values are replaced by the snapshot right after, so worldPositionStays
                    // is not needed here.
                    state.Container.SetParent(state.Holder, false);
                    // The viewport is still a child of the holder here, since Destroy only takes
                    // effect at the end of the frame. The index is clamped to the current child
                    // count.
                    state.Container.SetSiblingIndex(Mathf.Clamp(
                        state.OrigSiblingIndex, 0, state.Holder.childCount - 1));
                    state.ContainerSnap.ApplyTo(state.Container);
                }
                if (state.DisabledGraphic != null) state.DisabledGraphic.enabled = true;
                if (state.Viewport != null) UnityEngine.Object.Destroy(state.Viewport.gameObject);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[PauseMenuScroll] unwrap failed: {ex}");
            }
            finally
            {
                // State is removed even if restoring throws, so a later open can build again. A
                // second call returns at the lookup, which makes the method idempotent.
                States.Remove(page);
            }
        }

        /// <summary>
        /// Entries may be null. Callers skip them.
        /// </summary>
        internal static Button[] KnownButtons(PauseMenuMainPage p) => new[]
        {
            p.resumeButton, p.m_settingsButton, p.m_quitButton,
            p.m_accoladesButton, p.m_controllsButton, p.m_inviteButton
        };

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        static void ForceLayout(RectTransform container)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(container);
            Canvas.ForceUpdateCanvases();
        }

        static float WorldHeight(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return c[1].y - c[0].y;
        }

        static void Warn(string message) => Plugin.Log.LogWarning($"[PauseMenuScroll] {message}");

        internal struct SpanWorld
        {
            public float Height;
            public float Width;
            public float TopY;
            public float CenterX;
            public float Z;
        }
    }
}
