/*
 * Holds the numeric mechanics behind the effects. VitalityState keeps a capped bonus buffer that
 * is filled from converted damage, can lock, and expires. ReceiptState resolves once, either
 * explicitly or after an eight second deadline. The option classes carry the Eclipse text settings
 * and fixed timings, checked by RuntimeOptions.Validate. LedgerCodec writes wound windows to a
 * versioned binary snapshot and reads them back with strict checks.
 */
using System;
using System.IO;

namespace EpicLootCustomEffects;

public sealed class VitalityState
{
    public const double Conversion = 0.20;
    public const double Duration = 5.0;
    public const double RefreshDuration = 2.5;
    public double Bonus { get; private set; }
    public double Cap { get; private set; }
    public double Expires { get; private set; }
    public bool Locked { get; private set; }

    public void Reset() { Bonus = 0; Cap = 0; Expires = 0; Locked = false; }

    /// <summary>Removes an expired buffer without depending on a hit or DoT tick.</summary>
    public bool Expire(double now)
    {
        // An empty buffer is never reset, so Expire reports true only when an active bonus
        // actually ran out.
        if (Bonus > 0 && now >= Expires) { Reset(); return true; }
        return false;
    }

    /// <summary>Single source for converted damage, lock, refresh and in-window increase.</summary>
    public bool AddDamage(double now, double damage, double weaponCap,
        double conversion = Conversion, double duration = Duration, double maxCap = double.MaxValue, double refreshDuration = RefreshDuration)
    {
        // Expiring first stops a stale buffer's cap and lock from constraining a new hit.
        Expire(now);
        // Bad inputs, and any hit while Locked, return false with no change beyond the expiry
        // above.
        if (!WoundLedger.Finite(now) || !WoundLedger.Finite(damage) || !WoundLedger.Finite(weaponCap) ||
            damage <= 0 || weaponCap <= 0 ||
            !WoundLedger.Finite(conversion) || conversion < 0 ||
            !WoundLedger.Finite(duration) || duration <= 0 ||
            !WoundLedger.Finite(maxCap) || maxCap <= 0 ||
            !WoundLedger.Finite(refreshDuration) || refreshDuration <= 0 || Locked) return false;
        double instanceCap = Math.Min(maxCap, weaponCap);
        // While a buffer is active its cap can only shrink, to the smaller of the old cap and this
        // hit's cap.
        Cap = Bonus > 0 ? Math.Min(Cap, instanceCap) : instanceCap;
        // For example, weapon cap 50, conversion 0.2 and a damage of 100 give Bonus 20, which is
        // unlocked and expires 2.5 s later. A further 200 damage raises it to min(50, 60) = 50,
        // which locks it for 5 s, and further adds return false until it expires.
        Bonus = Math.Min(Cap, Bonus + damage * conversion);
        Locked = Bonus >= Cap;
        Expires = now + (Locked ? duration : refreshDuration);
        return true;
    }
}

public sealed class ReceiptState
{
    public readonly double Deadline;
    public bool Resolved { get; private set; }
    /// <summary>
    /// For example, a receipt created at time 10 times out at 18.
    /// </summary>
    public ReceiptState(double now) { Deadline = now + 8.0; }

    public bool Resolve()
    {
        if (Resolved) return false;
        Resolved = true;
        return true;
    }

    /// <summary>
    /// Returns true only for the call that actually resolves it, so a receipt resolved earlier
    /// never times out again.
    /// </summary>
    public bool Timeout(double now) => now >= Deadline && Resolve();
}

public sealed class EclipseOptions
{
    /// <summary>
    /// These values are computed and excluded from JSON, so files cannot change them; Validate
    /// still range-checks them.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore] public double DurationSeconds => WoundLedger.Duration;
    [Newtonsoft.Json.JsonIgnore] public double TickIntervalSeconds => 0.25;
    public bool ShowDamageText = true;
    public string DamageTextColor = "#C77DFF";
    public string DamageTextFormat = "HP -{damage}";
    public int DamageTextDecimals = 1;
    public double TextVerticalOffset = 0.80;
    public double TextHorizontalOffset = 0.65;

    public string FormatDamage(double amount)
    {
        // The pattern is "0" plus one optional digit per decimal, so with 1 decimal 12.34 shows as
        // "12.3".
        string number = "0" + (DamageTextDecimals > 0
            ? "." + new string('#', DamageTextDecimals) : "");
        string formatted = amount.ToString(number, System.Globalization.CultureInfo.InvariantCulture);
        // A positive amount never displays as zero. With 1 decimal, 0.04 falls back to "0.04", and
        // 0.0001 falls back to "1E-4".
        if (amount > 0 && formatted == "0") formatted = amount.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        if (amount > 0 && formatted == "0") formatted = amount.ToString("0.###E+0", System.Globalization.CultureInfo.InvariantCulture);
        return DamageTextFormat.Replace("{damage}", formatted);
    }
}

