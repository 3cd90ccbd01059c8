// Stand-in for the game's own types (characters, hits, network objects, damage text, HUD,
// localization): the plain part that lets the plug-in run, written from what its callers need.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new();
    /// <summary>Difficulty scaling of every hit a character takes; 1 unless the host sets it.</summary>
    public static float s_difficultyRate = 1f;
    public float m_damageTakenRate = 1f;
    public HitData.DamageModifiers m_damageModifiers;
    public bool m_tamed;
    protected ZNetView m_nview = null!;
    bool m_dead;

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    void OnDestroy() => s_characters.Remove(this);

    /// <summary>The game's per-step update; the stand-in's characters have nothing of their own to do in it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt) { }

    /// <summary>The index of the weak spot that the collider belongs to; the stand-in's characters have none.</summary>
    short FindWeakSpotIndex(Collider collider) => -1;

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, 0f);
    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, health);
    public float GetMaxHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f);
    public Vector3 GetCenterPoint() => transform.position + new Vector3(0f, 1f, 0f);
    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxHealth(float health)
    {
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    /// <summary>
    /// showText is ignored and no number appears, whereas the game shows a heal number through
    /// DamageText.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (!m_nview.IsOwner() || IsDead() || hp <= 0f) return;
        SetHealth(Math.Min(GetMaxHealth(), GetHealth() + hp));
    }

    /// <summary>Sends the hit to the character's owner, who applies it in RPC_Damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>
    /// Only resistances are applied before ApplyDamage, whereas the game's handler also deals with
    /// blocking, dodging and stagger here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier modifier);
        ApplyDamage(hit, true, true, modifier);
    }

    /// <summary>
    /// showDamageText and triggerEffects are ignored, so a hit never adds a damage number here,
    /// unlike the game, which shows one through DamageText.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        hit.ApplyModifier(s_difficultyRate);
        hit.ApplyModifier(m_damageTakenRate);
        hit.ApplyModifier(hit.m_backstabBonus);
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        // Every hit that lands takes at least a tenth of a point.
        SetHealth(GetHealth() - Math.Max(damage, 0.1f));
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath() => m_dead = true;
}

public class Player : Character
{
    public static Player m_localPlayer;
    /// <summary>The weapon in the right hand: the only equipment slot of the stand-in.</summary>
    public ItemDrop.ItemData m_rightItem;

    public override bool IsPlayer() => true;

    /// <summary>The game's tombstone and respawn are not rebuilt; the player only dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath() => base.OnDeath();
}

public class ItemDrop
{
    public class ItemData
    {
        public Dictionary<string, string> m_customData = new();
    }
}

public class HitData
{
    public enum HitType { Undefined, PlayerHit }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, VeryResistant, VeryWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker;
    public Vector3 m_point;
    public bool m_dodgeable = true, m_blockable = true;
    public float m_staggerMultiplier = 1f, m_pushForce, m_backstabBonus = 1f;
    public HitType m_hitType;
    public short m_weakSpot = -1;
    public Collider m_hitCollider;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go?.GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyModifier(float multiplier)
    {
        ref DamageTypes d = ref m_damage;
        d.m_damage *= multiplier; d.m_blunt *= multiplier; d.m_slash *= multiplier; d.m_pierce *= multiplier;
        d.m_chop *= multiplier; d.m_pickaxe *= multiplier; d.m_fire *= multiplier; d.m_frost *= multiplier;
        d.m_lightning *= multiplier; d.m_poison *= multiplier; d.m_spirit *= multiplier;
    }

    /// <summary>Scales each typed damage by its modifier; the modifier of the largest type is the significant one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        DamageModifier significant = DamageModifier.Normal;
        float largest = 0f;
        void Resist(ref float damage, DamageModifier modifier)
        {
            if (damage > largest) { largest = damage; significant = modifier; }
            damage *= modifier switch
            {
                DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.Weak => 1.5f,
                DamageModifier.VeryWeak => 2f, DamageModifier.Immune => 0f, _ => 1f
            };
        }
        Resist(ref m_damage.m_blunt, modifiers.m_blunt); Resist(ref m_damage.m_slash, modifiers.m_slash);
        Resist(ref m_damage.m_pierce, modifiers.m_pierce); Resist(ref m_damage.m_chop, modifiers.m_chop);
        Resist(ref m_damage.m_pickaxe, modifiers.m_pickaxe); Resist(ref m_damage.m_fire, modifiers.m_fire);
        Resist(ref m_damage.m_frost, modifiers.m_frost); Resist(ref m_damage.m_lightning, modifiers.m_lightning);
        Resist(ref m_damage.m_poison, modifiers.m_poison); Resist(ref m_damage.m_spirit, modifiers.m_spirit);
        significantModifier = significant;
    }

    public void Serialize(ref ZPackage pkg)
    {
        DamageTypes d = m_damage;
        foreach (float value in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit })
            pkg.Write(value);
        pkg.Write(m_attacker); pkg.Write(m_point); pkg.Write(m_dodgeable); pkg.Write(m_blockable);
        pkg.Write(m_staggerMultiplier); pkg.Write(m_pushForce); pkg.Write(m_backstabBonus);
        pkg.Write((int)m_hitType); pkg.Write((int)m_weakSpot);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(),
            m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle(), m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(),
            m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle()
        };
        m_attacker = pkg.ReadZDOID(); m_point = pkg.ReadVector3(); m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool();
        m_staggerMultiplier = pkg.ReadSingle(); m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle();
        m_hitType = (HitType)pkg.ReadInt(); m_weakSpot = (short)pkg.ReadInt();
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal }

    public class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public TMP_Text m_textField = new();
        public float m_timer;
    }

    public static DamageText instance;
    public float m_maxTextDistance = 30f;
    public float m_textDuration = 1.5f;
    public List<WorldTextInstance> m_worldTexts = new();

    void Awake() => instance = this;
    void LateUpdate() => UpdateWorldTexts(Time.deltaTime);

    /// <summary>
    /// type, distance and mySelf are ignored, so every text keeps the default white colour, whereas
    /// the game colours the text by its type.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        m_worldTexts.Add(new WorldTextInstance { m_worldPos = pos, m_textField = { text = text } });
    }

    /// <summary>Ages each text, drops it when its time is up, and fades its alpha meanwhile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateWorldTexts(float dt)
    {
        m_worldTexts.RemoveAll(t => (t.m_timer += dt) >= m_textDuration);
        foreach (WorldTextInstance text in m_worldTexts)
        {
            Color c = text.m_textField.color;
            c.a = 1f - text.m_timer / m_textDuration;
            text.m_textField.color = c;
        }
    }
}

public static class Hud
{
    /// <summary>The stand-in has no way for the user to hide the HUD.</summary>
    public static bool IsUserHidden() => false;
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    public string m_language = "English";
    public readonly Dictionary<string, string> m_words = new();

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string text) => m_words[key] = text;
}
