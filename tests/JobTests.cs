/*
 * Drives the plug-in end to end through a Session that runs the example's text commands, then
 * checks health, max health and the damage numbers left in DamageText. Each test spawns targets
 * with known health, applies effects by name and moves the clock with "wait", so every expected
 * value is the effect's percent applied to the hit. Effects first, then ownership, timing and
 * settings are changed between commands to reach each branch. Eclipse, Awakening with life steal,
 * PrecisionStrike, shard lightning, live settings and the legacy effect name are each covered
 * here.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Each job of the plug-in, through the example's commands.</summary>
public class JobTests
{
    /// <summary>
    /// Copies the live number list so that later commands can't change the array a test is
    /// asserting on.
    /// </summary>
    static DamageText.WorldTextInstance[] Texts() => DamageText.instance.m_worldTexts.ToArray();

    [Fact]
    public void EclipsePaysItsShareOverThreeSecondsExactlyWithANumberEachPayment()
    {
        using Session session = new();
        // A 10 s lifetime keeps every number from the 3.5 s run on screen, so that all payments
        // can be counted and summed.
        DamageText.instance.m_textDuration = 10f;
        Character troll = session.Host.Spawn("Troll", 600f);
        // Eclipse 50 on a hit of 40: the hit takes 40 at once (600 → 560) and opens a wound of 20
        // that is paid over 3 s, leaving 540 after the wait.
        session.Run("effect Eclipse 50", "hit Troll 40");
        Assert.Equal(560f, troll.GetHealth(), 3);
        session.Run("wait 3.5");
        Assert.Equal(540f, troll.GetHealth(), 2);
        var texts = Texts();
        // One number is shown per payment; the count is only checked as a range.
        Assert.InRange(texts.Length, 12, 14);
        // With no runtime.json the embedded format applies: "HP -", the amount, and at most one
        // decimal.
        Assert.All(texts, t => Assert.Matches(@"^HP -\d+(\.\d)?$", t.m_textField.text));
        Assert.All(texts, t => Assert.Equal((0xC7 / 255f, 0x7D / 255f, 1f), (t.m_textField.color.r, t.m_textField.color.g, t.m_textField.color.b)));
        // Characters from index 4 on skip the "HP -" prefix; the parsed payments must add up to
        // the wound's 20, within rounding.
        Assert.Equal(20f, texts.Sum(t => float.Parse(t.m_textField.text[4..])), 0);

        // The game's scaling applies to the hit but not to its wound, and tiny payments get no 0.1 minimum.
        Character boar = session.Host.Spawn("Boar", 100f);
        // Halving the damage the boar takes means the hit of 4 costs only 2.
        boar.m_damageTakenRate = 0.5f;
        session.Run("effect Eclipse 1", "hit Boar 4", "wait 3.5");
        // The wound is 1% of the 2 actually taken, 0.02, paid without being halved again and
        // without being raised to 0.1.
        Assert.Equal(100f - 2f - 0.02f, boar.GetHealth(), 3);
    }

    [Fact]
    public void EclipseNumbersFollowTheRuntimeSettings()
    {
        // runtime.json in the session folder overrides the format, decimals, color and offsets
        // before the plug-in starts.
        using (Session session = new(("runtime.json", """
            { "Eclipse": { "DamageTextFormat": "-{damage}!", "DamageTextDecimals": 2, "DamageTextColor": "#00FF0080",
                           "TextHorizontalOffset": 1, "TextVerticalOffset": 2 } }
            """)))
        {
            Character troll = session.Host.Spawn("Troll", 600f);
            session.Run("effect Eclipse 50", "hit Troll 40", "wait 0.6");
            var texts = Texts();
            Assert.NotEmpty(texts);
            Vector3 center = troll.GetCenterPoint();
            foreach (var text in texts)
            {
                // Two decimals with trailing zeros dropped, so one or two digits follow the point.
                Assert.Matches(@"^-\d+\.\d{1,2}!$", text.m_textField.text);
                Assert.Equal((0f, 1f, 0f), (text.m_textField.color.r, text.m_textField.color.g, text.m_textField.color.b));
                // Each number sits at the target's center point, moved by the horizontal offset
                // along x and the vertical offset along y.
                Assert.Equal((center.x + 1f, center.y + 2f, center.z), (text.m_worldPos.x, text.m_worldPos.y, text.m_worldPos.z));
                // Alpha starts at the color's own 0x80/255 and falls linearly with the number's
                // age; at half the duration it is half that.
                float fade = 1f - text.m_timer / DamageText.instance.m_textDuration;
                Assert.Equal(fade * 0x80 / 255f, text.m_textField.color.a, 3);
            }
        }
        // With ShowDamageText false, no number reaches the screen.
        using (Session hidden = new(("runtime.json", """{ "Eclipse": { "ShowDamageText": false } }""")))
        {
            hidden.Host.Spawn("Troll", 600f);
            hidden.Run("effect Eclipse 50", "hit Troll 40", "wait 1");
            Assert.Empty(Texts());
        }
    }

    [Fact]
    public void AwakeningRaisesMaxHealthFromConfirmedDamageAndHoldsLifeSteal()
    {
        using Session session = new();
        Player player = session.Host.Player;
        player.SetHealth(50f);
        Character troll = session.Host.Spawn("Troll", 1000f);
        // Awakening adds 20% of the confirmed 40 as bonus max health (100 → 108, under the cap of
        // 30), and LifeSteal heals 10% of it (50 → 54).
        session.Run("effect Awakening 30", "effect LifeSteal 10", "hit Troll 40");
        Assert.Equal(108f, player.GetMaxHealth(), 3);
        Assert.Equal(54f, player.GetHealth(), 3);
        // The bonus lapses 2.5 s after the last hit, so 2.6 s later max health is back to 100.
        session.Run("wait 2.6");
        Assert.Equal(100f, player.GetMaxHealth(), 3);

        // Locked at the cap it lasts 5 s; the game's own max-health change becomes the base under it.
        session.Run("hit Troll 200", "wait 2.6");
        Assert.Equal(130f, player.GetMaxHealth(), 3);
        // Setting max health to 120 while the bonus is on makes 120 the new base, shown as 150.
        player.SetMaxHealth(120f);
        Assert.Equal(150f, player.GetMaxHealth(), 3);
        session.Run("wait 2.5");
        // 2.6 + 2.5 s passes the 5 s lock, leaving only the new base.
        Assert.Equal(120f, player.GetMaxHealth(), 3);

        // Without a receipt the life steal waits for the 8 s deadline, then lands without a bonus.
        Character far = session.Host.Spawn("Wolf", 1000f);
        // Owned by another peer, the wolf never sends a local confirmation of the hit.
        far.GetComponent<ZNetView>().GetZDO().SetOwner(12345L);
        float health = player.GetHealth();
        session.Run("hit Wolf 40", "wait 7.5");
        Assert.Equal(health, player.GetHealth(), 3);
        // At 8.1 s the 8 s receipt deadline has passed: the life steal of 4 lands, but max health
        // stays at 120.
        string log = session.Run("wait 0.6");
        Assert.Contains("confirmation timed out", log);
        Assert.Equal(health + 4f, player.GetHealth(), 3);
        Assert.Equal(120f, player.GetMaxHealth(), 3);

        // Death drops the bonus at once.
        session.Run("hit Troll 40");
        Assert.Equal(128f, player.GetMaxHealth(), 3);
        // A lethal hit removes the bonus of 8 at once, not 2.5 s later.
        player.Damage(new HitData { m_damage = { m_damage = 1000f } });
        Assert.Equal(120f, player.GetMaxHealth(), 3);
    }

    [Fact]
    public void EditedSettingsReloadWhileRunningAndAnInvalidEditIsRejectedOnce()
    {
        using Session session = new();
        session.Host.Spawn("Troll", 600f);
        // Edits runtime.json while the session runs; the first "wait 1" gives the reload time to
        // happen before the hit.
        session.Write("runtime.json", """{ "Eclipse": { "DamageTextFormat": "Wound {damage}" } }""");
        string log = session.Run("wait 1", "effect Eclipse 50", "hit Troll 40", "wait 0.6", "texts");
        Assert.Contains("JSON reloaded", log);
        // The "texts" command prints each number in quotes, so the new format can be seen in the
        // log.
        Assert.Matches("\"Wound [0-9.]+\"", log);

        // A format without {damage} breaks the validation rule.
        session.Write("runtime.json", """{ "Eclipse": { "DamageTextFormat": "no placeholder" } }""");
        log = session.Run("wait 3", "hit Troll 40", "wait 0.6", "texts");
        // The rejection is logged once for this edit, not on every check, and the last valid
        // format stays in use.
        Assert.Single(Regex.Matches(log, "JSON reload rejected"));
        Assert.Matches("\"Wound [0-9.]+\"", log);
    }

    [Fact]
    public void PrecisionStrikeLiftsResistancesToWeakOnTheMainHit()
    {
        using Session session = new();
        // Spawn's third argument sets the target's slash modifier.
        Character troll = session.Host.Spawn("Troll", 600f, "slash=Resistant");
        Character drake = session.Host.Spawn("Drake", 600f, "slash=VeryWeak");
        session.Run("hit Troll 40");
        // Resistant halves slash: the hit of 40 costs 20.
        Assert.Equal(580f, troll.GetHealth(), 3);
        session.Run("effect PrecisionStrike 1", "hit Troll 40", "hit Drake 40");
        // With the effect, Resistant is raised to Weak (40 → 60), while VeryWeak is not lowered to
        // Weak (40 → 80).
        Assert.Equal(520f, troll.GetHealth(), 3);
        Assert.Equal(520f, drake.GetHealth(), 3);
    }

    [Fact]
    public void TwoAttackersWindowsArePaidInFullOnTheirOwnSchedules()
    {
        using Session session = new();
        Character troll = session.Host.Spawn("Troll", 600f);
        session.Run("wait 0.1");
        // The tracker exists once the spawn has been processed; recording into it directly lets
        // two attackers feed one target without real hits.
        Assert.True(EpicLootCustomEffects.Plugin.Trackers.TryGetValue(troll, out var tracker));
        // Attacker 1 opens 50% of 40 = 20 over 3 s; attacker 2, 1 s later, opens 25% of 40 = 10.
        tracker.Record(new ZDOID(1L, 1u), 40d, 50d);
        session.Run("wait 1");
        tracker.Record(new ZDOID(2L, 1u), 40d, 25d);
        session.Run("wait 2.1");
        // By now the first window has run 3.1 s and is paid in full, while the second has run 2.1
        // of 3 s, about 7 of 10; the range allows for frame timing.
        Assert.InRange(600f - troll.GetHealth(), 20f + 5f, 20f + 8f);
        session.Run("wait 1");
        // One more second ends both windows: 600 − 20 − 10.
        Assert.Equal(570f, troll.GetHealth(), 2);
    }

    /// <summary>
    /// Filled by the prefix below on every Character.RPC_Damage call that carries lightning damage,
    /// with the attacker the hit is credited to.
    /// </summary>
    static readonly System.Collections.Generic.List<ZDOID> lightningAttackers = new();
    static void NoteAttacker(HitData hit) { if (hit.m_damage.m_lightning > 0f) lightningAttackers.Add(hit.m_attacker); }

    [Fact]
    public void ShardLightningStrikesAsThePlayerAsABonusHitWithoutWounds()
    {
        using Session session = new();
        HarmonyLib.Harmony harmony = new("tests.lightning");
        // The prefix is removed in the finally block so later tests run unpatched.
        harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Character), "RPC_Damage"), new HarmonyLib.HarmonyMethod(typeof(JobTests), nameof(NoteAttacker)));
        try
        {
            lightningAttackers.Clear();
            Character troll = session.Host.Spawn("Troll", 600f), boar = session.Host.Spawn("Boar", 600f);
            session.Run("effect Eclipse 50", "effect StrikeCausesLightning 10", "hit Troll 40", "wait 3.5");
            // Exactly two lightning hits, both credited to the local player: one on the troll and
            // one on the boar.
            Assert.Equal(new[] { session.Host.Player.GetZDOID(), session.Host.Player.GetZDOID() }, lightningAttackers);
            // The troll loses the 40 hit, the 20 wound from it and 10 of lightning; the lightning
            // opens no wound of its own, or 5 more would be lost.
            Assert.Equal(600f - 40f - 20f - 10f, troll.GetHealth(), 2);
            Assert.Equal(590f, boar.GetHealth(), 2);
            // The bonus-hit flag is cleared again once the lightning hits are done.
            Assert.False(EpicLoot.src.Magic.MagicItemEffects.Helpers.HitSource.IsBonusHit);
        }
        finally { harmony.UnpatchAll(harmony.Id); }
    }

    [Fact]
    public void LegacyEffectNamesStillWork()
    {
        // Four levels up from the test output reaches the plug-in's own effect file, which is
        // renamed to the legacy name and given weight 7 so that the copy can be told apart.
        string legacy = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "effects", "Eclipse.json"))
            .Replace("\"Eclipse\"", "\"CumulativeWounds\"").Replace("\"SelectionWeight\": 1", "\"SelectionWeight\": 7");
        using Session session = new(("effects/CumulativeWounds.json", legacy));
        // The legacy file is loaded under the name Eclipse with its own weight, and an
        // Eclipse.json is written next to it.
        Assert.Equal(7f, EpicLoot.MagicItemEffectDefinitions.AllDefinitions["Eclipse"].SelectionWeight);
        Assert.True(File.Exists(Path.Combine(session.Folder, "effects", "Eclipse.json")));

        Character troll = session.Host.Spawn("Troll", 600f);
        // The effect command still accepts the old name.
        session.Run("effect CumulativeWounds 50", "hit Troll 40", "wait 3.5");
        Assert.Equal(540f, troll.GetHealth(), 2);
    }
}
