// The Unity stand-in's engine: the live objects, the lifecycle messages (Awake, OnEnable, Start, Update, LateUpdate,
// OnGUI, OnDisable, OnDestroy), invokes, coroutines, delayed destruction and Instantiate. The host program calls Frame().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal sealed class Invocation
        {
            public readonly string Method;
            public float Next;
            public readonly float Repeat;
            public Invocation(string method, float next, float repeat) { Method = method; Next = next; Repeat = repeat; }
        }

        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<(Object obj, float at)> _pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly object _lock = new object();

        /// <summary>Actions queued from other threads, run at the start of the next frame on the main thread.</summary>
        private static readonly Queue<Action> _mainThread = new Queue<Action>();

        public static bool IsQuitting { get; private set; }

        public static void RunOnMainThread(Action a) { lock (_lock) _mainThread.Enqueue(a); }

        internal static void Register(GameObject go) => _objects.Add(go);

        internal static IEnumerable<Object> FindLive(Type type) =>
            _objects.ToList().Where(g => !g.m_destroyed && !g.m_isAsset && g.activeInHierarchy)
                .SelectMany(g => g.m_components.Where(c => !c.m_destroyed && (!(c is Behaviour b) || b.enabled)).Cast<Object>().Prepend(g))
                .Where(type.IsInstanceOfType);

        internal static IEnumerable<Object> FindAll(Type type) =>
            _objects.ToList().Where(g => !g.m_destroyed)
                .SelectMany(g => g.m_components.Where(c => !c.m_destroyed).Cast<Object>().Prepend(g))
                .Concat(Assets.Where(a => !a.m_destroyed))
                .Where(type.IsInstanceOfType).Distinct();

        /// <summary>Non-GameObject assets (sprites, materials, textures) so Resources.FindObjectsOfTypeAll sees them.</summary>
        internal static readonly List<Object> Assets = new List<Object>();

        internal static GameObject FindGameObject(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                var root = _objects.FirstOrDefault(g => !g.m_destroyed && !g.m_isAsset && g.activeInHierarchy && g.transform.parent == null && g.name == parts[0]);
                return root == null ? null : parts.Length == 1 ? root : root.transform.Find(parts[1])?.gameObject;
            }
            return _objects.FirstOrDefault(g => !g.m_destroyed && !g.m_isAsset && g.activeInHierarchy && g.name == name);
        }

        /// <summary>Marks a GameObject and its children as assets: kept, never awoken or updated (a prefab).</summary>
        public static void MarkAsset(GameObject go)
        {
            foreach (var t in go.transform.SelfAndDescendants(true)) t.gameObject.m_isAsset = true;
        }

        private static MethodInfo Method(Type type, string name)
        {
            lock (_methods)
            {
                if (_methods.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                _methods[(type, name)] = m;
                return m;
            }
        }

        internal static object Call(object target, string name)
        {
            var m = Method(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        internal static void SendMessage(GameObject go, string method, object value)
        {
            foreach (var c in go.m_components.ToList())
            {
                var m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                try { m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        private static bool Live(GameObject go) => !go.m_destroyed && !go.m_isAsset && go.activeInHierarchy;

        private static void Wake(MonoBehaviour mb)
        {
            if (mb.m_awoken || mb.m_destroyed) return;
            mb.m_awoken = true;
            Call(mb, "Awake");
        }

        private static void Enable(MonoBehaviour mb)
        {
            if (mb.m_destroyed || !Live(mb.gameObject)) return;
            Wake(mb);
            if (mb.m_enabled && !mb.m_destroyed && Live(mb.gameObject)) Call(mb, "OnEnable");
        }

        private static IEnumerable<GameObject> ActiveBranch(GameObject go)
        {
            yield return go;
            foreach (var c in go.transform.m_children.ToList())
                if (c.gameObject.m_activeSelf)
                    foreach (var d in ActiveBranch(c.gameObject)) yield return d;
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb && Live(c.gameObject)) Enable(mb);
        }

        internal static void ActiveChanged(GameObject go, bool before)
        {
            if (go.m_destroyed || go.m_isAsset) return;
            bool after = go.activeInHierarchy;
            if (before == after) return;
            foreach (var g in ActiveBranch(go).ToList())
            {
                foreach (var mb in g.m_components.OfType<MonoBehaviour>().ToList())
                {
                    if (after) Enable(mb);
                    else if (mb.m_enabled && mb.m_awoken)
                    {
                        mb.StopAllCoroutines();
                        Call(mb, "OnDisable");
                    }
                }
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !Live(b.gameObject)) return;
            if (b.m_enabled) Enable(mb);
            else Call(mb, "OnDisable");
        }

        internal static void DestroyLater(Object obj, float at) => _pendingDestroy.Add((obj, at));

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var t in go.transform.SelfAndDescendants(true).Reverse().ToList())
                {
                    var g = t.gameObject;
                    bool live = Live(g);
                    foreach (var mb in g.m_components.OfType<MonoBehaviour>().ToList())
                    {
                        if (live && mb.m_enabled) Call(mb, "OnDisable");
                        if (mb.m_awoken) Call(mb, "OnDestroy");
                    }
                    foreach (var c in g.m_components) c.m_destroyed = true;
                    g.m_destroyed = true;
                }
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.transform.m_parent = null;
                _objects.RemoveAll(o => o.m_destroyed);
            }
            else if (obj is Component c)
            {
                // Destroying a Transform is silently ignored in this stub; Unity also refuses to
                // destroy it, but logs an error.
                if (c is Transform) return;
                if (c is MonoBehaviour mb)
                {
                    if (mb.m_enabled && Live(mb.gameObject)) Call(mb, "OnDisable");
                    if (mb.m_awoken) Call(mb, "OnDestroy");
                }
                c.m_destroyed = true;
                c.gameObject?.m_components.Remove(c);
            }
            else obj.m_destroyed = true;
        }

        private static IEnumerable<MonoBehaviour> Behaviours() =>
            _objects.ToList().Where(Live).SelectMany(g => g.m_components.OfType<MonoBehaviour>().ToList());

        /// <summary>Runs one frame: main-thread queue, Start, Update, invokes, coroutines, LateUpdate, OnGUI, delayed destroys.</summary>
        public static void Frame()
        {
            Time.BeginFrame();
            while (true)
            {
                Action a;
                lock (_lock) { if (_mainThread.Count == 0) break; a = _mainThread.Dequeue(); }
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }

            foreach (var mb in Behaviours().ToList())
            {
                if (mb.m_destroyed || !mb.m_enabled || !Live(mb.gameObject)) continue;
                if (!mb.m_started)
                {
                    mb.m_started = true;
                    // Start is invoked like any other message, so a Start written as an
                    // IEnumerator method returns an enumerator that is dropped and its body never
                    // runs; Unity instead runs such a Start as a coroutine.
                    Call(mb, "Start");
                }
            }
            // Frame never calls FixedUpdate, unlike Unity, which runs it on a fixed timestep
            // before Update.
            foreach (var mb in Behaviours().ToList())
                if (!mb.m_destroyed && mb.m_enabled && mb.m_started && Live(mb.gameObject)) Call(mb, "Update");

            RunInvokes();
            RunCoroutines();

            foreach (var mb in Behaviours().ToList())
                if (!mb.m_destroyed && mb.m_enabled && mb.m_started && Live(mb.gameObject)) Call(mb, "LateUpdate");
            // OnGUI is called once per frame here, unlike Unity, which calls it at least twice per
            // frame (layout and repaint events) and again for input events.
            foreach (var mb in Behaviours().ToList())
                if (!mb.m_destroyed && mb.m_enabled && mb.m_started && Live(mb.gameObject)) Call(mb, "OnGUI");

            float now = Time.time;
            foreach (var p in _pendingDestroy.Where(p => p.at <= now).ToList())
            {
                _pendingDestroy.Remove(p);
                DestroyNow(p.obj);
            }
        }

        private static void RunInvokes()
        {
            foreach (var g in _objects.ToList())
            {
                if (g.m_destroyed || g.m_isAsset) continue;
                foreach (var mb in g.m_components.OfType<MonoBehaviour>().ToList())
                {
                    foreach (var inv in mb.m_invokes.ToList())
                    {
                        if (mb.m_destroyed || inv.Next > Time.time || !Live(g)) continue;
                        if (inv.Repeat > 0f) inv.Next += inv.Repeat;
                        else mb.m_invokes.Remove(inv);
                        Call(mb, inv.Method);
                    }
                }
            }
        }

        private static void RunCoroutines()
        {
            foreach (var mb in Behaviours().ToList())
                foreach (var c in mb.m_coroutines.ToList())
                    if (!c.m_done) StepCoroutine(c);
        }

        private static bool Waiting(object w)
        {
            switch (w)
            {
                case null: return false;
                case float until: return Time.time < until;
                case Coroutine co: return !co.m_done;
                case CustomYieldInstruction cy: return cy.keepWaiting;
                default: return false;
            }
        }

        internal static void StepCoroutine(Coroutine c)
        {
            if (Waiting(c.m_waitFor)) return;
            c.m_waitFor = null;
            while (c.m_stack.Count > 0)
            {
                var top = c.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                    c.m_stack.Clear();
                }
                if (!more)
                {
                    if (c.m_stack.Count > 0) c.m_stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w: c.m_waitFor = Time.time + w.m_seconds; return;
                    // WaitForSecondsRealtime counts on the same Time.time clock as WaitForSeconds
                    // here, unlike Unity, where it counts unscaled real time.
                    case WaitForSecondsRealtime w: c.m_waitFor = Time.time + w.m_seconds; return;
                    case Coroutine co: c.m_waitFor = co; return;
                    case CustomYieldInstruction cy: c.m_waitFor = cy; return;
                    case IEnumerator nested: c.m_stack.Push(nested); continue;
                    // Any other yielded value resumes at the next frame's coroutine pass. That
                    // includes WaitForEndOfFrame and WaitForFixedUpdate, unlike Unity, which
                    // resumes them at the end of the current frame or after the physics step.
                    default: return;
                }
            }
            c.m_done = true;
            c.m_owner.m_coroutines.Remove(c);
        }

        /// <summary>Destroys every live object (the game shutting down), after OnApplicationQuit.</summary>
        public static void Quit()
        {
            IsQuitting = true;
            foreach (var mb in Behaviours().ToList()) Call(mb, "OnApplicationQuit");
            foreach (var g in _objects.ToList().Where(g => g.transform.parent == null && !g.m_destroyed && !g.m_isAsset))
                DestroyNow(g);
        }

        /// <summary>Forgets every object (a fresh world for the next test in the same process).</summary>
        public static void Reset()
        {
            Quit();
            _objects.Clear();
            _pendingDestroy.Clear();
            lock (_lock) _mainThread.Clear();
            IsQuitting = false;
        }

        // ---- Instantiate: a deep copy of the hierarchy with its components' fields; references inside it are remapped.

        internal static Object Instantiate(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (srcRoot == null)
            {
                var copy = (Object)CloneShallow(original);
                copy.name = original.name;
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var created = new List<GameObject>();
            GameObject dstRoot = CloneTree(srcRoot, null, map, created);
            dstRoot.name = srcRoot.name + "(Clone)";
            foreach (var go in created)
                foreach (var comp in go.m_components)
                    RemapFields(comp, map);

            var t = dstRoot.transform;
            if (parent != null)
            {
                t.m_parent = parent;
                parent.m_children.Add(t);
            }
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;

            foreach (var go in created)
            {
                go.m_isAsset = false;
                go.m_destroyed = false;
            }
            if (dstRoot.activeInHierarchy)
                foreach (var tr in dstRoot.transform.SelfAndDescendants(false).ToList())
                    foreach (var mb in tr.gameObject.m_components.OfType<MonoBehaviour>().ToList())
                        Enable(mb);
            return original is GameObject ? dstRoot : (Object)map[original];
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<object, object> map, List<GameObject> created)
        {
            var dst = (GameObject)CloneShallowGameObject(src);
            map[src] = dst;
            created.Add(dst);
            _objects.Add(dst);
            foreach (var comp in src.m_components)
            {
                if (comp.m_destroyed) continue;
                Component cc;
                if (comp is Transform st)
                {
                    cc = (Component)Activator.CreateInstance(st.GetType(), true);
                    CopyFields(st, cc, typeof(Component));
                    var nt = (Transform)cc;
                    // The copy gets its own child list; the template keeps its children.
                    nt.m_children = new List<Transform>();
                    nt.m_parent = parent;
                    parent?.m_children.Add(nt);
                }
                else
                {
                    // The memberwise clone copies every field, private and unserialized ones
                    // included, and Remap then walks them all. Unity's Instantiate copies only
                    // serialized fields and leaves the others at their initial values.
                    cc = (Component)CloneShallow(comp);
                    if (cc is MonoBehaviour mb) mb.m_awoken = mb.m_started = false;
                }
                cc.m_gameObject = dst;
                cc.m_destroyed = false;
                dst.m_components.Add(cc);
                map[comp] = cc;
            }
            foreach (var child in src.transform.m_children.ToList())
                CloneTree(child.gameObject, dst.transform, map, created);
            return dst;
        }

        private static object CloneShallowGameObject(GameObject src)
        {
            var dst = new GameObject(src.name, Array.Empty<Type>());
            _objects.Remove(dst);
            dst.m_components.Clear();
            dst.m_activeSelf = src.m_activeSelf;
            dst.layer = src.layer;
            dst.tag = src.tag;
            return dst;
        }

        private static readonly MethodInfo _memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object CloneShallow(object o)
        {
            var copy = (Object)_memberwiseClone.Invoke(o, null);
            // The stand-in's own fields carry identity: the copy gets its own id, invokes and coroutines.
            copy.m_id = Object.NewId();
            if (copy is MonoBehaviour mb)
            {
                mb.m_invokes = new List<Invocation>();
                mb.m_coroutines = new List<Coroutine>();
            }
            return copy;
        }

        private static void CopyFields(object src, object dst, Type stopAt)
        {
            for (var t = src.GetType(); t != null && t != stopAt; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(dst, f.GetValue(src));
        }

        private static IEnumerable<FieldInfo> UserFields(Type type)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly || f.FieldType.IsClass) yield return f;
        }

        private static void RemapFields(object comp, Dictionary<object, object> map)
        {
            if (comp is Transform) return;
            foreach (var f in UserFields(comp.GetType()))
            {
                var v = f.GetValue(comp);
                var nv = Remap(v, map, 0);
                if (!ReferenceEquals(v, nv)) f.SetValue(comp, nv);
            }
        }

        /// <summary>Unity serialization semantics: references into the copied hierarchy point at the copies; serializable
        /// plain classes, lists and arrays are copied; other references are shared.</summary>
        private static object Remap(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null || depth > 8) return v;
            if (map.TryGetValue(v, out var mapped)) return mapped;
            var type = v.GetType();
            if (v is Object || type.IsPrimitive || v is string || type.IsEnum || v is Delegate) return v;
            if (v is Array arr)
            {
                var copy = (Array)arr.Clone();
                map[v] = copy;
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(arr.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[v] = list;
                foreach (var item in (IList)v) list.Add(Remap(item, map, depth + 1));
                return list;
            }
            if (type.IsValueType || !type.IsSerializable || type.Namespace?.StartsWith("System") == true) return v;
            var clone = _memberwiseClone.Invoke(v, null);
            map[v] = clone;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var fv = f.GetValue(clone);
                    var nv = Remap(fv, map, depth + 1);
                    if (!ReferenceEquals(fv, nv)) f.SetValue(clone, nv);
                }
            return clone;
        }
    }
}
