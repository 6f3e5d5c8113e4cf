// Stand-in for the Unity engine's object model: objects and hierarchies, activation, the messages
// (Awake, Update, LateUpdate, OnDestroy) called by reflection, Instantiate as a deep copy, and the
// frame step that the host calls. Only what this plug-in and the stand-in game use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;

        public static GameObject Instantiate(GameObject original, Transform parent) => EngineLoop.Copy(original, parent, null);
        /// <summary>
        /// The rotation is ignored here, while Unity applies it to the copy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            EngineLoop.Copy(original, null, position);

        /// <summary>
        /// Destroy acts at once here, with OnDestroy called immediately; Unity defers Destroy until
        /// the end of the current frame, and only DestroyImmediate acts at once.
        /// </summary>
        public static void Destroy(Object obj) => EngineLoop.Destroy(obj);
        public static void DestroyImmediate(Object obj) => EngineLoop.Destroy(obj);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here; Unity also calls Awake on a new ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
            EngineLoop.objects.Add(this);
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            if (activeInHierarchy) EngineLoop.Wake(this);
        }

        public T AddComponent<T>() where T : Component
        {
            Component component = Attach(typeof(T));
            if (activeInHierarchy) EngineLoop.Wake(component);
            return (T)component;
        }

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) EngineLoop.behaviours.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at is not null; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Collect(Transform at)
            {
                if (!includeInactive && !at.gameObject.activeInHierarchy) return;
                found.AddRange(at.gameObject.GetComponents<T>());
                foreach (Transform child in at.children) Collect(child);
            }
            Collect(transform);
            return found.ToArray();
        }
    }

    public sealed class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Vector3 position
        {
            // Only the parent's position is added here; Unity also applies the parent's rotation
            // and scale to the local position.
            get => parent is null ? localPosition : parent.position + localPosition;
            set => localPosition = parent is null ? value : value - parent.position;
        }

        public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        /// <summary>
        /// Matches the name of a direct child only; Unity's Find also accepts a path such as "a/b"
        /// to reach deeper children.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(child => child.name == childName);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        internal static void Advance() => frameCount++;
    }

    /// <summary>
    /// The engine's side of the host: one Step is one frame; Reset destroys every object of the
    /// previous world.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<MonoBehaviour> behaviours = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        public static void Step()
        {
            Time.Advance();
            Send("Update");
            Send("LateUpdate");
        }

        public static void Reset()
        {
            foreach (GameObject root in objects.Where(o => o.transform.parent is null).ToList()) Destroy(root);
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in behaviours.ToList())
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Invoke(behaviour, message);
        }

        private static void Invoke(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type at = type; method is null && at != typeof(MonoBehaviour); at = at.BaseType)
                    method = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            // An exception thrown by Awake, Update, LateUpdate or OnDestroy is rethrown here and
            // leaves Step; Unity logs such an exception and carries on with the frame.
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException exception) { throw exception.InnerException!; }
        }

        internal static void Wake(GameObject gameObject)
        {
            foreach (MonoBehaviour behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>()) Wake(behaviour);
        }

        internal static void Wake(Component component)
        {
            if (component is not MonoBehaviour behaviour || !behaviour || behaviour.awoken ||
                !behaviour.gameObject.activeInHierarchy) return;
            behaviour.awoken = true;
            Invoke(behaviour, "Awake");
        }

        internal static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToList()) Destroy(child.gameObject);
                foreach (Component component in gameObject.components.ToList()) Remove(component);
                gameObject.transform.parent = null;
                objects.Remove(gameObject);
            }
            else if (obj is Transform transform) Destroy(transform.gameObject);
            else if (obj is Component component) Remove(component);
            obj.destroyed = true;
        }

        private static void Remove(Component component)
        {
            component.gameObject.components.Remove(component);
            component.destroyed = true;
            if (component is not MonoBehaviour behaviour) return;
            behaviours.Remove(behaviour);
            if (behaviour.awoken) Invoke(behaviour, "OnDestroy");
        }

        /// <summary>
        /// Copies the hierarchy first, then its fields, so that references inside it point at the
        /// copies; Awake runs last, once the copy is whole.
        /// </summary>
        internal static GameObject Copy(GameObject original, Transform parent, Vector3? position)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyHierarchy(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component source && source is not Transform) CopyFields(source, pair.Value, map);
            copy.transform.parent = parent;
            if (position.HasValue) copy.transform.position = position.Value;
            if (copy.activeInHierarchy) Wake(copy);
            return copy;
        }

        private static GameObject CopyHierarchy(GameObject original, Dictionary<object, object> map)
        {
            var copy = new GameObject(original.name);
            copy.SetActive(original.activeSelf);
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component component in original.components.Where(c => c is not Transform))
            {
                Component target = copy.Attach(component.GetType());
                if (component is Behaviour behaviour) ((Behaviour)target).enabled = behaviour.enabled;
                map[component] = target;
            }
            foreach (Transform child in original.transform.children)
                CopyHierarchy(child.gameObject, map).transform.parent = copy.transform;
            return copy;
        }

        /// <summary>
        /// Public fields and [SerializeField] ones are copied, as the engine serializes them.
        /// </summary>
        private static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((field.Attributes & FieldAttributes.NotSerialized) == 0 && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                        field.SetValue(target, CopyValue(field.GetValue(source), map));
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value is null) return null;
            if (value is Object engineObject) return map.TryGetValue(engineObject, out object copy) ? copy : engineObject;
            Type type = value.GetType();
            if (type.IsValueType || value is string) return value;
            if (value is Array array)
            {
                Array result = Array.CreateInstance(type.GetElementType()!, array.Length);
                for (int i = 0; i < array.Length; i++) result.SetValue(CopyValue(array.GetValue(i), map), i);
                return result;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var result = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) result.Add(CopyValue(item, map));
                return result;
            }
            if ((type.Attributes & TypeAttributes.Serializable) == 0 || type.Assembly == typeof(object).Assembly) return value;
            object plain = Activator.CreateInstance(type, true);
            CopyFields(value, plain, map);
            return plain;
        }
    }
}
