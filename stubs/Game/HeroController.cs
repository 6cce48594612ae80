// Stands in for the game's hero (Hornet): her crest config groups with their attack damagers,
// Reaper Mode, taking damage and silk.
using GlobalEnums;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HeroController : MonoBehaviour
{
    public class ConfigGroup
    {
        public HeroControllerConfig Config = null!;
        public GameObject NormalSlashObject = null!;
        public GameObject AlternateSlashObject = null!;
        public GameObject UpSlashObject = null!;
        public GameObject AltUpSlashObject = null!;
        public GameObject WallSlashObject = null!;
        public GameObject DownSlashObject = null!;
        public GameObject AltDownSlashObject = null!;
        public GameObject DashStab = null!;
        public GameObject DashStabAlt = null!;
        public GameObject ChargeSlash = null!;
        public GameObject? ActiveRoot;
    }

    public struct ReaperCrestStateInfo
    {
        public bool IsInReaperMode;
        public float ReaperModeDurationLeft;
    }

    private ConfigGroup[] configs = null!;
    private ReaperCrestStateInfo reaperState;

    public static HeroController instance { get; private set; } = null!;

    public int Silk { get; private set; }

    public bool IsInReaperMode => reaperState.IsInReaperMode;

    public float ReaperModeDurationLeft => reaperState.ReaperModeDurationLeft;

    // The groups as the game's data sets them: [0] the Reaper Crest's, [1] another crest's.
    public IReadOnlyList<ConfigGroup> ConfigGroups => configs;

    private void Awake()
    {
        instance = this;
        configs = new[]
        {
            CreateGroup(GlobalSettings.Gameplay.ReaperCrest.HeroConfig, "Reaper"),
            CreateGroup(new HeroControllerConfig { name = "Hunter" }, "Hunter"),
        };
    }

    private ConfigGroup CreateGroup(HeroControllerConfig config, string crest)
    {
        var root = new GameObject(crest + " Attacks");
        root.transform.SetParent(transform);
        GameObject Damager(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            go.AddComponent<DamageEnemies>();
            return go;
        }
        var group = new ConfigGroup
        {
            Config = config,
            NormalSlashObject = Damager("Slash", root.transform),
            AlternateSlashObject = Damager("AltSlash", root.transform),
            UpSlashObject = Damager("UpSlash", root.transform),
            AltUpSlashObject = Damager("AltUpSlash", root.transform),
            WallSlashObject = Damager("WallSlash", root.transform),
            DownSlashObject = Damager("DownSlash", root.transform),
            AltDownSlashObject = Damager("AltDownSlash", root.transform),
            DashStab = Damager("DashStab", root.transform),
            DashStabAlt = Damager("DashStab Alt", root.transform),
            ChargeSlash = Damager("Charge Slash", root.transform),
            ActiveRoot = new GameObject(crest + " Active"),
        };
        // The Needle Strike hitbox is taller than it is wide.
        group.ChargeSlash.transform.localScale = new Vector3(1f, 2f, 1f);
        group.ActiveRoot.transform.SetParent(root.transform);
        Damager("Spin UpSlash", group.ActiveRoot.transform);
        Damager("Dash Follow", group.ActiveRoot.transform);
        return group;
    }

    /// <summary>
    /// Start has an empty body in this stub; the game's HeroController.Start does not.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    private void Update()
    {
        if (!reaperState.IsInReaperMode)
        {
            return;
        }
        reaperState.ReaperModeDurationLeft -= Time.deltaTime;
        if (reaperState.ReaperModeDurationLeft <= 0f)
        {
            ResetReaperCrestState();
        }
    }

    // Reaper Mode begins (the Reaper's bind) and lasts the gameplay setting's length.
    public void StartReaperMode()
    {
        reaperState.IsInReaperMode = true;
        reaperState.ReaperModeDurationLeft = GlobalSettings.Gameplay.ReaperModeDuration;
    }

    // Silk orbs a hit drops in Reaper Mode.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal int GetReaperPayout() => Random.Range(1, 4);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ResetReaperCrestState() => reaperState = default;

    // A hit taken ends Reaper Mode.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(int damageAmount) => ResetReaperCrestState();

    // Vanilla silk for a hit dealt: one, on every hit or on the attack's first hit only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SilkGain(HitInstance hitInstance)
    {
        var gains = hitInstance.SilkGeneration switch
        {
            HitSilkGeneration.EveryHit => true,
            HitSilkGeneration.FirstHitOfAttack => hitInstance.IsFirstHit,
            _ => false,
        };
        if (gains)
        {
            AddSilk(1, false);
        }
    }

    /// <summary>
    /// Adds without limit and ignores heroEffect, whereas the game keeps silk within the spool's
    /// capacity.
    /// </summary>
    public void AddSilk(int amount, bool heroEffect) => Silk += amount;
}
