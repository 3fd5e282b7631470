// Stand-in for the Unity engine: one plain scene of GameObjects with their components, transforms that carry
// position and parenting (rotation is left out), and the engine's clock. Only what src/ calls, plus what a host
// needs to build a scene (new GameObject, AddComponent) and to run frames (Time.time is set by the host).
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int lastInstanceId;

        /// <summary>The live GameObjects of the scene, children included, in creation order.</summary>
        internal static readonly List<GameObject> Scene = new List<GameObject>();

        private int instanceId = ++lastInstanceId;
        private bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => instanceId;

        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = original.CopyTree();
            copy.transform.position = original.transform.position;
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>Takes effect at once: a destroyed GameObject leaves the scene with its children.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
                go.transform.SetParent(null);
                foreach (Component component in go.components) component.destroyed = true;
                Scene.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Scene.SelectMany(go => go.components).OfType<T>().ToArray();

        internal Object CopyWithNewId()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++lastInstanceId;
            return copy;
        }

        private static bool IsAlive(Object obj) => obj is not null && !obj.destroyed;

        /// <summary>As in Unity, a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!IsAlive(a) && !IsAlive(b));

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => (other is null || other is Object) && this == other as Object;

        public override int GetHashCode() => instanceId;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            Scene.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>Copies this object with its components and children, as Instantiate does.</summary>
        internal GameObject CopyTree()
        {
            var copy = new GameObject(name);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localScale = transform.localScale;
            foreach (Component component in components.Skip(1))
            {
                // MemberwiseClone copies fields shallowly, so a cloned component that refers to
                // another object in the copied tree still points at the original, unlike Unity,
                // whose Instantiate redirects such references to the copies.
                var clone = (Component)component.CopyWithNewId();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.CopyTree().transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t.parent)
            {
                T found = t.GetComponent<T>();
                if (found is not null) return found;
            }
            return default;
        }

        /// <summary>
        /// includeInactive is only passed down and never checked, since objects here have no active
        /// state; in Unity, false leaves out components on inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            gameObject.components.OfType<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            // World position here only adds up the parents' local offsets, so a parent's scale
            // never affects it, unlike Unity, where the parent's scale (and rotation) transform
            // the child's local position.
            get => parent is null ? localPosition : parent.position + localPosition;
            set => localPosition = parent is null ? value : value - parent.position;
        }

        public int childCount => children.Count;

        public Transform root => parent is null ? this : parent.root;

        public Transform GetChild(int index) => children[index];

        public bool IsChildOf(Transform parent) => this == parent || (this.parent is not null && this.parent.IsChildOf(parent));

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }

        public bool detectCollisions { get; set; } = true;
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

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 back => new Vector3(0, 0, -1);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return MathF.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;

        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public static class Time
    {
        /// <summary>Seconds since the game started; the host advances it every frame.</summary>
        public static float time { get; set; }
    }
}
