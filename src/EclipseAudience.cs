/*
 * Treats damage as own only when nonzero object IDs and user IDs both match, and dims other
 * players' Eclipse text to 45 percent of the configured alpha.
 */
namespace EpicLootCustomEffects;

internal static class EclipseAudience
{
   internal static float OpacityScale(bool own,float configuredAlpha) => configuredAlpha*(own?1:.45f);
   internal static bool IsOwnDamage(long attackerUser,uint attackerObject,long localUser,uint localObject)
      => attackerObject!=0&&localObject!=0&&attackerUser==localUser&&attackerObject==localObject;
}
