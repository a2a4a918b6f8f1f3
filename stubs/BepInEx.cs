// Stand-in for the BepInEx mod loader: the plug-in attribute and the base class that gives each plug-in its logger.
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
{
    public string GUID { get; } = GUID;
    public string Name { get; } = Name;
    public string Version { get; } = Version;
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // Named after the plug-in, as the loader names it.
    protected ManualLogSource Logger { get; }

    protected BaseUnityPlugin() => Logger = new(GetType().GetCustomAttribute<BepInPlugin>().Name);
}
