// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour): a scene list of live objects, parent/child transforms without scale,
// components found by type, and cloning for Instantiate. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        /// <summary>Clones the object, its children and components (fields copied, references inside
        /// the copied hierarchy pointed at the copies) into the scene, then wakes the copies.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            var copy = original.CloneInto(null, map);
            foreach (var component in map.Values.OfType<Component>())
                foreach (var field in Fields(component.GetType()))
                    if (field.GetValue(component) is Object o && map.TryGetValue(o, out var mapped)) field.SetValue(component, mapped);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>()) Engine.Send(behaviour, "Awake");
            return copy;
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (; type != null && type != typeof(Object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType)) yield return f;
        }

        /// <summary>Destroys at once: children first, OnDestroy on each behaviour.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var behaviour in go.components.OfType<MonoBehaviour>().ToArray()) Engine.Send(behaviour, "OnDestroy");
                foreach (var component in go.components) component.destroyed = true;
                go.transform.SetParent(null);
                go.destroyed = true;
                GameObject.all.Remove(go);
            }
            else if (obj is Component component && !(component is Transform))
            {
                if (component is MonoBehaviour behaviour) Engine.Send(behaviour, "OnDestroy");
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool prefab, activeSelf = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }

        public GameObject(string name = "GameObject", params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            all.Add(this);
            foreach (var type in types) if (type != typeof(RectTransform)) AddComponent(type);
        }

        /// <summary>Stand-in only: a prefab, kept out of the scene until Instantiate copies it.</summary>
        public static GameObject Prefab(string name) => new GameObject(name) { prefab = true };

        internal bool InScene => !destroyed && !transform.root.gameObject.prefab;
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes; Unity also sends OnEnable or OnDisable to the behaviours whose
        /// active state flips.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour behaviour && InScene) Engine.Send(behaviour, "Awake");
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        /// <summary>
        /// Components on inactive children are included, while Unity's GetComponentsInChildren
        /// skips them unless asked to include them.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();

        internal GameObject CloneInto(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf, layer = layer };
            copy.components.Clear();
            map[this] = copy;
            foreach (var c in components)
            {
                var cc = (Component)c.ShallowCopy();
                if (cc is Transform t) { t.children = new List<Transform>(); t.parentTransform = null; copy.transform = t; }
                copy.Attach(cc);
                map[c] = cc;
            }
            copy.transform.SetParent(parent, false);
            foreach (var child in transform.children) child.gameObject.CloneInto(copy.transform, map);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        internal Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent => parentTransform;
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position; Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
        /// <summary>
        /// Only direct children are matched, by name; Unity's Find also accepts slash-separated
        /// paths to deeper children.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.gameObject.name == childName);

        internal new T GetComponentInParent<T>()
        {
            for (var t = this; t != null; t = t.parentTransform)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        internal new T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        internal T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>(gameObject.components.OfType<T>());
            foreach (var child in children) found.AddRange(child.GetComponentsInChildren<T>());
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting the flag only stores it; Unity also sends OnEnable or OnDisable when it changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string methodName, float time) => Engine.Later(this, methodName, time);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
}
