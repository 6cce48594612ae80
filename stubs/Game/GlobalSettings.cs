// Stands in for the game's global gameplay settings: the Reaper Mode length, the tools and crest
// the plugin reads, and the Reaper silk orb bundle prefab.
using System.Runtime.CompilerServices;
using UnityEngine;

public class HeroControllerConfig : Object
{
}

public class ToolItem
{
    public bool IsEquipped { get; set; }
}

public class ToolCrest : ToolItem
{
    public HeroControllerConfig HeroConfig { get; } = new() { name = "Reaper" };
}

public static class GlobalSettings
{
    public static class Gameplay
    {
        // Vanilla Reaper Mode length in seconds.
        public static float ReaperModeDuration { [MethodImpl(MethodImplOptions.NoInlining)] get => 10f; }

        public static ToolItem MultibindTool { get; } = new();

        public static ToolItem WeavelightTool { get; } = new();

        public static ToolCrest ReaperCrest { get; } = new();

        // Inactive, like a prefab: only its copies take part in frames.
        public static GameObject ReaperBundlePrefab { get; } = CreateBundle();

        private static GameObject CreateBundle()
        {
            var bundle = new GameObject("Reaper Silk Bundle");
            bundle.AddComponent<SilkOrb>();
            bundle.SetActive(false);
            return bundle;
        }
    }
}
