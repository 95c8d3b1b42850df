// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour),
// plain, so the plug-in builds and runs here. One scene: every live GameObject is in GameObject.All.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        internal void Renew() { id = ++nextId; destroyed = false; if (this is Component c) c.awoken = false; if (this is MonoBehaviour m) m.started = false; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) =>
            a ? b ? ReferenceEquals(a, b) : false : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        /// <summary>
        /// Unity destroys the object at the end of the frame, or after t seconds. Here it is gone
        /// at once, and t is ignored.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }

        /// <summary>
        /// Unity moves the object to a scene that survives scene loads. With only one scene here,
        /// this does nothing.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null);
        /// <summary>
        /// worldPositionStays is ignored here. The clone is always parented keeping its local
        /// position, rotation and scale, which Unity does only when the flag is false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)CloneObject(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CloneObject(original, null, position, rotation);

        private static Object CloneObject(Object original, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            if (original is GameObject go) return go.Clone(parent, position, rotation);
            if (original is Component c)
            {
                var copy = c.gameObject.Clone(parent, position, rotation);
                int index = c.gameObject.components.IndexOf(c);
                return copy.components[index];
            }
            // This shallow copy keeps the original's private id. Unlike a Unity clone, it
            // therefore shares GetInstanceID and GetHashCode with the original.
            var o = (Object)original.MemberwiseClone();
            return o;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner ? owner.name : base.name; set { if (owner) owner.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => owner.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public bool CompareTag(string value) => owner.tag == value;
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject && gameObject.activeInHierarchy) Lifecycle.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => isEnabled && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Lifecycle.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => Lifecycle.Stop(routine);
        public void StopAllCoroutines() => Lifecycle.StopAll(this);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        /// <summary>A prefab asset: outside the scene, never awake, cloned by Instantiate.</summary>
        internal bool asset;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            var t = new Transform();
            t.owner = this;
            components.Add(t);
            All.Add(this);
            foreach (var type in types) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && !asset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(!transform.root.gameObject.asset);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Lifecycle.ActiveChanged(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            if (c is Transform t)
            {
                // A RectTransform takes the place of the plain Transform, as in Unity.
                transform.MoveTo(t);
                components[0] = t;
                return t;
            }
            components.Add(c);
            if (activeInHierarchy) Lifecycle.Awake(c);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c.destroyed) return;
            if (activeInHierarchy && (!(c is Behaviour b) || b.enabled)) Lifecycle.Call(c, "OnDisable");
            Lifecycle.Call(c, "OnDestroy");
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray())
                if (!(c is Transform)) RemoveComponent(c);
            destroyed = true;
            transform.destroyed = true;
            transform.SetParent(null);
            All.Remove(this);
        }

        internal GameObject Clone(Transform parent, Vector3? position = null, Quaternion? rotation = null, Dictionary<Object, Object> clones = null)
        {
            bool top = clones == null;
            clones ??= new Dictionary<Object, Object>();
            // Unity names the top clone with a "(Clone)" suffix. Here every copy keeps the
            // original's name unchanged.
            var copy = new GameObject(name) { layer = layer, tag = tag };
            clones[this] = copy;
            copy.active = false;
            var t = (Transform)transform.CloneComponent();
            t.Detach();
            t.owner = copy;
            copy.components[0] = t;
            clones[transform] = t;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var c in components.Skip(1))
            {
                var cc = (Component)c.CloneComponent();
                cc.owner = copy;
                copy.components.Add(cc);
                clones[c] = cc;
            }
            foreach (var child in transform.children.ToArray()) child.gameObject.Clone(copy.transform, null, null, clones);
            if (top) PointAtClones(clones);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            if (active) copy.SetActive(true);
            return copy;
        }

        /// <summary>As Unity's Instantiate: a cloned component's fields that named an object of the cloned hierarchy name its clone.</summary>
        private static void PointAtClones(Dictionary<Object, Object> clones)
        {
            foreach (var copy in clones.Values.OfType<Component>())
                for (var type = copy.GetType(); type != typeof(Component) && type != typeof(Transform); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(copy) is Object target && clones.TryGetValue(target, out var clone))
                            field.SetValue(copy, clone);
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T);
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, result, includeInactive);
            return result.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, result, includeInactive);
        }
        private static void Collect<T>(GameObject go, List<T> result, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, result, includeInactive);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found && found != null) return found;
            return default;
        }

        public static GameObject Find(string name) => All.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal System.Collections.IEnumerator Routine;
        internal float WaitUntil;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    internal static class ComponentCloning
    {
        internal static object CloneComponent(this Component c)
        {
            var copy = (Component)typeof(object)
                .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, null);
            copy.Renew();
            return copy;
        }
    }
}
