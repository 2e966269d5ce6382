/*
 * Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
 * Behaviour, MonoBehaviour, Transform, ScriptableObject, Resources, SceneManager). No engine is
 * rebuilt: objects live in one process-wide list, a destroyed object compares equal to null as in
 * Unity, AddComponent runs Awake, Instantiate copies a GameObject with its children and
 * components (references inside the copy are pointed at the copy), and the Find calls search the
 * live list. Frames are run by UnityEngine.PlayerLoop (see Loop.cs).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextId = 1;
        private int _id;
        internal bool Destroyed;
        public string name { get; set; } = "";

        public Object() { _id = _nextId++; Live.Add(this); }

        public int GetInstanceID() => _id;
        /// <summary>
        /// Only the short type name is used here, unlike Unity, whose text names the type with its
        /// namespace, as in "Player (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object o) => o is Object other ? ReferenceEquals(this, other) : o == null && !Alive(this);
        public override int GetHashCode() => _id;

        internal static bool Alive(Object o) => (object)o != null && !o.Destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destroy takes effect at once here, running OnDestroy and removing the object from the
        /// live list within the call, unlike Unity, which destroys at the end of the current frame;
        /// a Transform passed here is also removed from its GameObject, where Unity refuses with an
        /// error.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!Alive(o)) return;
            if (o is GameObject go) { go.DestroyTree(); return; }
            if (o is Component c) c.gameObject.RemoveComponent(c);
            o.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            if (Destroyed) return;
            if (this is MonoBehaviour mb && mb.Awoken) PlayerLoop.Call(mb, "OnDestroy");
            Destroyed = true;
            Live.Remove(this);
        }

        internal Object CloneRaw() { var o = (Object)MemberwiseClone(); o._id = _nextId++; o.Destroyed = false; Live.Add(o); return o; }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(original, position, rotation);

        /// <summary>
        /// Only Awake runs on the active copies here, unlike Unity's Instantiate, which also calls
        /// OnEnable before returning.
        /// </summary>
        private static Object Copy(Object original, Vector3? pos, Quaternion? rot)
        {
            GameObject src = original is Component c ? c.gameObject : original as GameObject;
            if (src == null) { var so = original.CloneRaw(); so.name = original.name + "(Clone)"; return so; }
            var map = new Dictionary<Object, Object>();
            var copy = src.CloneTree(null, map);
            copy.name = src.name + "(Clone)";
            copy.SetSceneTree(SceneManager.GetActiveScene());
            copy.transform.SetParent(null, true);
            if (pos.HasValue) copy.transform.position = pos.Value;
            if (rot.HasValue) copy.transform.rotation = rot.Value;
            foreach (var o in map.Values) if (o is Component comp) RemapFields(comp, map);
            foreach (var o in map.Values.ToList()) if (o is MonoBehaviour mb && mb.gameObject.activeInHierarchy) mb.RunAwake();
            return original is Component oc ? map[oc] : copy;
        }

        /// <summary>
        /// Only direct Object fields and generic lists are pointed at the copy; arrays of
        /// references still point at the original's objects, unlike Unity, which remaps serialized
        /// arrays too.
        /// </summary>
        private static void RemapFields(Component comp, Dictionary<Object, Object> map)
        {
            for (var t = comp.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(comp);
                    if (v is Object ov && map.TryGetValue(ov, out var nv)) f.SetValue(comp, nv);
                    else if (v is System.Collections.IList list && !(v is Array) && f.FieldType.IsGenericType)
                    {
                        var nl = (System.Collections.IList)Activator.CreateInstance(f.FieldType);
                        foreach (var e in list) nl.Add(e is Object eo && map.TryGetValue(eo, out var ne) ? ne : e);
                        f.SetValue(comp, nl);
                    }
                }
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type t) => FindObjectsOfType(t).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type t) => Live.Where(o => t.IsInstanceOfType(o) && InScene(o)).ToArray();

        private static bool InScene(Object o) => o is Component c ? c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid()
            : o is GameObject g && g.activeInHierarchy && g.scene.IsValid();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        internal Scene SceneOf;
        private bool _active = true;
        /// <summary>
        /// Any tag text is accepted in this stub, unlike Unity, which throws when a tag the project
        /// does not define is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            SceneOf = SceneManager.GetActiveScene();
            var t = new Transform();
            t.AttachTo(this);
            _components.Add(t);
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)_components[0];
        public Scene scene => SceneOf;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy)
                foreach (var mb in GetComponentsInChildren<MonoBehaviour>(true)) if (!mb.Awoken && mb.gameObject.activeInHierarchy) mb.RunAwake();
        }
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.AttachTo(this);
            _components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.RunAwake();
            return c;
        }
        internal void RemoveComponent(Component c) => _components.Remove(c);

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => _components.FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type t) => Tree(false).Select(g => g.GetComponent(t)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g._components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        private IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in transform.Children.ToList())
                foreach (var g in ch.gameObject.Tree(includeInactive)) yield return g;
        }

        internal void DestroyTree()
        {
            foreach (var ch in transform.Children.ToList()) ch.gameObject.DestroyTree();
            foreach (var c in _components.ToList()) c.MarkDestroyed();
            if (transform.parent != null) transform.parent.Children.Remove(transform);
            MarkDestroyed();
        }

        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(name) { tag = tag, _active = _active };
            map[this] = g;
            var t = g.transform;
            t.localPosition = transform.localPosition; t.localRotation = transform.localRotation; t.localScale = transform.localScale;
            if (parent != null) t.SetParent(parent, false);
            map[transform] = t;
            foreach (var c in _components.Skip(1))
            {
                var cc = (Component)c.CloneRaw();
                cc.AttachTo(g);
                if (cc is MonoBehaviour mb) mb.ResetLifecycle();
                g._components.Add(cc);
                map[c] = cc;
            }
            foreach (var ch in transform.Children.ToList()) ch.gameObject.CloneTree(t, map);
            return g;
        }

        internal void SetSceneTree(Scene s)
        {
            SceneOf = s;
            foreach (var ch in transform.Children) ch.gameObject.SetSceneTree(s);
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        /// <summary>
        /// The name is copied from the GameObject once, so renaming the GameObject later does not
        /// reach it, unlike Unity, where a component's name is its GameObject's name.
        /// </summary>
        internal void AttachTo(GameObject g) { _gameObject = g; name = g.name; }
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public bool CompareTag(string t) => _gameObject.CompareTag(t);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => _gameObject.GetComponent(t);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public Component GetComponentInChildren(Type t) => _gameObject.GetComponentInChildren(t);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;
        internal readonly List<(string method, float at)> Pending = new List<(string, float)>();

        internal void RunAwake() { if (Awoken) return; Awoken = true; PlayerLoop.Call(this, "Awake"); }
        internal void ResetLifecycle() { Awoken = false; Started = false; }

        public void Invoke(string methodName, float time) => Pending.Add((methodName, Time.time + time));
        public void CancelInvoke() => Pending.Clear();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public Transform GetChild(int i) => Children[i];

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.localScale, localPosition);
            // The setter ignores the parent's scale and the getter applies only the direct
            // parent's localScale, so under a scaled parent a position does not round-trip as it
            // does in Unity.
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type t) => Object.Live.Where(t.IsInstanceOfType).ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public bool IsValid() => handle != 0;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static Scene _active = new Scene { handle = 1, name = "Sandbox" };
        private static int _next = 2;

        /// <summary>Raised by LoadScene; the stand-in reloads nothing else, the event lets the host and tests count loads.</summary>
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;
        public static Scene CreateScene(string sceneName) => new Scene { handle = _next++, name = sceneName };
        public static bool SetActiveScene(Scene s) { _active = s; return true; }
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        /// <summary>Moving to an invalid scene (default(Scene)) leaves the object scene-less, like a prefab asset.</summary>
        public static void MoveGameObjectToScene(GameObject go, Scene s) => go.SetSceneTree(s);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 a, T1 b);
}
