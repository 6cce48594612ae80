/*
 * Tests drive the plugin loaded by LoadedPlugin through the shared hero and enemy, checking its
 * settings, damage, silk, orb and magnet patches. Helpers measure each effect as a
 * before-and-after difference in enemy hp, hero silk or the slash's spawned-orb list. Settings are
 * static config entries shared by every test, and test parallelization is disabled for the
 * assembly, so tests run one at a time on this shared state. Each test therefore sets the values
 * it relies on, and tests that flip equipment or toggles set them back before asserting.
 */
using BepInEx;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static ReaperRenowned.ReaperRenownedPlugin;

namespace ReaperRenowned.Tests;

public class ReaperRenownedTests
{
    // The settings below are bound when the plugin loads.
    public ReaperRenownedTests() => _ = LoadedPlugin.Plugin;

    private static HeroController Hero => LoadedPlugin.Hero;
    /// <summary>
    /// Index 0 is treated as the Reaper crest's attacks, and index 1 as a different crest for the
    /// vanilla checks.
    /// </summary>
    private static HeroController.ConfigGroup Reaper => Hero.ConfigGroups[0];
    private static DamageEnemies Slash => Reaper.NormalSlashObject.GetComponent<DamageEnemies>()!;

    /// <summary>
    /// Returns the enemy's hp loss from one hit, then clears the imbuement so later hits are
    /// unaffected.
    /// </summary>
    private static float Hit(GameObject attack, NailImbuementConfig? imbuement = null)
    {
        var damager = attack.GetComponent<DamageEnemies>()!;
        damager.NailImbuement = imbuement;
        var before = LoadedPlugin.Enemy.hp;
        damager.DoDamage(LoadedPlugin.Enemy.gameObject, true);
        damager.NailImbuement = null;
        return before - LoadedPlugin.Enemy.hp;
    }

    /// <summary>
    /// Returns the silk gained from one hit; isFirstHit is passed straight to DoDamage.
    /// </summary>
    private static int SilkFrom(GameObject attack, bool isFirstHit)
    {
        var before = Hero.Silk;
        attack.GetComponent<DamageEnemies>()!.DoDamage(LoadedPlugin.Enemy.gameObject, isFirstHit);
        return Hero.Silk - before;
    }

    /// <summary>
    /// SpawnedOrbs keeps growing across hits, so Skip(before) returns only the orbs from this hit.
    /// </summary>
    private static List<GameObject> DropOrbs()
    {
        var before = Slash.SpawnedOrbs.Count;
        Slash.DoDamage(LoadedPlugin.Enemy.gameObject, true);
        return Slash.SpawnedOrbs.Skip(before).ToList();
    }

    /// <summary>
    /// Steps the engine at 60 frames a second, so for example 1 second is about 60 frames.
    /// </summary>
    private static void RunFrames(float seconds)
    {
        for (var t = 0f; t < seconds; t += 1f / 60f)
        {
            Engine.RunFrame();
        }
    }

    [Fact]
    public void Loading_InstallsEveryPatchAndLogsEachHookOnce()
    {
        // Two rounds make each hooked path run twice, yet each hook must still be logged only
        // once.
        for (var i = 0; i < 2; i++)
        {
            Hero.StartReaperMode();
            Hit(Reaper.NormalSlashObject);
            Hero.TakeDamage(1);
        }
        var lines = ManualLogSource.Lines;
        Assert.Single(lines, l => l.EndsWith("Plugin Reaper_Renowned (io.github.bellara.reaper_renowned) has loaded!"));
        Assert.DoesNotContain(lines, l => l.Contains("Patch failed"));
        Assert.True(File.Exists(LoadedPlugin.Plugin.Config.ConfigFilePath));
        var hooks = lines.Where(l => l.Contains("Hook active: ")).ToList();
        // Nine distinct lines and nine lines in total mean no hook was logged twice.
        Assert.Equal(9, hooks.Distinct().Count());
        Assert.Equal(9, hooks.Count);
    }

