/*
 * Two Unity components keep a pause-menu scroll pane consistent. The watcher reacts to its
 * RectTransform resizing and, once Init has supplied the page, asks PauseScrollBuilder to
 * recompute the scroll state. The follower checks the EventSystem selection every LateUpdate. When
 * a newly selected object lies inside the ScrollRect content, it moves verticalNormalizedPosition
 * so that row sits inside the viewport with FocusPadding around it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SomeTweaks.Features
{
    // Re-applies the overflow state when the viewport is (re)sized.
    internal sealed class PssViewportWatcher : UIBehaviour
    {
        private PauseMenuMainPage _page;
        private bool _ready;

        public void Init(PauseMenuMainPage page)
        {
            _page = page;
            // _ready gates the callback, so dimension changes that arrive before Init are ignored.
            _ready = true;
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            if (_ready && _page != null && isActiveAndEnabled)
            {
                if (PauseMenuScroll.DebugLogging.Value)
                    Plugin.Log.LogInfo("[PauseMenuScroll] watcher: dimensions changed -> refresh");
                PauseScrollBuilder.RefreshScrollState(_page);
            }
        }
    }

    // When the D-pad/stick moves selection, keep the selected row inside the ScrollRect's
    // viewport.
    internal sealed class PssFocusFollower : MonoBehaviour
    {
        private ScrollRect _scrollRect;
        private GameObject _last;

        public void Init(ScrollRect scrollRect)
        {
            _scrollRect = scrollRect;
        }

        private void LateUpdate()
        {
            if (_scrollRect == null || !_scrollRect.enabled) return;

            var es = EventSystem.current;
            GameObject cur = es != null ? es.currentSelectedGameObject : null;
            // Acting only on a selection change keeps manual scrolling from being snapped back
            // every frame.
            if (cur == _last || cur == null) return;
            _last = cur;

            RectTransform content = _scrollRect.content;
            RectTransform viewport = _scrollRect.viewport;
            if (content == null || viewport == null) return;
            if (!cur.transform.IsChildOf(content)) return; // belongs to this pane only

            EnsureVisible((RectTransform)cur.transform, content, viewport);
        }

        private void EnsureVisible(RectTransform target, RectTransform content, RectTransform viewport)
        {
            // Forces layout so the rect heights and corners read below match the current frame.
            Canvas.ForceUpdateCanvases();

            float viewH = viewport.rect.height;
            float contentH = content.rect.height;
            // maxScroll is how far the content extends past the viewport, in content units.
            float maxScroll = contentH - viewH;
            if (maxScroll <= 1f) return; // column fits: nothing to scroll

            Vector3[] corners = new Vector3[4];
            content.GetWorldCorners(corners);
            float contentTop = content.InverseTransformPoint(corners[1]).y;
            target.GetWorldCorners(corners);
            // Distances below the content's top edge: larger == lower on screen.
            float targetTop = contentTop - content.InverseTransformPoint(corners[1]).y;
            float targetBottom = contentTop - content.InverseTransformPoint(corners[0]).y;

            // The normalized position is 1 at the top and 0 at the bottom, so with position 0.75
            // and maxScroll 400 the content is scrolled 100 units down.
            float scrolled = (1f - _scrollRect.verticalNormalizedPosition) * maxScroll;
            float viewBottom = scrolled + viewH;

            float desired = scrolled;
            // With scrolled 100 and viewH 300, a row whose bottom is at 450 passes viewBottom 400,
            // so desired becomes 150 plus the padding.
            if (targetTop < scrolled + PauseMenuScroll.FocusPadding)
                desired = targetTop - PauseMenuScroll.FocusPadding;
            else if (targetBottom > viewBottom - PauseMenuScroll.FocusPadding)
                desired = (targetBottom - viewH) + PauseMenuScroll.FocusPadding;

            desired = Mathf.Clamp(desired, 0f, maxScroll);
            // Shifts under half a unit are skipped to avoid jitter.
            if (Mathf.Abs(desired - scrolled) < 0.5f) return;

            // Converts back to normalized form, so desired 0 gives 1, the top.
            float normalized = 1f - (desired / maxScroll);
            if (PauseMenuScroll.DebugLogging.Value)
                Plugin.Log.LogInfo($"[PauseMenuScroll] focus-follow: norm {_scrollRect.verticalNormalizedPosition:F3} -> " +
                                   $"{normalized:F3} for '{target.name}'");
            _scrollRect.verticalNormalizedPosition = normalized;
        }
    }
}
