/*
 * Routes a local player's direct hits with the wound, vitality or precision effect to the target's
 * owner, then turns part of the confirmed damage into delayed wound damage. RouteHitPatch cancels
 * the local Damage call and sends the serialized hit plus effect values over Plugin.Rpc. On the
 * owner, Tracker.Receive checks the sender and value ranges, tags the hit in Plugin.Tags and
 * applies it. CaptureDamagePatch measures the health the hit removed. Tracker.Record adds a share
 * of that to a per-attacker window, and Tick later pays it out as wound hits. The ledger is saved
 * to the target's ZDO after each change, so a new owner picks it up.
 */
using EpicLoot;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace EpicLootCustomEffects;
/// <summary>
/// Data attached to a HitData through Plugin.Tags. Wound marks hits built by Tracker.Pay, which
/// CaptureDamagePatch skips. Consumed lets a tagged hit be captured only once. CaptureDamagePatch
/// fills ActualDamage, and SendReceipt sends it back to the attacker.
/// </summary>
internal sealed class HitTag
{
    internal bool Wound, Consumed, Precision, Bonus; internal float Percent, VitalityCap; internal long RequestId; internal double ActualDamage; internal ZDOID Attacker;
}

/// <summary>
/// Per-character wound state. Every public entry point first checks, through EnsureOwner, that this
/// peer owns the character's view.
/// </summary>
internal sealed class Tracker
{
    private readonly Character target;
    private readonly ZNetView view;
    private WoundLedger ledger = new WoundLedger();
    private readonly WoundClock clock = new WoundClock();
    /// <summary>
    /// Remembers whether ownership was held at the last check. A change from false to true triggers
    /// a reload of the ledger.
    /// </summary>
    private bool owned;
    /// <summary>
    /// Plugin.Now time before which Tick does nothing.
    /// </summary>
    private double nextTick;

    internal Tracker(Character c, ZNetView v) { target = c; view = v; }

    /// <summary>
    /// Returns false and clears owned whenever this peer is not the owner. On gaining ownership it
    /// reloads the ledger from the ZDO snapshot, so windows written by the previous owner carry on.
    /// It also sets nextTick to now, so the first Tick runs at once. An unreadable snapshot is
    /// replaced by an empty ledger.
    /// </summary>
    private bool EnsureOwner()
    {
        if (view == null || !view.IsValid() || !view.IsOwner()) { owned = false; return false; }
        if (!owned)
        {
            owned = true; nextTick = Plugin.Now; clock.Reset();
            byte[] data = view.GetZDO().GetByteArray(Plugin.SnapshotKey, null);
            try { ledger = LedgerCodec.Read(data); }
            catch (Exception e) { ledger = new WoundLedger(); Plugin.Log.LogWarning("Discarding invalid wound snapshot: " + e.Message); }
        }
        return true;
    }

    /// <summary>
    /// The whole ledger is written after every change, so a peer that takes over ownership reads
    /// the current windows.
    /// </summary>
    private void Save() { view.GetZDO().Set(Plugin.SnapshotKey, LedgerCodec.Write(ledger)); }

