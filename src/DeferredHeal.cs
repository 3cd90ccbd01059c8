/*
 * Pairs a heal amount with a flag saying whether it is shown.
 */
namespace EpicLootCustomEffects;

internal struct DeferredHeal { internal float Amount; internal bool Show; }
