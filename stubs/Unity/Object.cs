// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour, ScriptableObject): what src/ calls of it, with Unity's rules, and a frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        private string m_name = "";

        public virtual string name
        {
            get => m_name;
            set => m_name = value;
        }

        // Unity's rule: a destroyed object compares equal to null and converts to false.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, t =>
            {
                t.position = position;
                t.rotation = rotation;
            });

        /// <summary>
        /// This destroys the object at once. Unity's Destroy is delayed until after the current
        /// Update loop, so in Unity the object still reads as alive for the rest of that frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var child in new List<Transform>(go.transform.m_children)) DestroyImmediate(child.gameObject);
                foreach (var c in new List<Component>(go.m_components)) c.Kill();
                go.transform.SetParent(null);
            }
            else if (obj is Transform)
            {
                return; // Unity refuses to destroy a Transform on its own
            }
            else if (obj is Component c)
            {
                c.Kill();
                c.gameObject.m_components.Remove(c);
                return;
            }
            obj.m_destroyed = true;
        }

        /// <summary>
        /// This does nothing, as the stub has no scenes. Unity moves the object's root into a scene
        /// that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal Object ShallowCopy() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var withRect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = withRect ? new RectTransform() : new Transform();
            transform.m_gameObject = this;
            m_components.Add(transform);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            this.transform = transform;
            transform.m_gameObject = this;
            m_components.Add(transform);
        }

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            m_activeSelf = value;
            // Activation only wakes behaviours that have not yet woken. Unity also calls OnEnable
            // on activation and OnDisable on deactivation, which this stub never does.
            if (!was && activeInHierarchy) Frames.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            // Only Awake runs here. Unity follows it with OnEnable, and it calls Start before the
            // first Update, which Frames never does.
            if (c is MonoBehaviour mb && activeInHierarchy) Frames.Awake(mb);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in m_components)
                if (type.IsInstanceOfType(c) && c) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive) is { Length: > 0 } all ? all[0] : default;

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_components)
                if (c is T t && c) found.Add(t);
            foreach (var child in go.transform.m_children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.transform;

        // A component's name is its GameObject's.
        public override string name
        {
            get => m_gameObject.name;
            set => m_gameObject.name = value;
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void Kill()
        {
            if (m_destroyed) return;
            // Only OnDestroy is called, and it is called even on a behaviour that never woke.
            // Unity calls OnDisable first on an enabled, active behaviour, and it sends OnDestroy
            // only to objects that were once active.
            if (this is MonoBehaviour mb) Frames.Call(mb, "OnDestroy");
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;

        public Coroutine StartCoroutine(IEnumerator routine) => Frames.Start(this, routine);

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Frames.Schedule(this, methodName, time, repeatRate);

        public void CancelInvoke(string methodName) => Frames.Cancel(this, methodName);
    }

    public class ScriptableObject : Object { }

    public sealed class Coroutine
    {
        internal IEnumerator Routine;
        internal MonoBehaviour Owner;
        internal float ResumeAt;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    /// <summary>
    /// The engine's frame loop, which a host or a test drives: Run advances Time, then runs
    /// Update on every live behaviour, the due coroutines and the due Invoke timers.
    /// </summary>
    public static class Frames
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly List<Coroutine> Routines = new List<Coroutine>();
        private static readonly List<(MonoBehaviour Owner, string Method, float Next, float Rate)> Timers =
            new List<(MonoBehaviour, string, float, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Run(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            // Only Update runs each frame. Unity also calls FixedUpdate and LateUpdate.
            foreach (var mb in Live.ToArray())
                if (mb && mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, "Update");
            Live.RemoveAll(mb => !mb);
            foreach (var co in Routines.ToArray())
                if (Time.time >= co.ResumeAt) Step(co);
            for (int i = 0; i < Timers.Count; i++)
            {
                var timer = Timers[i];
                if (!timer.Owner) { Timers.RemoveAt(i--); continue; }
                if (Time.time < timer.Next) continue;
                Call(timer.Owner, timer.Method);
                if (timer.Rate > 0f && i < Timers.Count && Timers[i] == timer) Timers[i] = (timer.Owner, timer.Method, timer.Next + timer.Rate, timer.Rate);
                else Timers.Remove(timer);
            }
            Input.EndFrame();
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.m_awoken) return;
            mb.m_awoken = true;
            Live.Add(mb);
            Call(mb, "Awake");
        }

        internal static void AwakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb) Awake(mb);
            foreach (var child in go.transform.m_children.ToArray()) AwakeTree(child.gameObject);
        }

        internal static void Call(MonoBehaviour mb, string method)
        {
            var type = mb.GetType();
            if (!Methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            if (info == null) return;
            try { info.Invoke(mb, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine($"[Error  :   Unity] {type.Name}.{method}: {e.InnerException}"); }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Routine = routine, Owner = owner };
            Routines.Add(co);
            Step(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            // Here only a destroyed owner ends a coroutine. Unity also stops a behaviour's
            // coroutines when its GameObject is deactivated.
            if (!co.Owner || !co.Routine.MoveNext())
            {
                Routines.Remove(co);
                return;
            }
            // Any yielded value other than WaitForSeconds waits one frame. Unity instead waits for
            // a yielded Coroutine or nested IEnumerator to finish.
            co.ResumeAt = co.Routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : Time.time + 1e-6f;
        }

        internal static void Schedule(MonoBehaviour owner, string method, float time, float rate) =>
            Timers.Add((owner, method, Time.time + time, rate));

        internal static void Cancel(MonoBehaviour owner, string method) =>
            Timers.RemoveAll(t => ReferenceEquals(t.Owner, owner) && t.Method == method);
    }

    /// <summary>Copies objects as Instantiate does: references inside the copy point at the copy's own parts.</summary>
    internal static class Cloner
    {
        /// <summary>Copies the object; a copied GameObject is placed, then its behaviours wake.</summary>
        public static Object Clone(Object original, Transform parent, Action<Transform> place = null)
        {
            var map = new Dictionary<object, object>(ReferenceComparer.Instance);
            GameObject root = original is GameObject g ? g : (original as Component)?.gameObject;
            if (root == null)
            {
                var copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                FixFields(copy, map);
                return copy;
            }
            var clone = CopyTree(root, map);
            clone.name = root.name + "(Clone)";
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Value is Component c && !(c is Transform)) FixFields(c, map);
            clone.m_activeSelf = false;
            if (parent != null) clone.transform.SetParent(parent);
            place?.Invoke(clone.transform);
            clone.SetActive(root.m_activeSelf);
            return (Object)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var transform = (Transform)source.transform.ShallowCopy();
            transform.m_children = new List<Transform>();
            transform.m_parent = null;
            var go = new GameObject(source.name, transform) { m_activeSelf = source.m_activeSelf };
            map[source] = go;
            map[source.transform] = transform;
            foreach (var c in source.m_components)
            {
                if (c is Transform) continue;
                // Every field is copied, serialized or not. Unity's Instantiate copies only
                // serialized fields and leaves the others as the constructor set them.
                var copy = (Component)c.ShallowCopy();
                copy.m_gameObject = go;
                if (copy is MonoBehaviour mb) mb.m_awoken = false;
                go.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in source.transform.m_children)
            {
                var childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.m_parent = transform;
                transform.m_children.Add(childCopy.transform);
            }
            return go;
        }

        private static void FixFields(object target, Dictionary<object, object> map)
        {
            for (var t = target.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && f.FieldType != typeof(string))
                        f.SetValue(target, Remap(f.GetValue(target), map));
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value is Delegate || value.GetType().IsPrimitive) return value;
            if (map.TryGetValue(value, out var mapped)) return mapped;
            if (value is Object) return value;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            var type = value.GetType();
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (var item in list) copy.Add(Remap(item, map));
                return copy;
            }
            if (!type.IsValueType && type.IsSerializable)
            {
                var copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
                map[value] = copy;
                FixFields(copy, map);
                return copy;
            }
            return value;
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
