// Stand-in for Unity's object model (UnityEngine): objects that compare equal to null once destroyed,
// GameObjects in one scene list with components and a transform hierarchy, Time and Random.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = !a, bGone = !b;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        // Destroyed at the end of the frame (or after t seconds), as in Unity.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj) Scene.Doomed.Add((obj, Time.time + t));
        }

        // The active objects of the type in the scene (GameObjects, or components on them).
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var all = Scene.Objects.Where(g => g.activeInHierarchy);
            if (typeof(T) == typeof(GameObject)) return all.Cast<T>().ToArray();
            return all.SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
        }
    }

    /// <summary>
    /// Unity's FindObjectsOfTypeAll also returns inactive GameObjects, components and other loaded
    /// assets, but here a search for any type other than a shader gives an empty array.
    /// </summary>
    public static class Resources
    {
        // the only assets this stand-in keeps track of are the shaders
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Shader.Loaded.Values.OfType<T>().ToArray();
    }

    // The scene: every live GameObject, and what waits to be destroyed at the end of the frame.
    internal static class Scene
    {
        public static readonly List<GameObject> Objects = new List<GameObject>();
        public static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();

        public static void EndOfFrame()
        {
            var due = Doomed.Where(d => d.at <= Time.time).ToList();
            Doomed.RemoveAll(d => d.at <= Time.time);
            foreach (var (obj, _) in due) Kill(obj);
        }

        public static void Kill(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) Kill(child.gameObject);
                if (go.transform.parent) go.transform.parent.children.Remove(go.transform);
                foreach (var c in go.components) c.destroyed = true;
                Objects.Remove(go);
            }
            else if (obj is Component c) c.gameObject.components.Remove(c);
            obj.destroyed = true;
        }

        public static void Clear()
        {
            foreach (var go in Objects.ToList()) if (go && !go.transform.parent) Kill(go);
            Objects.Clear();
            Doomed.Clear();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Scene.Objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => !destroyed && _active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes, with no OnEnable or OnDisable run on the components, unlike
        /// Unity.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetActive(bool value) { _active = value; }

        /// <summary>
        /// Only Awake is called, while Unity also calls OnEnable at once and Start later.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            c.Awake();
            return c;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (var child in t.children) Collect(child, includeInactive, found);
        }

        /// <summary>
        /// Unity also gives each primitive a MeshFilter with its mesh, but this stub adds only the
        /// renderer and the collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                default: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }

        /// <summary>
        /// Only whole names match here, while Unity's GameObject.Find also reads a name with
        /// slashes as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Scene.Objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal virtual void Awake() { }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the flag, while Unity calls OnEnable or OnDisable on the
        /// change.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return parent ? parent.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(p) : p) - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (parent) parent.children.Remove(this);
            parent = p;
            if (p) p.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p ? p.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (!t) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform t)
        {
            for (Transform c = this; c; c = c.parent)
                if (c == t) return true;
            return false;
        }

        public void Rotate(float x, float y, float z, Space space = Space.Self)
        {
            if (space == Space.Self) localRotation = localRotation * Quaternion.Euler(x, y, z);
            else rotation = Quaternion.Euler(x, y, z) * rotation;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// Draws from an unseeded System.Random, and there is no Random.InitState to repeat a sequence
    /// as Unity allows.
    /// </summary>
    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3((float)Rng.NextDouble() * 2f - 1f, (float)Rng.NextDouble() * 2f - 1f, (float)Rng.NextDouble() * 2f - 1f);
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }
}
