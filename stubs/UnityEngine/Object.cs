// Stand-in for Unity's object model: Object, GameObject, Component, Transform and their lifetime.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        /// <summary>Every object created and not yet destroyed, in creation order.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        static int lastId;
        int id;
        string objectName = "";
        internal bool destroyed;
        public HideFlags hideFlags;

        public Object() { id = ++lastId; Live.Add(this); }

        public string name
        {
            get { return Named.objectName; }
            set { Named.objectName = value; }
        }
        Object Named { get { var c = this as Component; return c != null && !ReferenceEquals(c.gameObject, null) ? c.gameObject : this; } }
        public int GetInstanceID() { return id; }

        static bool Dead(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        /// <summary>
        /// Two different destroyed objects compare equal here; Unity compares them by instance ID,
        /// so they are unequal there, though each still equals null.
        /// </summary>
        public static bool operator ==(Object a, Object b) { bool da = Dead(a), db = Dead(b); return da || db ? da && db : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Dead(o); }

        /// <summary>
        /// Destroys at once, running OnDisable and OnDestroy inside the call; Unity defers
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) { if (!Dead(obj)) obj.Release(); }
        internal virtual void Release() { destroyed = true; Live.Remove(this); }

        public static T[] FindObjectsOfType<T>() where T : Object { return Live.OfType<T>().Where(InScene).ToArray(); }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            T[] found = FindObjectsOfType<T>();
            if (sortMode == FindObjectsSortMode.InstanceID) Array.Sort(found, (a, b) => a.id.CompareTo(b.id));
            return found;
        }
        static bool InScene(Object o)
        {
            var c = o as Component; var g = c != null ? c.gameObject : o as GameObject;
            return g == null || g.activeInHierarchy;
        }

        public static T Instantiate<T>(T original) where T : Object { return Clone(original, null, null, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Clone(original, parent, null, null); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return Clone(original, parent, null, null); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return Clone(original, null, position, rotation); }

        /// <summary>
        /// Copies a GameObject with its children and components (fields copied, references inside the
        /// copied hierarchy pointed at the copies) and wakes the copy: prefabs are kept inactive by the
        /// host so that they never wake, a copy is a live scene object.
        /// </summary>
        static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            var component = original as Component;
            GameObject source = component != null ? component.gameObject : original as GameObject;
            if (source == null) return (T)original.Copy();
            var map = new Dictionary<Object, Object>();
            GameObject clone = source.CopyTree(map);
            foreach (Object copy in map.Values) if (copy is Component) RemapFields(copy, map);
            clone.name = source.name + "(Clone)";
            if (parent != null) clone.transform.SetParent(parent, false);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            // The copy is always activated, even when the original is inactive; Unity gives the
            // clone the original's own active state.
            clone.SetActive(true);
            return (T)map[original];
        }

        internal Object Copy()
        {
            // MemberwiseClone copies every field, private and non-serialized ones included, and
            // shares referenced lists and other objects with the original; Unity's Instantiate
            // copies only serialized fields and gives the rest their initial values.
            var copy = (Object)MemberwiseClone();
            copy.id = ++lastId;
            Live.Add(copy);
            return copy;
        }

        static void RemapFields(Object copy, Dictionary<Object, Object> map)
        {
            for (Type t = copy.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(copy);
                    Object mapped;
                    if (value is Object o && map.TryGetValue(o, out mapped)) f.SetValue(copy, mapped);
                    else if (value is Object[] array && array.Any(x => x != null && map.ContainsKey(x)))
                    {
                        var remapped = (Object[])array.Clone();
                        for (int i = 0; i < remapped.Length; i++) if (remapped[i] != null && map.TryGetValue(remapped[i], out mapped)) remapped[i] = mapped;
                        f.SetValue(copy, remapped);
                    }
                }
        }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        bool activeSelf_ = true;
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)Activator.CreateInstance(transformType, true);
            Attach(transform);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf { get { return activeSelf_; } }
        public bool activeInHierarchy { get { return activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            if (value == activeSelf_) return;
            bool parentActive = transform.parent == null || transform.parent.gameObject.activeInHierarchy;
            activeSelf_ = value;
            if (parentActive) ChangedActivity(value);
        }

        void ChangedActivity(bool active)
        {
            foreach (Component c in components.ToArray())
            {
                var b = c as MonoBehaviour;
                if (b == null || b.destroyed) continue;
                if (active) b.Wake();
                else if (b.awake && b.enabled) b.Send("OnDisable");
            }
            foreach (Transform child in transform.children.ToArray()) if (child.gameObject.activeSelf_) child.gameObject.ChangedActivity(active);
        }

        internal void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            var b = c as MonoBehaviour;
            if (b != null && activeInHierarchy) b.Wake();
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        internal override void Release()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Release();
            foreach (Component c in components.ToArray()) c.Release();
            if (transform.parent != null) transform.parent.children.Remove(transform);
            base.Release();
        }

        /// <summary>Copies this object, its components and its children, inactive and not yet awake.</summary>
        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)Copy();
            map[this] = copy;
            copy.components = new List<Component>();
            copy.activeSelf_ = false;
            foreach (Component c in components)
            {
                var cc = (Component)c.Copy();
                cc.CopiedFrom(c);
                copy.Attach(cc);
                map[c] = cc;
                if (c == transform) copy.transform = (Transform)cc;
            }
            foreach (Transform child in transform.children)
            {
                GameObject childCopy = child.gameObject.CopyTree(map);
                childCopy.transform.SetParent(copy.transform, true);
                childCopy.activeSelf_ = child.gameObject.activeSelf_;
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        /// <summary>
        /// Inactive objects in the chain are searched too; Unity's default skips inactive
        /// GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        /// <summary>Fixes the state of a fresh copy that must not be shared with its original.</summary>
        internal virtual void CopiedFrom(Component original) { }
        internal override void Release()
        {
            if (gameObject != null) gameObject.components.Remove(this);
            base.Release();
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        Transform parent_;
        /// <summary>
        /// The position is stored per transform and does not follow the parent; in Unity, moving a
        /// parent moves its children's world positions.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Transform parent { get { return parent_; } set { SetParent(value); } }
        public Transform GetChild(int index) { return children[index]; }
        public void SetParent(Transform parent) { SetParent(parent, true); }
        /// <summary>
        /// worldPositionStays is ignored and activity is not re-evaluated: Unity sends OnEnable or
        /// OnDisable when reparenting changes activeInHierarchy, while nothing is sent here.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent_ != null) parent_.children.Remove(this);
            parent_ = parent;
            if (parent != null) parent.children.Add(this);
        }
        internal override void CopiedFrom(Component original) { children = new List<Transform>(); parent_ = null; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// Always at (0, 0) and sized by sizeDelta alone; Unity derives rect from the anchors, the
        /// pivot and sizeDelta.
        /// </summary>
        public Rect rect { get { return new Rect(0, 0, sizeDelta.x, sizeDelta.y); } }
    }
}
