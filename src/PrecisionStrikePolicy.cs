/*
 * Sets each of the ten damage modifiers to Weak unless it is already VeryWeak, so resistant or
 * immune types become weak and very weak ones stay as they are. Promote edits the struct in place
 * through ref.
 */
namespace EpicLootCustomEffects;

internal static class PrecisionStrikePolicy
{
   internal static HitData.DamageModifier Weakness(HitData.DamageModifier original)
      => original==HitData.DamageModifier.VeryWeak?original:HitData.DamageModifier.Weak;

   internal static void Promote(ref HitData.DamageModifiers mods)
   {
      mods.m_blunt=Weakness(mods.m_blunt); mods.m_slash=Weakness(mods.m_slash); mods.m_pierce=Weakness(mods.m_pierce);
      mods.m_chop=Weakness(mods.m_chop); mods.m_pickaxe=Weakness(mods.m_pickaxe); mods.m_fire=Weakness(mods.m_fire);
      mods.m_frost=Weakness(mods.m_frost); mods.m_lightning=Weakness(mods.m_lightning); mods.m_poison=Weakness(mods.m_poison);
      mods.m_spirit=Weakness(mods.m_spirit);
   }
}
