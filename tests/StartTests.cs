/*
 * Checks start-up: with the embedded settings the plug-in reports ready and registers its Harmony
 * patches and its effects, while invalid runtime settings make it report failure and leave no
 * patch behind.
 */
using System.Linq;
using EpicLootCustomEffects;
using HarmonyLib;
using Xunit;

namespace Tests;

public class StartTests
{
    /// <summary>
    /// True if any patched method lists the plug-in's Harmony id among its owners.
    /// </summary>
    static bool Patched() => Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));

    [Fact]
    public void StartsWithEmbeddedSettingsAndAddsItsEffects()
    {
        using Session session = new();
        Assert.Contains("EpicLoot Custom Effects 1.3.3 ready", session.Output);
        Assert.True(Plugin.Ready);
        Assert.True(Patched());
        Assert.Contains("Eclipse", EpicLoot.MagicItemEffectDefinitions.AllDefinitions.Keys);
        Assert.Contains("Awakening", EpicLoot.MagicItemEffectDefinitions.AllDefinitions.Keys);
        Assert.Contains("PrecisionStrike", EpicLoot.MagicItemEffectDefinitions.AllDefinitions.Keys);
    }

    [Fact]
    public void InvalidRuntimeSettingsStopTheStartAndLeaveNoPatch()
    {
        using Session session = new(("runtime.json", "{ \"Eclipse\": { \"DamageTextDecimals\": 9 } }"));
        // Nine decimals is outside 0–3, so start-up stops.
        Assert.Contains("could not start", session.Output);
        Assert.False(Plugin.Ready);
        Assert.False(Patched());
    }
}
