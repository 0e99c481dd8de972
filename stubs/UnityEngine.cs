// Stand-in for the Unity engine (UnityEngine.CoreModule): objects, components and the frame loop,
// only as far as src/ and example/ call them. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name;

        public virtual string name { get => _name; set => _name = value; }

        internal Object Clone() => (Object)MemberwiseClone();

        /// <summary>Copies the object with its components and children, under the parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // Cloned behaviours join no frame loop and get no Awake here. Unity calls Awake on the
            // behaviours of an instantiated active object.
            GameObject copy = original.Copy();
            copy.transform.SetParent(parent);
            return copy;
        }

        /// <summary>Runs OnDestroy on the object's behaviours and its children's, and takes it out of the scene.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction is immediate here, while Unity waits until the end of the frame. Passing
            // a component destroys its whole GameObject here, while Unity removes only that
            // component.
            GameObject go = obj as GameObject ?? ((Component)obj).gameObject;
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (MonoBehaviour.Live.Remove(b)) b.Call("OnDestroy");
            go.transform.SetParent(null);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = Array.Find(components, typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            AddComponent(transformType);
            foreach (Type t in components)
                if (t != transformType) AddComponent(t);
        }

        private GameObject() { }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _active;

        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>As the engine does, a behaviour's Awake runs as soon as it is added.</summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour b)
            {
                MonoBehaviour.Live.Add(b);
                // Awake runs here even on an inactive object. Unity waits until the object becomes
                // active.
                b.Call("Awake");
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)Components.Find(c => c is T);

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null && (includeInactive || t.gameObject.activeSelf)) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !_active) return;
            foreach (Component c in Components)
                if (c is T t) found.Add(t);
            foreach (Transform child in transform.Children)
                child.gameObject.Collect(found, includeInactive);
        }

        internal GameObject Copy()
        {
            var copy = new GameObject { name = name, _active = _active };
            foreach (Component c in Components)
            {
                Component k = (Component)c.Clone();
                k.gameObject = copy;
                if (k is Transform t) t.Detach();
                copy.Components.Add(k);
            }
            foreach (Transform child in transform.Children)
                child.gameObject.Copy().transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        /// <summary>
        /// Stand-in only: what the engine's loop does once a frame, Update on every live behaviour
        /// of an active object.
        /// </summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            foreach (MonoBehaviour b in Live.ToArray())
                if (Live.Contains(b) && b.gameObject.activeSelf) b.Call("Update");
        }

        internal void Call(string message)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                                                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(this, null);
                return;
            }
        }
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 position;
        public Transform parent => _parent;
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent)
        {
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Min(index, _parent.Children.Count), this);
        }

        internal void Detach()
        {
            Children = new List<Transform>();
            _parent = null;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => a > b ? a : b;
    }

    public static class Time
    {
        public static int frameCount;
    }

    public enum KeyCode
    {
        None
    }
}
