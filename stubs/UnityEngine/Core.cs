// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform,
// Time and the frame loop (StubEngine). Plain C#, written from the mod's callers; no renderer, no physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent(Type type) : Attribute { public Type m_Type0 = type; }

public class Object
{
    static int s_nextId;
    int _id = ++s_nextId;
    internal bool _destroyed;
    string _name = "";
    public virtual string name { get => _name; set => _name = value ?? ""; }
    public int GetInstanceID() => _id;
    /// <summary>
    /// Returns the bare name; Unity's ToString adds the type in parentheses after it.
    /// </summary>
    public override string ToString() => name;

    static bool Alive(Object o) => o is not null && !o._destroyed;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
    public override int GetHashCode() => _id;

    public static void Destroy(Object obj, float t = 0f)
    {
        if (Alive(obj)) StubEngine.ScheduleDestroy(obj, Time.time + t);
    }

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        (T)Clone(original, parent, null, worldPositionStays);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)Clone(original, null, (position, rotation), true);

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object =>
        StubEngine.SceneObjects().Where(g => g.activeInHierarchy)
            .SelectMany(g => typeof(GameObject).IsAssignableFrom(typeof(T)) ? new Object[] { g } : g._components.ToArray())
            .OfType<T>().ToArray();

    static Object Clone(Object original, Transform parent, (Vector3, Quaternion)? place, bool worldPositionStays)
    {
        if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        if (source == null)
        {
            // A shallow copy: reference fields such as a Material's property store or a Mesh's
            // arrays stay shared with the original, whereas Unity's Instantiate gives the clone
            // its own copy of that data.
            var copy = (Object)original.MemberwiseClone();
            copy._id = ++s_nextId;
            copy.name = original.name + "(Clone)";
            return copy;
        }
        var map = new Dictionary<object, object>(SameObject.Instance);
        GameObject root = CopyTree(source, map);
        root.name = source.name + "(Clone)";
        foreach (var pair in map.ToArray())
            if (pair.Key is Component from) Copier.CopyFields(from, (Component)pair.Value, map);
        if (place is var (pos, rot))
        {
            root.transform.SetParent(parent, false);
            root.transform.SetPositionAndRotation(pos, rot);
        }
        else if (parent != null)
        {
            root.transform.SetParent(parent, worldPositionStays);
            if (worldPositionStays) root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
        }
        root._inScene = true;
        if (root.transform._parent == null) StubEngine.AddRoot(root);
        if (root.activeInHierarchy) root.Activate();
        return (Object)map[original];
    }

    static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
    {
        var go = new GameObject(source.name, null, false) { _activeSelf = source._activeSelf, layer = source.layer, tag = source.tag };
        map[source] = go;
        foreach (var c in source._components)
        {
            Component copy;
            if (c is Transform)
            {
                if (c.GetType() != typeof(Transform)) go.ReplaceTransform((Transform)Activator.CreateInstance(c.GetType(), true));
                copy = go.transform;
            }
            else { copy = (Component)Activator.CreateInstance(c.GetType(), true); copy._gameObject = go; go._components.Add(copy); }
            if (c is Behaviour b) ((Behaviour)copy)._enabled = b._enabled;
            copy.name = source.name;
            map[c] = copy;
        }
        var t = source.transform;
        go.transform._localPosition = t._localPosition; go.transform._localRotation = t._localRotation; go.transform._localScale = t._localScale;
        foreach (var child in t._children) CopyTree(child.gameObject, map).transform.SetParent(go.transform, false);
        return go;
    }

    sealed class SameObject : IEqualityComparer<object>
    {
        internal static readonly SameObject Instance = new();
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }

    // Unity copies an object's serialized state: engine components (stand-ins) keep all of theirs, the mod's
    // scripts their public and [SerializeField] fields; references into the copied hierarchy point at the copy.
    static class Copier
    {
        static readonly Assembly Engine = typeof(Object).Assembly;
        static readonly HashSet<Type> CoreTypes = [typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform)];

        internal static void CopyFields(object from, object to, Dictionary<object, object> map, int depth = 0)
        {
            for (var type = from.GetType(); type != null && !CoreTypes.Contains(type); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType) || f.IsNotSerialized) continue;
                    if (type.Assembly != Engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(to, Value(f.GetValue(from), map, depth));
                }
        }

        static object Value(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null || v is string || v.GetType().IsValueType || v is Delegate) return v;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (depth > 6 || v is Type || v is MemberInfo) return v;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Value(a.GetValue(i), map, depth + 1), i);
                return copy;
            }
            object made;
            try { made = Activator.CreateInstance(v.GetType(), true); } catch { return v; }
            // Dictionaries are copied here, though Unity's serializer skips them, so in Unity a
            // clone's dictionary field holds only what its initializer gives.
            if (v is IDictionary d) { foreach (DictionaryEntry e in d) ((IDictionary)made)[e.Key] = Value(e.Value, map, depth + 1); }
            else if (v is IList l) { ((IList)made).Clear(); foreach (var e in l) ((IList)made).Add(Value(e, map, depth + 1)); }
            else CopyFields(v, made, map, depth + 1);
            return made;
        }
    }
}

