/*
 * Checks the parts the jobs rest on, mostly without a running session: the wound ledger and its
 * binary codec, the tracker that owns a target's windows, the vitality and receipt states, the
 * Eclipse number options and the live reload of effect files. Pure types are fed exact times and
 * numbers. Where a Session is used, ownership, tame state and snapshots are set on the target's
 * ZDO directly to reach branches that hits alone can't.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using EpicLootCustomEffects;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void WoundLedgerAccruesLinearlySettlesEndedWindowsAndNeverPaysTwice()
    {
        WoundLedger ledger = new();
        // A first hit opens a window keyed "user:object" and settles nothing, so null; 50% of 40
        // gives 20 to pay over the default 3 s.
        Assert.Null(ledger.AddHit(1, 1, 0d, 40d, 50d));
        WoundWindow window = ledger.Windows["1:1"];
        // Payment accrues linearly: 1 s of 3 is 20/3.
        window.Advance(1d);
        Assert.Equal(20d / 3, window.Pending, 9);
        // Drain pays everything accrued through 2 s, 40/3, as one payment; a second drain at the
        // same time finds nothing new.
        Assert.Equal(20d / 3 * 2, ledger.Drain(2d).Single().Damage, 9);
        Assert.Empty(ledger.Drain(2d));

        // A NaN time, infinite or zero damage, a negative percent and a zero duration are each
        // refused without touching the window.
        foreach (var (now, damage, percent, duration) in new[] { (double.NaN, 10d, 50d, 3d), (2d, double.PositiveInfinity, 50d, 3d), (2d, 0d, 50d, 3d), (2d, 10d, -5d, 3d), (2d, 10d, 50d, 0d) })
            Assert.Null(ledger.AddHit(1, 1, now, damage, percent, duration));
        // Still 20 − 40/3 left.
        Assert.Equal(20d / 3, window.Remaining, 9);

        // A hit after the window's end at 3 first settles what was still owed, 20/3, then opens a
        // fresh window from 4 to 7 for 100% of 10.
        WoundPayment? settled = ledger.AddHit(1, 1, 4d, 10d, 100d);
        Assert.Equal(20d / 3, settled!.Value.Damage, 9);
        WoundWindow fresh = ledger.Windows["1:1"];
        Assert.Equal((7d, 10d), (fresh.End, fresh.Remaining));
        Assert.Equal(10d, ledger.Drain(7d).Single().Damage, 9);
        // A window drained through its end is removed.
        Assert.Empty(ledger.Windows);
    }

    /// <summary>
    /// Writes a snapshot by hand: version, count and, for a count of 1, one window's user id,
    /// object id, end of 3, integrated-through, remaining and pending, then any trailing bytes.
    /// </summary>
    static byte[] Snapshot(int version, int count, double remaining = 1d, double pending = 0d, double through = 0d, int trailing = 0)
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        writer.Write(version); writer.Write(count);
        if (count == 1) { writer.Write(1L); writer.Write(2u); writer.Write(3d); writer.Write(through); writer.Write(remaining); writer.Write(pending); }
        writer.Write(new byte[trailing]);
        return stream.ToArray();
    }

    [Fact]
    public void LedgerCodecRoundTripsAndRejectsMalformedSnapshots()
    {
        WoundLedger ledger = new();
        // An empty ledger encodes to no bytes, and no bytes decode to an empty ledger.
        Assert.Empty(LedgerCodec.Write(ledger));
        Assert.Empty(LedgerCodec.Read(Array.Empty<byte>()).Windows);
        ledger.AddHit(1, 2, 0d, 40d, 50d);
        ledger.Windows["1:2"].Advance(1d);
        WoundWindow a = ledger.Windows["1:2"], b = LedgerCodec.Read(LedgerCodec.Write(ledger)).Windows["1:2"];
        // Every field survives the round trip after a partial advance.
        Assert.Equal((a.UserId, a.ObjectId, a.End, a.IntegratedThrough, a.Remaining, a.Pending), (b.UserId, b.ObjectId, b.End, b.IntegratedThrough, b.Remaining, b.Pending));

        Assert.Single(LedgerCodec.Read(Snapshot(2, 1)).Windows);
        // Each is rejected: version 3, a count of 257, negative remaining, NaN pending,
        // integrated-through past the end of 3, and one extra byte.
        foreach (byte[] bad in new[] { Snapshot(3, 1), Snapshot(2, 257), Snapshot(2, 1, remaining: -1d), Snapshot(2, 1, pending: double.NaN), Snapshot(2, 1, through: 4d), Snapshot(2, 1, trailing: 1) })
            Assert.Throws<InvalidDataException>(() => LedgerCodec.Read(bad));
    }

    static Tracker TrackerOf(Character c) { Assert.True(Plugin.Trackers.TryGetValue(c, out Tracker tracker)); return tracker; }
    static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// Builds the package a routed hit carries, in order: percent, cap, a zero long, the serialized
    /// hit and false; the hit is 10 slash from the player.
    /// </summary>
    static ZPackage DirectHit(Player attacker, float percent, float cap)
    {
        HitData hit = new() { m_attacker = attacker.GetZDOID(), m_hitType = HitData.HitType.PlayerHit, m_damage = { m_slash = 10f } };
        ZPackage raw = new(), package = new();
        hit.Serialize(ref raw);
        package.Write(percent); package.Write(cap); package.Write(0L); package.Write(raw); package.Write(false);
        return new ZPackage(package.GetArray());
    }

    [Fact]
    public void TrackerRecoversFromSnapshotsDropsWindowsOfIneligibleTargetsAndChecksRoutedHits()
    {
        using Session session = new();
        Character troll = session.Host.Spawn("Troll", 600f);
        // Three bytes can't be decoded; the tracker logs them and starts empty, so the wound is
        // still paid (600 − 40 − 20).
        Zdo(troll).Set(Plugin.SnapshotKey, new byte[] { 1, 2, 3 });
        string log = session.Run("effect Eclipse 50", "hit Troll 40", "wait 3.5");
        Assert.Contains("Discarding invalid wound snapshot", log);
        Assert.Equal(540f, troll.GetHealth(), 2);

        // Regaining ownership goes on with the windows in the snapshot that the other owner left.
        session.Run("hit Troll 40", "wait 1");
        // Handing ownership away and back makes the tracker load from the snapshot.
        Zdo(troll).SetOwner(12345L);
        session.Run("wait 0.5");
        float health = troll.GetHealth();
        WoundLedger handedOver = new();
        // 50% of 10 over 1 s, 5 in all.
        handedOver.AddHit(7, 7, Plugin.Now, 10d, 50d, 1d);
        Zdo(troll).Set(Plugin.SnapshotKey, LedgerCodec.Write(handedOver));
        Zdo(troll).SetOwner(ZNet.GetUID());
        session.Run("wait 2");
        // Exactly 5 is lost: the windows are the ones in the snapshot left by the other owner, not
        // the ones held before the hand-off.
        Assert.Equal(health - 5f, troll.GetHealth(), 2);

        // A tamed target drops its open windows unpaid.
        session.Run("hit Troll 40");
        health = troll.GetHealth();
        // Half a second tamed is enough: the windows are dropped and stay dropped after untaming.
        troll.m_tamed = true;
        session.Run("wait 0.5");
        troll.m_tamed = false;
        session.Run("wait 3.5");
        Assert.Equal(health, troll.GetHealth(), 2);
        Assert.Empty(LedgerCodec.Read(Zdo(troll).GetByteArray(Plugin.SnapshotKey)).Windows);

        // A routed hit must come from the attacker's owner, with percent and cap in range.
        Character boar = session.Host.Spawn("Boar", 100f);
        Tracker tracker = TrackerOf(boar);
        // Sender 999 is not the player's owner, and a percent of 1001 or a cap of −1 is out of
        // range; all three are ignored, leaving 100.
        tracker.Receive(999L, DirectHit(session.Host.Player, 50f, 0f));
        tracker.Receive(ZNet.GetUID(), DirectHit(session.Host.Player, 1001f, 0f));
        tracker.Receive(ZNet.GetUID(), DirectHit(session.Host.Player, 50f, -1f));
        Assert.Equal(100f, boar.GetHealth());
        // A valid routed hit lands its 10 slash.
        tracker.Receive(ZNet.GetUID(), DirectHit(session.Host.Player, 50f, 0f));
        Assert.Equal(90f, boar.GetHealth(), 3);
    }

    [Fact]
    public void VitalityAndReceiptStatesFollowTheirRules()
    {
        VitalityState state = new();
        // 20% of 40 is a bonus of 8 under a cap of 30, expiring 2.5 s later.
        Assert.True(state.AddDamage(0d, 40d, 30d));
        Assert.Equal((8d, 30d, false, 2.5d), (state.Bonus, state.Cap, state.Locked, state.Expires));
        // A further 10 adds 2 and pushes the expiry to 3.5; the cap stays at 30 rather than rising
        // to 50.
        Assert.True(state.AddDamage(1d, 10d, 50d));
        Assert.Equal((10d, 30d, 3.5d), (state.Bonus, state.Cap, state.Expires));
        // The lower cap of 11 takes over: 10 + 2 exceeds it, so the bonus is clipped to 11 and
        // locked, with the expiry set 5 s on, at 7.
        Assert.True(state.AddDamage(2d, 10d, 11d));
        Assert.Equal((11d, 11d, true, 7d), (state.Bonus, state.Cap, state.Locked, state.Expires));
        // While locked, more damage is refused and the expiry doesn't move.
        Assert.False(state.AddDamage(3d, 100d, 50d));
        Assert.Equal(7d, state.Expires);
        Assert.False(state.Expire(6.9d));
        Assert.True(state.Expire(7d));
        Assert.Equal((0d, false), (state.Bonus, state.Locked));
        // NaN damage is refused.
        Assert.False(state.AddDamage(8d, double.NaN, 30d));

        // The deadline is 8 s after 10; whichever of resolve and timeout comes first wins, and the
        // other then returns false.
        ReceiptState receipt = new(10d);
        Assert.False(receipt.Timeout(17.9d));
        Assert.True(receipt.Resolve());
        Assert.False(receipt.Resolve());
        Assert.False(receipt.Timeout(20d));
        ReceiptState late = new(0d);
        Assert.True(late.Timeout(8d));
        Assert.False(late.Resolve());
    }

    [Fact]
    public void VitalityTrackerHandlesLateReceiptsRestartsAndShutdown()
    {
        using Session session = new();
        Player player = session.Host.Player;
        player.SetHealth(50f);
        Character wolf = session.Host.Spawn("Wolf", 1000f);
        Zdo(wolf).SetOwner(12345L);
        session.Run("effect Awakening 30", "effect LifeSteal 10", "hit Wolf 40");
        // Reads the private static Pending map by reflection to get the single receipt id waiting
        // on the wolf's hit.
        long id = ((IDictionary)typeof(VitalityRuntime).GetField("Pending", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Keys.Cast<long>().Single();
        Zdo(wolf).SetOwner(ZNet.GetUID());
        // Moves the clock past the 8 s deadline without running a frame, so the receipt arrives
        // late before any timeout is processed.
        Time.time += 8.01f;
        ZPackage receipt = new();
        receipt.Write(id); receipt.Write(wolf.GetZDOID()); receipt.Write(40d);
        player.GetComponent<ZNetView>().InvokeRPC(VitalityRuntime.ReceiptRpc, new ZPackage(receipt.GetArray()));
        // A late receipt still heals the 4 of life steal but adds no bonus.
        Assert.Equal((54f, 100f), (player.GetHealth(), player.GetMaxHealth()));

        // After a restart the base is the max health less the bonus recorded in the ZDO.
        ZNetView view = player.GetComponent<ZNetView>();
        // Mimics a restart with a recorded bonus of 20 inside a max of 120.
        view.GetZDO().Set(VitalityTracker.BonusKey, 20f);
        view.GetZDO().Set(ZDOVars.s_maxHealth, 120f);
        VitalityTracker restarted = new(player, view);
        // The base is 120 − 20, and the new tracker also puts max health back to 100.
        Assert.Equal((100f, 100f), (restarted.BaseHealth, player.GetMaxHealth()));

        // Unloading the plug-in takes a live bonus off max health.
        session.Run("hit Wolf 40");
        Assert.Equal(108f, player.GetMaxHealth(), 3);
        // The ZDO is taken before quitting because it is read after the plug-in unloads.
        ZDO zdo = view.GetZDO();
        session.Host.Execute("quit");
        Assert.Equal(100f, zdo.GetFloat(ZDOVars.s_maxHealth), 3);
    }

    [Fact]
    public void EclipseNumbersFormatValidateAndSkipWhatCannotBeShown()
    {
        EclipseOptions options = new() { DamageTextDecimals = 0 };
        // Zero decimals rounds to whole units: 1.6 → 2.
        Assert.Equal("HP -2", options.FormatDamage(1.6d));
        options.DamageTextDecimals = 2;
        // Two decimals with trailing zeros dropped: 1.5, not 1.50.
        Assert.Equal(("HP -1.23", "HP -1.5"), (options.FormatDamage(1.234d), options.FormatDamage(1.5d)));
        // Amounts that would round to zero keep their digits: 0.004 as it is, 0.0004 in exponent
        // form.
        Assert.Equal(("HP -0.004", "HP -4E-4"), (options.FormatDamage(0.004d), options.FormatDamage(0.0004d)));

        // The limits are 0–3 decimals, offsets within ±10, an eight-digit hex color and a format
        // holding {damage} of at most 80 characters.
        Action<EclipseOptions>[] valid = { o => o.DamageTextDecimals = 3, o => o.DamageTextDecimals = 0, o => o.TextVerticalOffset = -10, o => o.TextHorizontalOffset = 10,
            o => o.DamageTextColor = "#C77DFF80", o => o.DamageTextFormat = "{damage}".PadRight(80, '!') };
        Action<EclipseOptions>[] invalid = { o => o.DamageTextDecimals = 4, o => o.DamageTextDecimals = -1, o => o.TextVerticalOffset = 10.01, o => o.TextHorizontalOffset = -10.01,
            o => o.TextVerticalOffset = double.NaN, o => o.DamageTextColor = "#C77DF", o => o.DamageTextColor = null, o => o.DamageTextFormat = "HP",
            o => o.DamageTextFormat = "{damage}".PadRight(81, '!') };
        foreach (var edit in valid) { RuntimeOptions runtime = new(); edit(runtime.Eclipse); runtime.Validate(); }
        // Each invalid edit on its own makes Validate throw.
        foreach (var edit in invalid) { RuntimeOptions runtime = new(); edit(runtime.Eclipse); Assert.Throws<ArgumentException>(runtime.Validate); }
        Assert.Throws<ArgumentException>(new RuntimeOptions { Eclipse = null }.Validate);

        using Session session = new();
        session.Run("wait 0.1");
        // Five text RPCs: one at a point 100 units away, then NaN, zero and negative amounts, then
        // a valid one; only the last is shown.
        foreach (var (point, amount) in new[] { (new Vector3(0f, 2f, 100f), 5f), (new Vector3(0f, 1f, 0f), float.NaN), (new Vector3(0f, 1f, 0f), 0f), (new Vector3(0f, 1f, 0f), -1f), (new Vector3(0f, 1f, 0f), 5f) })
        {
            ZPackage package = new();
            package.Write(point); package.Write(amount); package.Write(ZDOID.None);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ECE_EclipseText_v1", package);
        }
        Assert.Equal("HP -5", DamageText.instance.m_worldTexts.Single().m_textField.text);
    }

    [Fact]
    public void LiveSettingsRejectInvalidEffectsAndFillTheGamesWords()
    {
        string eclipse = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "effects", "Eclipse.json"));
        string Edited(Action<JObject> edit) { JObject json = JObject.Parse(eclipse); edit(json); return json.ToString(); }
        // The language is switched to Korean and restored in the finally block.
        Localization.instance.m_language = "Korean";
        try
        {
            using Session session = new(("Korean.json", "{ \"ece_eclipse_description\": \"{eclipse_duration}초 동안 상처\" }"));
            var words = Localization.instance.m_words;
            // The Korean word file's {eclipse_duration} placeholder is filled with the effect's 3
            // s.
            Assert.Equal("3초 동안 상처", words["ece_eclipse_description"]);
            // Words missing from that file fall back to English, with their numbers filled in.
            Assert.StartsWith("20% of the damage", words["ece_awakening_description"]);

            // Each edit breaks one rule: a missing Mythic tier, a Rare MinValue of 30, a zero Epic
            // increment, a negative weight, another effect's type.
            Action<JObject>[] invalid = { j => ((JObject)j["ValuesPerRarity"]!).Remove("Mythic"), j => j["ValuesPerRarity"]!["Rare"]!["MinValue"] = 30,
                j => j["ValuesPerRarity"]!["Epic"]!["Increment"] = 0, j => j["SelectionWeight"] = -1, j => j["Type"] = "Awakening" };
            string log = "";
            foreach (var edit in invalid) { session.Write("effects/Eclipse.json", Edited(edit)); log += session.Run("wait 0.6"); }
            Assert.Equal(invalid.Length, Regex.Matches(log, "JSON reload rejected").Count);
            // The definition in force is unchanged after all the rejected edits.
            Assert.Equal(10f, EpicLoot.MagicItemEffectDefinitions.AllDefinitions["Eclipse"].ValuesPerRarity.Magic.MinValue);

            // The legacy type name is accepted, here with weight 3.
            session.Write("effects/Eclipse.json", Edited(j => { j["Type"] = "CumulativeWounds"; j["SelectionWeight"] = 3; }));
            Assert.Contains("JSON reloaded", session.Run("wait 0.6"));
            Assert.Equal(3f, EpicLoot.MagicItemEffectDefinitions.AllDefinitions["Eclipse"].SelectionWeight);
        }
        finally { Localization.instance.m_language = "English"; }
    }
}
