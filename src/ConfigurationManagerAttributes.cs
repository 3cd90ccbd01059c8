/*
 * Carries per-entry ReadOnly and Order flags; ConfigBridge flips ReadOnly on server rule entries.
 */
namespace EpicLootCustomEffects;

internal sealed class ConfigurationManagerAttributes
{
   public bool ReadOnly;
   public int Order;
}