    /// <summary>
    /// RPC handler on the target owner. The read order must match what RouteHitPatch writes:
    /// percent, cap, request id, raw hit, precision.
    /// </summary>
    internal void Receive(long sender, ZPackage package)
    {
        if (!Plugin.Ready || !EnsureOwner()) return;
        HitData hit; float percent, cap; long requestId; HitTag tag;
        try
        {
            percent = package.ReadSingle(); cap = package.ReadSingle(); requestId = package.ReadLong(); ZPackage raw = package.ReadPackage();
            bool precision = package.ReadBool();
            hit = new HitData(); hit.Deserialize(ref raw);
            Player attacker = hit.GetAttacker() as Player; ZNetView attackerView = Plugin.View(attacker);
            // The sender must own the attacker's ZDO, so a peer can only submit hits as its own
            // player.
            if (attacker == null || attackerView == null || !attackerView.IsValid() || attackerView.GetZDO().GetOwner() != sender) return;
            // Accepted ranges are 0 to 1000 for percent and 0 to 100000 for cap. NaN and infinity
            // are rejected.
            if (!WoundLedger.Finite(percent) || percent < 0f || percent > 1000f || !WoundLedger.Finite(cap) || cap < 0f || cap > 100000f || !Plugin.Direct(hit)) return;
            tag = new HitTag { Percent = percent, VitalityCap = cap, RequestId = requestId, Attacker = hit.m_attacker, Precision = precision };
            // The tag must exist before the damage is applied, because CaptureDamagePatch looks it
            // up inside ApplyDamage.
            Plugin.Tags.Add(hit, tag);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Rejected malformed wound hit: " + e.Message); return; }
        // The finally block sends the receipt even if applying the damage throws, so the
        // attacker's pending hit is resolved rather than left to time out. If nothing was
        // captured, ActualDamage stays 0.
        try { Plugin.ReceiveDamage.Invoke(target, new object[] { sender, hit }); }
        finally { VitalityRuntime.SendReceipt(tag, target); }
    }

    /// <summary>
    /// Adds amount × percent / 100 to the attacker's window. For example, 40 applied at 25 percent
    /// adds 10. If AddHit closed an expired window, its final payment is paid at once.
    /// </summary>
    internal void Record(ZDOID attacker, double amount, double percent)
    {
        if (!EnsureOwner() || !Plugin.EligibleTarget(target)) return;
        WoundPayment? due = ledger.AddHit(attacker.UserID, attacker.ID, Plugin.Now, amount, percent, LiveSettings.Current.Eclipse.DurationSeconds);
        Save(); if (due.HasValue) Pay(due.Value);
    }

    /// <summary>
    /// Runs on every fixed update. When the target becomes ineligible, all windows are cleared
    /// without paying.
    /// </summary>
    internal void Tick()
    {
        if (!Plugin.Ready || !EnsureOwner()) return;
        if (!Plugin.EligibleTarget(target))
        {
            if (ledger.Windows.Count > 0) { ledger.Windows.Clear(); Save(); }
            return;
        }
        double now = Plugin.Now;
        if (now < nextTick) return;
        // Rate limit: after a run, the next one waits at least TickIntervalSeconds.
        nextTick = now + LiveSettings.Current.Eclipse.TickIntervalSeconds;
        if (ledger.Windows.Count == 0) return;
        List<WoundPayment> due = clock.DrainDue(ledger, now, LiveSettings.Current.Eclipse.TickIntervalSeconds);
        // Pulls the next tick forward to the earliest window end. For example, with an interval of
        // 1, now at 10 and a window ending at 10.3, nextTick becomes 10.3.
        if (ledger.Windows.Count > 0) nextTick = Math.Min(nextTick, ledger.Windows.Values.Min(w => w.End));
        // The drained state is saved before paying, so a change of owner during the payments does
        // not pay the same amounts twice.
        Save();
        foreach (WoundPayment payment in due)
        {
            if (!Plugin.EligibleTarget(target)) break;
            // Stops paying as soon as this peer loses ownership.
            if (!view.IsOwner()) return;
            Pay(payment);
        }
    }

    /// <summary>
    /// Builds a synthetic hit credited to the original attacker's ZDOID. It cannot be dodged or
    /// blocked and causes no stagger or push. The number shown is the drop in health floored at 0.
    /// For example, health 30 hit for 50 shows 30.
    /// </summary>
    private void Pay(WoundPayment payment)
    {
        if (payment.Damage <= 0d || !WoundLedger.Finite(payment.Damage) || !view.IsOwner() || !Plugin.EligibleTarget(target)) return;
        HitData hit = new HitData();
        // Clamped before the cast so a huge double does not become float infinity.
        hit.m_damage.m_damage = (float)Math.Min(payment.Damage, float.MaxValue);
        hit.m_attacker = new ZDOID(payment.UserId, payment.ObjectId);
        hit.m_point = target.GetCenterPoint(); hit.m_dodgeable = false; hit.m_blockable = false; hit.m_staggerMultiplier = 0f;
        hit.m_pushForce = 0f; hit.m_backstabBonus = 1f; hit.m_hitType = HitData.HitType.Undefined;
        // The Wound tag keeps CaptureDamagePatch from recording this hit as new wound damage.
        Plugin.Tags.Add(hit, new HitTag { Wound = true });
        float before = target.GetHealth();
        target.ApplyDamage(hit, false, false, HitData.DamageModifier.Normal);
        double finalAmount = Math.Max(0f, before - Math.Max(0f, target.GetHealth()));
        EclipseDisplay.Show(hit.m_point, finalAmount, hit.m_attacker);
    }
}

[HarmonyPatch(typeof(Character), "Awake")]
internal static class RegisterCharacterPatch
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance) { Plugin.Register(__instance); }
}

