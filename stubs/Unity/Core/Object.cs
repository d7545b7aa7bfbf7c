// Stand-in for UnityEngine's object model (the engine can't be had here): Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the Unity object model in plain memory: each object takes an id from a shared
    /// counter and is tracked weakly, GameObjects sit in a global list that holds their components,
    /// and lookups and Find walk those lists while skipping destroyed entries. Destroy only queues
    /// a live object with its due time for the engine loop, while DestroyImmediate and the
    /// lifecycle calls go through Life, and Instantiate goes through Cloner.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int s_nextId;
        internal static readonly ConditionalWeakTable<Object, object> s_live = new ConditionalWeakTable<Object, object>();
        internal int m_id;
        internal bool m_destroyed;
        string _name;
        public Object() { Init(); }
        internal void Init() { if (m_id == 0) { m_id = --s_nextId; s_live.Add(this, null); } }
        public virtual string name { get => _name ?? ""; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        static bool Dead(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && Dead(this);
        public override int GetHashCode() => m_id;

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) EngineLoop.s_destroy.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => Life.DestroyNow(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so any object is destroyed at once; Unity
        /// refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Life.DestroyNow(obj);
        /// <summary>
        /// This stub moves the root GameObject of any object it is given; Unity applies
        /// DontDestroyOnLoad only to root GameObjects or their components and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { var go = target as GameObject ?? (target as Component)?.gameObject; if (go) go.transform.root.gameObject.m_scene = "DontDestroyOnLoad"; }

        internal static IEnumerable<T> AllLive<T>() where T : class { foreach (var kv in s_live) if (kv.Key is T t && !kv.Key.m_destroyed) yield return t; }
        static T[] Find<T>(bool inactive) where T : Object
        {
            var r = new List<T>();
            foreach (var go in GameObject.s_all.ToArray())
                if (inactive || go.activeInHierarchy) foreach (var c in go.m_comps) if (c is T t && !c.m_destroyed) r.Add(t);
            if (!typeof(Component).IsAssignableFrom(typeof(T)) && !typeof(T).IsAssignableFrom(typeof(Component)))
                r.AddRange(AllLive<T>().Where(o => !(o is GameObject go) || inactive || go.activeInHierarchy).OrderBy(o => -o.m_id));
            return r.Distinct().ToArray();
        }
        /// <summary>
        /// sortMode is ignored here and in the next overload, so InstanceID gives no sorting,
        /// unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Find<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false);
        public static T FindObjectOfType<T>() where T : Object => Find<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => Find<T>(false).FirstOrDefault();
        internal static T[] FindAll<T>() where T : Object => Find<T>(true);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) { var so = (ScriptableObject)Activator.CreateInstance(type, true); so.name = ""; Life.Call(so, Life.Awake); Life.Call(so, Life.OnEnable); return so; }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        public GameObject gameObject => m_go;
        public Transform transform => m_go?.transform;
        public override string name { get => m_go?.name; set { if (m_go != null) m_go.name = value; } }
        public string tag { get => m_go.tag; set => m_go.tag = value; }
        /// <summary>
        /// Any string is compared in this stub; Unity reports an error when the tag is not defined.
        /// </summary>
        public bool CompareTag(string tag) => m_go.tag == tag;
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public Component GetComponent(Type type) => m_go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_go.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public Component[] GetComponents(Type type) => m_go.GetComponents(type);
        public void GetComponents<T>(List<T> results) => m_go.GetComponents(results);
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_go.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && m_go != null && m_go.activeInHierarchy && mb.m_awoken && !m_destroyed)
                {
                    if (value && !mb.m_enableSent) { mb.m_enableSent = true; Life.Call(mb, Life.OnEnable); }
                    else if (!value && mb.m_enableSent) { mb.m_enableSent = false; Life.Call(mb, Life.OnDisable); }
                }
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_go != null && m_go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started, m_enableSent;
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Coroutine.s_all) if (c.m_routine == routine) c.m_done = true; }
        public void StopAllCoroutines() { foreach (var c in Coroutine.s_all) if (c.m_owner == this) c.m_done = true; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class DisallowMultipleComponent : Attribute { }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_comps = new List<Component>();
        internal Transform m_tr;
        internal bool m_active = true;
        internal string m_scene = "main";
        public int layer;
        /// <summary>
        /// Any string can be stored as a tag in this stub; Unity throws when the tag is not
        /// defined.
        /// </summary>
        public string tag = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (var t in components) AddComponent(t); }
        internal GameObject(string name, bool awake)
        {
            this.name = name; s_all.Add(this);
            m_tr = new Transform { m_go = this }; m_comps.Add(m_tr);
        }
        public Transform transform => m_tr;
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && !m_destroyed && (m_tr.m_parent == null || m_tr.m_parent.m_go.activeInHierarchy);
        public Scene scene => new Scene { name = m_tr.root.gameObject.m_scene };
        public bool CompareTag(string tag) => this.tag == tag;
        public void SetActive(bool value)
        {
            if (m_active == value || m_destroyed) return;
            bool was = activeInHierarchy; m_active = value;
            Life.ActiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// DisallowMultipleComponent is not checked in this stub, so a second instance of such a
        /// type is added; Unity refuses it.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { rc.m_Type0, rc.m_Type1 }) if (t != null && GetComponent(t) == null) AddComponent(t);
            var c = Attach(componentType);
            if (c is MonoBehaviour mb && activeInHierarchy) Life.Wake(mb);
            return c;
        }
        internal Component Attach(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.m_go = this;
            if (c is Transform tr)
            {
                var old = m_tr; tr.CopyFrom(old); m_comps[m_comps.IndexOf(old)] = tr; m_tr = tr; old.m_destroyed = true;
                return tr;
            }
            m_comps.Add(c);
            return c;
        }

        static bool Live(Component c) => !c.m_destroyed;
        public Component GetComponent(Type type) { foreach (var c in m_comps) if (type.IsInstanceOfType(c) && Live(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in m_comps) if (c.GetType().Name == type && Live(c)) return c; return null; }
        public T GetComponent<T>() { foreach (var c in m_comps) if (c is T t && Live(c)) return t; return default; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_comps.Where(Live).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_comps.Where(c => Live(c) && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Down<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Down<T>(includeInactive).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Up<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive) => Up<T>(includeInactive).ToArray();
        IEnumerable<T> Down<T>(bool inactive)
        {
            if (!inactive && !activeInHierarchy) yield break;
            foreach (var c in m_comps.ToArray()) if (c is T t && Live(c)) yield return t;
            foreach (var ch in m_tr.m_children.ToArray()) foreach (var t in ch.m_go.Down<T>(inactive)) yield return t;
        }
        IEnumerable<T> Up<T>(bool inactive)
        {
            for (var tr = m_tr; tr != null; tr = tr.m_parent)
                if (inactive || tr.m_go.activeInHierarchy) foreach (var c in tr.m_go.m_comps) if (c is T t && Live(c)) yield return t;
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/')) { foreach (var go in s_all) if (go.activeInHierarchy && go.m_tr.m_parent == null) { var t = go.m_tr.Find(name.TrimStart('/')); if (t && t.gameObject.activeInHierarchy) return t.gameObject; } return null; }
            return s_all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(type.ToString()); go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; set; } }
}
