// Stand-in for the game engine (UnityEngine): objects, components, the transform hierarchy, time
// and the frame loop (Engine.Step), enough for the plug-in's own code to run outside the engine.
namespace UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

/// <summary>
/// Objects count as null once destroyed, as in Unity. Every GameObject registers itself with
/// Engine, which finds message methods by reflection and orders behaviours by
/// DefaultExecutionOrder. Destroy only queues the object, and Engine.Step removes queued objects at
/// the end of a frame, so an object destroyed outside Step stays alive until the next Step.
/// Instantiate copies the object tree by reflection.
/// </summary>
public class Object {
    string label = "";
    internal bool destroyed;
    public virtual string name { get => label; set => label = value; }
    public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
    public static bool operator ==(Object a, Object b) { bool x = a, y = b; return x && y ? ReferenceEquals(a, b) : x == y; }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    public override string ToString() => name;
    public static T[] FindObjectsOfType<T>() where T : Component => Engine.objects.Where(o => o && o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
    /// <summary>Destroys at the end of the current (or next) frame, or after t seconds of stand-in time.</summary>
    public static void Destroy(Object o, float t = 0f) => Engine.Destroy(o, t);
    public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null, Vector3.zero, Quaternion.identity, true);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object =>
        Engine.Clone(original, parent, Vector3.zero, Quaternion.identity, worldPositionStays);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Engine.Clone(original, null, position, rotation, false);
}

public sealed class GameObject : Object {
    internal readonly List<Component> components = new List<Component>();
    internal bool active = true;
    public int layer;
    public Transform transform { get; }
    public GameObject(string name = "New Game Object") {
        this.name = name;
        transform = new Transform { owner = this };
        components.Add(transform);
        Engine.objects.Add(this);
    }
    public static GameObject Find(string name) => Engine.objects.FirstOrDefault(o => o && o.activeInHierarchy && o.name == name);
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Unlike Unity, deactivating calls no OnDisable, and activating calls Awake but never
    /// OnEnable.
    /// </summary>
    public void SetActive(bool value) { active = value; if (activeInHierarchy) Engine.Awaken(this); }
    public T AddComponent<T>() where T : Component {
        var component = (T)Activator.CreateInstance(typeof(T), true);
        component.owner = this;
        components.Add(component);
        // A particle system always comes with the renderer that draws it.
        if (component is ParticleSystem && !GetComponent<ParticleSystemRenderer>()) AddComponent<ParticleSystemRenderer>();
        // Only Awake is called; Unity also calls OnEnable, which this stub never calls on any
        // path.
        if (component is MonoBehaviour behaviour && activeInHierarchy) Engine.Awaken(behaviour);
        return component;
    }
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
        var found = new List<T>();
        Collect(found, includeInactive);
        return found.ToArray();
    }
    void Collect<T>(List<T> found, bool includeInactive) {
        if (!includeInactive && !activeInHierarchy) return;
        found.AddRange(components.OfType<T>());
        foreach (var child in transform.children.ToArray()) child.gameObject.Collect(found, includeInactive);
    }
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T GetComponentInParent<T>() {
        // Inactive parents are searched too, unlike Unity, whose GetComponentInParent skips
        // inactive GameObjects by default.
        for (var t = transform; t; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
        return default;
    }
}

public class Component : Object {
    internal GameObject owner;
    public GameObject gameObject => owner;
    public Transform transform => owner.transform;
    public override string name { get => owner.name; set => owner.name = value; }
    public T GetComponent<T>() => owner.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
}

public class Behaviour : Component {
    bool on = true;
    /// <summary>
    /// Disabling calls OnDisable even on a behaviour that never woke or sits on an inactive object,
    /// and enabling calls no OnEnable; Unity sends those messages only to active, awake behaviours.
    /// </summary>
    public bool enabled { get => on; set { if (on && !value) Engine.Call(this, "OnDisable"); on = value; } }
}

