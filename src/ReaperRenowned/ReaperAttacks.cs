/*
 * Boosts the Reaper Crest's attack damage and Needle Strike silk by recognising which damager
 * object a hit came from. EnsureIndexed walks the Reaper config group once per hero and maps each
 * DamageEnemies object's instance id to an attack, recording Needle Strike hitbox transforms with
 * their original scale. DoDamagePrefix looks the damager up through Classify and raises its
 * DamageMultiplier for that one call; DoDamageFinalizer puts the saved value back. SilkGainPostfix
 * uses the same lookup to grant extra silk, and all hooks share the static index and boost state.
 */
using GlobalEnums;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReaperRenowned;

// The Reaper's side/up/wall/down attacks, dash attack and Needle Strike each use their own damager
// object. Only the hero's config group with the Reaper Crest's Config asset is indexed.
// While the Reaper Crest is equipped, the attack's extra multiplier is added to DamageMultiplier
// for the duration of DamageEnemies.DoDamage.
internal static class ReaperAttacks
{
    /// <summary>
    /// Divisor for FlintslateBonusPercent: the configured percent over 50 gives the factor applied
    /// to an imbuement's bonus.
    /// </summary>
    private const float VanillaFlintslateBonusPercent = 50f;

    /// <summary>
    /// Assigned in Awake before the Start patch; EnsureIndexed skips indexing while it is null.
    /// </summary>
    internal static AccessTools.FieldRef<HeroController, HeroController.ConfigGroup[]> ConfigsRef = null!;

    /// <summary>
    /// Keyed by the damager GameObject's instance id, the same id Classify looks up.
    /// </summary>
    private static readonly Dictionary<int, ReaperAttack> attackByDamager = new();
    /// <summary>
    /// Base scales are captured once at indexing, so resizing never compounds across setting
    /// changes.
    /// </summary>
    private static readonly List<(Transform transform, Vector3 baseScale)> needleStrikeHitboxes = new();
    /// <summary>
    /// Instance id of the hero the current index belongs to; a different hero object triggers a
    /// rebuild.
    /// </summary>
    private static int indexedHeroId;

    /// <summary>
    /// Non-null only between a boosting prefix and its finalizer; while set, no other damager is
    /// boosted.
    /// </summary>
    private static DamageEnemies? boostedDamager;
    private static float boostedOriginalMultiplier;

    public static void HeroStartPostfix(HeroController __instance)
    {
        HookTrace.Fired("HeroController.Start");
        EnsureIndexed(__instance);
    }

    /// <summary>
    /// Builds the index on demand, so lookups work even if the Start postfix never ran; unindexed
    /// objects map to None.
    /// </summary>
    internal static ReaperAttack Classify(GameObject? damagerObject)
    {
        var hero = HeroController.instance;
        if (hero == null)
        {
            return ReaperAttack.None;
        }
        EnsureIndexed(hero);
        return attackByDamager.TryGetValue(damagerObject!.GetInstanceID(), out var attack)
            ? attack
            : ReaperAttack.None;
    }

    // Scales the Reaper's Needle Strike hitboxes along their width and height only (z stays).
    internal static void ApplyNeedleStrikeHitbox()
    {
        var scale = ReaperRenownedPlugin.NeedleStrikeHitboxScale.Value;
        // Scale 1.15 on a base of (1, 2, 1) gives (1.15, 2.3, 1); destroyed transforms compare
        // equal to null under Unity and are skipped.
        foreach (var (transform, baseScale) in needleStrikeHitboxes)
        {
            if (transform != null)
            {
                transform.localScale = new Vector3(baseScale.x * scale, baseScale.y * scale, baseScale.z);
            }
        }
    }

