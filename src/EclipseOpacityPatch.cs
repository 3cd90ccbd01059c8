/*
 * After DamageText.UpdateWorldTexts runs, hands the instance to EclipseDisplay.ApplyOpacity, with
 * last priority among postfixes.
 */
using HarmonyLib;

namespace EpicLootCustomEffects;

[HarmonyPatch(typeof(DamageText), "UpdateWorldTexts")]
internal static class EclipseOpacityPatch
{
   [HarmonyPostfix, HarmonyPriority(Priority.Last)]
   private static void Postfix(DamageText __instance)
   {
      EclipseDisplay.ApplyOpacity(__instance);
   }
}
