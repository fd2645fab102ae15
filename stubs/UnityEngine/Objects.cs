// Stand-in for Unity's UnityEngine.Object, GameObject, Component, Behaviour and MonoBehaviour:
// plain data and the bookkeeping the plug-in relies on (lifetime, components, cloning, message
// calls); not Unity's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Marks the stand-in's own bookkeeping fields. Instantiate sets them itself and never copies
/// them from the original.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
internal sealed class NotClonedAttribute : Attribute
{
}

/// <summary>
/// Base of everything the engine owns. Destroy and DestroyImmediate both act at once. A destroyed
/// object compares equal to null and converts to false, but its members stay readable.
/// </summary>
public class Object
{
    [NotCloned] private string _name = "";
    [NotCloned] private bool _destroyed;
    [NotCloned] private bool _dying;

    /// <summary>A component's name is its GameObject's name.</summary>
    public string name
    {
        get
        {
            return this is Component c ? c.gameObject?.name : _name;
        }
        set
        {
            if (this is Component c)
            {
                c.gameObject.name = value;
            }
            else
            {
                _name = value;
            }
        }
    }

    internal bool IsDestroyed => _destroyed;

    /// <summary>True while destruction is running (OnDestroy calls) and after it.</summary>
    internal bool IsGone => _destroyed || _dying;

    /// <summary>
    /// Clones a GameObject with its whole tree, or a component's GameObject tree (returning the
    /// clone's matching component). The clone is a root named original + "(Clone)".
    /// </summary>
    public static T Instantiate<T>(T original) where T : Object
    {
        return Cloner.Instantiate(original, null);
    }

    /// <summary>As Instantiate(original), then parented to parent keeping its local values.</summary>
    public static GameObject Instantiate(GameObject original, Transform parent)
    {
        return Cloner.Instantiate(original, parent);
    }

    /// <summary>Same as DestroyImmediate: the stand-in has no end of frame to defer to.</summary>
    public static void Destroy(Object obj)
    {
        DestroyImmediate(obj);
    }

    /// <summary>
    /// A GameObject takes its components and children with it and leaves its parent; a component
    /// leaves its GameObject; MonoBehaviours get OnDestroy first. Null or destroyed objects are
    /// ignored. A Transform cannot be destroyed on its own.
    /// </summary>
    public static void DestroyImmediate(Object obj)
    {
        if (obj is null || obj.IsGone)
        {
            return;
        }
        switch (obj)
        {
            case GameObject go:
                go.DestroyTree();
                break;
            case Transform:
                throw new InvalidOperationException("A Transform cannot be destroyed; destroy its GameObject instead.");
            case Component c:
                c.Teardown();
                break;
            default:
                obj._destroyed = true;
                break;
        }
    }

    /// <summary>Runs body while the object is dying, then marks it destroyed even if body throws.</summary>
    internal void Dispose(Action body)
    {
        _dying = true;
        try
        {
            body();
        }
        finally
        {
            _dying = false;
            _destroyed = true;
        }
    }

    /// <summary>False for null and for destroyed objects.</summary>
    public static implicit operator bool(Object obj)
    {
        return obj is not null && !obj._destroyed;
    }

    /// <summary>Null and destroyed objects are all equal; live objects compare by reference.</summary>
    public static bool operator ==(Object a, Object b)
    {
        bool aLive = a;
        bool bLive = b;
        if (!aLive || !bLive)
        {
            return aLive == bLive;
        }
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b)
    {
        return !(a == b);
    }

    public override bool Equals(object other)
    {
        return other is Object o ? this == o : other is null && _destroyed;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    public override string ToString()
    {
        return $"{name} ({GetType().FullName})";
    }
}

public sealed class GameObject : Object
{
    /// <summary>Live GameObjects in creation order.</summary>
    internal static readonly List<GameObject> Live = new List<GameObject>();

    [NotCloned] private readonly List<Component> _components = new List<Component>();
    [NotCloned] private Transform _transform;
    [NotCloned] private bool _activeSelf = true;

    public GameObject()
        : this("New Game Object")
    {
    }

    public GameObject(string name)
        : this(name, Type.EmptyTypes)
    {
    }

