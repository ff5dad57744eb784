/*
 * Stand-in for the engine's player loop, driven by the host: EngineLoop.Tick runs one frame
 * (Time advances, input edges latch, then Start once, FixedUpdate, Update, LateUpdate and OnGUI
 * on every live enabled behaviour of an active GameObject, called by name as the engine does).
 * OnGUI gets a Layout pass before each event: the input events queued by the host, then Repaint.
 * Awake runs when a behaviour is added to an active GameObject. Reset destroys every object and
 * clears the engine state between tests. An exception thrown by a message is logged, as the
 * engine does, and kept in EngineLoop.Exceptions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public static class EngineLoop
{
    private static readonly List<GameObject> s_objects = new List<GameObject>();
    private static readonly List<Event> s_guiEvents = new List<Event>();
    private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

    /// <summary>Exceptions thrown by messages since the last Reset (they are also logged).</summary>
    public static List<Exception> Exceptions { get; } = new List<Exception>();

    /// <summary>Every GameObject that has not been destroyed, in creation order.</summary>
    public static IReadOnlyList<GameObject> Objects => s_objects;

    internal static void Register(GameObject go) => s_objects.Add(go);

    internal static void Unregister(GameObject go) => s_objects.Remove(go);

    /// <summary>Host: an input event (key, mouse) that OnGUI receives during the next Tick.</summary>
    public static void QueueGUIEvent(Event e) => s_guiEvents.Add(e);

    /// <summary>One frame.</summary>
    public static void Tick(float deltaTime = 0.02f)
    {
        Time.BeginFrame(deltaTime);
        Input.BeginFrame();

        foreach (MonoBehaviour b in LiveBehaviours())
        {
            if (b.m_started || !IsRunnable(b)) continue;
            b.m_started = true;
            Send(b, "Start");
        }
        ForEachStarted("FixedUpdate");
        ForEachStarted("Update");
        ForEachStarted("LateUpdate");
        // The engine sends OnGUI once per event, each preceded by a Layout pass: first the queued
        // input events, then Repaint.
        var events = new List<Event>(s_guiEvents);
        s_guiEvents.Clear();
        events.Add(new Event { type = EventType.Repaint });
        foreach (Event e in events)
        {
            Event.current = new Event { type = EventType.Layout, mousePosition = e.mousePosition };
            ForEachStarted("OnGUI");
            Event.current = e;
            ForEachStarted("OnGUI");
        }
        Event.current = null;
    }

    public static void Run(int frames, float deltaTime = 0.02f)
    {
        for (int i = 0; i < frames; i++) Tick(deltaTime);
    }

    /// <summary>Destroys every object and clears Time, Input, physics, PlayerPrefs, Screen and GUI state.</summary>
    public static void Reset()
    {
        foreach (GameObject go in s_objects.ToArray())
            if (go != null && go.transform.parent == null) Object.Destroy(go);
        foreach (GameObject go in s_objects.ToArray()) Object.Destroy(go);
        s_objects.Clear();
        Time.Reset();
        Input.Reset();
        Physics.Reset();
        PlayerPrefs.DeleteAll();
        Screen.Reset();
        GUI.Reset();
        Exceptions.Clear();
        s_guiEvents.Clear();
    }

    internal static void Awake(MonoBehaviour b)
    {
        if (b.m_awoken) return;
        b.m_awoken = true;
        Send(b, "Awake");
    }

    internal static void Destroyed(MonoBehaviour b)
    {
        if (b.m_awoken) Send(b, "OnDestroy");
    }

    private static bool IsRunnable(MonoBehaviour b) => b != null && b.enabled && b.gameObject.activeInHierarchy;

    private static List<MonoBehaviour> LiveBehaviours()
    {
        var list = new List<MonoBehaviour>();
        foreach (GameObject go in s_objects.ToArray())
            foreach (Component c in go.m_components)
                if (c is MonoBehaviour b) list.Add(b);
        return list;
    }

    private static void ForEachStarted(string message)
    {
        foreach (MonoBehaviour b in LiveBehaviours())
            if (b.m_started && IsRunnable(b)) Send(b, message);
    }

    /// <summary>Calls a parameterless message by name on the behaviour, if its class declares one.</summary>
    internal static void Send(MonoBehaviour b, string message)
    {
        MethodInfo method = FindMessage(b.GetType(), message);
        if (method == null) return;
        try
        {
            method.Invoke(b, null);
        }
        catch (TargetInvocationException e)
        {
            Exceptions.Add(e.InnerException);
            Debug.LogException(e.InnerException);
        }
    }

    private static MethodInfo FindMessage(Type type, string message)
    {
        if (s_messages.TryGetValue((type, message), out MethodInfo found)) return found;
        for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, Type.EmptyTypes, null);
            if (found != null) break;
        }
        s_messages[(type, message)] = found;
        return found;
    }
}
