/*
 * Gives a temporary max health bonus based on hit damage the target's owner has confirmed, and
 * holds EpicLoot life steal heals until that confirmation arrives. RouteHitPatch calls Begin,
 * which records a PendingVitalityHit under a request id and under the outgoing HitData. The life
 * steal transpiler sends each heal to HealAfterConfirmation, which queues it on that pending hit.
 * The target owner's SendReceipt returns the actual damage. ReceiveReceipt validates it, grows the
 * bonus through VitalityTracker.Confirm and then flushes the queued heals. Update expires bonuses
 * and releases timed-out hits. Patches on SetMaxHealth, OnDeath and Shutdown keep the bonus on top
 * of the game's max health or clear it.
 */
using EpicLoot;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace EpicLootCustomEffects;

/// <summary>
/// BaseHealth is the max health without the bonus. The bonus is mirrored in the ZDO under BonusKey,
/// so a new tracker can subtract it.
/// </summary>
internal sealed class VitalityTracker
{
    internal const string BonusKey = "ece_vitality_applied";
    private static readonly int MaxHealthKey = ZDOVars.s_maxHealth;
    internal readonly Player Player;
    internal readonly ZNetView View;
    internal readonly VitalityState State = new VitalityState();
    internal float BaseHealth;

    internal VitalityTracker(Player player, ZNetView view)
    {
        Player = player; View = view;
        float recorded = view.GetZDO().GetFloat(BonusKey, 0f);
        if (!WoundLedger.Finite(recorded) || recorded < 0f || recorded > 100000f) recorded = 0f;
        // Recovers the base value. For example, max 150 with a recorded 25 gives a base of 125. A
        // recorded value that is not finite or lies outside 0 to 100000 counts as 0, and the
        // result is never below 1.
        BaseHealth = Math.Max(1f, player.GetMaxHealth() - recorded);
        if (recorded > 0f && view.IsOwner()) Apply();
    }

    internal bool Owner { get { return View != null && View.IsValid() && View.IsOwner(); } }

    /// <summary>
    /// Sets max health to base plus bonus, at least 1, and keeps BonusKey in step. Current health
    /// is clipped to the new max. For example, base 125, bonus 0 and health 140 set health to 125.
    /// </summary>
    internal void Apply()
    {
        if (!Owner) return;
        float max = Math.Max(1f, BaseHealth + (float)State.Bonus);
        View.GetZDO().Set(MaxHealthKey, max);
        View.GetZDO().Set(BonusKey, (float)State.Bonus);
        if (Player.GetHealth() > max) Player.SetHealth(max);
    }

    internal void Expire(double now) { if (State.Expire(now)) Apply(); }

    /// <summary>
    /// Expires old bonus first, then adds the damage under this hit's cap. Apply runs only when
    /// AddDamage reports a change.
    /// </summary>
    internal void Confirm(double damage, double cap)
    {
        if (!Owner || Player.IsDead() || Player.GetHealth() <= 0f) return;
        double now = Plugin.Now; Expire(now);
        if (State.AddDamage(now, damage, cap, VitalityState.Conversion, VitalityState.Duration, double.MaxValue, VitalityState.RefreshDuration)) Apply();
    }

    internal void Reset() { State.Reset(); Apply(); }

    /// <summary>
    /// Runs when the game sets max health. The incoming value becomes the new base and the bonus is
    /// added on top. For example, 100 with a bonus of 20 becomes 120. The game's own SetMaxHealth
    /// then stores it, so no Apply is needed.
    /// </summary>
    internal void SetIncomingBase(ref float health)
    {
        if (!Owner) return;
        if (!WoundLedger.Finite(health)) return;
        State.Expire(Plugin.Now);
        BaseHealth = health;
        health = health + (float)State.Bonus;
        View.GetZDO().Set(BonusKey, (float)State.Bonus);
    }
}

/// <summary>
/// One outgoing hit waiting for its receipt, holding the life steal heals queued for it.
/// </summary>
internal sealed class PendingVitalityHit
{
    internal long Id; internal Player Player; internal Character Target; internal ZDOID TargetId;
    internal long TargetOwner; internal float Cap; internal ReceiptState Receipt;
    internal readonly List<DeferredHeal> Heals = new List<DeferredHeal>();
    /// <summary>
    /// Heals are copied and cleared first, so a second Flush applies nothing. They are applied only
    /// if this is still the living local player; otherwise they are dropped.
    /// </summary>
    internal void Flush()
    {
        DeferredHeal[] heals = Heals.ToArray(); Heals.Clear();
        if (Player == null || Player != Player.m_localPlayer || Player.IsDead() || Player.GetHealth() <= 0f) return;
        foreach (var heal in heals) Player.Heal(heal.Amount, heal.Show);
    }
}