public class GameObject : Object
{
    internal readonly List<Component> _components = new();
    internal bool _activeSelf = true, _inScene;
    public int layer;
    public string tag = "Untagged";

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, null, true) { }
    public GameObject(string name, params Type[] components) : this(name, null, true)
    {
        foreach (var type in components) AddComponent(type);
    }
    internal GameObject(string name, object _, bool inScene)
    {
        this.name = name;
        _components.Add(new Transform { _gameObject = this });
        _inScene = inScene;
        if (inScene) StubEngine.AddRoot(this);
    }

    public Transform transform => (Transform)_components[0];
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy => _activeSelf && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);
    public bool isInScene => transform.root.gameObject._inScene;

    public void SetActive(bool value)
    {
        if (_activeSelf == value) return;
        bool was = activeInHierarchy;
        _activeSelf = value;
        if (was == activeInHierarchy) return;
        if (value) Activate();
        else Deactivate();
    }

    // Wakes (or enables again) every component of an object that has just become active in the scene.
    internal void Activate()
    {
        if (!isInScene || !activeInHierarchy) return;
        foreach (var c in AllComponents(this))
            if (!c.Ran(LifeStage.Awake)) c.Wake();
            else if (c is Behaviour { _enabled: true }) c.Send("OnEnable");
    }
    internal void Deactivate()
    {
        foreach (var c in AllComponents(this)) if (c is Behaviour { _enabled: true } b && b.Ran(LifeStage.Awake)) b.Send("OnDisable");
    }

    static IEnumerable<Component> AllComponents(GameObject go) =>
        go._components.ToArray().Concat(go.transform._children.ToArray().Where(t => t.gameObject._activeSelf).SelectMany(t => AllComponents(t.gameObject)));

    internal void ReplaceTransform(Transform t)
    {
        var old = transform;
        t._gameObject = this;
        t._localPosition = old._localPosition; t._localRotation = old._localRotation; t._localScale = old._localScale;
        t._parent = old._parent; t._children.AddRange(old._children);
        foreach (var c in t._children) c._parent = t;
        if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = t;
        _components[0] = t;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (typeof(Transform).IsAssignableFrom(type))
        {
            if (type.IsInstanceOfType(transform)) return transform;
            ReplaceTransform((Transform)Activator.CreateInstance(type, true));
            return transform;
        }
        foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
        var c = (Component)Activator.CreateInstance(type, true);
        c._gameObject = this;
        c.name = name;
        _components.Add(c);
        if (activeInHierarchy && isInScene) c.Wake();
        return c;
    }

    public Component GetComponent(Type type) => _components.FirstOrDefault(c => !c._destroyed && type.IsInstanceOfType(c));
    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public T[] GetComponents<T>() => _components.Where(c => !c._destroyed).OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        Collect(this, list, includeInactive);
        return list.ToArray();
    }
    static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        list.AddRange(go.GetComponents<T>());
        foreach (var child in go.transform._children.ToArray()) Collect(child.gameObject, list, includeInactive);
    }
    /// <summary>
    /// includeInactive is ignored: inactive objects up the chain are searched too, whereas Unity by
    /// default skips them.
    /// </summary>
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; t != null; t = t._parent)
            if (t.gameObject.GetComponent(typeof(T)) is Component found) return (T)(object)found;
        return default;
    }

    /// <summary>
    /// A message no component handles is dropped silently; Unity's default RequireReceiver option
    /// logs an error instead.
    /// </summary>
    public void SendMessage(string methodName) { foreach (var c in _components.ToArray()) if (c is Behaviour b ? b.isActiveAndEnabled : true) c.Send(methodName); }
}

