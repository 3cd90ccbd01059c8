/*
 * A BepInEx plugin whose Awake loads live settings, checks three reflected Valheim members,
 * applies Harmony patches and hands the effect definitions to EpicLoot. Any failure there undoes
 * the patches and leaves Ready false, and Ready gates both Update and Register. Shared static
 * state is the Definitions list that LiveSettings fills, the Tags table that marks wound hits, and
 * one Tracker per Character. Register gives each character's network view a Tracker and an RPC
 * handler once, and Update drives the display, settings and vitality runtimes every frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootCustomEffects;

[BepInPlugin(Guid, "EpicLoot Custom Effects", Version)]
[BepInIncompatibility("local.epicloot.cumulativewounds")]
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, Jotunn.Utils.VersionStrictness.Patch)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "local.epicloot.customeffects";
    public const string Version = "1.3.3";
    internal const string Effect = "Eclipse";
    internal const string Rpc = "ECE_DirectHit_v2";
    internal const string SnapshotKey = "cw_windows_v2";
    /// <summary>
    /// LiveSettings.Apply refills this list, and RegisterEffect pushes its contents into EpicLoot.
    /// </summary>
    internal static readonly List<EpicLoot.MagicItemEffectDefinition> Definitions = new();
    /// <summary>
    /// A ConditionalWeakTable does not keep its keys alive, so the tags and trackers go away with
    /// their hits and characters.
    /// </summary>
    internal static readonly ConditionalWeakTable<HitData, HitTag> Tags = new();
    internal static readonly ConditionalWeakTable<Character, Tracker> Trackers = new();
    /// <summary>
    /// AccessTools yields null when a member is missing, so the null-forgiving operator only
    /// silences warnings; Awake checks these for null before patching.
    /// </summary>
    internal static readonly MethodInfo ReceiveDamage = AccessTools.Method(typeof(Character), "RPC_Damage")!;
    internal static readonly MethodInfo FindWeakSpot = AccessTools.Method(typeof(Character), "FindWeakSpotIndex")!;
    internal static readonly FieldInfo HitCollider = AccessTools.Field(typeof(HitData), "m_hitCollider")!;
    internal static BepInEx.Logging.ManualLogSource Log = null!;
    internal static bool Ready;
    Harmony? harmony;

    void Awake()
    {
        Log = Logger;
        try
        {
            // Settings load first, so Definitions is filled before RegisterEffect runs. An invalid
            // file throws here and takes the rollback path below.
            LiveSettings.Initialize(Path.GetDirectoryName(Info.Location)!, ReadText);
            if (ReceiveDamage == null || FindWeakSpot == null || HitCollider == null)
                throw new MissingMethodException("Required Valheim damage methods were not found");
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            // Subscribing re-adds the definitions whenever EpicLoot rebuilds its table, and the
            // direct call covers the table that already exists.
            EpicLoot.MagicItemEffectDefinitions.OnSetupMagicItemEffectDefinitions += RegisterEffect;
            RegisterEffect();
            Ready = true;
            Logger.LogInfo("EpicLoot Custom Effects " + Version + " ready: Eclipse exact budget + Awakening + live JSON reload.");
        }
        catch (Exception ex)
        {
            Ready = false;
            // harmony is still null if the failure came before it was created.
            harmony?.UnpatchSelf();
            Logger.LogError("EpicLoot Custom Effects could not start; gameplay patches were rolled back. " + ex);
        }
    }

    /// <summary>
    /// A file next to the plugin DLL takes precedence. Otherwise the embedded resource is read,
    /// with slashes turned into dots, so "effects/Eclipse.json" maps to
    /// "EpicLootCustomEffects.effects.Eclipse.json".
    /// </summary>
    string ReadText(string name)
    {
        string file = Path.Combine(Path.GetDirectoryName(Info.Location)!, name);
        if (File.Exists(file)) return File.ReadAllText(file);
        using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("EpicLootCustomEffects." + name.Replace('/', '.'))!;
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    internal static void RegisterEffect()
    {
        foreach (EpicLoot.MagicItemEffectDefinition definition in Definitions)
            EpicLoot.MagicItemEffectDefinitions.Add(definition);
    }

    void Update()
    {
        if (!Ready) return;
        EclipseDisplay.Update();
        LiveSettings.Update();
        VitalityRuntime.Update();
    }

    void OnDestroy()
    {
        VitalityRuntime.Shutdown();
        Ready = false;
        EpicLoot.MagicItemEffectDefinitions.OnSetupMagicItemEffectDefinitions -= RegisterEffect;
        harmony?.UnpatchSelf();
    }

    internal static ZNetView? View(Character c)
    {
        return c == null ? null : c.GetComponent<ZNetView>();
    }

    internal static bool EligibleTarget(Character c)
    {
        return c != null && !c.IsPlayer() && !c.IsTamed() && !c.IsDead() && c.GetHealth() > 0;
    }

    internal static bool Direct(HitData h)
    {
        return h != null && (h.m_hitType == HitData.HitType.PlayerHit || h.m_hitType == HitData.HitType.Undefined);
    }

    /// <summary>
    /// Uses networked game time when a ZNet instance exists and local Unity time otherwise, so
    /// windows and deadlines share one clock in multiplayer.
    /// </summary>
    internal static double Now => ZNet.instance == null ? Time.time : ZNet.instance.GetTimeSeconds();

    internal static bool IsWound(HitData h) => h != null && Tags.TryGetValue(h, out HitTag t) && t.Wound;

    /// <summary>
    /// Hits tagged as wounds keep their damage unscaled; every other hit gets the multiplier.
    /// </summary>
    public static void ApplyModifierUnlessWound(HitData hit, float multiplier)
    {
        if (!IsWound(hit)) hit.ApplyModifier(multiplier);
    }

    /// <summary>
    /// Wound hits may fall to zero damage, while other hits keep a 0.1 floor.
    /// </summary>
    public static float MinimumDamage(HitData hit) => IsWound(hit) ? 0f : 0.1f;

    /// <summary>
    /// Players are handed to VitalityRuntime on every call, before the tracker check. The Tracker
    /// and its RPC handler, by contrast, are created only once per character.
    /// </summary>
    internal static void Register(Character c)
    {
        if (!Ready) return;
        ZNetView? view = View(c);
        if (view == null || !view.IsValid()) return;
        if (c is Player player) VitalityRuntime.Register(player, view);
        if (Trackers.TryGetValue(c, out _))
            return;
        Tracker tracker = new(c, view);
        Trackers.Add(c, tracker);
        view.Register<ZPackage>(Rpc, (sender, package) => tracker.Receive(sender, package));
    }
}
