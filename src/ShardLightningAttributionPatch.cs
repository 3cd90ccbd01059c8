/*
 * Rewrites EpicLoot's shard-lightning handler so that its single DamageEnemiesInRadius call goes
 * through DamageWithAttacker. DamageWithAttacker also receives one of the handler's arguments and
 * marks the damage as a bonus hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using UnityEngine;

namespace EpicLootCustomEffects;

[HarmonyPatch]
internal static class ShardLightningAttributionPatch
{
   private static System.Reflection.MethodBase TargetMethod()
      => AccessTools.Method(AccessTools.TypeByName("EpicLoot.MagicItemEffects.Shards.StrikeCausesLightning"),"OnDamageDealt");

   [HarmonyTranspiler]
   private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
   {
      var list=instructions.ToList();
      var original=AccessTools.Method(typeof(DamageInRadius),nameof(DamageInRadius.DamageEnemiesInRadius),
         new[]{typeof(Player),typeof(Vector3),typeof(float),typeof(HitData.DamageTypes)});
      var replacement=AccessTools.Method(typeof(ShardLightningAttributionPatch),nameof(DamageWithAttacker));
      // Exactly one matching call is required; any other count throws, so the patch fails instead
      // of rewriting the wrong place.
      int matches=list.Count(x=>x.Calls(original));
      if(matches!=1) throw new InvalidOperationException("Unsupported EpicLoot shard-lightning call signature: expected one DamageEnemiesInRadius call, found "+matches);
      var patched=new List<CodeInstruction>();
      foreach(var item in list)
      {
         if(item.Calls(original))
         {
            // The call instruction object is reused as ldarg.2, keeping any labels attached to it,
            // and the new call follows it; the four original arguments are already on the stack,
            // so the replacement receives five.
            item.opcode=OpCodes.Ldarg_2; item.operand=null; patched.Add(item);
            patched.Add(new CodeInstruction(OpCodes.Call,replacement));
         }
         else patched.Add(item);
      }
      return patched;
   }

   private static void DamageWithAttacker(Player originalAttacker,Vector3 center,float radius,HitData.DamageTypes damage,Character callbackAttacker)
   {
      // Falls back to the callback's attacker when the captured player is null. The lightning is
      // a bonus hit, so it is not routed as the player's own weapon strike.
      using var bonus=BonusDamageContext.Enter(true);
      DamageInRadius.DamageEnemiesInRadius(originalAttacker != null ? originalAttacker : callbackAttacker as Player,center,radius,damage);
   }
}