public class MonoBehaviour : Behaviour {
    internal bool awoken, started;
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute {
    public DefaultExecutionOrder(int order) { this.order = order; }
    public int order { get; }
}

public sealed class Transform : Component {
    internal Transform parentTransform;
    internal readonly List<Transform> children = new List<Transform>();
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;
    public Transform parent { get => parentTransform; set => SetParent(value, true); }
    public void SetParent(Transform value, bool worldPositionStays = true) {
        Vector3 p = position; Quaternion r = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = value;
        value?.children.Add(this);
        // Only position and rotation are kept; Unity also adjusts localScale so that the world
        // scale stays the same.
        if (worldPositionStays) { position = p; rotation = r; }
        if (gameObject.activeInHierarchy) Engine.Awaken(gameObject);
    }
    public Vector3 position {
        get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
        set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
    }
    public Quaternion rotation {
        get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
        set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
    }
    public Vector3 localEulerAngles { set => localRotation = Quaternion.Euler(value); }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    public Vector3 TransformPoint(Vector3 p) {
        Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
        return parentTransform ? parentTransform.TransformPoint(local) : local;
    }
    public Vector3 InverseTransformPoint(Vector3 p) {
        Vector3 local = Quaternion.Inverse(localRotation) * ((parentTransform ? parentTransform.InverseTransformPoint(p) : p) - localPosition);
        return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
    }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    public bool IsChildOf(Transform t) { for (var x = this; x; x = x.parent) if (x == t) return true; return false; }
    /// <summary>A direct child by name, or a '/'-separated path of names.</summary>
    public Transform Find(string path) {
        Transform at = this;
        foreach (var part in path.Split('/')) { at = at.children.FirstOrDefault(c => c.name == part); if (!at) return null; }
        return at;
    }
}

public static class Time {
    public static float deltaTime { get; internal set; }
    public static float fixedDeltaTime { get; set; } = .02f;
    public static double timeAsDouble { get; internal set; }
    public static double fixedTimeAsDouble { get; internal set; }
    public static float realtimeSinceStartup => (float)timeAsDouble;
    public static int frameCount { get; internal set; }
}

public static class Debug {
    public static void Log(object message) => Console.WriteLine("[Info   :   Unity] " + message);
    public static void LogWarning(object message) => Console.WriteLine("[Warning:   Unity] " + message);
    public static void LogError(object message) => Console.WriteLine("[Error  :   Unity] " + message);
}

public sealed class AnimationEvent {
    public Object objectReferenceParameter;
}

/// <summary>
/// The stand-in's frame loop and object bookkeeping. Step runs frames the way the engine does:
/// Start once before a behaviour's first frame, FixedUpdate at the fixed rate, Update, the
/// particle simulation, LateUpdate, then the destructions that have come due.
/// </summary>
public static class Engine {
    internal static readonly List<GameObject> objects = new List<GameObject>();
    static readonly List<(Object target, double due)> pending = new List<(Object, double)>();
    static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
    static bool stepping;
    static GameObject assets;
    /// <summary>An inactive holder for loaded assets, so they exist without taking part in frames.</summary>
    internal static Transform Assets { get { if (!assets) { assets = new GameObject("Assets"); assets.active = false; } return assets.transform; } }

    public static void Step(int frames = 1, float deltaTime = 1f / 60f) {
        for (int frame = 0; frame < frames; frame++) {
            stepping = true;
            try {
                Time.frameCount++; Time.deltaTime = deltaTime; Time.timeAsDouble += deltaTime;
                var running = Behaviours();
                foreach (var b in running) if (Live(b) && !b.started) { b.started = true; Call(b, "Start"); }
                while (Time.fixedTimeAsDouble + Time.fixedDeltaTime <= Time.timeAsDouble) {
                    Time.fixedTimeAsDouble += Time.fixedDeltaTime;
                    foreach (var b in running) if (Live(b)) Call(b, "FixedUpdate");
                }
                foreach (var b in running) if (Live(b)) Call(b, "Update");
                foreach (var system in objects.ToArray().Where(o => o && o.activeInHierarchy).SelectMany(o => o.components.OfType<ParticleSystem>()))
                    system.Simulate(deltaTime);
                foreach (var b in running) if (Live(b)) Call(b, "LateUpdate");
            } finally { stepping = false; }
            foreach (var due in pending.Where(p => p.due <= Time.timeAsDouble).ToArray()) { pending.Remove(due); Kill(due.target); }
        }
    }

