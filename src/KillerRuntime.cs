/*
 * Classifies a struck character into one killer effect and scales the hit by the player's value
 * for that effect. Effects lists GiantKiller followed by one MinorKiller entry per biome. Values
 * returns an array in the same order, so Apply can index it by the classified effect.
 */
using System;
using System.Linq;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootCustomEffects;

internal static class KillerRuntime
{
   internal static readonly string[] Effects = new[] { "GiantKiller" }
      .Concat(TargetRules.BiomeNames.Select(biome => "MinorKiller" + biome)).ToArray();
   private static readonly System.Collections.Generic.HashSet<string> reported = new System.Collections.Generic.HashSet<string>();
   internal static string Classify(Character target, Player player)
   {
      // Strips Unity's seven-character "(Clone)" suffix, so "Troll(Clone)" matches the prefab ID
      // "Troll".
      var prefab=target.gameObject.name; if(prefab.EndsWith("(Clone)",StringComparison.Ordinal)) prefab=prefab.Substring(0,prefab.Length-7); prefab=prefab.Trim();
      bool hostile=target.GetBaseAI() is MonsterAI && BaseAI.IsEnemy(target,player);
      string effect=LiveSettings.Rules.EffectFor(prefab,target.IsBoss(),hostile,target.IsPlayer()||target.IsTamed()||target.IsDead());
      // Each prefab and result pair is logged once, and new pairs stop being recorded after 4096.
      if(ConfigBridge.Diagnostics && reported.Count<4096 && reported.Add(prefab+":"+effect))
         Plugin.Log.LogInfo($"[TargetClassification] {prefab} => {effect??"unclassified/non-hostile"}; gameBoss={target.IsBoss()}; hostile={hostile}");
      return effect;
   }

   internal static float[] Values(Player player)
      => Effects.Select(effect => {
            var raw=player.GetTotalActiveMagicEffectValue(effect,1f,null);
            // Non-finite values become 0, and others are clamped to 0–1000, the range Multiplier
            // accepts.
            return WoundLedger.Finite(raw) ? Math.Min(1000f,Math.Max(0f,raw)) : 0f;
         }).ToArray();

   internal static void Apply(Character target,Player player,HitData hit,float[] values)
   {
      // On a remote client nothing applies until server settings have arrived.
      if(LiveSettings.IsRemote && !LiveSettings.HasServerSettings) return;
      var effect=Classify(target,player);
      int index=Array.IndexOf(Effects,effect);
      if(index<0) return;
      // A value of 50 gives 1.5; a value of 0 gives 1, so the hit is left unchanged.
      double multiplier=TargetRules.Multiplier(values[index]);
      if(multiplier>1) hit.ApplyModifier((float)multiplier);
   }
}