    /// <summary>
    /// The object always gets a Transform, or a RectTransform when typeof(RectTransform) is listed;
    /// the other listed types are added in order, as AddComponent does.
    /// </summary>
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
        _transform = (Transform)Messages.Create(rect ? typeof(RectTransform) : typeof(Transform));
        Attach(_transform);
        Live.Add(this);
        foreach (Type type in components)
        {
            if (!typeof(Transform).IsAssignableFrom(type))
            {
                AddComponent(type);
            }
        }
    }

    public Transform transform => _transform;

    public bool activeSelf => _activeSelf;

    public bool activeInHierarchy
    {
        get
        {
            Transform parent = _transform.parent;
            return _activeSelf && (parent is null || parent.gameObject.activeInHierarchy);
        }
    }

    internal List<Component> Components => _components;

    public void SetActive(bool value)
    {
        _activeSelf = value;
    }

    public T AddComponent<T>() where T : Component
    {
        return (T)AddComponent(typeof(T));
    }

    /// <summary>Creates the component with its parameterless constructor, then runs Awake.</summary>
    public Component AddComponent(Type componentType)
    {
        if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
        {
            throw new ArgumentException($"{componentType} is not a concrete Component type.", nameof(componentType));
        }
        if (typeof(Transform).IsAssignableFrom(componentType))
        {
            throw new ArgumentException("The Transform comes with the GameObject; list typeof(RectTransform) in its constructor instead.", nameof(componentType));
        }
        var component = (Component)Messages.Create(componentType);
        Attach(component);
        if (component is MonoBehaviour behaviour)
        {
            Messages.Send(behaviour, "Awake");
        }
        return component;
    }

    internal void Attach(Component component)
    {
        component.SetOwner(this);
        _components.Add(component);
        if (component is MonoBehaviour behaviour)
        {
            MonoBehaviour.Live.Add(behaviour);
        }
    }

    /// <summary>T may be any base class or interface of the component.</summary>
    public T GetComponent<T>()
    {
        foreach (Component c in _components)
        {
            if (c is T match)
            {
                return match;
            }
        }
        return default;
    }

    public T[] GetComponents<T>()
    {
        var found = new List<T>();
        foreach (Component c in _components)
        {
            if (c is T match)
            {
                found.Add(match);
            }
        }
        return found.ToArray();
    }

    /// <summary>Searches this object first, then its children depth-first, active or not.</summary>
    public T GetComponentInChildren<T>()
    {
        T found = GetComponent<T>();
        if (found is not null)
        {
            return found;
        }
        for (int i = 0; i < _transform.childCount; i++)
        {
            found = _transform.GetChild(i).gameObject.GetComponentInChildren<T>();
            if (found is not null)
            {
                return found;
            }
        }
        return default;
    }

    internal void DestroyTree()
    {
        Dispose(() =>
        {
            _transform.SetParent(null);
            while (_transform.childCount > 0)
            {
                GameObject child = _transform.GetChild(0).gameObject;
                // Destroying the child detaches it, so the loop always makes progress.
                DestroyImmediate(child);
                child.transform.SetParent(null);
            }
            foreach (Component c in _components.ToArray())
            {
                if (!ReferenceEquals(c, _transform))
                {
                    c.Teardown();
                }
            }
            _transform.Teardown();
            _components.Clear();
            Live.Remove(this);
        });
    }
}

public class Component : Object
{
    [NotCloned] private GameObject _gameObject;

    public GameObject gameObject => _gameObject;

    public Transform transform => _gameObject?.transform;

    internal void SetOwner(GameObject owner)
    {
        _gameObject = owner;
    }

    public T GetComponent<T>()
    {
        return _gameObject.GetComponent<T>();
    }

    public T[] GetComponents<T>()
    {
        return _gameObject.GetComponents<T>();
    }

    public T GetComponentInChildren<T>()
    {
        return _gameObject.GetComponentInChildren<T>();
    }

