/*
 * Stand-in for the engine's object model: Object (a destroyed object compares equal to null),
 * GameObject with its components, Component, Behaviour, MonoBehaviour and HideFlags.
 * Messages (Awake, Start, Update, ...) are called by name through reflection, as the engine
 * does; the frame loop that calls them is EngineLoop (EngineLoop.cs).
 */
using System;
using System.Collections.Generic;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0,
    HideInHierarchy = 1,
    HideInInspector = 2,
    DontSaveInEditor = 4,
    NotEditable = 8,
    DontSaveInBuild = 16,
    DontUnloadUnusedAsset = 32,
    DontSave = 52,
    HideAndDontSave = 61,
}

public class Object
{
    private string _name = "";
    internal bool m_destroyed;

    public virtual string name
    {
        get => _name;
        set => _name = value ?? "";
    }

    public HideFlags hideFlags { get; set; }

    private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

    public static bool operator ==(Object x, Object y)
    {
        bool xNull = IsNull(x), yNull = IsNull(y);
        if (xNull || yNull) return xNull && yNull;
        return ReferenceEquals(x, y);
    }

    public static bool operator !=(Object x, Object y) => !(x == y);

    public static implicit operator bool(Object exists) => !IsNull(exists);

    public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

    public override int GetHashCode() => base.GetHashCode();

    public override string ToString() => $"{name} ({GetType().FullName})";

    /// <summary>Destroys at once: the object (and for a GameObject its children and components)
    /// compares equal to null afterwards; behaviours that were awake get OnDestroy.</summary>
    public static void Destroy(Object obj)
    {
        // Destruction happens immediately in this stub, unlike Unity, where Destroy marks the
        // object and removes it only after the current frame's update loop.
        if (IsNull(obj)) return;
        obj.DestroySelf();
    }

    /// <summary>
    /// This stub does nothing with the object, unlike Unity, which keeps the object (and its
    /// hierarchy) alive when a new scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    internal virtual void DestroySelf() => m_destroyed = true;
}

public class GameObject : Object
{
    internal readonly List<Component> m_components = new List<Component>();

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform();
        transform.Attach(this);
        m_components.Add(transform);
        EngineLoop.Register(this);
    }

    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (Type type in components) AddComponent(type);
    }

    public Transform transform { get; }

    public GameObject gameObject => this;

    public int layer { get; set; }

    /// <summary>
    /// Only destruction makes an object inactive here, because the stub has no SetActive or
    /// activeSelf as Unity does.
    /// </summary>
    public bool activeInHierarchy =>
        !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        var component = (Component)Activator.CreateInstance(componentType, true);
        component.Attach(this);
        m_components.Add(component);
        if (component is MonoBehaviour behaviour && activeInHierarchy) EngineLoop.Awake(behaviour);
        return component;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

    public Component GetComponent(Type type)
    {
        foreach (Component c in m_components)
            if (type.IsInstanceOfType(c)) return c;
        return null;
    }

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

    public T GetComponentInChildren<T>(bool includeInactive)
    {
        T[] all = GetComponentsInChildren<T>(includeInactive);
        return all.Length > 0 ? all[0] : default;
    }

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var result = new List<T>();
        CollectInChildren(this, includeInactive, result);
        return result.ToArray();
    }

    private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> result)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        foreach (Component c in go.m_components)
            if (c is T t) result.Add(t);
        foreach (Transform child in go.transform.m_children)
            CollectInChildren(child.gameObject, includeInactive, result);
    }

    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (Transform t = transform; t != null; t = t.parent)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
            foreach (Component c in t.gameObject.m_components)
                if (c is T found) return found;
        }
        return default;
    }

    internal override void DestroySelf()
    {
        foreach (Transform child in transform.m_children.ToArray()) child.gameObject.DestroySelf();
        foreach (Component c in m_components.ToArray())
            if (!(c is Transform)) c.DestroySelf();
        transform.SetParent(null);
        transform.m_destroyed = true;
        m_destroyed = true;
        EngineLoop.Unregister(this);
    }
}

public class Component : Object
{
    private GameObject _gameObject;

    internal void Attach(GameObject owner) => _gameObject = owner;

    public GameObject gameObject => _gameObject;

    public Transform transform => _gameObject.transform;

    public override string name
    {
        get => _gameObject.name;
        set => _gameObject.name = value;
    }

    public T GetComponent<T>() => _gameObject.GetComponent<T>();

    public Component GetComponent(Type type) => _gameObject.GetComponent(type);

    public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();

    public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);

    public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();

    public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

    public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);

    internal override void DestroySelf()
    {
        if (this is Transform) return;
        if (this is MonoBehaviour behaviour) EngineLoop.Destroyed(behaviour);
        _gameObject.m_components.Remove(this);
        m_destroyed = true;
    }
}

public class Behaviour : Component
{
    /// <summary>
    /// A plain flag here: changing it calls no OnEnable or OnDisable message, unlike Unity.
    /// </summary>
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    internal bool m_awoken;
    internal bool m_started;
}
