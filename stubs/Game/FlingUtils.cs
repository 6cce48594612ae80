// Stands in for the game's object flinging helper and its silk orb: SpawnAndFling drops copies
// of a prefab around a spawn point, and an orb is collected when Hornet touches it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class FlingUtils
{
    public struct Config
    {
        public GameObject Prefab;
        public int AmountMin;
        public int AmountMax;
    }

    // Instantiates AmountMin to AmountMax copies in a row along x, spread apart by `spread`,
    // centred on the spawn point plus offset; adds them to addToList and returns them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<GameObject> SpawnAndFling(Config config, Transform spawnPoint, Vector3 offset, List<GameObject>? addToList, float spread)
    {
        var count = Random.Range(config.AmountMin, config.AmountMax + 1);
        var spawned = new List<GameObject>();
        for (var i = 0; i < count; i++)
        {
            var position = spawnPoint.position + offset + new Vector3((i - (count - 1) / 2f) * spread, 0f, 0f);
            spawned.Add(Object.Instantiate(config.Prefab, position));
        }
        addToList?.AddRange(spawned);
        return spawned;
    }
}

public class SilkOrb : MonoBehaviour
{
    public const float TouchRadius = 0.5f;

    private void Update()
    {
        var hero = HeroController.instance;
        if (hero != null && Vector3.Distance(hero.transform.position, transform.position) <= TouchRadius)
        {
            hero.AddSilk(1, false);
            Destroy(gameObject);
        }
    }
}
