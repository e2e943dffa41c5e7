// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, a BaseUnityPlugin with its config
// file and log source, and the folder that holds config files. It loads nothing itself: the host adds the
// plug-in component to a GameObject, as the loader's chain loader would.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }

    public string DependencyGUID { get; }
}

public static class Paths
{
    /// <summary>Where each plug-in's <c>GUID.cfg</c> is read from; the host points it at its own folder.</summary>
    public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
            ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute.");
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        Logger = new ManualLogSource(info.Name);
    }

    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}
