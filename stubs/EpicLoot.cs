// Stand-in for EpicLoot: effect definitions, magic items kept in an item's custom data, the
// player's active effect values, and the on-hit effects that the plug-in patches (life steal and
// shard lightning), applied after Character.Damage as EpicLoot applies them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using EpicLoot.MagicItemEffects;
using EpicLoot.MagicItemEffects.Shards;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.0.0")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        readonly Harmony harmony = new("randyknapp.mods.epicloot");
        void Awake() => harmony.PatchAll(typeof(EpicLootPlugin).Assembly);
        void OnDestroy() => harmony.UnpatchSelf();
    }

    /// <summary>EpicLoot's on-hit effects of a weapon strike by the local player.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class OnHitEffects
    {
        static void Postfix(Character __instance, HitData hit)
        {
            if (hit.m_hitType != HitData.HitType.PlayerHit || hit.GetAttacker() is not Player player || player != Player.m_localPlayer) return;
            AddLifeSteal.CheckAndDoLifeSteal(hit);
            if (player.GetTotalActiveMagicEffectValue("StrikeCausesLightning") > 0f) new StrikeCausesLightning().OnDamageDealt(__instance, player, hit);
        }
    }

    public class MagicItemEffectDefinition
    {
        public class ValueDef { public float MinValue, MaxValue, Increment; }
        public class ValuesPerRarityDef { public ValueDef Magic, Rare, Epic, Legendary, Mythic, Ancient; }
        public string Type = "";
        public float SelectionWeight;
        public ValuesPerRarityDef ValuesPerRarity = new();
    }

    public static class MagicItemEffectDefinitions
    {
        public static readonly Dictionary<string, MagicItemEffectDefinition> AllDefinitions = new();
        public static event Action OnSetupMagicItemEffectDefinitions;
        public static void Add(MagicItemEffectDefinition definition) => AllDefinitions[definition.Type] = definition;
    }

    public class MagicItemEffect
    {
        public string EffectType = "";
        public float EffectValue;
    }

    public class MagicItem
    {
        public List<MagicItemEffect> Effects = new();

        /// <summary>The stand-in takes the flags that callers pass and does not act on them.</summary>
        public float GetTotalEffectValue(string effectType, float scale = 1f, bool flag = false)
            => Effects.Where(e => e.EffectType == effectType).Sum(e => e.EffectValue) * scale;

        public bool HasEffect(string effectType, bool flag1 = false, bool flag2 = false) => Effects.Any(e => e.EffectType == effectType);
    }

    public static class ItemDataExtensions
    {
        const string Key = "EpicLoot.MagicItem";

        /// <summary>Reads the item's magic data anew from its custom data on every call.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MagicItem GetMagicItem(this ItemDrop.ItemData item)
            => item.m_customData.TryGetValue(Key, out string json) ? JsonConvert.DeserializeObject<MagicItem>(json) : null;

        public static void SaveMagicItem(this ItemDrop.ItemData item, MagicItem magicItem) => item.m_customData[Key] = JsonConvert.SerializeObject(magicItem);
    }

    public static class PlayerExtensions
    {
        public static float GetTotalActiveMagicEffectValue(this Player player, string effectType, float scale = 1f, ItemDrop.ItemData ignoredItem = null)
        {
            ItemDrop.ItemData weapon = player.m_rightItem;
            MagicItem item = weapon == null || weapon == ignoredItem ? null : weapon.GetMagicItem();
            return item == null ? 0f : item.GetTotalEffectValue(effectType, scale);
        }
    }
}

namespace EpicLoot.MagicItemEffects
{
    public static class AddLifeSteal
    {
        /// <summary>Heals the attacking player by its LifeSteal percent of the hit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CheckAndDoLifeSteal(HitData hit)
        {
            if (hit.GetAttacker() is not Player player) return;
            float lifeSteal = player.GetTotalActiveMagicEffectValue("LifeSteal", 0.01f);
            if (lifeSteal > 0f) player.Heal(hit.GetTotalDamage() * lifeSteal, true);
        }
    }
}

namespace EpicLoot.MagicItemEffects.Shards
{
    public class StrikeCausesLightning
    {
        public const float Radius = 5f;
        /// <summary>The player that the strike was set up for; the stand-in sets up none.</summary>
        Player m_player;

        /// <summary>Strikes the enemies around the target with lightning of the weapon's effect value.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDamageDealt(Character target, Character attacker, HitData hit)
        {
            float value = attacker is Player player ? player.GetTotalActiveMagicEffectValue("StrikeCausesLightning") : 0f;
            DamageInRadius.DamageEnemiesInRadius(m_player, target.transform.position, Radius, new HitData.DamageTypes { m_lightning = value });
        }
    }
}

namespace EpicLoot.src.Magic.MagicItemEffects.Helpers
{
    public static class HitSource
    {
        /// <summary>Raised while EpicLoot deals bonus damage.</summary>
        static int _bonusDepth;
        public static bool IsBonusHit => _bonusDepth > 0;
    }

    public static class MagicEffectsHelper
    {
        public static ItemDrop.ItemData GetActiveWeapon(Player player) => player?.m_rightItem;
    }

    public static class DamageInRadius
    {
        /// <summary>Hits every living creature within the radius, with the attacker (none when null).</summary>
        public static void DamageEnemiesInRadius(Player attacker, Vector3 center, float radius, HitData.DamageTypes damage)
        {
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c.IsPlayer() || c.IsDead() || Vector3.Distance(c.transform.position, center) > radius) continue;
                c.Damage(new HitData { m_damage = damage, m_point = c.GetCenterPoint(), m_attacker = attacker == null ? ZDOID.None : attacker.GetZDOID() });
            }
        }
    }
}
