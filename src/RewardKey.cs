/*
 * Identifies one logical reward choice by session, run and reward number together, so equal keys
 * always mean the same choice across runs; construction throws when any of the three parts is
 * empty or zero.
 */
using System;
namespace ADAPPrototype {
/// <summary>Globally unique logical choice identity. RewardId alone is not enough.</summary>
public readonly struct RewardKey : IEquatable<RewardKey> {
    public readonly Guid Session; public readonly ulong Run; public readonly ulong Reward;
    public RewardKey(Guid session, ulong run, ulong reward) {
        if (session == Guid.Empty || run == 0 || reward == 0) throw new ArgumentException("Invalid reward identity.");
        Session = session; Run = run; Reward = reward;
    }
    public bool Equals(RewardKey other) => Session == other.Session && Run == other.Run && Reward == other.Reward;
    public override bool Equals(object obj) => obj is RewardKey && Equals((RewardKey)obj);
    /// <summary>
    /// Mixes the three fields by multiply-and-xor; equal keys always hash equal because Equals
    /// compares exactly these fields.
    /// </summary>
    public override int GetHashCode() => ((Session.GetHashCode() * 397) ^ Run.GetHashCode()) * 397 ^ Reward.GetHashCode();
    public override string ToString() => Session.ToString("N") + "/" + Run + "/" + Reward;
}
}