    /// <summary>Runs OnDestroy on a MonoBehaviour, then takes the component off its GameObject.</summary>
    internal void Teardown()
    {
        if (IsGone)
        {
            return;
        }
        Dispose(() =>
        {
            try
            {
                if (this is MonoBehaviour behaviour)
                {
                    Messages.Send(behaviour, "OnDestroy");
                }
            }
            finally
            {
                _gameObject.Components.Remove(this);
                if (this is MonoBehaviour behaviour)
                {
                    MonoBehaviour.Live.Remove(behaviour);
                }
            }
        });
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;

    public bool isActiveAndEnabled => !IsDestroyed && enabled && gameObject is not null && gameObject.activeInHierarchy;
}

/// <summary>
/// Awake, Update and OnDestroy are found by name (any access, up the class hierarchy) and called by
/// AddComponent / Instantiate, Host.RunFrame and Destroy.
/// </summary>
public class MonoBehaviour : Behaviour
{
    /// <summary>Live MonoBehaviours in creation order.</summary>
    internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
}

/// <summary>Reflection helpers: creating components and calling their message methods.</summary>
internal static class Messages
{
    private static readonly ConcurrentDictionary<(Type, string), MethodInfo> Cache
        = new ConcurrentDictionary<(Type, string), MethodInfo>();

    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>Calls the parameterless instance method named message, if the type has one.</summary>
    internal static void Send(MonoBehaviour target, string message)
    {
        MethodInfo method = Cache.GetOrAdd((target.GetType(), message), key => Find(key.Item1, key.Item2));
        method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    private static MethodInfo Find(Type type, string name)
    {
        for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            MethodInfo method = t.GetMethod(name, Members | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method != null)
            {
                return method;
            }
        }
        return null;
    }

    /// <summary>Runs the type's parameterless constructor, public or not.</summary>
    internal static object Create(Type type)
    {
        ConstructorInfo ctor = type.GetConstructor(Members, null, Type.EmptyTypes, null)
            ?? throw new MissingMethodException($"{type} has no parameterless constructor.");
        return ctor.Invoke(BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}

/// <summary>
/// Instantiate's copying. Every instance field of each component, over the whole class hierarchy,
/// is copied except bookkeeping: references into the original tree are redirected to the clone,
/// other objects are shared, arrays are copied (their elements redirected the same way), UnityEvents
/// are replaced by fresh empty ones and plain delegates are dropped, so no runtime listener carries
/// over.
/// </summary>
internal static class Cloner
{
    internal static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        if (!original)
        {
            throw new ArgumentException("The object to instantiate is null or destroyed.", nameof(original));
        }
        GameObject source = original switch
        {
            GameObject go => go,
            Component c => c.gameObject,
            _ => throw new NotSupportedException($"The stand-in only clones GameObjects and components, not {original.GetType()}."),
        };
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        var pairs = new List<(Component Source, Component Copy)>();
        GameObject root = CopyTree(source, map, pairs);
        root.name = source.name + "(Clone)";
        if (parent is not null)
        {
            root.transform.SetParent(parent, false);
        }
        foreach (var (from, to) in pairs)
        {
            CopyFields(from, to, map);
        }
        foreach (var (_, to) in pairs)
        {
            if (to is MonoBehaviour behaviour && behaviour)
            {
                Messages.Send(behaviour, "Awake");
            }
        }
        return (T)map[original];
    }

    private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
    {
        var copy = new GameObject(source.name, source.transform.GetType());
        copy.SetActive(source.activeSelf);
        map[source] = copy;
        foreach (Component c in source.Components)
        {
            Component twin = copy.transform;
            if (c is not Transform)
            {
                twin = (Component)Messages.Create(c.GetType());
                copy.Attach(twin);
            }
            map[c] = twin;
            pairs.Add((c, twin));
        }
        for (int i = 0; i < source.transform.childCount; i++)
        {
            GameObject child = CopyTree(source.transform.GetChild(i).gameObject, map, pairs);
            child.transform.SetParent(copy.transform, false);
        }
        return copy;
    }

    private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
    {
        const BindingFlags fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = from.GetType(); t != typeof(object); t = t.BaseType)
        {
            foreach (FieldInfo field in t.GetFields(fields))
            {
                if (!field.IsDefined(typeof(NotClonedAttribute), false))
                {
                    field.SetValue(to, Redirect(field.GetValue(from), map));
                }
            }
        }
    }

    private static object Redirect(object value, Dictionary<Object, Object> map)
    {
        switch (value)
        {
            case Events.UnityEventBase unityEvent:
                return Messages.Create(unityEvent.GetType());
            case Delegate:
                return null;
            case Object obj:
                return map.TryGetValue(obj, out Object twin) ? twin : obj;
            case Array array when array.Rank == 1:
                var copy = (Array)array.Clone();
                if (!array.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++)
                    {
                        copy.SetValue(Redirect(array.GetValue(i), map), i);
                    }
                }
                return copy;
            default:
                return value;
        }
    }
}
