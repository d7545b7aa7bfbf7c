// Stand-in for UnityEngine's player loop (the engine can't be had here): lifecycle calls, frame loop, Destroy, Instantiate's cloning, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<(Object obj, float at)> s_destroy = new List<(Object, float)>();

        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            var mbs = Life.Running();
            foreach (var mb in mbs) if (!mb.m_started && Life.Runs(mb)) { mb.m_started = true; Life.Call(mb, Life.Start); }
            foreach (var mb in mbs) if (mb.m_started && Life.Runs(mb)) Life.Call(mb, Life.Update);
            Coroutine.Tick();
            foreach (var mb in mbs) if (mb.m_started && Life.Runs(mb)) Life.Call(mb, Life.LateUpdate);
            GUI.BeginFrame();
            // OnGUI runs once per step here. Unity calls it once per GUI event, which means at
            // least a layout pass and a repaint pass every frame.
            try { foreach (var mb in Life.Running()) if (mb.m_started && Life.Runs(mb)) Life.Call(mb, Life.OnGUI); }
            finally { GUI.EndFrame(); }
            FlushDestroy();
        }

        internal static void FlushDestroy()
        {
            var due = s_destroy.Where(d => d.at <= Time.time).ToList();
            s_destroy.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) Life.DestroyNow(d.obj);
        }
    }

    internal static class Life
    {
        /// <summary>
        /// FixedUpdate is not among these names, so a MonoBehaviour's FixedUpdate never runs in
        /// this stub. Unity calls it on its fixed physics timestep.
        /// </summary>
        internal const int Awake = 0, OnEnable = 1, Start = 2, Update = 3, LateUpdate = 4, OnGUI = 5, OnDisable = 6, OnDestroy = 7;
        static readonly string[] Names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnGUI", "OnDisable", "OnDestroy" };
        static readonly Dictionary<Type, MethodInfo[]> s_methods = new Dictionary<Type, MethodInfo[]>();
        static readonly List<MonoBehaviour> s_mbs = new List<MonoBehaviour>();

        static MethodInfo[] Methods(Type t)
        {
            if (s_methods.TryGetValue(t, out var m)) return m;
            m = new MethodInfo[Names.Length];
            for (int i = 0; i < Names.Length; i++)
                for (var b = t; b != null && b != typeof(MonoBehaviour) && b != typeof(ScriptableObject) && m[i] == null; b = b.BaseType)
                    m[i] = b.GetMethod(Names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_methods[t] = m;
        }

        internal static void Call(Object o, int which)
        {
            var mi = Methods(o.GetType())[which];
            if (mi == null) return;
            try
            {
                var r = mi.Invoke(o, null);
                if (r is IEnumerator e && o is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        internal static MonoBehaviour[] Running() { s_mbs.RemoveAll(m => m.m_destroyed); return s_mbs.ToArray(); }
        internal static bool Runs(MonoBehaviour mb) => !mb.m_destroyed && mb.m_awoken && mb.enabled && mb.m_go.activeInHierarchy;

        internal static void Wake(MonoBehaviour mb)
        {
            if (mb.m_destroyed) return;
            if (!mb.m_awoken) { mb.m_awoken = true; s_mbs.Add(mb); Call(mb, Awake); }
            if (!mb.m_destroyed && mb.enabled && !mb.m_enableSent && mb.m_go.activeInHierarchy) { mb.m_enableSent = true; Call(mb, OnEnable); }
        }

        static IEnumerable<GameObject> Tree(GameObject go)
        {
            yield return go;
            foreach (var c in go.transform.m_children.ToArray()) foreach (var g in Tree(c.m_go)) yield return g;
        }

        internal static void ActiveChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (now == was) return;
            foreach (var g in Tree(go))
            {
                if (now && !g.activeInHierarchy) continue;
                foreach (var mb in g.m_comps.OfType<MonoBehaviour>().ToArray())
                    if (now) Wake(mb);
                    else if (mb.m_enableSent) { mb.m_enableSent = false; Coroutine.StopAll(mb); Call(mb, OnDisable); }
                    else Coroutine.StopAll(mb);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                var tree = Tree(go).ToList();
                foreach (var g in tree) foreach (var c in g.m_comps.ToArray()) DestroyComponent(c);
                foreach (var g in tree) { g.m_destroyed = true; GameObject.s_all.Remove(g); }
                var t = go.transform; t.m_parent?.m_children.Remove(t); t.m_parent = null;
            }
            else if (obj is Transform tr) DestroyNow(tr.m_go);
            else if (obj is Component c) { DestroyComponent(c); c.m_go.m_comps.Remove(c); }
            else obj.m_destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Coroutine.StopAll(mb);
                if (mb.m_enableSent) { mb.m_enableSent = false; Call(mb, OnDisable); }
                if (mb.m_awoken) Call(mb, OnDestroy);
            }
            c.m_destroyed = true;
        }
    }

    internal static class Cloner
    {
        const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (original is GameObject || original is Component)
            {
                var srcGo = original as GameObject ?? ((Component)original).gameObject;
                var root = Make(srcGo, map);
                foreach (var kv in map.ToArray()) if (kv.Key is Component sc) CopyFields(sc, kv.Value, map, 0);
                root.name = srcGo.name + "(Clone)";
                var rt = root.transform;
                if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
                else if (worldStays || parent == null) { rt.position = srcGo.transform.position; rt.rotation = srcGo.transform.rotation; }
                if (parent != null)
                {
                    if (pos.HasValue || worldStays) rt.SetParent(parent, true);
                    else { rt.m_parent = parent; parent.m_children.Add(rt); }
                }
                if (root.activeInHierarchy) Life.ActiveChanged(root, false);
                return map[original];
            }
            var o = (Object)New(original.GetType()); o.Init();
            CopyFields(original, o, map, 0);
            o.name = original.name + "(Clone)";
            if (o is ScriptableObject) { Life.Call(o, Life.Awake); Life.Call(o, Life.OnEnable); }
            return o;
        }

        static GameObject Make(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, false) { layer = src.layer, tag = src.tag, m_active = src.m_active, hideFlags = src.hideFlags };
            map[src] = go;
            foreach (var c in src.m_comps)
            {
                if (c.m_destroyed) continue;
                var nc = c is Transform && c.GetType() == typeof(Transform) ? go.transform : go.Attach(c.GetType());
                map[c] = nc;
                if (c is Behaviour b) ((Behaviour)nc).enabled = b.enabled;
                if (c is Transform t) { var nt = (Transform)nc; nt.localPosition = t.localPosition; nt.localRotation = t.localRotation; nt.localScale = t.localScale; }
            }
            foreach (var ch in src.transform.m_children)
            {
                var cg = Make(ch.m_go, map);
                cg.transform.m_parent = go.transform; go.transform.m_children.Add(cg.transform);
            }
            return go;
        }

        static object New(Type t) => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        static bool Ser(Type t, bool top = true)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (top && t.IsArray) return Ser(t.GetElementType(), false);
            if (top && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Ser(t.GetGenericArguments()[0], false);
            if (t.IsValueType && t.Namespace == "UnityEngine") return true;
            return !t.IsAbstract && !t.IsGenericType && !t.IsArray && t.IsDefined(typeof(SerializableAttribute), false) && t.Namespace?.StartsWith("System") != true;
        }

        static readonly Type[] Bases = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(Transform), typeof(object), typeof(ValueType) };
        static FieldInfo[] Fields(Type t)
        {
            if (s_fields.TryGetValue(t, out var f)) return f;
            var l = new List<FieldInfo>();
            for (var b = t; b != null && Array.IndexOf(Bases, b) < 0; b = b.BaseType)
                foreach (var fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.IsNotSerialized && !fi.IsInitOnly && (fi.IsPublic || fi.IsDefined(typeof(SerializeField), false)) && Ser(fi.FieldType)) l.Add(fi);
            return s_fields[t] = l.ToArray();
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (var fi in Fields(src.GetType())) fi.SetValue(dst, Copy(fi.GetValue(src), map, depth));
        }

        static object Copy(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var c) ? c : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType && t.Namespace == "UnityEngine") return v;
            if (depth >= MaxDepth) return null;
            if (v is Array a)
            {
                var r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(Copy(a.GetValue(i), map, depth + 1), i);
                return r;
            }
            if (v is IList list)
            {
                var r = (IList)Activator.CreateInstance(t);
                foreach (var x in list) r.Add(Copy(x, map, depth + 1));
                return r;
            }
            var n = t.IsValueType ? v : New(t); CopyFields(v, n, map, depth + 1); return n;
        }
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> s_all = new List<Coroutine>();
        internal MonoBehaviour m_owner; internal IEnumerator m_routine; internal bool m_done;
        object m_wait; float m_until; int m_frame;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner, m_routine = routine };
            // Unity logs this inactive-object message as an error; this stub logs it only as a
            // warning.
            if (!owner.m_go.activeInHierarchy) { Debug.LogWarning($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!"); c.m_done = true; return c; }
            s_all.Add(c); c.Resume(); return c;
        }
        internal static void StopAll(MonoBehaviour mb) { foreach (var c in s_all) if (c.m_owner == (object)mb) c.m_done = true; }

        void Resume()
        {
            try
            {
                if (!m_routine.MoveNext()) { m_done = true; return; }
            }
            catch (Exception ex) { m_done = true; Debug.LogException(ex); return; }
            m_wait = m_routine.Current; m_frame = Time.frameCount;
            if (m_wait is WaitForSeconds w) m_until = Time.time + w.m_Seconds;
            else if (m_wait is IEnumerator e) m_wait = Start(m_owner, e);
        }

        /// <summary>
        /// Any yielded value other than WaitForSeconds, a Coroutine or an IEnumerator just waits
        /// until a later frame. So an end-of-frame or fixed-update wait, if yielded, resumes on the
        /// next step. In Unity, end-of-frame resumes in the same frame after rendering.
        /// </summary>
        bool Ready() => m_wait switch
        {
            WaitForSeconds _ => Time.time >= m_until,
            Coroutine c => c.m_done,
            _ => Time.frameCount > m_frame
        };

        internal static void Tick()
        {
            foreach (var c in s_all.ToArray())
                if (!c.m_done && c.m_owner && c.Ready()) c.Resume();
            s_all.RemoveAll(c => c.m_done || !c.m_owner);
        }
    }
}
