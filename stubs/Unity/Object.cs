// Stand-in for the engine's object model: Object (with destroyed objects comparing == null), GameObject,
// Component, Behaviour, MonoBehaviour and Transform, with the hierarchy, active state, component lookups,
// Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type t) { m_Type0 = t; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }

    public class Object
    {
        private static int s_nextId;
        // Every live object, so the Find* lookups and Resources.FindObjectsOfTypeAll see them.
        internal static readonly List<Object> s_live = new List<Object>();

        [NonSerialized] private readonly int m_id;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] private string m_name = "";
        public HideFlags hideFlags;

        public Object()
        {
            m_id = --s_nextId;
            s_live.Add(this);
        }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        private static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;
        public override int GetHashCode() => m_id;

        // ---- destroying ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            EngineLoop.ScheduleDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() => MarkDestroyed();
        internal void MarkDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.m_scene = SceneManager.DontDestroyOnLoadHandle;
        }

        // ---- finding ----

        internal static IEnumerable<GameObject> SceneObjects(bool includeInactive)
            => s_live.OfType<GameObject>().Where(g => !g.m_destroyed && (includeInactive || g.activeInHierarchy)).ToList();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            bool inactive = findObjectsInactive == FindObjectsInactive.Include;
            if (typeof(T) == typeof(GameObject) || typeof(T).IsSubclassOf(typeof(GameObject)))
                return SceneObjects(inactive).OfType<T>().ToArray();
            var result = new List<T>();
            foreach (var go in SceneObjects(inactive))
                foreach (var c in go.m_components)
                    if (c is T t && !c.m_destroyed) result.Add(t);
            return result.ToArray();
        }
        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindAnyObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);

        // ---- instantiating ----

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, (position, rotation));

        /// <summary>Copies a non-scene object (material, texture, mesh...). Scene objects go through the hierarchy copy.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)CloneFields(this, GetType());
            copy.name = name + "(Clone)";
            return copy;
        }

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? placement)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null) return original.CloneAsset();

            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyHierarchy(sourceGo, map);
            copy.name = sourceGo.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform))
                    RemapFields(c, map);

            var t = copy.transform;
            var src = sourceGo.transform;
            if (placement.HasValue)
            {
                t.SetParent(parent, false);
                t.position = placement.Value.pos;
                t.rotation = placement.Value.rot;
            }
            else if (parent != null && worldPositionStays)
            {
                t.SetParent(parent, false);
                t.position = src.position;
                t.rotation = src.rotation;
            }
            else
            {
                t.SetParent(parent, false);
            }

            // The copy wakes up as a whole, once its hierarchy and references are in place.
            if (copy.activeInHierarchy) copy.Activate();
            return map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.m_dormant = true; // no Awake or OnEnable until the whole copy is built
            go.m_activeSelf = source.m_activeSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            go.hideFlags = source.hideFlags;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.CopyLocalFrom(source.transform);
            foreach (var c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var cc = (Component)CloneFields(c, c.GetType());
                go.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.m_children.ToList())
            {
                var childCopy = CopyHierarchy(child.gameObject, map);
                childCopy.transform.SetParent(go.transform, false);
            }
            go.m_dormant = false;
            return go;
        }

        private static bool IsSerialized(FieldInfo f)
            => !f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField)));

        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) yield return f;
        }

        /// <summary>A fresh instance of <paramref name="type"/> with the serialized fields of <paramref name="source"/>.</summary>
        internal static object CloneFields(object source, Type type)
        {
            var copy = Activator.CreateInstance(type, true);
            foreach (var f in SerializedFields(type))
                f.SetValue(copy, f.GetValue(source));
            return copy;
        }

        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static void RemapFields(object target, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var f in SerializedFields(target.GetType()))
            {
                var v = f.GetValue(target);
                var r = Remap(v, map, depth);
                if (!ReferenceEquals(v, r)) f.SetValue(target, r);
            }
        }

        private static object Remap(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var c) ? c : o;
                case string _: return v;
                case Array arr:
                {
                    var et = arr.GetType().GetElementType();
                    if (et.IsValueType) return v;
                    var copy = Array.CreateInstance(et, arr.Length);
                    for (int i = 0; i < arr.Length; i++) copy.SetValue(Remap(arr.GetValue(i), map, depth), i);
                    return copy;
                }
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var et = v.GetType().GetGenericArguments()[0];
                    if (et.IsValueType) return v;
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) copy.Add(Remap(e, map, depth));
                    return copy;
                }
                default:
                {
                    // Serializable plain classes of the game are copied with their owner, as the engine does.
                    var t = v.GetType();
                    if (depth < 4 && t.IsClass && t.IsSerializable && !(v is Delegate) && t.Assembly == typeof(Object).Assembly
                        && (t.Namespace == null || !t.Namespace.StartsWith("System")))
                    {
                        var copy = s_memberwiseClone.Invoke(v, null);
                        RemapFields(copy, map, depth + 1);
                        return copy;
                    }
                    return v;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal bool m_activeSelf = true;
        [NonSerialized] internal bool m_dormant;
        [NonSerialized] internal int m_scene;
        [NonSerialized] private Transform m_transform;
        [NonSerialized] private int m_layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_scene = SceneManager.ActiveHandle;
            m_transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(m_transform);
            foreach (var t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public GameObject gameObject => this;
        public Transform transform => m_transform;
        public int layer { get => m_layer; set => m_layer = value; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(m_transform.root.gameObject.m_scene);
        public bool isStatic { get; set; }

        public bool CompareTag(string t) => tag == t;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: case PrimitiveType.Quad: go.AddComponent<MeshCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        // ---- components ----

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_transform;
            if (componentType == typeof(RectTransform))
            {
                if (m_transform is RectTransform rt) return rt;
                var nt = new RectTransform();
                nt.ReplaceTransform(m_transform);
                m_components[m_components.IndexOf(m_transform)] = nt;
                nt.m_gameObject = this;
                m_transform = nt;
                return nt;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy && !m_dormant) c.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            CollectInChildren(includeInactive, result);
            return result.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); CollectInChildren(includeInactive, results); }
        private void CollectInChildren<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !activeInHierarchy) return;
            result.AddRange(GetComponents<T>());
            foreach (var child in m_transform.m_children.ToList())
                child.gameObject.CollectInChildren(includeInactive, result);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            for (var t = m_transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) result.AddRange(t.gameObject.GetComponents<T>());
            return result.ToArray();
        }

        // ---- active state ----

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            bool after = activeInHierarchy;
            if (!before && after) Activate();
            else if (before && !after) Deactivate();
        }

        /// <summary>Wakes the hierarchy that just became active: Awake where it has not run, then OnEnable.</summary>
        internal void Activate()
        {
            if (!activeInHierarchy || m_dormant) return;
            foreach (var c in m_components.ToList())
                if (!c.m_destroyed) c.Wake();
            foreach (var child in m_transform.m_children.ToList())
                if (child.gameObject.m_activeSelf) child.gameObject.Activate();
        }

        internal void Deactivate()
        {
            foreach (var c in m_components.ToList())
                if (c is Behaviour b && !b.m_destroyed) b.Sleep();
            foreach (var child in m_transform.m_children.ToList())
                if (child.gameObject.m_activeSelf) child.gameObject.Deactivate();
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            bool wasActive = activeInHierarchy;
            foreach (var child in m_transform.m_children.ToList())
                child.gameObject.DestroyNow();
            foreach (var c in m_components.ToList())
                if (c is Behaviour b)
                {
                    if (wasActive) b.Sleep();
                    b.SendDestroy();
                }
            m_transform.DetachFromParent();
            foreach (var c in m_components) c.MarkDestroyed();
            MarkDestroyed();
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null);
        public void SendMessage(string methodName, object value)
        {
            foreach (var c in m_components.ToList())
                if (c is MonoBehaviour mb) mb.Call(methodName, value == null ? Array.Empty<object>() : new[] { value });
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string t) => m_gameObject.CompareTag(t);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => m_gameObject.SendMessage(methodName);

        /// <summary>Runs when the component's object becomes active (or it is added to an active one).</summary>
        internal virtual void Wake() { }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is Behaviour b)
            {
                if (m_gameObject.activeInHierarchy) b.Sleep();
                b.SendDestroy();
            }
            m_gameObject.m_components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [NonSerialized] internal bool m_awoken;
        [NonSerialized] internal bool m_onEnableCalled;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy || m_gameObject.m_dormant) return;
                if (value) { if (!m_awoken) Wake(); else Enable(); }
                else Sleep();
            }
        }
        public bool isActiveAndEnabled => !m_destroyed && m_Enabled && m_gameObject != null && m_gameObject.activeInHierarchy && m_awoken;

        internal override void Wake()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                OnAwake();
            }
            if (m_Enabled && !m_destroyed) Enable();
        }
        private void Enable()
        {
            if (m_onEnableCalled) return;
            m_onEnableCalled = true;
            OnEnabled();
        }
        internal void Sleep()
        {
            if (!m_onEnableCalled) return;
            m_onEnableCalled = false;
            OnDisabled();
        }
        internal void SendDestroy()
        {
            if (m_awoken) OnDestroyed();
        }

        internal virtual void OnAwake() { }
        internal virtual void OnEnabled() { }
        internal virtual void OnDisabled() { }
        internal virtual void OnDestroyed() { }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();
        [NonSerialized] private Vector3 m_localPosition;
        [NonSerialized] private Quaternion m_localRotation = Quaternion.identity;
        [NonSerialized] private Vector3 m_localScale = Vector3.one;
        public bool hasChanged { get; set; }

        internal virtual void CopyLocalFrom(Transform t)
        {
            m_localPosition = t.m_localPosition; m_localRotation = t.m_localRotation; m_localScale = t.m_localScale;
        }

        /// <summary>The stored local position; a RectTransform derives it from its anchors instead.</summary>
        internal virtual Vector3 LocalPos { get => m_localPosition; set => m_localPosition = value; }
        internal virtual void ReplaceTransform(Transform old)
        {
            CopyLocalFrom(old);
            m_parent = old.m_parent;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(old)] = this;
            foreach (var c in old.m_children) { c.m_parent = this; m_children.Add(c); }
            old.m_children.Clear();
            old.m_parent = null;
            old.MarkDestroyed();
        }

        /// <summary>Called after any change of this transform's placement, for it and its descendants.</summary>
        internal virtual void OnTransformChanged() { hasChanged = true; }
        private void Changed()
        {
            OnTransformChanged();
            foreach (var c in m_children) c.Changed();
        }

        public Vector3 localPosition { get => LocalPos; set { LocalPos = value; Changed(); } }
        public Quaternion localRotation { get => m_localRotation; set { m_localRotation = value.normalized; Changed(); } }
        public Vector3 localScale { get => m_localScale; set { m_localScale = value; Changed(); } }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(LocalPos, m_localRotation, m_localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => m_parent == null ? LocalPos : m_parent.localToWorldMatrix.MultiplyPoint3x4(LocalPos);
            set => localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { LocalPos = p; localRotation = r; }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void Translate(Vector3 t) => position += rotation * t;
        public void Rotate(Vector3 euler) => localRotation = m_localRotation * Quaternion.Euler(euler);
        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
        public void LookAt(Transform target) => LookAt(target.position);

        // ---- hierarchy ----

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            for (var a = p; a != null; a = a.m_parent) if (a == this) return;
            bool wasActive = gameObject.activeInHierarchy;
            int scene = root.gameObject.m_scene;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
            else gameObject.m_scene = scene;
            if (worldPositionStays)
            {
                m_localRotation = p == null ? wr : (Quaternion.Inverse(p.rotation) * wr).normalized;
                var ps = p == null ? Vector3.one : p.lossyScale;
                m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                OnParentChanged();
                LocalPos = p == null ? wp : p.worldToLocalMatrix.MultiplyPoint3x4(wp);
            }
            else OnParentChanged();
            Changed();
            bool isActive = gameObject.activeInHierarchy;
            if (!wasActive && isActive) gameObject.Activate();
            else if (wasActive && !isActive) gameObject.Deactivate();
        }
        private static float Div(float a, float b) => Mathf.Abs(b) < 1e-12f ? a : a / b;
        internal virtual void OnParentChanged() { }

        internal void DetachFromParent()
        {
            if (m_parent != null) { m_parent.m_children.Remove(this); m_parent = null; }
        }

        public int GetSiblingIndex() => m_parent == null ? gameObject.RootIndex() : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            var list = m_parent.m_children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
            m_parent.OnChildrenOrderChanged();
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        internal virtual void OnChildrenOrderChanged() { }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.m_parent) if (t == p) return true;
            return false;
        }

        public Transform Find(string path)
        {
            Transform cur = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in cur.m_children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        public void DetachChildren()
        {
            foreach (var c in m_children.ToList()) c.SetParent(null, true);
        }
    }

    internal static class GameObjectExtensions
    {
        internal static int RootIndex(this GameObject go)
            => Object.s_live.OfType<GameObject>().Where(g => g.transform.parent == null && g.m_scene == go.m_scene).ToList().IndexOf(go);
    }
}
