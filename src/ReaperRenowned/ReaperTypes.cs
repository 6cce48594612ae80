/*
 * Declares the attack kinds used by the damager index and a logger that reports each hook name
 * once.
 */
using HarmonyLib;
using UnityEngine;

namespace ReaperRenowned;

// The Reaper's attacks, as classified by their damagers.
internal enum ReaperAttack
{
    /// <summary>
    /// Result for objects outside the index.
    /// </summary>
    None,
    SideSlash,
    UpSlash,
    WallSlash,
    DownSlash,
    DashAttack,
    NeedleStrike,
}

internal static class HookTrace
{
    private static readonly System.Collections.Generic.HashSet<string> fired = new();

    internal static void Fired(string hook)
    {
        // HashSet.Add returns false for repeats, so each hook logs only on its first call.
        if (fired.Add(hook))
        {
            ReaperRenownedPlugin.Log.LogInfo($"Hook active: {hook}");
        }
    }
}

// Local copy of the configuration manager's attribute class, so the ConfigDescription tag compiles.
internal sealed class ConfigurationManagerAttributes
{
    public bool? Browsable;
}
