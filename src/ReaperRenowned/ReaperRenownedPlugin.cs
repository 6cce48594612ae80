/*
 * Loads as a BepInEx plugin that binds every setting and then installs Harmony patches on hero,
 * damage, silk and orb-spawning methods, handing the hooks to ReaperPatches, ReaperAttacks and
 * WeavelightOrbPatches. The static ConfigEntry fields are the state all patch classes read, so
 * BindConfig must run before any patch can fire. Each patch goes through TryPatch, so a missing
 * game member disables only its own feature and logs a warning. Float settings pass through
 * BindRounded, which snaps them to fixed decimals on load and on every later change.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace ReaperRenowned;

/// <summary>
/// BepInEx declines to load this plugin when a plugin with either listed incompatible id is
/// present.
/// </summary>
[BepInPlugin(Id, "Reaper_Renowned", "0.2.0")]
[BepInIncompatibility("io.github.bellara.r34p3r")]
[BepInIncompatibility("io.github.bellara.monorreaperbalance")]
public class ReaperRenownedPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Shared with every patch class; each entry is assigned once in BindConfig and holds null
    /// until then.
    /// </summary>
    public static ConfigEntry<float> ModeDuration = null!;
    public static ConfigEntry<bool> PersistThroughHits = null!;
    public static ConfigEntry<float> HitPenaltySeconds = null!;
    public static ConfigEntry<int> MinOrbsPerHit = null!;
    public static ConfigEntry<float> MultibinderBonusSeconds = null!;
    public static ConfigEntry<float> SideSlashMultiplier = null!;
    public static ConfigEntry<float> UpSlashMultiplier = null!;
    public static ConfigEntry<float> WallSlashMultiplier = null!;
    public static ConfigEntry<float> DownSlashMultiplier = null!;
    public static ConfigEntry<float> DashAttackMultiplier = null!;
    public static ConfigEntry<float> NeedleStrikeMultiplier = null!;
    public static ConfigEntry<int> FlintslateBonusPercent = null!;
    public static ConfigEntry<int> NeedleStrikeExtraSilk = null!;
    public static ConfigEntry<float> NeedleStrikeHitboxScale = null!;
    public static ConfigEntry<bool> OrbMagnetAlwaysOn = null!;
    public static ConfigEntry<float> WeavelightMagnetRadius = null!;

    /// <summary>
    /// Set first in Awake because the patches and HookTrace log through it.
    /// </summary>
    internal static ManualLogSource Log = null!;
    /// <summary>
    /// Reads the hero's private reaperState field by reference; stays null if building it in Awake
    /// fails, which ResetReaperPrefix checks before use.
    /// </summary>
    internal static AccessTools.FieldRef<HeroController, HeroController.ReaperCrestStateInfo> ReaperStateRef = null!;

    private const int CurrentConfigVersion = 0;

    public const string Id = "io.github.bellara.reaper_renowned";

    public static string Name => "Reaper_Renowned";
    public static string Version => "0.2.0";

    private void Awake()
    {
        Log = Logger;

        BindConfig();

        var harmony = new Harmony(Id);

        // The postfix replaces the configured Reaper Mode length; the ?? throw turns a missing
        // getter into an exception that TryPatch reports.
        TryPatch("Gameplay.ReaperModeDuration getter", () =>
            harmony.Patch(
                (AccessTools.PropertyGetter(typeof(GlobalSettings.Gameplay), nameof(GlobalSettings.Gameplay.ReaperModeDuration))
                    ?? throw new MissingMemberException("getter not found")),
                postfix: new HarmonyMethod(typeof(ReaperPatches), nameof(ReaperPatches.DurationPostfix))));

        TryPatch("HeroController.GetReaperPayout", () =>
            harmony.Patch(
                (AccessTools.Method(typeof(HeroController), "GetReaperPayout")
                    ?? throw new MissingMemberException("method not found")),
                postfix: new HarmonyMethod(typeof(ReaperPatches), nameof(ReaperPatches.PayoutPostfix))));

        // The field accessor is built before patching, so if it fails the prefix is never
        // installed.
        TryPatch("HeroController.ResetReaperCrestState", () =>
        {
            ReaperStateRef = AccessTools.FieldRefAccess<HeroController, HeroController.ReaperCrestStateInfo>("reaperState");
            harmony.Patch(
                (AccessTools.Method(typeof(HeroController), "ResetReaperCrestState")
                    ?? throw new MissingMemberException("method not found")),
                prefix: new HarmonyMethod(typeof(ReaperPatches), nameof(ReaperPatches.ResetReaperPrefix)));
        });

        var damageOverloadsPatched = 0;
        // Every instance overload named TakeDamage, public or not, gets the flag-setting prefix
        // and finalizer, so ResetReaperPrefix sees the flag whichever overload the game calls.
        foreach (var method in typeof(HeroController).GetMethods(
                     BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (method.Name != nameof(HeroController.TakeDamage))
            {
                continue;
            }
            TryPatch($"HeroController.TakeDamage ({method})", () =>
            {
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(ReaperPatches), nameof(ReaperPatches.DamagePrefix)),
                    finalizer: new HarmonyMethod(typeof(ReaperPatches), nameof(ReaperPatches.DamageFinalizer)));
                damageOverloadsPatched++;
            });
        }
        // With no patched overload insideDamageCall never becomes true, so hits keep ending Reaper
        // Mode.
        if (damageOverloadsPatched == 0)
        {
            Logger.LogWarning("No HeroController.TakeDamage overload found - PersistThroughHits is inactive.");
        }

        // The Start postfix indexes the Reaper damagers early; Classify also builds the index on
        // demand, provided ConfigsRef was assigned here.
        TryPatch("HeroController.Start (Reaper attack index)", () =>
        {
            ReaperAttacks.ConfigsRef = AccessTools.FieldRefAccess<HeroController, HeroController.ConfigGroup[]>("configs");
            harmony.Patch(
                (AccessTools.Method(typeof(HeroController), "Start")
                    ?? throw new MissingMemberException("method not found")),
                postfix: new HarmonyMethod(typeof(ReaperAttacks), nameof(ReaperAttacks.HeroStartPostfix)));
        });

        // Targets the DoDamage(GameObject, bool) overload; the finalizer restores the boosted
        // multiplier even if the call throws.
        TryPatch("DamageEnemies.DoDamage", () =>
            harmony.Patch(
                (AccessTools.Method(typeof(DamageEnemies), nameof(DamageEnemies.DoDamage), new[] { typeof(GameObject), typeof(bool) })
                    ?? throw new MissingMemberException("method not found")),
                prefix: new HarmonyMethod(typeof(ReaperAttacks), nameof(ReaperAttacks.DoDamagePrefix)),
                finalizer: new HarmonyMethod(typeof(ReaperAttacks), nameof(ReaperAttacks.DoDamageFinalizer))));

        // Targets the SilkGain overload taking a HitInstance; the postfix adds Needle Strike's
        // extra silk after the vanilla gain.
        TryPatch("HeroController.SilkGain", () =>
            harmony.Patch(
                (AccessTools.Method(typeof(HeroController), "SilkGain", new[] { typeof(HitInstance) })
                    ?? throw new MissingMemberException("method not found")),
                postfix: new HarmonyMethod(typeof(ReaperAttacks), nameof(ReaperAttacks.SilkGainPostfix))));

        // SpawnAndFling is patched twice and Harmony keeps both prefixes; a failure in one of
        // these calls leaves the other in place.
        TryPatch("FlingUtils.SpawnAndFling (orb minimum)", () =>
            harmony.Patch(
                SpawnAndFlingMethod(),
                prefix: new HarmonyMethod(typeof(ReaperPatches), nameof(ReaperPatches.OrbCountPrefix))));

        TryPatch("FlingUtils.SpawnAndFling (orb magnet)", () =>
            harmony.Patch(
                SpawnAndFlingMethod(),
                prefix: new HarmonyMethod(typeof(WeavelightOrbPatches), nameof(WeavelightOrbPatches.SpawnAndFlingPrefix)),
                finalizer: new HarmonyMethod(typeof(WeavelightOrbPatches), nameof(WeavelightOrbPatches.SpawnAndFlingFinalizer))));

        Logger.LogInfo($"Plugin {Name} ({Id}) has loaded!");
    }

    /// <summary>
    /// BepInEx clamps each value into its AcceptableValueRange when it is loaded or set, so
    /// out-of-range file values are pulled back in.
    /// </summary>
    private void BindConfig()
    {
        // One decimal, so a typed 7.46 becomes 7.5.
        ModeDuration = BindRounded("Reaper", "ModeDurationSeconds", 7.5f, 1,
            new ConfigDescription(
                "Reaper Mode length in seconds (mod default: 7.5, vanilla: 10). " +
                "Values snap to 0.1s steps.",
                new AcceptableValueRange<float>(2.5f, 15f)));
        PersistThroughHits = Config.Bind("Reaper", "PersistThroughHits", true,
            "Taking a hit no longer ends Reaper Mode.");
        // Subtracted from ReaperModeDurationLeft by ResetReaperPrefix; a hit that brings the time
        // to zero or below lets the mode end normally.
        HitPenaltySeconds = Config.Bind("Reaper", "HitDurationPenalty", 0f,
            new ConfigDescription(
                "Seconds removed from remaining Reaper time per hit taken (like the Beast Crest's rage). " +
                "0 = no penalty. Only applies while PersistThroughHits is on.",
                new AcceptableValueRange<float>(0f, 5f)));
        // Used by both PayoutPostfix and OrbCountPrefix as the lower bound for a nonzero orb
        // count.
        MinOrbsPerHit = Config.Bind("Reaper", "MinOrbsPerHit", 2,
            new ConfigDescription(
                "Minimum silk orbs per hit while in Reaper Mode (vanilla rolls 1-3; " +
                "small enemies such as Mossgrub always drop 1).",
                new AcceptableValueRange<int>(1, 3)));
        MultibinderBonusSeconds = BindRounded("Reaper", "MultibinderBonusSeconds", 1.5f, 1,
            new ConfigDescription(
                "Extra Reaper Mode seconds while Multibinder is equipped (mod default: 1.5, " +
                "so 7.5s becomes 9s; vanilla: 0).",
                new AcceptableValueRange<float>(0f, 5f)));
        // Each value is total damage relative to vanilla; ExtraDamage adds the value minus 1 to
        // the damager's multiplier, so 1.25 adds 0.25.
        SideSlashMultiplier = BindAttackMultiplier("SideSlashMultiplier", "side slash (both swings of the combo)", 1.15f);
        UpSlashMultiplier = BindAttackMultiplier("UpSlashMultiplier", "up slash", 1.15f);
        WallSlashMultiplier = BindAttackMultiplier("WallSlashMultiplier", "wall slash", 1.15f);
        DownSlashMultiplier = BindAttackMultiplier("DownSlashMultiplier", "down slash (pogo)", 1.15f);
        DashAttackMultiplier = BindAttackMultiplier("DashAttackMultiplier", "dash attack (runslash)", 1.25f);
        NeedleStrikeMultiplier = BindAttackMultiplier("NeedleStrikeMultiplier", "Needle Strike", 1.15f);
        // ExtraDamage divides this by 50 to rescale any imbuement bonus present, which is how the
        // poison version's +30% scales by the same factor.
        FlintslateBonusPercent = Config.Bind("Damage", "FlintslateBonusPercent", 60,
            new ConfigDescription(
                "Needle damage bonus from Flintslate with the Reaper Crest, in percent " +
                "(mod default: 60, vanilla: 50). Flintslate's poison version (vanilla +30%) " +
                "scales by the same ratio.",
                new AcceptableValueRange<int>(0, 150)));
        NeedleStrikeExtraSilk = Config.Bind("Needle Strike", "ExtraSilkPerHit", 1,
            new ConfigDescription(
                "Extra silk for each enemy the Reaper's Needle Strike hits " +
                "(mod default: 1, so 1 silk becomes 2; vanilla: 0).",
                new AcceptableValueRange<int>(0, 3)));
        // Two decimals; applied to the x and y of each Needle Strike damager's captured base
        // scale.
        NeedleStrikeHitboxScale = BindRounded("Needle Strike", "HitboxScale", 1.15f, 2,
            new ConfigDescription(
                "Size of the Reaper's Needle Strike hitbox. " +
                "The slash picture keeps its size (mod default: 1.15, vanilla: 1).",
                new AcceptableValueRange<float>(1f, 1.5f)));
        // Subscribed after BindRounded's own handler, and handlers run in subscription order, so
        // the hitbox is resized using the already rounded value.
        NeedleStrikeHitboxScale.SettingChanged += (_, _) => ReaperAttacks.ApplyNeedleStrikeHitbox();

        OrbMagnetAlwaysOn = Config.Bind("Weavelight", "OrbMagnetAlwaysOn", false,
            "Reaper silk orbs fly to Hornet by themselves even without Weavelight (mod default: off). " +
            "Off: they fly to her only while Weavelight is equipped; otherwise they are picked up the " +
            "vanilla way, by touch or a slash. An orb starts flying once Hornet is within " +
            "MagnetRadius of it, then follows her until collected.");
        WeavelightMagnetRadius = BindRounded("Weavelight", "MagnetRadius", 6f, 1,
            new ConfigDescription(
                "How close Hornet must be for a silk orb to start flying to her, in units " +
                "(mod default: 6; 0 = the whole room). Applies whenever orbs fly to her: with " +
                "Weavelight equipped, or with OrbMagnetAlwaysOn. Once flying, an orb follows her " +
                "until collected.",
                new AcceptableValueRange<float>(0f, 20f)));

        // Runs after all binds and before Save so the version entry is written alongside the
        // settings.
        MigrateChangedDefaults();
        Config.Save();   // makes newly added settings show up in the config file
    }

    /// <summary>
    /// Binds a Damage-section multiplier with two decimals and range 0.5 to 2; InvariantCulture
    /// prints the default with a dot in the description under any system locale.
    /// </summary>
    private ConfigEntry<float> BindAttackMultiplier(string key, string attack, float defaultValue) =>
        BindRounded("Damage", key, defaultValue, 2,
            new ConfigDescription(
                $"Damage of the Reaper's {attack}, as a multiple of its vanilla damage " +
                $"(mod default: {defaultValue.ToString(CultureInfo.InvariantCulture)}, vanilla: 1).",
                new AcceptableValueRange<float>(0.5f, 2f)));

    /// <summary>
    /// Binds an integer version entry tagged Browsable = false so configuration manager UIs hide
    /// it; the only change made is lifting a negative stored value to 0.
    /// </summary>
    private void MigrateChangedDefaults()
    {
        var configVersion = Config.Bind("Internal", "ConfigVersion", 0,
            new ConfigDescription("Used by the mod to update old defaults. Do not change.",
                tags: new ConfigurationManagerAttributes { Browsable = false }));
        if (configVersion.Value < CurrentConfigVersion)
        {
            configVersion.Value = CurrentConfigVersion;
        }
    }

    // Swaps a value the player never changed for the entry's current default (this mod's default).
    private static void MoveOldDefault(ConfigEntry<float> entry, float oldDefault)
    {
        if (Mathf.Approximately(entry.Value, oldDefault))
        {
            entry.Value = (float)entry.DefaultValue;
        }
    }

    /// <summary>
    /// Binds a float entry and keeps it rounded to the given decimals, both for the value loaded
    /// now and for every later change.
    /// </summary>
    private ConfigEntry<float> BindRounded(string section, string key, float defaultValue, int decimals,
        ConfigDescription description)
    {
        var entry = Config.Bind(section, key, defaultValue, description);
        // Writes only when rounding changes the value; that write raises SettingChanged again, and
        // the second pass finds the value already rounded, so the recursion stops after one step.
        void Normalize()
        {
            // Math.Round on the widened double rounds half to even by default; 1.234 with 2
            // decimals gives 1.23.
            var rounded = (float)Math.Round(entry.Value, decimals);
            if (!Mathf.Approximately(rounded, entry.Value))
            {
                entry.Value = rounded;
            }
        }
        entry.SettingChanged += (_, _) => Normalize();
        // Snaps the value just loaded from the file, since SettingChanged covers only later
        // changes.
        Normalize();
        return entry;
    }

    /// <summary>
    /// Resolves the exact five-parameter SpawnAndFling overload, throwing when absent so the
    /// calling TryPatch logs and skips that feature; both orb patches share it.
    /// </summary>
    internal static MethodInfo SpawnAndFlingMethod() =>
        AccessTools.Method(typeof(FlingUtils), nameof(FlingUtils.SpawnAndFling), new[]
        {
            typeof(FlingUtils.Config), typeof(Transform), typeof(Vector3),
            typeof(System.Collections.Generic.List<GameObject>), typeof(float),
        }) ?? throw new MissingMemberException("method not found");

    /// <summary>
    /// Runs one patch step and turns any exception into a warning, so the remaining patches in
    /// Awake still run.
    /// </summary>
    private void TryPatch(string target, Action apply)
    {
        try
        {
            apply();
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Patch failed, feature disabled ({target}): {ex.Message}");
        }
    }
}
