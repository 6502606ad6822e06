/*
 * Stand-in for BepInEx's IL2CPP host: the plug-in base class, whose constructor does what the
 * chainloader does before Load (reads the class's BepInPlugin, makes its log and its config file),
 * and the chainloader that lists the loaded plug-ins.
 */
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    protected BasePlugin()
    {
        BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute");
        Log = Logger.CreateLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
    }

    public ManualLogSource Log { get; }

    public ConfigFile Config { get; }

    public abstract void Load();

    /// <summary>
    /// Creates the component on a native block of its own, as an injected type is, and hands it to
    /// Unity's frame loop.
    /// </summary>
    public T AddComponent<T>() where T : Il2CppObjectBase
    {
        T component = (T)Activator.CreateInstance(typeof(T), Il2CppObjectBase.NewBlock())!;
        FrameLoop.Add(component);
        return component;
    }
}

public sealed class IL2CPPChainloader : BaseChainloader
{
    public static IL2CPPChainloader Instance { get; } = new();
}