    static bool Live(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;
    static List<MonoBehaviour> Behaviours() => objects.Where(o => o && o.activeInHierarchy)
        .SelectMany(o => o.components.OfType<MonoBehaviour>())
        .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
    internal static IEnumerable<T> Live<T>() where T : Behaviour => objects.Where(o => o && o.activeInHierarchy)
        .SelectMany(o => o.components.OfType<T>()).Where(c => c.enabled);

    /// <summary>
    /// Calls a behaviour's message method by name; an exception from a frame is logged and the
    /// frame goes on, while one from Awake outside a frame reaches the caller.
    /// </summary>
    internal static void Call(Component target, string message) {
        var type = target.GetType();
        if (!methods.TryGetValue((type, message), out var method)) {
            for (var t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[(type, message)] = method;
        }
        if (method == null) return;
        // Outside a frame the exception reaches the caller, such as AddComponent or Instantiate,
        // unlike Unity, which logs exceptions from message methods and carries on.
        if (!stepping) { method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); return; }
        try { method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
        catch (Exception e) { Debug.LogError(e); }
    }

    internal static void Awaken(MonoBehaviour b) { if (b.awoken) return; b.awoken = true; Call(b, "Awake"); }
    internal static void Awaken(GameObject root) {
        foreach (var b in root.GetComponentsInChildren<MonoBehaviour>()) if (b) Awaken(b);
    }

    internal static void Destroy(Object target, float delay) {
        if (!target) return;
        pending.Add((target, Time.timeAsDouble + Math.Max(0f, delay)));
    }

    static void Kill(Object target) {
        if (!target) return;
        if (target is GameObject g) {
            foreach (var child in g.transform.children.ToArray()) Kill(child.gameObject);
            // OnDestroy is never called here, unlike Unity, which sends OnDestroy to the awoken
            // behaviours it destroys.
            foreach (var c in g.components) { if (c is MonoBehaviour b && b.awoken && b.enabled) Call(b, "OnDisable"); c.destroyed = true; }
            g.transform.parentTransform?.children.Remove(g.transform);
            objects.Remove(g);
        } else if (target is Component c) {
            // Destroying a Transform is silently ignored; Unity refuses it with a logged error.
            if (c is Transform) return;
            if (c is MonoBehaviour b && b.awoken && b.enabled) Call(b, "OnDisable");
            c.owner.components.Remove(c);
        }
        target.destroyed = true;
    }

    /// <summary>
    /// Copies a GameObject with its children and components. References inside the copied tree
    /// point at the copies; serializable data is copied deeply, while other engine objects (assets
    /// and prefabs outside the tree) stay shared, as the engine's instantiation does.
    /// </summary>
    internal static T Clone<T>(T original, Transform parent, Vector3 position, Quaternion rotation, bool keepPlace) where T : Object {
        var source = original as GameObject ?? (original as Component)?.gameObject
            ?? throw new ArgumentException("Only GameObjects and components can be instantiated");
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var pairs = new List<(Component, Component)>();
        var copy = Tree(source, map, pairs);
        foreach (var (from, to) in pairs) {
            // Every instance field is copied, private and non-serialized ones included, and the
            // twin made by GetUninitializedObject runs no constructor or field initializer;
            // Unity's Instantiate copies only serialized fields and leaves the rest at their
            // constructed values.
            for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Copy(f.GetValue(from), map));
            if (to is MonoBehaviour b) b.awoken = b.started = false;
        }
        copy.name = source.name + "(Clone)";
        if (parent) {
            copy.transform.SetParent(parent, false);
            if (keepPlace) { copy.transform.position = source.transform.position; copy.transform.rotation = source.transform.rotation; }
        } else {
            copy.transform.localPosition = keepPlace ? source.transform.position : position;
            copy.transform.localRotation = keepPlace ? source.transform.rotation : rotation;
        }
        if (copy.activeInHierarchy) Awaken(copy);
        return original is GameObject ? copy as T : (T)map[original];
    }

    static GameObject Tree(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs) {
        var copy = new GameObject(source.name) { layer = source.layer };
        copy.active = source.active;
        var t = copy.transform;
        t.localPosition = source.transform.localPosition; t.localRotation = source.transform.localRotation; t.localScale = source.transform.localScale;
        map[source] = copy; map[source.transform] = t;
        foreach (var c in source.components) {
            if (c is Transform) continue;
            var twin = (Component)RuntimeHelpers.GetUninitializedObject(c.GetType());
            twin.owner = copy; copy.components.Add(twin);
            map[c] = twin; pairs.Add((c, twin));
        }
        foreach (var child in source.transform.children) {
            var sub = Tree(child.gameObject, map, pairs);
            sub.transform.parentTransform = t; t.children.Add(sub.transform);
        }
        return copy;
    }

    static object Copy(object value, Dictionary<object, object> map) {
        if (value == null) return null;
        if (map.TryGetValue(value, out var done)) return done;
        var type = value.GetType();
        if (value is Object || type.IsValueType || value is string || !type.IsSerializable || value is Delegate) return value;
        if (value is Array array) {
            var copy = (Array)array.Clone(); map[value] = copy;
            if (!type.GetElementType().IsValueType) for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(array.GetValue(i), map), i);
            return copy;
        }
        var result = RuntimeHelpers.GetUninitializedObject(type); map[value] = result;
        for (var t = type; t != null; t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                f.SetValue(result, Copy(f.GetValue(value), map));
        return result;
    }
}
