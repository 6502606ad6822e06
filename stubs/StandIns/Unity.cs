/*
 * Stand-in for UnityEngine: the object and component base classes, and the frame loop that calls
 * each added component's Update once a frame, as Unity does.
 */
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public class Object(IntPtr pointer) : Il2CppObjectBase(pointer)
{
}

public class MonoBehaviour(IntPtr pointer) : Object(pointer)
{
}

public static class FrameLoop
{
    private static readonly List<(Il2CppObjectBase Component, MethodInfo Update)> Components = [];

    internal static void Add(Il2CppObjectBase component)
    {
        if (component.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) is { } update)
            Components.Add((component, update));
    }

    /// <summary>
    /// One frame: every component's Update, in the order they were added.
    /// </summary>
    public static void RunFrame()
    {
        foreach (var (component, update) in Components.ToList())
            update.Invoke(component, null);
    }
}