internal enum LifeStage { Awake = 1, Start = 2 }

public class Component : Object
{
    internal GameObject _gameObject;
    internal LifeStage _stages;
    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject?.transform;
    public override string name { get => _gameObject?.name ?? base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
    /// <summary>
    /// A tag that is not defined simply compares unequal here; Unity reports an error for it.
    /// </summary>
    public bool CompareTag(string t) => _gameObject.tag == t;

    internal bool Ran(LifeStage s) => (_stages & s) != 0;
    internal void Wake()
    {
        if (Ran(LifeStage.Awake) || _destroyed) return;
        _stages |= LifeStage.Awake;
        StubEngine.Register(this);
        Send("Awake");
        if (this is Behaviour b && b._enabled && !_destroyed) Send("OnEnable");
    }
    internal void Send(string message) => StubEngine.Call(this, message);

    public T GetComponent<T>() => _gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
    public void SendMessage(string methodName) => _gameObject.SendMessage(methodName);
}

public class Behaviour : Component
{
    internal bool _enabled = true;
    public bool enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (Ran(LifeStage.Awake) && _gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
        }
    }
    public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy && !_destroyed;
}

public class MonoBehaviour : Behaviour { }

public class Transform : Component
{
    internal Vector3 _localPosition;
    internal Quaternion _localRotation = Quaternion.identity;
    internal Vector3 _localScale = Vector3.one;
    internal Transform _parent;
    internal readonly List<Transform> _children = new();

    public Transform parent => _parent;
    public Transform root => _parent == null ? this : _parent.root;
    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];

    public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
    public Vector3 localScale { get => _localScale; set => _localScale = value; }
    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
        set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }
    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
    public Vector3 InverseTransformPoint(Vector3 p) => Divide(Quaternion.Inverse(rotation) * (p - position), lossyScale);
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    static Vector3 Divide(Vector3 v, Vector3 s) => new(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t != null; t = t._parent) if (t == parent) return true;
        return false;
    }

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (parent == _parent) return;
        bool wasActive = gameObject.activeInHierarchy;
        Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
        if (_parent != null) _parent._children.Remove(this); else StubEngine.RemoveRoot(gameObject);
        _parent = parent;
        if (parent != null) parent._children.Add(this); else StubEngine.AddRoot(gameObject);
        if (worldPositionStays)
        {
            position = pos; rotation = rot;
            var ps = parent == null ? Vector3.one : parent.lossyScale;
            _localScale = Divide(scale, ps);
        }
        if (!wasActive && gameObject.activeInHierarchy) gameObject.Activate();
        else if (wasActive && !gameObject.activeInHierarchy) gameObject.Deactivate();
    }

    public Transform Find(string path)
    {
        Transform t = this;
        foreach (var part in path.Split('/'))
            if ((t = t._children.FirstOrDefault(c => c.name == part)) == null) return null;
        return t;
    }
    public void SetAsLastSibling()
    {
        if (_parent == null) return;
        _parent._children.Remove(this);
        _parent._children.Add(this);
    }
}

public static class Time
{
    public static float time { get; internal set; }
    /// <summary>
    /// No time scale exists here, so unscaled time is always the game time; Unity's follows real
    /// time whatever Time.timeScale is.
    /// </summary>
    public static float unscaledTime => time;
    public static float deltaTime { get; internal set; }
    /// <summary>
    /// Fixed at 0.02 seconds and read-only here; in Unity a script can set it.
    /// </summary>
    public static float fixedDeltaTime { get; } = 0.02f;
    public static int frameCount { get; internal set; }
}

public struct LayerMask
{
    static readonly string[] Names = ["Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "", "", "smoke", "viewblock", "WaterVolume", "Hidden", "", "", "", "skybox"];
    public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
}

// The frame loop: the host calls Step for each frame, as the engine's player loop would.
public static class StubEngine
{
    static readonly List<GameObject> Roots = new();
    static readonly List<Component> Live = new();
    static readonly List<(Object obj, float at)> Doomed = new();
    static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
    static float s_fixedAccumulator, s_fixedTime;

