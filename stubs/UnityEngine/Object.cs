// Stand-in for the Unity engine (not the engine itself): its object model of objects,
// GameObjects, components and the transform hierarchy, with only the members that the mod,
// the AudioImportLib stand-in and the example host call. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32
    }

    public class Object
    {
        // Every live object in creation order, so that the host can list what exists.
        private static readonly List<Object> live = new List<Object>();
        private static int nextInstanceId = 1;
        private readonly int instanceId;
        private bool destroyed;

        public Object()
        {
            instanceId = nextInstanceId++;
            live.Add(this);
        }

        public virtual string name { get; set; } = "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        // The object goes at once rather than at the end of the frame; from then on it compares
        // equal to null, as engine objects do.
        public static void Destroy(Object obj)
        {
            if (obj != null) obj.DestroyNow();
        }

        // There are no scenes to load here, so every object already survives.
        public static void DontDestroyOnLoad(Object obj)
        {
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            T copy = (T)original.CloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // For the host: the live objects of one type.
        public static List<T> FindAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object obj in live)
            {
                if (obj is T typed) found.Add(typed);
            }
            return found;
        }

        // For the host: a new game in the same process starts from an empty world.
        public static void DestroyAll()
        {
            foreach (Object obj in live) obj.destroyed = true;
            live.Clear();
        }

        internal virtual Object CloneObject()
        {
            // GameObject does not override this, so Instantiate of a GameObject throws here,
            // unlike Unity, which copies it with its components and children.
            throw new System.NotSupportedException("Instantiate of " + GetType().Name);
        }

        /// <summary>
        /// Destroying a component this way marks it destroyed but leaves it in its GameObject's
        /// component list, so GetComponent can still return it (comparing equal to null). Unity
        /// removes it instead.
        /// </summary>
        internal virtual void DestroyNow()
        {
            destroyed = true;
            live.Remove(this);
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Equals compares references only, so a destroyed object's Equals(null) is false here.
        /// Unity's Equals treats a destroyed object as null, the same way == does.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return instanceId;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public bool activeSelf
        {
            get { return active; }
        }

        public bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            active = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T typed) return typed;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component component in components)
            {
                if (component is T typed) found.Add(typed);
            }
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        // A GameObject takes its components and its children with it.
        internal override void DestroyNow()
        {
            base.DestroyNow();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component component in components) component.DestroyComponent();
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        internal void DestroyComponent()
        {
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        // World values follow the parents: scaled, then rotated, then moved by each parent.
        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + parent.rotation * Scale(parent.lossyScale, localPosition); }
            set
            {
                if (parent == null)
                {
                    localPosition = value;
                    return;
                }
                Vector3 scale = parent.lossyScale;
                Vector3 local = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                localPosition = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get { return parent == null ? localScale : Scale(parent.lossyScale, localScale); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent.children.Add(this);
            // Only position and rotation are kept. Unity also adjusts localScale so that the world
            // scale stays.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        internal static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }
    }
}