    // Once per hero, searches the Reaper config group's attack objects for damage
    // objects (DamageEnemies) and maps each to its attack.
    // Children of ActiveRoot are classified by their names.
    private static void EnsureIndexed(HeroController hero)
    {
        var heroId = hero.GetInstanceID();
        if (heroId == indexedHeroId)
        {
            return;
        }
        // Marked as indexed before the work, so a failure below is not retried for this hero.
        indexedHeroId = heroId;
        attackByDamager.Clear();
        needleStrikeHitboxes.Clear();

        var configs = ConfigsRef;
        if (configs == null)
        {
            ReaperRenownedPlugin.Log.LogWarning("Reaper attack index skipped: HeroController.configs is not available.");
            return;
        }
        try
        {
            var reaperConfig = GlobalSettings.Gameplay.ReaperCrest.HeroConfig;
            foreach (var group in configs(hero))
            {
                // Only the group using the Reaper Crest's HeroConfig is indexed, and the loop
                // stops after the first match.
                if (group.Config != reaperConfig)
                {
                    continue;
                }
                Index(group.NormalSlashObject, ReaperAttack.SideSlash);
                Index(group.AlternateSlashObject, ReaperAttack.SideSlash);
                Index(group.UpSlashObject, ReaperAttack.UpSlash);
                Index(group.AltUpSlashObject, ReaperAttack.UpSlash);
                Index(group.WallSlashObject, ReaperAttack.WallSlash);
                Index(group.DownSlashObject, ReaperAttack.DownSlash);
                Index(group.AltDownSlashObject, ReaperAttack.DownSlash);
                Index(group.DashStab, ReaperAttack.DashAttack);
                Index(group.DashStabAlt, ReaperAttack.DashAttack);
                Index(group.ChargeSlash, ReaperAttack.NeedleStrike);
                // ActiveRoot is indexed last and Index skips ids already mapped, so the named
                // slots above win over name-based classification.
                if (group.ActiveRoot != null)
                {
                    foreach (Transform child in group.ActiveRoot.transform)
                    {
                        Index(child.gameObject, ByName(child.name));
                    }
                }
                break;
            }
            // Applies the configured hitbox size to the freshly captured transforms.
            ApplyNeedleStrikeHitbox();
            ReaperRenownedPlugin.Log.LogInfo(
                $"Indexed {attackByDamager.Count} Reaper damagers " +
                $"({needleStrikeHitboxes.Count} Needle Strike hitboxes).");
        }
        catch (Exception ex)
        {
            // A partial index is dropped so no attack is boosted from half a map.
            attackByDamager.Clear();
            needleStrikeHitboxes.Clear();
            ReaperRenownedPlugin.Log.LogWarning(
                $"Could not index Reaper attacks, attack changes inactive: {ex.Message}");
        }
    }

    // Classifies an attack object by its name.
    private static ReaperAttack ByName(string objectName)
    {
        bool Has(string name, string part) => name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        // Checks run in order and ignore case: a name containing both Dash and Up maps to
        // DashAttack, and a name matching nothing falls back to SideSlash.
        return Has(objectName, "Dash") ? ReaperAttack.DashAttack
            : Has(objectName, "Down") ? ReaperAttack.DownSlash
            : Has(objectName, "Wall") ? ReaperAttack.WallSlash
            : Has(objectName, "Up") ? ReaperAttack.UpSlash
            : ReaperAttack.SideSlash;
    }

    private static void Index(GameObject? attackObject, ReaperAttack attack)
    {
        if (attackObject == null)
        {
            return;
        }
        // Includes inactive children, so damagers that are disabled between swings are mapped too.
        foreach (var damager in attackObject.GetComponentsInChildren<DamageEnemies>(true))
        {
            var id = damager.gameObject.GetInstanceID();
            if (!attackByDamager.ContainsKey(id))
            {
                attackByDamager[id] = attack;
                if (attack == ReaperAttack.NeedleStrike)
                {
                    var transform = damager.transform;
                    needleStrikeHitboxes.Add((transform, transform.localScale));
                }
            }
        }
    }

