/*
 * Adjusts Reaper Mode through Harmony hooks: duration and orb counts come from the settings, and a
 * flag set for the span of any TakeDamage call lets ResetReaperPrefix tell resets caused by hits
 * from other resets.
 */
using HarmonyLib;
using System;

namespace ReaperRenowned;

// Reaper Mode duration and silk orb payout, plus persisting Reaper Mode through hits
// (HeroController.ResetReaperCrestState is skipped while damage is being processed).
internal static class ReaperPatches
{
    // Set while any TakeDamage overload runs.
    private static bool insideDamageCall;

    public static void DamagePrefix()
    {
        HookTrace.Fired("HeroController.TakeDamage");
        insideDamageCall = true;
    }

    /// <summary>
    /// A finalizer, so the flag clears even when TakeDamage throws.
    /// </summary>
    public static void DamageFinalizer() => insideDamageCall = false;

    public static void DurationPostfix(ref float __result)
    {
        HookTrace.Fired("Gameplay.ReaperModeDuration");
        var duration = ReaperRenownedPlugin.ModeDuration.Value;
        if (GlobalSettings.Gameplay.MultibindTool.IsEquipped)
        {
            duration += ReaperRenownedPlugin.MultibinderBonusSeconds.Value;
        }
        // Replaces the vanilla value outright: 7.5 plus 1.5 with Multibinder gives 9.
        __result = duration;
    }

    public static void PayoutPostfix(ref int __result)
    {
        HookTrace.Fired("HeroController.GetReaperPayout");
        var minimum = ReaperRenownedPlugin.MinOrbsPerHit.Value;
        // A payout of 0 stays 0; with minimum 2, a payout of 1 becomes 2.
        if (__result > 0 && __result < minimum)
        {
            __result = minimum;
        }
    }

    public static void OrbCountPrefix(ref FlingUtils.Config config)
    {
        // Only spawns of the Reaper orb bundle prefab are changed.
        if (config.Prefab == null || config.Prefab != GlobalSettings.Gameplay.ReaperBundlePrefab)
        {
            return;
        }
        HookTrace.Fired("FlingUtils.SpawnAndFling (orb minimum)");
        if (config.AmountMax <= 0)
        {
            return;
        }
        var minimum = ReaperRenownedPlugin.MinOrbsPerHit.Value;
        // With minimum 2, a 1–3 range becomes 2–3 and 1–1 becomes 2–2; max is raised so it never
        // falls below min.
        config.AmountMin = Math.Max(config.AmountMin, minimum);
        config.AmountMax = Math.Max(config.AmountMax, config.AmountMin);
    }

    // Skipping the reset keeps Reaper Mode alive through the hit.
    // An optional penalty takes seconds off the remaining time and ends the mode once none are left.
    public static bool ResetReaperPrefix(HeroController __instance)
    {
        HookTrace.Fired("HeroController.ResetReaperCrestState");
        if (!insideDamageCall || !ReaperRenownedPlugin.PersistThroughHits.Value ||
            ReaperRenownedPlugin.ReaperStateRef is not { } reaperState)
        {
            // Returning true lets the vanilla reset run; false skips it.
            return true;
        }
        ref var state = ref reaperState(__instance);
        if (!state.IsInReaperMode)
        {
            return true;
        }
        var penalty = ReaperRenownedPlugin.HitPenaltySeconds.Value;
        if (penalty > 0f)
        {
            // 3 s left with a 5 s penalty leaves −2, so the reset runs and the mode ends.
            state.ReaperModeDurationLeft -= penalty;
            if (state.ReaperModeDurationLeft <= 0f)
            {
                return true;
            }
        }
        return false;
    }
}