internal static class VitalityRuntime
{
    internal const string Effect = "Awakening";
    internal const string ReceiptRpc = "ECE_VitalityReceipt_v1";
    /// <summary>
    /// ConditionalWeakTable keys do not keep Player or HitData objects alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, VitalityTracker> Trackers = new ConditionalWeakTable<Player, VitalityTracker>();
    private static readonly ConditionalWeakTable<HitData, PendingVitalityHit> Outgoing = new ConditionalWeakTable<HitData, PendingVitalityHit>();
    /// <summary>
    /// Lookup by request id for receipts. Entries leave on resolve, timeout, Cancel or Shutdown.
    /// </summary>
    private static readonly Dictionary<long, PendingVitalityHit> Pending = new Dictionary<long, PendingVitalityHit>();
    private static long sequence = DateTime.UtcNow.Ticks;
    private static double nextUpdate;

    /// <summary>
    /// Does nothing if the player is already registered. The RPC lambda captures the player, so
    /// receipts are matched to that player.
    /// </summary>
    internal static void Register(Player player, ZNetView view)
    {
        if (Trackers.TryGetValue(player, out _)) return;
        Trackers.Add(player, new VitalityTracker(player, view));
        view.Register<ZPackage>(ReceiptRpc, (sender, package) => ReceiveReceipt(player, sender, package));
    }

    /// <summary>
    /// Registers on first use. Returns null for a null player or an invalid view.
    /// </summary>
    internal static VitalityTracker Get(Player player)
    {
        if (player == null) return null;
        ZNetView view = Plugin.View(player);
        if (view == null || !view.IsValid()) return null;
        Register(player, view); Trackers.TryGetValue(player, out VitalityTracker tracker); return tracker;
    }

    /// <summary>
    /// Reads the effect only from the active weapon's magic item. Returns 0 for bonus hits, no
    /// magic item, or a value that is not finite or is 0 or less.
    /// </summary>
    internal static float WeaponCap(Player player)
    {
        if (HitSource.IsBonusHit) return 0f;
        ItemDrop.ItemData weapon = MagicEffectsHelper.GetActiveWeapon(player);
        MagicItem item = weapon == null ? null : weapon.GetMagicItem();
        if (item == null) return 0f;
        float value = item.GetTotalEffectValue(Effect, 1f, true);
        if (!WoundLedger.Finite(value) || value <= 0f) return 0f;
        return value;
    }

    /// <summary>
    /// TargetOwner is captured now, so a receipt from that peer is still accepted if ownership
    /// moves later. Outgoing.Remove comes before Add because ConditionalWeakTable.Add throws on an
    /// existing key.
    /// </summary>
    internal static long Begin(Player player, Character target, HitData hit, float cap)
    {
        if (cap <= 0f) return 0;
        Get(player);
        ZNetView view = Plugin.View(target);
        var pending = new PendingVitalityHit {
            Id = Interlocked.Increment(ref sequence), Player = player, Target = target, TargetId = target.GetZDOID(),
            TargetOwner = view.GetZDO().GetOwner(), Cap = cap, Receipt = new ReceiptState(Plugin.Now) };
        Pending.Add(pending.Id, pending);
        Outgoing.Remove(hit); Outgoing.Add(hit, pending);
        return pending.Id;
    }

    internal static PendingVitalityHit ForHeal(HitData hit, Character attacker)
    {
        // Heals are deferred only for the same attacker and only while the receipt is unresolved.
        return hit != null && Outgoing.TryGetValue(hit, out var pending) && pending.Player == attacker && !pending.Receipt.Resolved ? pending : null;
    }

    /// <summary>
    /// Stands in for Character.Heal inside EpicLoot's life steal. A finite positive amount is
    /// queued on the pending hit; anything else heals at once, as the original call would.
    /// </summary>
    public static void HealAfterConfirmation(Character attacker, float amount, bool show, HitData hit)
    {
        var pending = Plugin.Ready ? ForHeal(hit, attacker) : null;
        if (pending != null && WoundLedger.Finite(amount) && amount > 0f)
        {
            pending.Heals.Add(new DeferredHeal { Amount = amount, Show = show });
            return;
        }
        attacker.Heal(amount, show);
    }

    /// <summary>
    /// Runs on the target owner. Finds the attacker's instance by ZDOID and sends to the owner of
    /// its view. The field order, id, target ZDOID and damage, must match ReceiveReceipt.
    /// </summary>
    internal static void SendReceipt(HitTag tag, Character target)
    {
        if (tag.RequestId == 0 || tag.VitalityCap <= 0f) return;
        GameObject attackerObject = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(tag.Attacker);
        Player attacker = attackerObject == null ? null : attackerObject.GetComponent<Player>();
        ZNetView view = Plugin.View(attacker);
        if (view == null || !view.IsValid()) return;
        Get(attacker);
        ZPackage package = new ZPackage(); package.Write(tag.RequestId); package.Write(target.GetZDOID()); package.Write(tag.ActualDamage);
        view.InvokeRPC(ReceiptRpc, package);
    }

