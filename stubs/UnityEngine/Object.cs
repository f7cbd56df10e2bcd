// Stand-in for the Unity engine's object model: objects and the scene hierarchy, components and
// behaviours, as far as the plug-in, its HUD plug-ins and the host use them. Not Unity itself.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;
        private string _name = string.Empty;
        internal bool Destroyed;

        public virtual string name { get { return _name; } set { _name = value; } }
        public int GetInstanceID() { return _id; }
        public override string ToString() { return name; }
        public override bool Equals(object other) { return other is Object ? this == (Object)other : other == null && Destroyed; }
        public override int GetHashCode() { return _id; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = (object)a == null || a.Destroyed;
            bool bGone = (object)b == null || b.Destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// Takes effect at once in this stub, whereas Unity's Destroy waits until after the current
        /// frame's update; a Transform passed here is removed from its object, which Unity refuses.
        /// </summary>
        public static void Destroy(Object o)
        {
            if ((object)o == null || o.Destroyed) return;
            GameObject go = o as GameObject;
            if (go != null) { go.DestroyTree(); return; }
            Component c = o as Component;
            if (c != null && c.gameObject != null) c.gameObject.Components.Remove(c);
            o.Destroyed = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject go = original as GameObject;
            // Unity can also instantiate a component, copying its whole GameObject, or any other
            // Object; this stub throws for anything but a GameObject.
            if (go == null) throw new NotSupportedException("Only GameObjects are instantiated here.");
            GameObject copy = go.CloneTree(parent);
            copy.name = go.name + "(Clone)";
            return copy as T;
        }

        // Only objects on active GameObjects are found, as in Unity.
        public static Object[] FindObjectsOfType(Type type)
        {
            // Only components are collected, so typeof(GameObject) gives an empty array here,
            // while Unity returns the active GameObjects.
            List<Object> found = new List<Object>();
            foreach (GameObject root in GameObject.Roots.ToArray())
                foreach (Component c in root.GetComponentsInChildren(type, false)) found.Add(c);
            return found.ToArray();
        }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Array.ConvertAll(FindObjectsOfType(typeof(T)), o => (T)o);
        }
        public static Object FindObjectOfType(Type type)
        {
            Object[] all = FindObjectsOfType(type);
            return all.Length > 0 ? all[0] : null;
        }
        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private readonly Transform _transform;
        private bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            _transform.gameObject = this;
            Components.Add(_transform);
            Roots.Add(this);
        }

        public Transform transform { get { return _transform; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy
        {
            get { return _active && !Destroyed && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy); }
        }
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable runs, as it would in Unity.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        // Awake runs at once, as Unity does for an active object.
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            // Called even on an inactive object here, where Unity holds Awake back until the
            // object is first activated.
            Engine.Call(c, "Awake");
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() where T : class { return GetComponent(typeof(T)) as T; }
        public T GetComponentInChildren<T>() where T : class
        {
            Component[] all = GetComponentsInChildren(typeof(T), false);
            return all.Length > 0 ? all[0] as T : null;
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            Collect(type, includeInactive, found);
            return found.ToArray();
        }
        private void Collect(Type type, bool includeInactive, List<Component> found)
        {
            if (Destroyed || (!includeInactive && !activeInHierarchy)) return;
            foreach (Component c in Components) if (type.IsInstanceOfType(c)) found.Add(c);
            foreach (Transform child in _transform.Children.ToArray()) child.gameObject.Collect(type, includeInactive, found);
        }

        // "/A/B" starts at a root object; "A/B" may start anywhere. Active objects only.
        public static GameObject Find(string path)
        {
            bool fromRoot = path.StartsWith("/");
            string[] parts = path.Trim('/').Split('/');
            foreach (GameObject root in Roots.ToArray())
            {
                GameObject hit = root.FindBelow(parts, !fromRoot);
                if (hit != null) return hit;
            }
            return null;
        }
        private GameObject FindBelow(string[] parts, bool anywhere)
        {
            if (!activeInHierarchy) return null;
            if (name == parts[0])
            {
                Transform t = parts.Length == 1 ? _transform : _transform.Find(string.Join("/", parts, 1, parts.Length - 1));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            if (!anywhere) return null;
            foreach (Transform child in _transform.Children.ToArray())
            {
                GameObject hit = child.gameObject.FindBelow(parts, true);
                if (hit != null) return hit;
            }
            return null;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in _transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in Components) c.Destroyed = true;
            _transform.SetParent(null, false);
            Roots.Remove(this);
            Destroyed = true;
        }

        // A member-wise copy of every component, children included; fields that point at the
        // copied object's own parts are not remapped (the stand-in's components hold none).
        internal GameObject CloneTree(Transform parent)
        {
            GameObject copy = new GameObject(name);
            copy._active = _active;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = _transform.localPosition;
            foreach (Component c in Components)
            {
                if (c is Transform) continue;
                Component cc = c.Copy();
                cc.gameObject = copy;
                copy.Components.Add(cc);
                // As in AddComponent, Awake runs even when the copy is inactive, unlike Unity.
                Engine.Call(cc, "Awake");
            }
            foreach (Transform child in _transform.Children.ToArray())
                child.gameObject.CloneTree(copy.transform).name = child.gameObject.name;
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject == null ? base.name : gameObject.name; } set { if (gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() where T : class { return gameObject.GetComponentInChildren<T>(); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { return gameObject.GetComponentsInChildren(type, includeInactive); }
        internal Component Copy()
        {
            Component c = (Component)MemberwiseClone();
            c.Fresh();
            return c;
        }
        internal virtual void Fresh() { }
    }

    // Position only: no rotation or scale.
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.position + localPosition; }
            set { localPosition = _parent == null ? value : value - _parent.position; }
        }
        public Transform parent { get { return _parent; } set { SetParent(value, true); } }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            if (_parent != null) _parent.Children.Remove(this);
            else GameObject.Roots.Remove(gameObject);
            _parent = p;
            if (p != null) p.Children.Add(this);
            else if (!gameObject.Destroyed) GameObject.Roots.Add(gameObject);
            if (worldPositionStays) position = world;
        }

        // True for the transform itself too, as in Unity.
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.Children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting it calls neither OnEnable nor OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && !Destroyed && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        // Runs to the first yield at once, then on from the engine's frames.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts even when the object is inactive, where Unity logs an error and
            // does not start it.
            Coroutine c = new Coroutine(this, routine);
            Engine.Resume(c);
            return c;
        }
        internal override void Fresh() { Started = false; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal double ResumeAt;
        internal bool AtEndOfFrame;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
    }
}
