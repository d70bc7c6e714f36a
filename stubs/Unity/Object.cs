// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, MonoBehaviour): object lifetime, components over a transform hierarchy, prefabs that
// do not wake and Instantiate copies that do. It is not Unity; it is the little of it that the
// plug-in and the other stand-ins run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public partial class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public override string ToString() => name;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? ReferenceEquals(this, o) : other == null && destroyed;

        static bool Gone(Object value) => value is null || value.destroyed;
        public static implicit operator bool(Object value) => !Gone(value);
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Destroys at once: a GameObject with its components and children, a component
        /// alone, or an asset. OnDestroy runs on each live behaviour.</summary>
        public static void Destroy(Object target)
        {
            // Unity defers this teardown until after the current frame's Update loop, so there the
            // object still reads as alive for the rest of that frame.
            if (Gone(target)) return;
            switch (target)
            {
                case GameObject go: go.Teardown(); break;
                // Unity refuses to destroy a Transform and logs an error. Here it destroys the
                // Transform's whole GameObject.
                case Transform t: Destroy(t.gameObject); break;
                case Component c: c.gameObject.Detach(c); break;
                default: target.destroyed = true; break;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Copy(original, null, position, rotation);

        static Object Copy(Object original, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            if (Gone(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                var asset = (Object)original.CloneObject();
                return asset;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            copy.Wake();
            return original is GameObject ? copy : (Object)map[original];
        }

        /// <summary>Engine objects copy whole; a script is made afresh (its field initialisers run)
        /// and takes the fields Unity serialises: public ones and those marked SerializeField.</summary>
        internal virtual object CloneObject()
        {
            var type = GetType();
            if (type.Namespace == "UnityEngine" || this is not Component)
            {
                var clone = (Object)MemberwiseClone();
                clone.id = ++nextId;
                return clone;
            }
            var script = (Object)Activator.CreateInstance(type, true);
            script.name = name;
            foreach (var field in Serialized.Of(type, typeof(MonoBehaviour), false)) field.SetValue(script, field.GetValue(this));
            if (this is Behaviour behaviour) ((Behaviour)script).enabled = behaviour.enabled;
            return script;
        }

        /// <summary>The live behaviours of the type in the scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => Behaviours.Live.OfType<T>().Where(x => x).ToArray();
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool activeSelf_ = true;
        /// <summary>An asset (a prefab) never wakes its components; a copy made by Instantiate
        /// does.</summary>
        internal bool asset;
        internal bool awake;
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            awake = true;
        }

        /// <summary>Creates a prefab: an object outside the scene whose components do not wake
        /// until Instantiate copies it.</summary>
        public static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name) { asset = true, awake = false };
            return prefab;
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            // Neither this nor setting Behaviour.enabled sends OnEnable or OnDisable. Unity sends
            // them when a behaviour becomes active or inactive.
            activeSelf_ = value;
            if (value && awake && !IsAsset) Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!GetComponent(need.type)) AddComponent(need.type);
            if (awake && !IsAsset && activeInHierarchy) Behaviours.Wake(component);
            return component;
        }

        internal bool IsAsset => asset || transform.parent != null && transform.parent.gameObject.IsAsset;

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && !o);
        }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        internal void Detach(Component component)
        {
            components.Remove(component);
            Behaviours.Retire(component);
        }

        internal void Teardown()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (var child in transform.children.ToArray()) child.gameObject.Teardown();
            foreach (var component in components.ToArray()) Behaviours.Retire(component);
            transform.SetParent(null, true);
        }

        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var copy = new GameObject(name) { awake = false, activeSelf_ = activeSelf_, layer = layer };
            map[this] = copy;
            copy.components.Clear();
            foreach (var component in components)
            {
                var clone = (Component)component.CloneObject();
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[component] = clone;
            }
            var copyTransform = copy.transform;
            copyTransform.children.Clear();
            copyTransform.parentTransform = null;
            foreach (var child in transform.children)
            {
                var childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.parentTransform = copyTransform;
                copyTransform.children.Add(childCopy.transform);
            }
            if (transform.parent == null || !map.ContainsKey(transform.parent))
                foreach (var pair in map.ToArray())
                    if (pair.Value is Component c) Serialized.Remap(c, map);
            return copy;
        }

        /// <summary>Wakes the components of an active object in the scene and its children; an
        /// inactive one wakes when it is activated.</summary>
        internal void Wake()
        {
            awake = true;
            if (IsAsset || !activeInHierarchy) return;
            foreach (var component in components.ToArray()) Behaviours.Wake(component);
            foreach (var child in transform.children.ToArray()) child.gameObject.Wake();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    public partial class Component : Object
    {
        GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            // Unity's GetComponentInParent skips inactive objects by default. This walk also
            // returns components found on inactive ones.
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.TryGetComponent(out T found)) return found;
            return default;
        }
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public partial class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal readonly List<Behaviours.Scheduled> invokes = new();

        /// <summary>
        /// A repeat rate of zero or less makes this a one-shot call, since RunInvokes drops it
        /// after it runs. Unity rejects such a rate with an error.
        /// </summary>
        public void InvokeRepeating(string method, float time, float repeatRate)
            => invokes.Add(new Behaviours.Scheduled(method, Time.time + time, repeatRate));
        public bool IsInvoking(string method) => invokes.Exists(i => i.Method == method);
        public void CancelInvoke(string method) => invokes.RemoveAll(i => i.Method == method);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Behaviours.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal override object CloneObject()
        {
            var clone = (MonoBehaviour)base.CloneObject();
            typeof(MonoBehaviour).GetField(nameof(invokes), BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(clone, new List<Behaviours.Scheduled>());
            return clone;
        }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        readonly Stack<IEnumerator> stack = new();
        float waitUntil;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; stack.Push(routine); }
        internal bool Done => stack.Count == 0;

        /// <summary>Advances the routine until it yields for a later frame.</summary>
        internal void Step()
        {
            if (Time.time < waitUntil) return;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds wait: waitUntil = Time.time + wait.seconds; return;
                    case CustomYieldInstruction custom: if (custom.keepWaiting) stack.Push(Until(custom)); return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    // A yielded Coroutine resumes the caller on the next frame here. Unity makes
                    // the caller wait until that Coroutine has finished.
                    default: return;
                }
            }
        }
        static IEnumerator Until(CustomYieldInstruction custom) { while (custom.keepWaiting) yield return null; }
    }

    public partial class YieldInstruction { }
    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed partial class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new();
        Vector3 local;
        Quaternion localRotation_ = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        public Vector3 localPosition { get => local; set => local = value; }
        public Quaternion localRotation { get => localRotation_; set => localRotation_ = value; }
        public Vector3 position
        {
            // The parents' localScale plays no part in world position here. Unity scales a child's
            // offset by its parents' scale.
            get => parentTransform == null ? local : parentTransform.position + parentTransform.rotation * local;
            set => local = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation_ : parentTransform.rotation * localRotation_;
            set => localRotation_ = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            var worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = world; rotation = worldRotation; }
        }

        internal override object CloneObject()
        {
            var clone = (Transform)base.CloneObject();
            clone.children = new List<Transform>();
            return clone;
        }
    }

    /// <summary>Copies what Unity serialises when it instantiates: serialisable data objects are
    /// cloned deeply, references to objects inside the copied hierarchy point at their copies.</summary>
    static class Serialized
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>A type Unity serialises: primitives, strings, enums, engine objects, the
        /// project's [Serializable] types, and arrays or lists of those.</summary>
        static bool Kept(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || t.IsArray && Kept(t.GetElementType())
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Kept(t.GetGenericArguments()[0])
            || t.IsDefined(typeof(SerializableAttribute), false) && t.Namespace?.StartsWith("System") != true;

        /// <summary>A field Unity serialises: a public or [SerializeField] field of such a type.</summary>
        internal static bool Kept(FieldInfo f) => !f.IsInitOnly && Kept(f.FieldType)
            && (f.IsPublic && !f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsDefined(typeof(SerializeField), false));

        internal static IEnumerable<FieldInfo> Of(Type type, Type stop, bool all)
        {
            for (var t = type; t != null && t != stop && t != typeof(object); t = t.BaseType)
                foreach (var field in t.GetFields(Fields))
                    if (all || Kept(field)) yield return field;
        }

        /// <summary>Points the copy's references into the copied hierarchy and copies its data: an
        /// engine component in whole, a script in the fields Unity serialises.</summary>
        internal static void Remap(Component component, Dictionary<object, object> map)
        {
            bool engine = component.GetType().Namespace == "UnityEngine";
            foreach (var field in Of(component.GetType(), engine ? typeof(Component) : typeof(MonoBehaviour), engine))
                field.SetValue(component, Copy(field.GetValue(component), map));
        }

        static object Copy(object value, Dictionary<object, object> map)
        {
            // Null stays null in the copy. Unity's serialiser turns a null string into an empty
            // one and a null [Serializable] object into a new instance.
            if (value is null) return null;
            if (value is Object unity) return map.TryGetValue(unity, out var mapped) ? mapped : value;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || !Kept(type)) return value;
            // Through this map, a plain object shared by several fields stays shared in the copy.
            // Unity's serialiser writes each reference on its own, so a Unity copy gets separate
            // objects.
            if (map.TryGetValue(value, out var seen)) return seen;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list)
            {
                var items = (IList)Activator.CreateInstance(type);
                map[value] = items;
                foreach (var item in list) items.Add(Copy(item, map));
                return items;
            }
            // A data object is made afresh, so what Unity does not serialise keeps its initial value.
            var clone = type.IsValueType ? value : Activator.CreateInstance(type, true);
            if (!type.IsValueType) map[value] = clone;
            foreach (var field in Of(type, null, false)) field.SetValue(clone, Copy(field.GetValue(value), map));
            return clone;
        }
    }
}
