/*
 * Detects the PrecisionStrike effect on a player's active weapon. For hits tagged as precision
 * strikes, it rewrites the target's damage modifiers before resistances are applied. Applies reads
 * a tag stored per HitData in Plugin.Tags and rejects bonus and wound hits. LocalizationDefaults
 * adds missing precision-strike strings from the embedded defaults into the Korean and English
 * localization files on disk.
 */
using EpicLoot;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;

namespace EpicLootCustomEffects;

internal static class PrecisionStrikeRuntime
{
   internal const string Effect="PrecisionStrike";
   internal static bool HasEffect(Player player)
   {
      // While HitSource reports a bonus hit, the effect is treated as absent.
      if(player==null || HitSource.IsBonusHit) return false;
      var item=MagicEffectsHelper.GetActiveWeapon(player);
      var magic=item?.GetMagicItem();
      return magic!=null&&magic.HasEffect(Effect,false,false);
   }
   internal static bool Applies(HitData hit) => Plugin.Ready&&hit!=null&&Plugin.Tags.TryGetValue(hit,out var tag)&&tag.Precision&&!tag.Bonus&&!tag.Wound;
}

[HarmonyPatch(typeof(HitData),"ApplyResistance")]
internal static class PrecisionStrikeResistancePatch
{
   [HarmonyPrefix, HarmonyPriority(Priority.Last)]
   private static void Prefix(HitData __instance,ref HitData.DamageModifiers modifiers)
   {
      // With last priority this prefix runs after other prefixes, so ApplyResistance sees the
      // promoted modifiers.
      if(PrecisionStrikeRuntime.Applies(__instance)) PrecisionStrikePolicy.Promote(ref modifiers);
   }
}

internal static class LocalizationDefaults
{
   internal static void AddPrecisionKeys(string root, System.Func<string,string> embedded)
   {
      foreach(var name in new[] { "Korean", "English" })
      {
         var relative = "localizations/" + name + ".json";
         var path = System.IO.Path.Combine(root, relative);
         var current = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(System.IO.File.ReadAllText(path));
         var defaults = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(embedded(relative));
         // A file that parses to null stops the whole method with an exception, before either
         // language is written.
         if(current == null || defaults == null) throw new System.IO.InvalidDataException("Invalid localization: " + relative);
         bool changed = false;
         foreach(var item in defaults)
         {
            // Only keys with the ece_precisionstrike_ prefix are added, and keys already present
            // keep the user's text.
            if(!item.Key.StartsWith("ece_precisionstrike_", System.StringComparison.Ordinal) || current.ContainsKey(item.Key)) continue;
            current.Add(item.Key,item.Value); changed=true;
         }
         // Files with nothing to add are left untouched.
         if(!changed) continue;
         var temp=path+"."+System.Guid.NewGuid().ToString("N")+".tmp";
         try
         {
            System.IO.File.WriteAllText(temp,Newtonsoft.Json.JsonConvert.SerializeObject(current,Newtonsoft.Json.Formatting.Indented)+System.Environment.NewLine);
            // File.Replace swaps the temp file over the existing one; finally deletes the temp
            // file if the replace did not happen.
            System.IO.File.Replace(temp,path,null);
         }
         finally { if(System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
      }
   }
}
