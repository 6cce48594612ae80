// Loads the plugin once through the loader stand-in, as the host does, from a plugins folder
// beside a config file holding out-of-range values, then starts the hero with the Reaper Crest.
using BepInEx;
using ReaperRenowned;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReaperRenowned.Tests;

/// <summary>
/// Each test run gets its own folder under the temp directory, so plugin copies from an earlier run
/// never collide with this one; File.Copy without overwrite would throw if the file were already
/// there.
/// </summary>
internal static class LoadedPlugin
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "reaper-renowned-" + Guid.NewGuid().ToString("N"));
    public static readonly ReaperRenownedPlugin Plugin;
    public static readonly HeroController Hero;
    public static readonly HealthManager Enemy;

    /// <summary>
    /// A static constructor runs once, before any static member is first read, so every test shares
    /// one plugin load, one hero and one enemy.
    /// </summary>
    static LoadedPlugin()
    {
        var plugins = Directory.CreateDirectory(Path.Combine(Folder, "plugins")).FullName;
        File.Copy(typeof(ReaperRenownedPlugin).Assembly.Location, Path.Combine(plugins, "ReaperRenowned.dll"));
        var config = Directory.CreateDirectory(Path.Combine(Folder, "config")).FullName;
        // Tests expect these values to be corrected on load: 7.46 snaps to 7.5, 9 clamps to 3,
        // 1.234 snaps to 1.23 and -3 clamps to 0.
        File.WriteAllLines(Path.Combine(config, ReaperRenownedPlugin.Id + ".cfg"), new[]
        {
            "[Reaper]", "ModeDurationSeconds = 7.46", "MinOrbsPerHit = 9",
            "[Needle Strike]", "HitboxScale = 1.234",
            "[Internal]", "ConfigVersion = -3",
        });
        // Single throws unless the loader returns exactly one plugin.
        Plugin = (ReaperRenownedPlugin)Chainloader.LoadPlugins(plugins, config).Single();
        Hero = new GameObject("Hornet").AddComponent<HeroController>();
        Enemy = new GameObject("Enemy").AddComponent<HealthManager>();
        // The enemy sits 3 units from the hero at the origin, and the magnet test's radius checks
        // depend on that gap.
        Enemy.transform.position = new Vector3(3f, 0f, 0f);
        GlobalSettings.Gameplay.ReaperCrest.IsEquipped = true;
        Engine.RunFrame();
    }
}

/// <summary>
/// A plugin with this GUID is placed beside the real one to make the loader decline Reaper
/// Renowned.
/// </summary>
[BepInPlugin("io.github.bellara.r34p3r", "R34p3r", "1.0.0")]
public class IncompatiblePlugin : BaseUnityPlugin
{
}