    // A lifecycle call that throws is printed; the frame goes on, as in Unity.
    static void OnException(Exception e) => Console.WriteLine("[Exception] " + e);

    internal static void AddRoot(GameObject go) { if (go._inScene && !Roots.Contains(go)) Roots.Add(go); }
    internal static void RemoveRoot(GameObject go) => Roots.Remove(go);
    internal static void Register(Component c) => Live.Add(c);
    // Takes a root object out of the scene, as a prefab asset: nothing of it runs or is found.
    public static void MakeAsset(GameObject root) { Roots.Remove(root); root._inScene = false; }
    public static IEnumerable<GameObject> SceneObjects()
    {
        var stack = new Stack<Transform>(Roots.Where(r => !r._destroyed).Select(r => r.transform));
        while (stack.Count > 0)
        {
            var t = stack.Pop();
            yield return t.gameObject;
            foreach (var c in t._children) stack.Push(c);
        }
    }

    internal static void Call(Component c, string message)
    {
        var type = c.GetType();
        if (!Methods.TryGetValue((type, message), out var m))
        {
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Methods[(type, message)] = m;
        }
        if (m == null) return;
        try { m.Invoke(c, null); }
        catch (TargetInvocationException e) { OnException(e.InnerException); }
    }

    // Runs one frame of dt seconds: Start, FixedUpdate steps, Update, LateUpdate, rendering, destruction.
    public static void Step(float dt)
    {
        Time.frameCount++;
        Time.deltaTime = dt;
        s_fixedAccumulator += dt;
        float frameEnd = Time.time + dt;
        foreach (var c in Running()) if (!c.Ran(LifeStage.Start)) { c._stages |= LifeStage.Start; c.Send("Start"); }
        // Catch-up has no cap: a frame of 0.5 s runs 25 FixedUpdate steps, where Unity stops at
        // Time.maximumDeltaTime.
        while (s_fixedAccumulator >= Time.fixedDeltaTime - 1e-5f)
        {
            s_fixedAccumulator -= Time.fixedDeltaTime;
            Time.time = s_fixedTime += Time.fixedDeltaTime;
            Time.deltaTime = Time.fixedDeltaTime;
            foreach (var c in Running()) if (c.Ran(LifeStage.Start)) c.Send("FixedUpdate");
        }
        Time.time = frameEnd;
        Time.deltaTime = dt;
        foreach (var c in Running()) if (c.Ran(LifeStage.Start)) c.Send("Update");
        foreach (var c in Running()) if (c.Ran(LifeStage.Start)) c.Send("LateUpdate");
        Camera.RenderAll();
        // Destruction comes after the cameras render, so an object destroyed this frame still gets
        // OnPreCull and OnPostRender; Unity destroys before rendering.
        foreach (var (obj, _) in Doomed.Where(d => d.at <= Time.time).ToArray()) DestroyNow(obj);
        Doomed.RemoveAll(d => d.obj._destroyed);
        Live.RemoveAll(c => c._destroyed);
        Input.EndFrame();
    }

    static Component[] Running() => Live.Where(c => !c._destroyed && (c is Behaviour b ? b.isActiveAndEnabled : c.gameObject.activeInHierarchy) && c.gameObject.isInScene).ToArray();

    internal static void ScheduleDestroy(Object obj, float at) => Doomed.Add((obj, at));
    internal static void DestroyNow(Object obj)
    {
        if (obj._destroyed) return;
        if (obj is GameObject go)
        {
            foreach (var child in go.transform._children.ToArray()) DestroyNow(child.gameObject);
            foreach (var c in go._components.ToArray().Reverse()) if (c is not Transform) DestroyNow(c);
            go.transform._destroyed = true;
            if (go.transform._parent != null) go.transform._parent._children.Remove(go.transform);
            Roots.Remove(go);
        }
        else if (obj is Component c)
        {
            // Destroying a Transform destroys its whole GameObject here; Unity refuses to destroy
            // a Transform and logs an error.
            if (c is Transform && !c.gameObject._destroyed) { DestroyNow(c.gameObject); return; }
            if (c.Ran(LifeStage.Awake))
            {
                if (c is Behaviour b && b.isActiveAndEnabled) c.Send("OnDisable");
                c.Send("OnDestroy");
            }
            if (c is not Transform) c.gameObject._components.Remove(c);
        }
        obj._destroyed = true;
    }
}
