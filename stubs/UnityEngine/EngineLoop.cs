// The stand-in's own engine loop, not a Unity API. One call runs one frame:
// it sets the input, advances Time, then sends Start where it is due,
// FixedUpdate with Physics.Simulate, Update, LateUpdate and OnGUI to the
// active, enabled behaviours in their DefaultExecutionOrder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine;

public static class EngineLoop
{
    private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
    private static float fixedTime;

    public static void Frame(float deltaTime, Vector2 mouseDelta, params KeyCode[] held)
    {
        Input.NextFrame(held);
        InputSystem.Mouse.current.delta.value = mouseDelta;
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        foreach (MonoBehaviour b in Behaviours())
            if (started.Add(b)) Send(b, "Start");
        for (fixedTime += deltaTime; fixedTime >= Time.fixedDeltaTime; fixedTime -= Time.fixedDeltaTime)
        {
            // Time.deltaTime keeps the frame's value here, unlike Unity, where it reads
            // fixedDeltaTime inside FixedUpdate.
            Run("FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
        }
        Run("Update");
        Run("LateUpdate");
        GUI.BeginFrame();
        Run("OnGUI");
    }

    private static List<MonoBehaviour> Behaviours() =>
        GameObject.all.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<MonoBehaviour>())
            .Where(b => b.enabled)
            .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0)
            .ToList();

    private static void Run(string message)
    {
        foreach (MonoBehaviour b in Behaviours())
            if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) Send(b, message);
    }

    internal static void Send(Component c, string message)
    {
        var key = (c.GetType(), message);
        if (!messages.TryGetValue(key, out MethodInfo method))
        {
            for (Type t = c.GetType(); method == null && t != null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[key] = method;
        }
        try
        {
            method?.Invoke(c, null);
        }
        catch (TargetInvocationException e)
        {
            // The exception ends the frame and reaches the host, unlike Unity, which logs it and
            // runs the other behaviours.
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
