// Stand-in for Unity's player loop (host stepper, stand-in only), UnityEngine.Time and
// UnityEngine.Debug.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine;

public static class Frame
{
    internal static readonly List<GameObject> objects = new List<GameObject>();
    internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
    internal static readonly List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
    internal static readonly List<Object> pendingDestroys = new List<Object>();
    internal static readonly List<(Object obj, double due)> delayedDestroys = new List<(Object, double)>();
    internal static bool inStep;
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

    internal static void Send(Object target, string message)
    {
        Type type = target.GetType();
        if (!messages.TryGetValue((type, message), out MethodInfo method))
        {
            for (Type t = type; method == null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            }
            messages[(type, message)] = method;
        }
        method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    private static void Logged(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
        }
    }

    private static void Tick(string message)
    {
        foreach (MonoBehaviour b in behaviours.ToArray())
        {
            if (b.started && !b.destroyed && b.isActiveAndEnabled)
            {
                Logged(() => Send(b, message));
            }
        }
    }

    public static void Step(float dt)
    {
        Time.deltaTime = Time.fixedDeltaTime = dt;
        Time.timeAsDouble += dt;
        inStep = true;
        try
        {
            MonoBehaviour[] starting = pendingStarts.ToArray();
            pendingStarts.Clear();
            foreach (MonoBehaviour b in starting)
            {
                if (!b.started && !b.destroyed && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Logged(() => Send(b, "Start"));
                }
            }
            Tick("FixedUpdate");
            Tick("Update");
            Tick("LateUpdate");
            pendingDestroys.AddRange(delayedDestroys.FindAll(d => d.due <= Time.timeAsDouble).ConvertAll(d => d.obj));
            delayedDestroys.RemoveAll(d => d.due <= Time.timeAsDouble);
            while (pendingDestroys.Count > 0)
            {
                Object obj = pendingDestroys[0];
                pendingDestroys.RemoveAt(0);
                Logged(obj.Kill);
            }
        }
        finally
        {
            inStep = false;
        }
    }

    public static void Reset()
    {
        inStep = false;
        pendingStarts.Clear();
        pendingDestroys.Clear();
        delayedDestroys.Clear();
        Exception first = null;
        while (objects.Count > 0)
        {
            GameObject go = objects[0];
            if (go.dying || go.destroyed)
            {
                objects.RemoveAt(0);
                continue;
            }
            try
            {
                go.Kill();
            }
            catch (Exception e)
            {
                first ??= e;
            }
        }
        Time.timeAsDouble = Time.deltaTime = 0f;
        Time.fixedDeltaTime = 0.02f;
        if (first != null)
        {
            ExceptionDispatchInfo.Capture(first).Throw();
        }
    }
}

public static class Time
{
    public static double timeAsDouble { get; internal set; }
    public static float time => (float)timeAsDouble;
    public static float deltaTime { get; internal set; }
    public static float fixedDeltaTime { get; internal set; } = 0.02f;
}

public static class Debug
{
    /// <summary>
    /// Writes to standard error here, instead of Unity's console and log.
    /// </summary>
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
}
