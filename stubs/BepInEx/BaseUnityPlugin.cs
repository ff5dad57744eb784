/*
 * Stand-in for the mod loader's BaseUnityPlugin: a MonoBehaviour whose constructor (so before
 * Awake) reads the class's BepInPlugin attribute and creates Info, Logger (a log source named
 * after the plug-in) and Config (the file Paths.ConfigPath/<GUID>.cfg, read if it exists).
 * Info is the host's entry in Chainloader.PluginInfos for that GUID when there is one (its
 * Instance is set to this plug-in), otherwise a new PluginInfo that is not added to the table.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");
        if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
            info = new PluginInfo { Metadata = metadata };
        info.Instance = this;
        Info = info;
        Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }

    public PluginInfo Info { get; }

    protected ManualLogSource Logger { get; }

    public ConfigFile Config { get; }
}
