// Stand-in for the mod loader (BepInEx): the plug-in base class with its settings file and log,
// and the attributes a plug-in declares itself with. Not the mod loader; written from its callers.
namespace BepInEx;
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

public static class Paths {
    /// <summary>The folder that holds the plug-ins' settings files; the host sets it.</summary>
    public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "config");
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute {
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute {
    public BepInDependency(string DependencyGUID, string MinimumVersion) { this.DependencyGUID = DependencyGUID; this.MinimumVersion = MinimumVersion; }
    public string DependencyGUID { get; }
    public string MinimumVersion { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInIncompatibility : Attribute {
    public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    public string IncompatibilityGUID { get; }
}

/// <summary>A plug-in gets its settings file, named after its GUID, and a log named after it.</summary>
public abstract class BaseUnityPlugin : MonoBehaviour {
    protected BaseUnityPlugin() {
        var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Missing BepInPlugin attribute");
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        Logger = new ManualLogSource(info.Name);
    }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}
