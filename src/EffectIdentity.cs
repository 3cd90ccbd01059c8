/*
 * Maps two legacy effect type names to their current names in a postfix on GetMagicItem, so each
 * returned magic item's effects use the current names. Any other name passes through unchanged.
 */
using HarmonyLib;

namespace EpicLootCustomEffects;

/// <summary>Renames effects stored under legacy type names to their current names.</summary>
[HarmonyPatch(typeof(EpicLoot.ItemDataExtensions), nameof(EpicLoot.ItemDataExtensions.GetMagicItem))]
internal static class LegacyEffectIdentityPatch
{
    [HarmonyPostfix]
    private static void Postfix(EpicLoot.MagicItem __result)
    {
        // A null item or effects list is left untouched.
        if (__result?.Effects == null) return;
        foreach (var effect in __result.Effects)
            if (effect != null) effect.EffectType = EffectIdentity.Canonical(effect.EffectType);
    }
}

internal static class EffectIdentity
{
    internal static string Canonical(string type) => type switch
    {
        "CumulativeWounds" => Plugin.Effect,
        "VitalityAccumulation" => VitalityRuntime.Effect,
        _ => type
    };
}