    private static void ReceiveReceipt(Player player, long sender, ZPackage package)
    {
        ZNetView view = Plugin.View(player);
        // Only the owning peer of the local player handles receipts.
        if (!Plugin.Ready || view == null || !view.IsValid() || !view.IsOwner() || player != Player.m_localPlayer) return;
        long id; ZDOID target; double damage;
        PendingVitalityHit pending; VitalityTracker tracker;
        try
        {
            id = package.ReadLong(); target = package.ReadZDOID(); damage = package.ReadDouble();
            // The id, the player and the target ZDOID must all match the pending hit.
            if (!Pending.TryGetValue(id, out pending) || pending.Player != player || pending.TargetId != target) return;
            ZNetView targetView = Plugin.View(pending.Target);
            bool trustedConfirmer = targetView != null && targetView.IsValid() && targetView.GetZDO().GetOwner() == sender;
            // The sender must be either the owner recorded at Begin or the target's current owner.
            if (sender != pending.TargetOwner && !trustedConfirmer) return;
            if (!WoundLedger.Finite(damage) || damage < 0d) return;
        }
        catch (Exception error) { Plugin.Log.LogWarning("Invalid vitality receipt: " + error.Message); return; }
        // A late receipt releases the heals without granting any bonus.
        if (pending.Receipt.Timeout(Plugin.Now)) { Pending.Remove(id); pending.Flush(); return; }
        // When Resolve returns false, the receipt is ignored and the entry stays in Pending.
        if (!pending.Receipt.Resolve()) return;
        Pending.Remove(id);
        // Confirm runs before Flush, so the queued heals land after the raised max health is set.
        tracker = Get(player); if (tracker != null) tracker.Confirm(damage, pending.Cap);
        pending.Flush();
    }

    internal static void Update()
    {
        // Throttled to one run every 0.05 seconds.
        double now = Plugin.Now; if (now < nextUpdate) return; nextUpdate = now + 0.05;
        Player player = Player.m_localPlayer; VitalityTracker tracker = Get(player);
        if (tracker != null && tracker.Owner)
        {
            // A dead player loses every pending hit and heal, and the bonus is cleared.
            if (player.IsDead() || player.GetHealth() <= 0f) { Cancel(player); if (tracker.State.Bonus > 0d) tracker.Reset(); }
            else tracker.Expire(now);
        }
        // Keys are collected first because a Dictionary cannot be changed while it is being
        // enumerated.
        var stale = new List<long>();
        foreach (var item in Pending) if (item.Value.Receipt.Timeout(now)) stale.Add(item.Key);
        foreach (long id in stale) { var pending = Pending[id]; Pending.Remove(id); pending.Flush(); Plugin.Log.LogWarning("Vitality damage confirmation timed out; original life steal released without a new health bonus."); }
    }

    internal static void Cancel(Player player)
    {
        var ids = new List<long>();
        foreach (var item in Pending) if (item.Value.Player == player) ids.Add(item.Key);
        // Cancelled hits are resolved and their heals discarded, never applied.
        foreach (long id in ids) { Pending[id].Receipt.Resolve(); Pending[id].Heals.Clear(); Pending.Remove(id); }
    }

    internal static void Shutdown()
    {
        // Clears the bonus and drops pending hits without flushing their heals.
        VitalityTracker tracker = Get(Player.m_localPlayer); if (tracker != null) tracker.Reset();
        Pending.Clear();
    }
}

/// <summary>
/// Runs after other prefixes, so the bonus is added to the final incoming value.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.SetMaxHealth), new Type[] { typeof(float) })]
internal static class VitalityMaxHealthPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    static void Prefix(Character __instance, ref float health)
    {
        if (!Plugin.Ready) return;
        Player player = __instance as Player;
        if (player == null) return;
        VitalityTracker tracker = VitalityRuntime.Get(player);
        if (tracker != null) tracker.SetIncomingBase(ref health);
    }
}

[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class VitalityDeathPatch
{
    [HarmonyPrefix]
    static void Prefix(Player __instance)
    {
        if (!Plugin.Ready) return;
        VitalityRuntime.Cancel(__instance);
        VitalityTracker tracker = VitalityRuntime.Get(__instance);
        if (tracker != null) tracker.Reset();
    }
}

/// <summary>
/// Swaps the single Heal(float, bool) call in CheckAndDoLifeSteal for HealAfterConfirmation. The
/// attacker, amount and show values already on the stack stay put. An added Ldarg_0 pushes the
/// patched method's first argument as the HitData parameter. Any other count of Heal calls throws.
/// </summary>
[HarmonyPatch(typeof(EpicLoot.MagicItemEffects.AddLifeSteal), "CheckAndDoLifeSteal")]
internal static class VitalityLifeStealOrderPatch
{
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo heal = AccessTools.Method(typeof(Character), nameof(Character.Heal), new[] { typeof(float), typeof(bool) });
        MethodInfo replacement = AccessTools.Method(typeof(VitalityRuntime), nameof(VitalityRuntime.HealAfterConfirmation));
        List<CodeInstruction> result = new List<CodeInstruction>();
        int replaced = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(heal))
            {
                instruction.opcode = OpCodes.Ldarg_0; instruction.operand = null; result.Add(instruction);
                result.Add(new CodeInstruction(OpCodes.Call, replacement)); replaced++;
            }
            else result.Add(instruction);
        }
        if (replaced != 1) throw new InvalidOperationException("Unsupported EpicLoot LifeSteal layout: expected one Heal call, found " + replaced);
        return result;
    }
}