/// <summary>
/// Registers the character on demand when Awake did not create a tracker, then ticks it.
/// </summary>
[HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
internal static class TickPatch
{
    [HarmonyPostfix]
    static void Postfix(Character __instance)
    {
        if (!Plugin.Ready) return;
        if (!Plugin.Trackers.TryGetValue(__instance, out Tracker tracker)) { Plugin.Register(__instance); Plugin.Trackers.TryGetValue(__instance, out tracker); }
        if (tracker != null) tracker.Tick();
    }
}

/// <summary>
/// Runs after other prefixes. Returning false skips the game's Damage, and the hit is applied on
/// the target owner through the RPC instead.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class RouteHitPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    static bool Prefix(Character __instance, HitData hit)
    {
        if (!Plugin.Ready || !Plugin.EligibleTarget(__instance) || !Plugin.Direct(hit) || Plugin.IsWound(hit)) return true;

        Player attacker = hit.GetAttacker() as Player;
        if (attacker == null || attacker != Player.m_localPlayer) return true;
        float percent = attacker.GetTotalActiveMagicEffectValue(Plugin.Effect);
        // Bonus hits are passed through untouched.
        if (HitSource.IsBonusHit) return true;
        if (!WoundLedger.Finite(percent)) percent = 0f;
        float cap = VitalityRuntime.WeaponCap(attacker);
        bool precision = PrecisionStrikeRuntime.HasEffect(attacker);
        // Hits with no wound percent, no vitality cap and no precision follow the normal path.
        if (percent <= 0f && cap <= 0f && !precision) return true;

        ZNetView view = Plugin.View(__instance);
        if (view == null || !view.IsValid()) return true;
        Plugin.Register(__instance);
        // The weak spot is worked out locally from the hit collider and stored in the hit before
        // it is serialized.
        hit.m_weakSpot = (short)Plugin.FindWeakSpot.Invoke(__instance, new object[] { Plugin.HitCollider.GetValue(hit) });
        ZPackage raw = new ZPackage(); hit.Serialize(ref raw); ZPackage package = new ZPackage();
        // Begin returns 0 when cap is 0 or less, and SendReceipt then sends no receipt.
        long requestId = VitalityRuntime.Begin(attacker, __instance, hit, cap);
        package.Write(Math.Min(Math.Max(percent, 0f), 1000f)); package.Write(cap); package.Write(requestId); package.Write(raw); package.Write(precision);
        // Sent to the owner of the target's view, where Tracker.Receive handles it.
        view.InvokeRPC(Plugin.Rpc, package);
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
internal static class CaptureDamagePatch
{
    /// <summary>
    /// Passed from the prefix to the postfix. Capture is false unless the prefix claimed the hit.
    /// </summary>
    internal struct State { internal bool Capture; internal float Health; internal HitTag Tag; }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    static void Prefix(Character __instance, HitData hit, out State __state)
    {
        __state = new State();
        // Only tagged, non-wound, not yet consumed hits that carry a percent or a cap are
        // measured.
        if (!Plugin.Ready || !Plugin.Tags.TryGetValue(hit, out HitTag tag) || tag.Wound || tag.Consumed || (tag.Percent <= 0f && tag.VitalityCap <= 0f)) return;
        ZNetView view = Plugin.View(__instance);
        if (view == null || !view.IsValid() || !view.IsOwner() || !Plugin.EligibleTarget(__instance)) return;
        // Marking the tag consumed stops a second ApplyDamage with the same HitData from being
        // captured again.
        tag.Consumed = true; __state = new State { Capture = true, Health = __instance.GetHealth(), Tag = tag };
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    static void Postfix(Character __instance, State __state)
    {
        if (!__state.Capture) return;
        double applied = Math.Max(0f, __state.Health - Math.Max(0f, __instance.GetHealth()));
        // ActualDamage is stored even when percent is 0, so vitality receipts still carry the
        // damage.
        __state.Tag.ActualDamage = applied;
        if (applied <= 0d || __state.Tag.Percent <= 0f || !Plugin.EligibleTarget(__instance)) return;
        if (Plugin.Trackers.TryGetValue(__instance, out Tracker tracker)) tracker.Record(__state.Tag.Attacker, applied, __state.Tag.Percent);
    }

    /// <summary>
    /// Rewrites ApplyDamage. Each HitData.ApplyModifier(float) call becomes a static call to
    /// Plugin.ApplyModifierUnlessWound, which takes the same stack of hit and float. The single
    /// 0.1f constant is replaced by loading argument 1 (the hit) and calling MinimumDamage. Any
    /// other count of matches throws, so the patch fails instead of partly applying.
    /// </summary>
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo apply = AccessTools.Method(typeof(HitData), "ApplyModifier", new[] { typeof(float) });
        MethodInfo replacement = AccessTools.Method(typeof(Plugin), nameof(Plugin.ApplyModifierUnlessWound));
        MethodInfo minimum = AccessTools.Method(typeof(Plugin), nameof(Plugin.MinimumDamage));
        int replaced = 0, floorReplaced = 0;
        List<CodeInstruction> result = new List<CodeInstruction>();
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(apply)) { instruction.opcode = OpCodes.Call; instruction.operand = replacement; replaced++; }
            if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float raw && raw == 0.1f)
            {
                // The instruction object is reused so any labels attached to it stay in place.
                instruction.opcode = OpCodes.Ldarg_1; instruction.operand = null; result.Add(instruction);
                result.Add(new CodeInstruction(OpCodes.Call, minimum)); floorReplaced++; continue;
            }
            result.Add(instruction);
        }
        if (replaced != 3 || floorReplaced != 1) throw new InvalidOperationException("Unsupported ApplyDamage layout: expected 3 scale calls and 1 minimum threshold, found " + replaced + " / " + floorReplaced);
        return result;
    }
}
