// Stands in for the BepInEx mod loader: the plugin attributes, BaseUnityPlugin and the loader's
// part (Chainloader), which finds the plugins in a folder and creates them.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute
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
public class BepInIncompatibility : Attribute
{
    public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;

    public string IncompatibilityGUID { get; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var info = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute");
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine(Chainloader.ConfigPath, info.GUID + ".cfg"));
    }

    public ManualLogSource Logger { get; }

    public ConfigFile Config { get; }
}

public static class Chainloader
{
    private static readonly ManualLogSource log = new("BepInEx");

    internal static string ConfigPath { get; private set; } = ".";

    // Loads every assembly in the plugins folder and creates each [BepInPlugin] type on its own
    // GameObject, skipping a plugin that names another found plugin as incompatible.
    public static List<BaseUnityPlugin> LoadPlugins(string pluginsFolder, string configFolder)
    {
        ConfigPath = configFolder;
        Directory.CreateDirectory(configFolder);
        var types = new List<(Type type, BepInPlugin info)>();
        foreach (var file in Directory.GetFiles(pluginsFolder, "*.dll"))
        {
            foreach (var type in Load(file).GetTypes())
            {
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() is { } info)
                {
                    types.Add((type, info));
                }
            }
        }
        var found = types.Select(t => t.info.GUID).ToHashSet();
        var loaded = new List<BaseUnityPlugin>();
        foreach (var (type, info) in types)
        {
            var clash = type.GetCustomAttributes<BepInIncompatibility>()
                .FirstOrDefault(i => found.Contains(i.IncompatibilityGUID));
            if (clash != null)
            {
                log.LogWarning($"Could not load [{info.Name} {info.Version}] because it is incompatible with: {clash.IncompatibilityGUID}");
                continue;
            }
            log.LogInfo($"Loading [{info.Name} {info.Version}]");
            loaded.Add((BaseUnityPlugin)new GameObject(info.Name).AddComponent(type));
        }
        return loaded;
    }

    // An assembly already in the process is used as it is rather than loaded a second time.
    private static Assembly Load(string file)
    {
        var name = AssemblyName.GetAssemblyName(file).Name;
        return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
            ?? Assembly.LoadFrom(file);
    }
}
