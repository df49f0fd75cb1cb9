/*
 * Stand-in of the Unity engine's object model: objects that compare equal to null once destroyed,
 * game objects with components and a transform tree, the message calls of MonoBehaviours (Awake,
 * OnEnable, Start, OnDisable, OnDestroy), Instantiate that clones a hierarchy and points its
 * internal references at the clones, and Destroy that takes effect at the end of the frame.
 * Resources finds every live object and loads the assets that the game registered by path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        internal static readonly List<Object> all = new List<Object>();
        internal int id;
        internal bool destroyed;
        internal string m_name = "";
        public HideFlags hideFlags;

        public Object() { Register(); }

        void Register()
        {
            id = Interlocked.Increment(ref nextId);
            lock (all) all.Add(this);
        }

        public string name
        {
            get { return this is Component c ? (c.go != null ? c.go.m_name : "") : m_name; }
            set { if (this is Component c) c.go.m_name = value; else m_name = value; }
        }

        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;

        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if ((object)a == null || (object)b == null) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // ---- destroying: queued, carried out at the end of the frame

        internal static readonly List<Object> doomed = new List<Object>();
        public static void Destroy(Object o) { if (Alive(o)) lock (doomed) doomed.Add(o); }

        internal static void EndOfFrame()
        {
            Object[] list;
            lock (doomed) { list = doomed.ToArray(); doomed.Clear(); }
            foreach (var o in list) if (Alive(o)) o.Kill();
        }

        internal virtual void Kill()
        {
            destroyed = true;
            lock (all) all.Remove(this);
        }

        public static void DontDestroyOnLoad(Object o) { }

        // ---- finding

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type t) =>
            Live(t).Where(o => o is Component c ? c.go.activeInHierarchy : o is GameObject g && g.activeInHierarchy).ToArray();

        internal static List<Object> Live(Type t)
        {
            lock (all) return all.Where(o => !o.destroyed && t.IsInstanceOfType(o)).ToList();
        }

        // ---- cloning

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static Object Instantiate(Object original)
        {
            if (original is Component comp)
            {
                var map = CloneTree(comp.go);
                return map[comp];
            }
            if (original is GameObject go) return CloneTree(go)[go];
            var copy = original.Copy();
            return copy;
        }

        Object Copy()
        {
            var c = (Object)MemberwiseClone();
            c.destroyed = false;
            c.Register();
            return c;
        }

        static Dictionary<Object, Object> CloneTree(GameObject root)
        {
            var map = new Dictionary<Object, Object>();
            var made = new List<GameObject>();
            GameObject CloneGo(GameObject src, Transform parent)
            {
                var g = new GameObject(src.m_name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes, false);
                g.selfActive = src.selfActive;
                g.layer = src.layer;
                map[src] = g;
                made.Add(g);
                var t = g.transform;
                t.CopyFrom(src.transform);
                map[src.transform] = t;
                if (parent != null) { t.m_parent = parent; parent.children.Add(t); }
                foreach (var sc in src.comps)
                {
                    if (sc is Transform) continue;
                    // MemberwiseClone copies every field shallowly, private and non-serialized
                    // ones included. Reference fields other than the Object arrays and List<>
                    // fields that Remap rebuilds stay shared with the original. Unity's
                    // Instantiate copies only serialized fields.
                    var cc = (Component)sc.Copy();
                    cc.go = g;
                    cc.ResetLife();
                    g.comps.Add(cc);
                    map[sc] = cc;
                }
                foreach (var ch in src.transform.children.ToArray()) CloneGo(ch.go, t);
                return g;
            }
            var top = CloneGo(root, null);
            top.m_name = root.m_name + "(Clone)";
            top.transform.position = root.transform.position;
            foreach (var g in made)
                foreach (var c in g.comps)
                    if (!(c is Transform)) { Remap(c, map); c.OnCloned(); }
            if (top.activeInHierarchy) top.Activate(true);
            return map;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                    else if (v is Array a && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        var na = (Array)a.Clone();
                        for (int i = 0; i < na.Length; i++)
                            if (na.GetValue(i) is Object e && map.TryGetValue(e, out var ne)) na.SetValue(ne, i);
                        f.SetValue(c, na);
                    }
                    else if (v is IList l && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var nl = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (var e in l) nl.Add(e is Object eo && map.TryGetValue(eo, out var ne) ? ne : e);
                        f.SetValue(c, nl);
                    }
                }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool selfActive = true;
        /// <summary>An asset (a registered prefab) is in no scene: it never wakes or updates.</summary>
        internal bool isAsset;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components) : this(name, components, true) { }

        internal GameObject(string name, Type[] components, bool addOthers)
        {
            m_name = name;
            bool rect = components.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            transform.go = this;
            comps.Add(transform);
            if (addOthers)
                foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public bool activeSelf => selfActive;
        public bool activeInHierarchy =>
            !destroyed && selfActive && !isAsset && (transform.m_parent == null || transform.m_parent.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool was = activeInHierarchy;
            selfActive = value;
            if (activeInHierarchy != was) Activate(!was);
        }

        /// <summary>Sends Awake/OnEnable or OnDisable through the subtree that changed state.</summary>
        internal void Activate(bool on)
        {
            if (on != activeInHierarchy) return;
            foreach (var c in comps.ToArray()) c.ActiveChanged(on);
            foreach (var ch in transform.children.ToArray())
                if (ch.go.selfActive) ch.go.Activate(on);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.go = this;
            comps.Add(c);
            if (activeInHierarchy) c.ActiveChanged(true);
            return c;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        internal override void Kill()
        {
            if (activeInHierarchy) foreach (var c in comps.ToArray()) c.ActiveChanged(false);
            foreach (var ch in transform.children.ToArray()) ch.go.Kill();
            var p = transform.m_parent;
            if (p != null) p.children.Remove(transform);
            foreach (var c in comps.ToArray()) c.KillSelf();
            base.Kill();
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;

        public T GetComponent<T>()
        {
            foreach (var c in go.comps) if (c is T t && !c.destroyed) return t;
            return default;
        }
        public T[] GetComponents<T>() => go.comps.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.m_parent)
            {
                // Inactive game objects are searched too. Unity's default returns only components
                // on active game objects.
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.go.activeInHierarchy && !t.go.isAsset) return;
                list.AddRange(t.GetComponents<T>());
                foreach (var ch in t.children) Walk(ch);
            }
            Walk(transform);
            return list.ToArray();
        }

        internal virtual void ResetLife() { }
        internal virtual void ActiveChanged(bool on) { }
        /// <summary>Called on a clone after its references point at the clone's hierarchy.</summary>
        internal virtual void OnCloned() { }

        internal void KillSelf()
        {
            if (this is Behaviour b)
            {
                lock (Engine.behaviours) Engine.behaviours.Remove(b);
                if (b.awoken) b.Message("OnDestroy");
            }
            base.Kill();
        }

        internal override void Kill()
        {
            if (go != null && go.activeInHierarchy) ActiveChanged(false);
            go?.comps.Remove(this);
            KillSelf();
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        internal bool awoken, started;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (go != null && go.activeInHierarchy && awoken) Message(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_enabled && go != null && go.activeInHierarchy;

        internal override void ResetLife() { awoken = started = false; }

        internal override void ActiveChanged(bool on)
        {
            if (on)
            {
                if (!awoken) { awoken = true; lock (Engine.behaviours) Engine.behaviours.Add(this); Message("Awake"); }
                if (m_enabled && go.activeInHierarchy) Message("OnEnable");
            }
            else if (awoken && m_enabled) Message("OnDisable");
        }

        internal bool Message(string name, params object[] args)
        {
            var m = Engine.Find(GetType(), name, args.Length);
            if (m == null) return false;
            try { m.Invoke(this, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos;
        Quaternion rot = Quaternion.identity;

        internal void CopyFrom(Transform t) { localPos = t.localPos; rot = t.rot; }

        /// <summary>Positions compose by translation only: a child moves with its parent.</summary>
        public Vector3 position
        {
            get => m_parent != null ? m_parent.position + localPos : localPos;
            set => localPos = m_parent != null ? value - m_parent.position : value;
        }
        /// <summary>
        /// Rotation is stored per transform and never combined with the parent's, so it does not
        /// change when the parent turns or the object is reparented. In Unity this property is the
        /// world rotation built from the parents.
        /// </summary>
        public Quaternion rotation { get => rot; set => rot = value; }

        public Transform parent { get => m_parent; set => SetParent(value, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            bool was = go.activeInHierarchy;
            Vector3 world = position;
            m_parent?.children.Remove(this);
            m_parent = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
            if (go.activeInHierarchy != was) go.Activate(!was);
        }

        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        /// <summary>
        /// Only a direct child whose name matches exactly is found. Unity's Find also accepts a
        /// slash-separated path to reach deeper descendants.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.go.m_name == n);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (m_parent == null) return;
            m_parent.children.Remove(this);
            m_parent.children.Insert(Math.Min(Math.Max(0, i), m_parent.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, pivot, anchoredPosition, sizeDelta;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>The game's part: makes an object loadable by path. A game object becomes an asset.</summary>
        public static void Add(string path, Object asset)
        {
            if (asset is GameObject g) { bool was = g.activeInHierarchy; g.isAsset = true; if (was) g.Activate(false); }
            assets[path] = asset;
        }

        public static Object Load(string path) => assets.TryGetValue(path, out var o) && o ? o : null;
        public static Object[] FindObjectsOfTypeAll(Type t) => Object.Live(t).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live(typeof(T)).Cast<T>().ToArray();

        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) throw new ArgumentException("no built-in resource " + path);
            // Any path gives a Font named after the file, made once and cached per path. Unity
            // offers only the built-in resources it ships.
            if (!builtin.TryGetValue(path, out var f)) builtin[path] = f = new Font { name = System.IO.Path.GetFileNameWithoutExtension(path), hideFlags = HideFlags.HideAndDontSave };
            return (T)f;
        }
    }
}
