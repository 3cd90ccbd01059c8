/*
 * Tracks, per attacker on one target, timed windows of owed wound damage keyed by
 * "userId:objectId". AddHit adds a share of each hit to the attacker's current window and closes
 * an expired one. Drain advances windows and emits payments. Finite is the NaN and infinity check
 * used across the other files.
 */
using System.Collections.Generic;

namespace EpicLootCustomEffects;

public sealed class WoundLedger
{
    public readonly Dictionary<string, WoundWindow> Windows = new Dictionary<string, WoundWindow>();
    public const double Duration = 3d;
    public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

    /// <summary>
    /// Returns null and changes nothing for input that is not finite or is 0 or less. Adds damage ×
    /// percent / 100 to Remaining; for example, 40 at 25 percent adds 10. When the existing window
    /// has ended, it returns that window's payment and starts a new window of length duration.
    /// </summary>
    public WoundPayment? AddHit(long uid, uint id, double now, double damage, double percent, double duration = Duration)
    {
        if (!Finite(now) || !Finite(damage) || !Finite(percent) || damage <= 0d || percent <= 0d || !Finite(duration) || duration <= 0d) return null;
        string key = uid + ":" + id;
        WoundWindow window; WoundPayment? payment = null;
        // Advance runs before the end check so the closing payment includes accrual up to now.
        if (Windows.TryGetValue(key, out window)) { window.Advance(now); if (now >= window.End) { payment = new WoundPayment(window); Windows.Remove(key); window = null; } }
        if (window == null) { window = new WoundWindow { UserId = uid, ObjectId = id, End = now + duration, IntegratedThrough = now }; Windows.Add(key, window); }
        window.Remaining += damage * (percent / 100d);
        return payment;
    }

    /// <summary>
    /// Advances every window to now and returns one payment for each that accrued pending damage.
    /// Windows whose end has passed are removed after their last payment. A key limits it to that
    /// attacker's window.
    /// </summary>
    public List<WoundPayment> Drain(double now, string attackerKey = null)
    {
        var result = new List<WoundPayment>(); var remove = new List<string>();
        foreach (KeyValuePair<string, WoundWindow> item in Windows)
        {
            if (attackerKey != null && item.Key != attackerKey) continue;
            WoundWindow window = item.Value; window.Advance(now);
            if (window.Pending > 0d) result.Add(new WoundPayment(window));
            // Pending is reset once emitted, so the next Drain pays only newly accrued damage.
            window.Pending = 0d; if (now >= window.End) remove.Add(item.Key);
        }
        // Removal waits until after the loop, since the dictionary cannot change during
        // enumeration.
        foreach (string key in remove) Windows.Remove(key);
        return result;
    }
}
