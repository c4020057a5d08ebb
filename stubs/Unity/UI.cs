// Stand-in for the engine's UI: Canvas (a root overlay canvas covers the screen), CanvasScaler, CanvasGroup,
// graphics as data, selectables and their events, ScrollRect's normalized position moving its content, a
// vertical layout that stacks children, UnityEvent, and the EventSystem with ExecuteEvents.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// UI components here are mostly plain data. Canvas fitting and VerticalLayoutGroup placement
    /// run on each engine tick, while events, selection, sliders and the scroll position change
    /// directly when they are called.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Sprite : Object { }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] private RenderMode m_RenderMode;
        public int sortingOrder;
        public bool overrideSorting;
        public Camera worldCamera;

        static Canvas() { EngineLoop.Tick += ForceUpdateCanvases; }

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; Fit(); } }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas => isRootCanvas ? this : transform.parent.GetComponentInParent<Canvas>().rootCanvas;
        public float scaleFactor => GetComponent<CanvasScaler>() is CanvasScaler s && s.enabled ? s.ScaleFactor() : 1f;

        internal override void OnEnabled() => Fit();

        /// <summary>A root overlay canvas covers the screen: its rect is the screen in canvas units, scaled by the scaler.</summary>
        private void Fit()
        {
            // Only a root Screen Space - Overlay canvas is fitted here, unlike Unity, which also
            // sizes a Screen Space - Camera canvas to its camera's view.
            if (!isActiveAndEnabled || m_RenderMode != RenderMode.ScreenSpaceOverlay || !isRootCanvas) return;
            var rt = (RectTransform)transform;
            float s = scaleFactor;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            rt.localScale = new Vector3(s, s, s);
            rt.localRotation = Quaternion.identity;
            rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }

        /// <summary>Brings every root overlay canvas to the screen and runs the layouts.</summary>
        public static void ForceUpdateCanvases()
        {
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)) c.Fit();
            foreach (var g in Object.FindObjectsByType<VerticalLayoutGroup>(FindObjectsSortMode.None))
                if (g.isActiveAndEnabled) g.SetLayout();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void RemoveListener(UnityAction call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke() { foreach (var c in m_calls.ToList()) c(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_calls.Remove(call);
        public void RemoveAllListeners() => m_calls.Clear();
        public void Invoke(T0 arg0) { foreach (var c in m_calls.ToList()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnRectTransformDimensionsChange() { }
    }

    public interface IEventSystemHandler { }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentInputModule = eventSystem; }
        internal readonly EventSystem currentInputModule;
        public bool used { get; private set; }
        public void Use() => used = true;
        public GameObject selectedObject => currentInputModule != null ? currentInputModule.currentSelectedGameObject : null;
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_systems = new List<EventSystem>();
        public static EventSystem current => s_systems.Count > 0 ? s_systems[0] : null;

        public GameObject firstSelectedGameObject;
        public GameObject currentSelectedGameObject { get; private set; }

        protected virtual void OnEnable() => s_systems.Add(this);
        protected virtual void OnDisable() => s_systems.Remove(this);

        /// <summary>
        /// Selection only changes the property here, unlike Unity, which also sends deselect and
        /// select events to the old and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) => SetSelectedGameObject(selected);
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);

        /// <summary>Calls the handler on every active component of the target that implements it.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy) return false;
            var handlers = target.GetComponents<Component>().OfType<T>()
                .Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToList();
            foreach (var h in handlers) functor(h, eventData);
            return handlers.Count > 0;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public float matchWidthOrHeight;
        public float scaleFactor = 1f;

        internal float ScaleFactor()
        {
            // ConstantPhysicalSize returns scaleFactor here, unlike Unity, which derives the
            // factor from the screen's DPI.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            // Blend of the width and height ratios in log space.
            float w = Mathf.Log(Screen.width / referenceResolution.x) / Mathf.Log(2f);
            float h = Mathf.Log(Screen.height / referenceResolution.y) / Mathf.Log(2f);
            return Mathf.Pow(2f, Mathf.LerpUnclamped(w, h, matchWidthOrHeight));
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        public Material material;
        public bool raycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public float fillAmount = 1f;
        public float pixelsPerUnitMultiplier = 1f;
        public bool preserveAspect;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0, 0, 1, 1);
    }

    /// <summary>
    /// Has no effect in this stub, unlike Unity, which clips child graphics to its rect.
    /// </summary>
    public class RectMask2D : UIBehaviour { }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;

        /// <summary>
        /// CanvasGroup.interactable is not consulted here, unlike Unity, where a non-interactable
        /// parent group makes the selectable non-interactable.
        /// </summary>
        public bool IsInteractable() => interactable && isActiveAndEnabled;
        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsInteractable()) onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float m_Value;
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
            if (wholeNumbers) v = Mathf.Round(v);
            if (v == m_Value) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public Direction direction;
        public RectTransform handleRect;
        /// <summary>
        /// A plain field here: setting it neither clamps, moves handleRect nor raises an event,
        /// unlike Unity's Scrollbar.
        /// </summary>
        public float value;
        public float size = 0.2f;
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        /// <summary>
        /// movementType, inertia and deceleration are never applied here: content moves only
        /// through verticalNormalizedPosition, unlike Unity, which also drags and scrolls it and
        /// holds it within bounds.
        /// </summary>
        public MovementType movementType = MovementType.Elastic;
        public bool inertia = true;
        public float decelerationRate = 0.135f;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public float verticalScrollbarSpacing;

        private RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        /// <summary>Bottom and height of the content's rect in the view's local space.</summary>
        private (float min, float size) ContentSpan()
        {
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            float a = View.InverseTransformPoint(corners[0]).y, b = View.InverseTransformPoint(corners[1]).y;
            return (Mathf.Min(a, b), Mathf.Abs(b - a));
        }

        /// <summary>1 shows the top of the content, 0 its bottom.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0f;
                var view = View.rect;
                var (min, size) = ContentSpan();
                float hidden = size - view.height;
                if (hidden <= 0.001f) return view.yMin > min + 0.001f ? 1f : 0f;
                return (view.yMin - min) / hidden;
            }
            set
            {
                if (content == null) return;
                var view = View.rect;
                var (min, size) = ContentSpan();
                float wantedMin = view.yMin - Mathf.Clamp01(value) * (size - view.height);
                var worldDelta = View.TransformVector(new Vector3(0f, wantedMin - min, 0f));
                var p = content.parent != null ? content.parent.InverseTransformVector(worldDelta) : worldDelta;
                content.anchoredPosition += new Vector2(0f, p.y);
                if (verticalScrollbar != null) verticalScrollbar.value = Mathf.Clamp01(value);
            }
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    /// <summary>Stacks the active child rects from the top, spacing apart, within the padding.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class VerticalLayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public float spacing;
        public bool childControlWidth = true;

        internal void SetLayout()
        {
            var rt = (RectTransform)transform;
            var r = rt.rect;
            float y = padding.top;
            foreach (Transform t in rt)
            {
                if (!(t is RectTransform child) || !child.gameObject.activeSelf) continue;
                // Each child's current height is kept here, unlike Unity, which can size children
                // from their layout sizes through childControlHeight.
                float h = child.rect.height;
                child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
                float w = childControlWidth ? r.width - padding.left - padding.right : child.rect.width;
                child.sizeDelta = new Vector2(w, h);
                child.anchoredPosition = new Vector2(padding.left + w * child.pivot.x, -(y + h * (1f - child.pivot.y)));
                y += h + spacing;
            }
        }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            foreach (var g in layoutRoot.GetComponentsInChildren<VerticalLayoutGroup>())
                if (g.isActiveAndEnabled) g.SetLayout();
        }
    }
}
