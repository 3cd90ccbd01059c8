/*
 * Raises a private static nesting depth on EpicLoot's HitSource through reflection while bonus
 * damage runs, and restores the captured depth on Dispose, so callers wrap bonus damage in a using
 * block.
 */
using System;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using System.Reflection;

namespace EpicLootCustomEffects;

internal sealed class BonusDamageContext : IDisposable
{
   private static readonly FieldInfo Depth=AccessTools.Field(typeof(HitSource),"_bonusDepth");
   private readonly int previous; private readonly bool enabled;
   /// <summary>
   /// When bonus is false nothing is read or written and Dispose does nothing; otherwise a missing
   /// field throws instead of silently skipping the marker.
   /// </summary>
   private BonusDamageContext(bool bonus){enabled=bonus; if(!enabled)return; if(Depth==null)throw new InvalidOperationException("Unsupported EpicLoot bonus-hit context."); previous=(int)Depth.GetValue(null); Depth.SetValue(null,previous+1);}
   internal static IDisposable Enter(bool bonus)=>new BonusDamageContext(bonus);
   public void Dispose() { if(enabled) Depth.SetValue(null,previous); }
}
