/*
 * Weavelight orb magnet: while Weavelight is equipped or OrbMagnetAlwaysOn is set, each Reaper
 * silk orb that SpawnAndFling drops gets an OrbMagnet, which flies it to Hornet once she is within
 * MagnetRadius of it and keeps it following her until it is collected. The prefix decides for the
 * one spawn call and the finalizer hands the magnets out and clears that decision, even when the
 * spawn throws.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ReaperRenowned;

internal static class WeavelightOrbPatches
{
    /// <summary>
    /// True only between the prefix and the finalizer of a Reaper bundle spawn with the magnet on.
    /// </summary>
    private static bool magnetSpawn;

    public static void SpawnAndFlingPrefix(FlingUtils.Config config)
    {
        magnetSpawn = false;
        // Only spawns of the Reaper orb bundle prefab are changed.
        if (config.Prefab == null || config.Prefab != GlobalSettings.Gameplay.ReaperBundlePrefab)
        {
            return;
        }
        HookTrace.Fired("FlingUtils.SpawnAndFling (orb magnet)");
        magnetSpawn = ReaperRenownedPlugin.OrbMagnetAlwaysOn.Value || GlobalSettings.Gameplay.WeavelightTool.IsEquipped;
    }

    // __result is null when the spawn threw; the flag is cleared either way.
    public static void SpawnAndFlingFinalizer(List<GameObject>? __result)
    {
        if (magnetSpawn && __result != null)
        {
            foreach (var orb in __result)
            {
                if (orb != null)
                {
                    orb.AddComponent<OrbMagnet>();
                }
            }
        }
        magnetSpawn = false;
    }
}

// Moves its orb toward Hornet each frame once she has come within the magnet radius; a destroyed
// (collected) orb gets no more frames, so it stops.
internal sealed class OrbMagnet : MonoBehaviour
{
    /// <summary>
    /// Units per second.
    /// </summary>
    private const float FlySpeed = 20f;

    private bool flying;

    private void Update()
    {
        var hero = HeroController.instance;
        if (hero == null)
        {
            return;
        }
        var target = hero.transform.position;
        var radius = ReaperRenownedPlugin.WeavelightMagnetRadius.Value;
        // A radius of 0 means the whole room, so the orb flies at once.
        if (!flying && radius > 0f && Vector3.Distance(transform.position, target) > radius)
        {
            return;
        }
        flying = true;
        transform.position = Vector3.MoveTowards(transform.position, target, FlySpeed * Time.deltaTime);
    }
}