    // Adds the attack's extra multiplier for one DoDamage call; the finalizer restores it.
    public static void DoDamagePrefix(DamageEnemies __instance)
    {
        HookTrace.Fired("DamageEnemies.DoDamage");
        // A boost already in progress, as in a nested DoDamage, leaves this call unboosted rather
        // than overwriting the saved value.
        if (boostedDamager is not null)
        {
            return;
        }
        var extra = ExtraDamage(__instance);
        if (extra == 0f)
        {
            return;
        }
        boostedDamager = __instance;
        boostedOriginalMultiplier = __instance.DamageMultiplier;
        // Additive: a multiplier of 1 with SideSlash at 1.15 becomes 1.15 for the call.
        __instance.DamageMultiplier = boostedOriginalMultiplier + extra;
    }

    public static void DoDamageFinalizer(DamageEnemies __instance)
    {
        // Only the boosted damager is restored; calls that skipped boosting exit here.
        if (!ReferenceEquals(boostedDamager, __instance))
        {
            return;
        }
        __instance.DamageMultiplier = boostedOriginalMultiplier;
        boostedDamager = null;
    }

    // Extra multiplier part for a Reaper attack while the Reaper Crest is equipped.
    // Flintslate's bonus (vanilla +50%) is scaled to this mod's bonus.
    private static float ExtraDamage(DamageEnemies damager)
    {
        var attack = Classify(damager.gameObject);
        // Unindexed damagers, or a crest that is not equipped, add nothing.
        if (attack == ReaperAttack.None || !GlobalSettings.Gameplay.ReaperCrest.IsEquipped)
        {
            return 0f;
        }
        var total = attack switch
        {
            ReaperAttack.SideSlash => ReaperRenownedPlugin.SideSlashMultiplier.Value,
            ReaperAttack.UpSlash => ReaperRenownedPlugin.UpSlashMultiplier.Value,
            ReaperAttack.WallSlash => ReaperRenownedPlugin.WallSlashMultiplier.Value,
            ReaperAttack.DownSlash => ReaperRenownedPlugin.DownSlashMultiplier.Value,
            ReaperAttack.DashAttack => ReaperRenownedPlugin.DashAttackMultiplier.Value,
            ReaperAttack.NeedleStrike => ReaperRenownedPlugin.NeedleStrikeMultiplier.Value,
            _ => 1f,
        };
        var extra = total - 1f;
        var nailImbuement = damager.NailImbuement;
        // Any imbuement multiplier above 1 is rescaled by percent/50: with 1.5 and 60 the factor
        // is 1.2, adding 0.5 × 0.2 = 0.1; 1.3 adds 0.06; a setting of 0 adds −0.5.
        if (nailImbuement != null && nailImbuement.NailDamageMultiplier > 1f)
        {
            var flintslateScale = ReaperRenownedPlugin.FlintslateBonusPercent.Value / VanillaFlintslateBonusPercent;
            extra += (nailImbuement.NailDamageMultiplier - 1f) * (flintslateScale - 1f);
        }
        return extra;
    }

    // Needle Strike silk bonus: extra silk for each Needle Strike hit that generates silk.
    public static void SilkGainPostfix(HeroController __instance, HitInstance hitInstance)
    {
        HookTrace.Fired("HeroController.SilkGain");
        var extra = ReaperRenownedPlugin.NeedleStrikeExtraSilk.Value;
        // Runs after the vanilla SilkGain; a zero setting or a hit without a source object grants
        // nothing.
        if (extra <= 0 || hitInstance.Source == null)
        {
            return;
        }
        // Mirrors the hit's silk rule: EveryHit always counts, FirstHitOfAttack only on the first
        // hit, other kinds never.
        var countsAsHit = hitInstance.SilkGeneration switch
        {
            HitSilkGeneration.EveryHit => true,
            HitSilkGeneration.FirstHitOfAttack => hitInstance.IsFirstHit,
            _ => false,
        };
        if (countsAsHit &&
            Classify(hitInstance.Source) == ReaperAttack.NeedleStrike &&
            GlobalSettings.Gameplay.ReaperCrest.IsEquipped)
        {
            __instance.AddSilk(extra, false);
        }
    }
}
