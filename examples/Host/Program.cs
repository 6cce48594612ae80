// The host's part of the game for the plugin: loads the plugins folder through the loader
// stand-in, starts the hero with the Reaper Crest and plays a few moments, printing what the
// game reports. Usage: Host [config folder] (default: config/ beside this example).
using BepInEx;
using System;
using System.IO;
using System.Linq;
using UnityEngine;

// With no argument, the folder is three levels above the build output folder, then config; either
// way the path is made absolute.
var configFolder = Path.GetFullPath(args.Length > 0
    ? args[0]
    : Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "config"));
// The loader sets its config path before it creates any plugin, because each plugin's constructor
// opens its .cfg file under that path.
var plugins = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"), configFolder);
// With no plugin loaded, the config file part prints empty.
Console.WriteLine($"Plugins loaded: {string.Join(", ", plugins.Select(p => p.name))}; config file: {plugins.FirstOrDefault()?.Config.ConfigFilePath}");

// AddComponent runs Awake at once, which sets HeroController.instance and builds the two config
// groups read below. Without an instance, DoDamage would only take health and would give no silk
// or orbs.
var hero = new GameObject("Hornet").AddComponent<HeroController>();
var enemy = new GameObject("Enemy").AddComponent<HealthManager>();
enemy.transform.position = new Vector3(3f, 0f, 0f);
GlobalSettings.Gameplay.ReaperCrest.IsEquipped = true;
// This first frame calls Start on every behaviour created so far, before its first Update, with
// the Reaper Crest already equipped.
Engine.RunFrame();
var reaper = hero.ConfigGroups[0];
var other = hero.ConfigGroups[1];

// Each step is one 1/60 s frame. The float sum makes the count about seconds × 60, and a zero or
// negative length runs no frame.
void Frames(float seconds)
{
    for (var t = 0f; t < seconds; t += 1f / 60f)
    {
        Engine.RunFrame();
    }
}

// Health starts at 1000 and is never reset, so the damage is read as a difference. isFirstHit is
// always true, and the imbuement stays set on the damager until the next Hit. With the damager's
// own maths and multiplier 1: plain 10 × (1 + 1 − 1) = 10, Flintslate 10 × (1 + 1.5 − 1) = 15,
// poison 13.
float Hit(GameObject attack, NailImbuementConfig? imbuement = null)
{
    var damager = attack.GetComponent<DamageEnemies>()!;
    damager.NailImbuement = imbuement;
    var before = enemy.hp;
    damager.DoDamage(enemy.gameObject, true);
    return before - enemy.hp;
}

Console.WriteLine("-- Reaper Mode length");
// Each StartReaperMode call sets the remaining time anew, so the second call shows the length with
// Multibinder equipped.
hero.StartReaperMode();
Console.WriteLine($"without Multibinder: {hero.ReaperModeDurationLeft:0.##} s");
GlobalSettings.Gameplay.MultibindTool.IsEquipped = true;
hero.StartReaperMode();
Console.WriteLine($"with Multibinder:    {hero.ReaperModeDurationLeft:0.##} s");

Console.WriteLine("-- Orbs per hit in Reaper Mode");
// SpawnedOrbs only grows, so each hit's orbs are counted as a difference.
var slash = reaper.NormalSlashObject.GetComponent<DamageEnemies>()!;
for (var i = 1; i <= 5; i++)
{
    var before = slash.SpawnedOrbs.Count;
    // Reaper Mode is still on from the last start because no frame has run since. The damager's
    // payout is 1 to 3 orbs.
    Hit(reaper.NormalSlashObject);
    Console.WriteLine($"hit {i}: {slash.SpawnedOrbs.Count - before} orbs");
}

Console.WriteLine("-- Hit taken in Reaper Mode");
hero.StartReaperMode();
Frames(1f);
Console.WriteLine($"before: {hero.ReaperModeDurationLeft:0.##} s left");
hero.TakeDamage(1);
Console.WriteLine(hero.IsInReaperMode ? $"after:  still in Reaper Mode, {hero.ReaperModeDurationLeft:0.##} s left" : "after:  Reaper Mode ended");
// The extra 0.1 s lets any remaining Reaper Mode run out in Update before the damage table.
Frames(hero.ReaperModeDurationLeft + 0.1f);

Console.WriteLine("-- Damage per attack (vanilla base 10): plain / Flintslate / poison Flintslate");
foreach (var (label, attack) in new[]
         {
             ("side slash", reaper.NormalSlashObject), ("up slash", reaper.UpSlashObject),
             ("wall slash", reaper.WallSlashObject), ("down slash", reaper.DownSlashObject),
             ("dash attack", reaper.DashStab), ("Needle Strike", reaper.ChargeSlash),
             ("Spin UpSlash (by name)", reaper.ActiveRoot!.transform.Cast<Transform>().First().gameObject),
             ("other crest's side slash", other.NormalSlashObject),
         })
{
    Console.WriteLine($"{label,-25} {Hit(attack):0.##} / {Hit(attack, NailImbuementConfig.Flintslate):0.##} / {Hit(attack, NailImbuementConfig.FlintslatePoison):0.##}");
}
// The crest is unequipped only for this one hit and equipped again after it.
GlobalSettings.Gameplay.ReaperCrest.IsEquipped = false;
Console.WriteLine($"{"side slash, other crest on",-25} {Hit(reaper.NormalSlashObject):0.##}");
GlobalSettings.Gameplay.ReaperCrest.IsEquipped = true;

Console.WriteLine("-- Needle Strike");
var silk = hero.Silk;
// The damager's silk rule is FirstHitOfAttack, so the false call below gives no silk unless
// something changes that rule.
reaper.ChargeSlash.GetComponent<DamageEnemies>()!.DoDamage(enemy.gameObject, true);
Console.WriteLine($"silk from its first hit: {hero.Silk - silk}");
silk = hero.Silk;
reaper.ChargeSlash.GetComponent<DamageEnemies>()!.DoDamage(enemy.gameObject, false);
Console.WriteLine($"silk from a later hit of the same strike: {hero.Silk - silk}");
Console.WriteLine($"hitbox scale (base (1, 2, 1)): {reaper.ChargeSlash.transform.localScale}");

foreach (var weavelight in new[] { false, true })
{
    GlobalSettings.Gameplay.WeavelightTool.IsEquipped = weavelight;
    Console.WriteLine($"-- Orbs falling 3 units away, Weavelight {(weavelight ? "equipped" : "not equipped")}");
    hero.StartReaperMode();
    var before = slash.SpawnedOrbs.Count;
    Hit(reaper.NormalSlashObject);
    // The new orbs are those after the earlier count.
    var orbs = slash.SpawnedOrbs.Skip(before).ToList();
    silk = hero.Silk;
    Frames(1f);
    // A collected orb has been destroyed and so compares equal to null.
    Console.WriteLine($"{orbs.Count} orbs dropped, {orbs.Count(o => o == null)} collected after 1 s, silk +{hero.Silk - silk}");
}
hero.transform.position = new Vector3(2f, 0f, 0f);
silk = hero.Silk;
Frames(1f);
Console.WriteLine($"Hornet walks to 1 unit from the orbs: silk +{hero.Silk - silk}");
