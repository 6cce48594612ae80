// Stands in for the game's damage dealing: an attack's DamageEnemies damager, the hit it makes,
// nail imbuements such as Flintslate, and an enemy's health.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GlobalEnums
{
    public enum HitSilkGeneration
    {
        EveryHit,
        FirstHitOfAttack,
        None,
    }
}

public struct HitInstance
{
    public GameObject Source;
    public GlobalEnums.HitSilkGeneration SilkGeneration;
    public bool IsFirstHit;
}

public class NailImbuementConfig
{
    public static readonly NailImbuementConfig Flintslate = new() { NailDamageMultiplier = 1.5f };
    public static readonly NailImbuementConfig FlintslatePoison = new() { NailDamageMultiplier = 1.3f };

    public float NailDamageMultiplier;
}

public class HealthManager : MonoBehaviour
{
    public float hp = 1000f;
}

public class DamageEnemies : MonoBehaviour
{
    public const float BaseDamage = 10f;

    public float DamageMultiplier = 1f;
    public NailImbuementConfig? NailImbuement;
    public GlobalEnums.HitSilkGeneration silkGeneration = GlobalEnums.HitSilkGeneration.FirstHitOfAttack;

    // Every orb this damager's hits have dropped.
    public readonly List<GameObject> SpawnedOrbs = new();

    // Takes base × (DamageMultiplier + imbuement bonus) off the target's health, gives the hero
    // silk for the hit, and in Reaper Mode drops the payout's orbs at the target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(GameObject target, bool isFirstHit)
    {
        var health = target.GetComponent<HealthManager>()!;
        var imbuement = NailImbuement?.NailDamageMultiplier ?? 1f;
        health.hp -= BaseDamage * (DamageMultiplier + imbuement - 1f);
        var hero = HeroController.instance;
        if (hero == null)
        {
            return;
        }
        hero.SilkGain(new HitInstance { Source = gameObject, SilkGeneration = silkGeneration, IsFirstHit = isFirstHit });
        if (hero.IsInReaperMode && hero.GetReaperPayout() is var payout and > 0)
        {
            var config = new FlingUtils.Config
            {
                Prefab = GlobalSettings.Gameplay.ReaperBundlePrefab,
                AmountMin = payout,
                AmountMax = payout,
            };
            FlingUtils.SpawnAndFling(config, target.transform, Vector3.zero, SpawnedOrbs, 0.1f);
        }
    }
}
