/*
 * Holds serializable boss and biome prefab lists and turns them into lookups for classifying a
 * target. Validate builds case-insensitive sets and a prefab-to-biome map. It rejects bad IDs,
 * unknown or missing biomes, and prefabs listed under more than one biome. EffectFor runs Validate
 * on first use, then picks GiantKiller, a MinorKiller effect, or none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace EpicLootCustomEffects;

public sealed class TargetRules
{
   public static readonly string[] BiomeNames = new[]
   { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth", "Ocean" };
   public bool UseGameBossFlag = true;
   public string[] AdditionalBosses = new string[0];
   public string[] ExcludedBosses = new string[0];
   public Dictionary<string,string[]> Biomes = new Dictionary<string,string[]>();
   /// <summary>
   /// These lookups are built by Validate and are not serialized, so a deserialized copy rebuilds
   /// them on its first Validate or EffectFor call.
   /// </summary>
   [JsonIgnore] private HashSet<string> added, excluded;
   [JsonIgnore] private Dictionary<string,string> membership;

   public void Validate()
   {
      if(AdditionalBosses==null || ExcludedBosses==null || Biomes==null) throw new ArgumentException("Missing target lists");
      added=List(AdditionalBosses); excluded=List(ExcludedBosses);
      membership=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
      foreach(var biome in Biomes)
      {
         if(!BiomeNames.Contains(biome.Key)) throw new ArgumentException("Unknown biome: "+biome.Key);
         foreach(var prefab in List(biome.Value))
         {
            if(membership.ContainsKey(prefab)) throw new ArgumentException("Prefab belongs to multiple biomes: "+prefab);
            membership.Add(prefab,biome.Key);
         }
      }
      foreach(var required in BiomeNames) if(!Biomes.ContainsKey(required)) throw new ArgumentException("Missing biome: "+required);
   }

   private static HashSet<string> List(string[] values)
   {
      // A list holds at most 2048 entries, and each ID at most 160 word characters, dots or
      // hyphens, so display names containing spaces are rejected.
      if(values==null || values.Length>2048) throw new ArgumentException("Invalid prefab list (maximum 2048 names)");
      var set=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach(var value in values)
      {
         var text=(value??"").Trim();
         if(text.Length==0 || text.Length>160 || !Regex.IsMatch(text,@"^[\w.\-]+$")) throw new ArgumentException("Use exact prefab IDs, not display names: "+text);
         // Duplicates, including ones that differ only in case, collapse into one entry.
         set.Add(text);
      }
      return set;
   }

   public string EffectFor(string prefab,bool gameBoss,bool hostile,bool excludedTarget)
   {
      if(excludedTarget) return null;
      if(added==null) Validate();
      // The exclusion list overrides both the added list and the game boss flag; a listed or
      // flagged boss that is not excluded is a GiantKiller even when not hostile.
      if(!excluded.Contains(prefab) && (added.Contains(prefab)||(UseGameBossFlag&&gameBoss))) return "GiantKiller";
      // An excluded boss that is hostile can still fall through to its biome's MinorKiller effect.
      if(!hostile) return null;
      string biome; return membership.TryGetValue(prefab,out biome)?"MinorKiller"+biome:null;
   }

   /// <summary>
   /// Only finite percentages in (0, 1000] raise damage: 25 gives 1.25 and 1000 gives 11; anything
   /// else gives 1.
   /// </summary>
   public static double Multiplier(double percent)
      => WoundLedger.Finite(percent)&&percent>0&&percent<=1000?1+percent/100:1;
}