public sealed class AwakeningOptions
{
    [Newtonsoft.Json.JsonIgnore] public double DamageConversionPercent => 20.0;
    [Newtonsoft.Json.JsonIgnore] public double DurationSeconds => VitalityState.Duration;
}

public sealed class RuntimeOptions
{
    public void Validate()
    {
        if (Eclipse == null || Awakening == null) throw new ArgumentException("Eclipse/Awakening sections are required");
        Range(Eclipse.DurationSeconds, 0.1, 120, "Eclipse.DurationSeconds");
        Range(Eclipse.TickIntervalSeconds, 0.05, 3, "Eclipse.TickIntervalSeconds");
        if (Eclipse.TickIntervalSeconds > Eclipse.DurationSeconds) throw new ArgumentException("TickIntervalSeconds exceeds duration");
        Range(Eclipse.TextVerticalOffset, -10, 10, "TextVerticalOffset");
        Range(Eclipse.TextHorizontalOffset, -10, 10, "TextHorizontalOffset");
        if (Eclipse.DamageTextDecimals < 0 || Eclipse.DamageTextDecimals > 3)
            throw new ArgumentException("DamageTextDecimals must be 0..3");
        if (Eclipse.DamageTextColor == null ||
            !System.Text.RegularExpressions.Regex.IsMatch(Eclipse.DamageTextColor, "^#[0-9a-fA-F]{6}([0-9a-fA-F]{2})?$"))
            throw new ArgumentException("DamageTextColor must be #RRGGBB or #RRGGBBAA");
        // Without the placeholder the formatted number would never appear in the text.
        if (Eclipse.DamageTextFormat == null || Eclipse.DamageTextFormat.Length > 80 || !Eclipse.DamageTextFormat.Contains("{damage}"))
            throw new ArgumentException("DamageTextFormat must contain {damage}, max 80 characters");
        Range(Awakening.DamageConversionPercent, 0, 1000, "DamageConversionPercent");
        Range(Awakening.DurationSeconds, 0.1, 120, "Awakening.DurationSeconds");
    }
    static void Range(double value, double min, double max, string label)
    {
        if (!WoundLedger.Finite(value) || value < min || value > max) throw new ArgumentException(label + " must be in " + min + ".." + max);
    }

    public EclipseOptions Eclipse = new();
    /// <summary>
    /// Excluded from JSON, so synced and loaded bundles keep the default instance made by this
    /// initializer.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore] public AwakeningOptions Awakening = new();
}

public static class LedgerCodec
{
    public static byte[] Write(WoundLedger ledger)
    {
        // An empty ledger writes zero bytes, which Read turns back into an empty ledger.
        if (ledger.Windows.Count == 0) return Array.Empty<byte>();
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        // A version 2 and a count are followed by 44 bytes per window: one long, one uint and four
        // doubles. Two windows therefore take 96 bytes.
        writer.Write(2); writer.Write(ledger.Windows.Count);
        foreach (WoundWindow window in ledger.Windows.Values)
        {
            writer.Write(window.UserId); writer.Write(window.ObjectId);
            writer.Write(window.End); writer.Write(window.IntegratedThrough);
            writer.Write(window.Remaining); writer.Write(window.Pending);
        }
        return stream.ToArray();
    }

    public static WoundLedger Read(byte[] bytes)
    {
        WoundLedger ledger = new();
        if (bytes == null || bytes.Length == 0) return ledger;
        using BinaryReader reader = new(new MemoryStream(bytes));
        // Fields are read in exactly the order Write emits them.
        if (reader.ReadInt32() != 2) throw new InvalidDataException("Unknown snapshot version");
        int count = reader.ReadInt32();
        // Caps the count at 256 before any window is read.
        if (count < 0 || count > 256) throw new InvalidDataException("Invalid snapshot size");
        for (int i = 0; i < count; i++)
        {
            WoundWindow window = new()
            {
                UserId = reader.ReadInt64(), ObjectId = reader.ReadUInt32(),
                End = reader.ReadDouble(), IntegratedThrough = reader.ReadDouble(),
                Remaining = reader.ReadDouble(), Pending = reader.ReadDouble()
            };
            // Each window must have finite values, no negative amounts and an integration point no
            // later than End.
            if (!WoundLedger.Finite(window.End) || !WoundLedger.Finite(window.IntegratedThrough) ||
                !WoundLedger.Finite(window.Remaining) || !WoundLedger.Finite(window.Pending) ||
                window.Remaining < 0 || window.Pending < 0 || window.IntegratedThrough > window.End)
                throw new InvalidDataException("Invalid wound window");
            ledger.Windows.Add(window.Key, window);
        }
        // Leftover bytes mean the data does not match this layout.
        if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing snapshot bytes");
        return ledger;
    }
}