    [Fact]
    public void Loading_IsDeclinedBesideAnIncompatiblePlugin()
    {
        // A separate plugins folder under the same temp root keeps this load apart from the shared
        // one.
        var plugins = Directory.CreateDirectory(Path.Combine(LoadedPlugin.Folder, "clash")).FullName;
        File.Copy(typeof(ReaperRenownedPlugin).Assembly.Location, Path.Combine(plugins, "ReaperRenowned.dll"));
        File.Copy(typeof(IncompatiblePlugin).Assembly.Location, Path.Combine(plugins, "R34p3r.dll"));

        var loaded = Chainloader.LoadPlugins(plugins, Path.Combine(LoadedPlugin.Folder, "clash-config"));

        // Only the incompatible plugin is returned.
        Assert.IsType<IncompatiblePlugin>(Assert.Single(loaded));
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("[Reaper_Renowned 0.2.0] because it is incompatible with: io.github.bellara.r34p3r"));
    }

    [Fact]
    public void Settings_FromTheFileAreClampedSnappedAndWrittenBack()
    {
        // The file seeded by LoadedPlugin has been rewritten with corrected values and now
        // includes a [Weavelight] section that the seed lacked.
        var lines = File.ReadAllLines(LoadedPlugin.Plugin.Config.ConfigFilePath);
        Assert.Contains("ModeDurationSeconds = 7.5", lines);
        Assert.Contains("MinOrbsPerHit = 3", lines);
        Assert.Contains("HitboxScale = 1.23", lines);
        Assert.Contains("ConfigVersion = 0", lines);
        Assert.Contains("[Weavelight]", lines);
        // Binding an existing key returns the bound entry, so its tag can be checked: it is hidden
        // from the settings browser.
        var version = LoadedPlugin.Plugin.Config.Bind("Internal", "ConfigVersion", 0);
        var tag = Assert.IsType<ConfigurationManagerAttributes>(Assert.Single(version.Description.Tags));
        Assert.False(tag.Browsable);
    }

    [Fact]
    public void Settings_ChangedLaterAreClampedAndSnapped()
    {
        // Later assignments are corrected the same way: 99 clamps to 15, 0 clamps to 1 and 1.234
        // snaps to two decimals.
        ModeDuration.Value = 7.46f;
        Assert.Equal(7.5f, ModeDuration.Value);
        ModeDuration.Value = 99f;
        Assert.Equal(15f, ModeDuration.Value);
        NeedleStrikeHitboxScale.Value = 1.234f;
        Assert.Equal(1.23f, NeedleStrikeHitboxScale.Value);
        MinOrbsPerHit.Value = 0;
        Assert.Equal(1, MinOrbsPerHit.Value);
    }

    [Fact]
    public void Duration_IsTheSettingPlusTheMultibinderBonus()
    {
        // 7.5 seconds alone, or 7.5 + 1.5 = 9 with Multibinder; the tool is unequipped before
        // asserting so later tests see it off.
        ModeDuration.Value = 7.5f;
        MultibinderBonusSeconds.Value = 1.5f;
        Hero.StartReaperMode();
        Assert.Equal(7.5f, Hero.ReaperModeDurationLeft);
        GlobalSettings.Gameplay.MultibindTool.IsEquipped = true;
        Hero.StartReaperMode();
        GlobalSettings.Gameplay.MultibindTool.IsEquipped = false;
        Assert.Equal(9f, Hero.ReaperModeDurationLeft);
    }

    [Fact]
    public void Orbs_EachHitAndReaperFlingDropAtLeastTheMinimum()
    {
        // With a minimum of 2, each hit must drop 2 or 3 orbs; 30 hits give any randomness room to
        // fall outside that range.
        MinOrbsPerHit.Value = 2;
        OrbMagnetAlwaysOn.Value = false;
        Hero.StartReaperMode();
        for (var i = 0; i < 30; i++)
        {
            Assert.InRange(DropOrbs().Count, 2, 3);
        }
        var farAway = new GameObject("Far away").transform;
        farAway.position = new Vector3(50f, 0f, 0f);
        // A bundle flung with an amount of 1 is raised to the minimum of 2.
        var bundle = new FlingUtils.Config { Prefab = GlobalSettings.Gameplay.ReaperBundlePrefab, AmountMin = 1, AmountMax = 1 };
        Assert.Equal(2, FlingUtils.SpawnAndFling(bundle, farAway, Vector3.zero, null, 0f).Count);
    }

    [Fact]
    public void Orbs_ZeroPayoutAndOtherPrefabsAreLeftAlone()
    {
        MinOrbsPerHit.Value = 3;
        var payout = 0;
        // A payout of zero stays zero rather than being raised to the minimum.
        ReaperPatches.PayoutPostfix(ref payout);
        Assert.Equal(0, payout);
        // A prefab other than the Reaper bundle keeps its single amount.
        var rosary = new FlingUtils.Config { Prefab = new GameObject("Rosary"), AmountMin = 1, AmountMax = 1 };
        Assert.Single(FlingUtils.SpawnAndFling(rosary, new GameObject("Spawn").transform, Vector3.zero, null, 0f));
    }

    [Fact]
    public void Hits_KeepReaperModeAndTakeThePenalty()
    {
        PersistThroughHits.Value = true;
        // A zero penalty leaves 7.5 seconds; a 2 second penalty then leaves 7.5 - 2 = 5.5.
        HitPenaltySeconds.Value = 0f;
        ModeDuration.Value = 7.5f;
        Hero.StartReaperMode();
        Hero.TakeDamage(1);
        Assert.True(Hero.IsInReaperMode);
        Assert.Equal(7.5f, Hero.ReaperModeDurationLeft);
        HitPenaltySeconds.Value = 2f;
        Hero.TakeDamage(1);
        Assert.Equal(5.5f, Hero.ReaperModeDurationLeft);
    }

    [Fact]
    public void Hits_EndReaperModeWhenThePenaltyUsesItUpOrPersistingIsOff()
    {
        PersistThroughHits.Value = true;
        // The penalty of 5 exceeds the 2.5 seconds left, which ends the mode.
        HitPenaltySeconds.Value = 5f;
        ModeDuration.Value = 2.5f;
        Hero.StartReaperMode();
        Hero.TakeDamage(1);
        Assert.False(Hero.IsInReaperMode);

        // The time running out still ends it.
        HitPenaltySeconds.Value = 0f;
        Hero.StartReaperMode();
        // 2.6 seconds outlasts the 2.5 second duration.
        RunFrames(2.6f);
        Assert.False(Hero.IsInReaperMode);

        // With persisting off one hit ends the mode; the setting is restored before the assert so
        // a failure does not leave it off.
        PersistThroughHits.Value = false;
        Hero.StartReaperMode();
        Hero.TakeDamage(1);
        PersistThroughHits.Value = true;
        Assert.False(Hero.IsInReaperMode);
    }

    [Fact]
    public void Damage_FollowsEachReaperAttacksMultiplierAndFlintslate()
    {
        SideSlashMultiplier.Value = 1.1f;
        UpSlashMultiplier.Value = 1.2f;
        WallSlashMultiplier.Value = 1.3f;
        DownSlashMultiplier.Value = 1.4f;
        DashAttackMultiplier.Value = 1.5f;
        NeedleStrikeMultiplier.Value = 1.6f;
        FlintslateBonusPercent.Value = 60;
        // The active root's first child is expected to deal up-slash damage and its second dash
        // damage.
        var active = Reaper.ActiveRoot!.transform.Cast<Transform>().Select(t => t.gameObject).ToArray();
        // Base damage is 10, so each expected value is 10 times that attack's multiplier, for
        // example 1.1 gives 11.
        var expected = new (GameObject attack, float damage)[]
        {
            (Reaper.NormalSlashObject, 11f), (Reaper.AlternateSlashObject, 11f),
            (Reaper.UpSlashObject, 12f), (Reaper.AltUpSlashObject, 12f), (active[0], 12f),
            (Reaper.WallSlashObject, 13f), (Reaper.DownSlashObject, 14f), (Reaper.AltDownSlashObject, 14f),
            (Reaper.DashStab, 15f), (Reaper.DashStabAlt, 15f), (active[1], 15f), (Reaper.ChargeSlash, 16f),
        };
        foreach (var (attack, damage) in expected)
        {
            Assert.Equal(damage, Hit(attack), 3);
        }
        // 1.1 + 0.5 Flintslate + 0.5 × (60 / 50 − 1); the poison version: 1.1 + 0.3 + 0.3 × 0.2.
        Assert.Equal(17f, Hit(Reaper.NormalSlashObject, NailImbuementConfig.Flintslate), 3);
        Assert.Equal(14.6f, Hit(Reaper.NormalSlashObject, NailImbuementConfig.FlintslatePoison), 3);
    }

    [Fact]
    public void Damage_IsVanillaForOtherCrestsAndRestoredWhenDoDamageThrows()
    {
        SideSlashMultiplier.Value = 1.1f;
        // Another crest stays at base 10 despite the 1.1 side-slash multiplier, as does the Reaper
        // crest once unequipped.
        Assert.Equal(10f, Hit(Hero.ConfigGroups[1].NormalSlashObject), 3);
        GlobalSettings.Gameplay.ReaperCrest.IsEquipped = false;
        var unequipped = Hit(Reaper.NormalSlashObject);
        GlobalSettings.Gameplay.ReaperCrest.IsEquipped = true;
        Assert.Equal(10f, unequipped, 3);

        // Hitting an object without health throws, yet the multiplier is back at 1 afterwards and
        // the next hit still deals 11.
        Assert.ThrowsAny<NullReferenceException>(() => Slash.DoDamage(new GameObject("No health"), true));
        Assert.Equal(1f, Slash.DamageMultiplier);
        Assert.Equal(11f, Hit(Reaper.NormalSlashObject), 3);
    }

    [Fact]
    public void NeedleStrike_GivesExtraSilkPerSilkGivingHit()
    {
        NeedleStrikeExtraSilk.Value = 1;
        // The base silk of 1 plus 1 extra gives 2.
        Assert.Equal(2, SilkFrom(Reaper.ChargeSlash, isFirstHit: true));
    }

    [Fact]
    public void NeedleStrike_GivesNoExtraSilkOnLaterHitsOrOtherCrests()
    {
        NeedleStrikeExtraSilk.Value = 3;
        // A later hit gives no silk at all, and other crests or attacks get only the base 1.
        Assert.Equal(0, SilkFrom(Reaper.ChargeSlash, isFirstHit: false));
        Assert.Equal(1, SilkFrom(Hero.ConfigGroups[1].ChargeSlash, isFirstHit: true));
        Assert.Equal(1, SilkFrom(Reaper.NormalSlashObject, isFirstHit: true));
    }

    [Fact]
    public void NeedleStrike_HitboxScalesFromItsBaseWithoutCompounding()
    {
        // Only the last value should count: compounding would multiply by 1.15 and 1.3 before the
        // 1.5.
        NeedleStrikeHitboxScale.Value = 1.15f;
        NeedleStrikeHitboxScale.Value = 1.3f;
        NeedleStrikeHitboxScale.Value = 1.5f;
        var scale = Reaper.ChargeSlash.transform.localScale;
        Assert.Equal((1.5f, 3f, 1f), (scale.x, scale.y, scale.z));
    }

    [Fact]
    public void Magnet_FliesOrbsToHornetFromTheRadiusOnlyWhileOn()
    {
        // Orbs drop near the enemy at x = 3, so x > 2.8 means an orb stayed where it fell; a
        // collected orb is destroyed and adds 1 silk.
        OrbMagnetAlwaysOn.Value = false;
        WeavelightMagnetRadius.Value = 6f;
        ModeDuration.Value = 15f;
        Hero.StartReaperMode();
        var lying = DropOrbs();
        var silk = Hero.Silk;
        RunFrames(1f);
        Assert.All(lying, orb => Assert.True(orb != null && orb.transform.position.x > 2.8f));
        Assert.Equal(silk, Hero.Silk);

        // With Weavelight equipped, the 6 unit radius reaches the orbs 3 units away.
        GlobalSettings.Gameplay.WeavelightTool.IsEquipped = true;
        var flying = DropOrbs();
        silk = Hero.Silk;
        RunFrames(1f);
        Assert.All(flying, orb => Assert.True(orb == null));
        Assert.Equal(silk + flying.Count, Hero.Silk);

        GlobalSettings.Gameplay.WeavelightTool.IsEquipped = false;
        OrbMagnetAlwaysOn.Value = true;
        // Always on but with a 2 unit radius, orbs 3 units from the hero keep waiting until it
        // moves to x = 1.5, within 2 units of them.
        WeavelightMagnetRadius.Value = 2f;
        var waiting = DropOrbs();
        RunFrames(1f);
        Assert.All(waiting, orb => Assert.True(orb != null && orb.transform.position.x > 2.8f));
        Hero.transform.position = new Vector3(1.5f, 0f, 0f);
        silk = Hero.Silk;
        RunFrames(1f);
        Hero.transform.position = Vector3.zero;
        OrbMagnetAlwaysOn.Value = false;
        Assert.All(waiting, orb => Assert.True(orb == null));
        Assert.Equal(silk + waiting.Count, Hero.Silk);
    }
}
