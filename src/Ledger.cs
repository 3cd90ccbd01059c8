/*
 * Releases a fixed damage budget over a time window. Each WoundWindow is keyed by user and object
 * id, and Advance moves a share of Remaining into Pending for the time elapsed. WoundPayment then
 * copies the ids and the Pending amount.
 */
using System;

namespace EpicLootCustomEffects;

/// <summary>Exact credit accounting for one attacker/target window.</summary>
public sealed class WoundWindow
{
    public long UserId;
    public uint ObjectId;
    public double End;
    public double IntegratedThrough;
    public double Remaining;
    public double Pending;
    public string Key => UserId + ":" + ObjectId;
    public void Advance(double now)
    {
        double target = Math.Min(now, End);
        if (target <= IntegratedThrough) return;
        // The share is the elapsed part of the time not yet integrated. For example,
        // IntegratedThrough 0, End 4, Remaining 100: Advance(1) credits 25, and a later Advance(6)
        // clamps to 4 and credits the other 75, so the whole budget is released by End.
        double fraction = Math.Min(1, (target - IntegratedThrough) / (End - IntegratedThrough));
        double credit = Remaining * fraction;
        Pending += credit;
        Remaining -= credit;
        IntegratedThrough = target;
    }
}

public struct WoundPayment
{
    public long UserId;
    public uint ObjectId;
    public double Damage;
    public WoundPayment(WoundWindow w) { UserId = w.UserId; ObjectId = w.ObjectId; Damage = w.Pending; }
}
