/*
 * Tracks reward offers for one run through queue, picker binding, recorded success, and then
 * commit or cancel, and mirrors the visible binding on clients. BridgeState keeps one Entry per
 * RewardKey and freezes one roll per candidate at queue time. Once a key commits or is cancelled
 * it moves into a terminal set, so repeated events for it are ignored. A full CandidateValue
 * tuple, not an index alone, selects the frozen roll slot. Calls run Reset, Queue, Bind,
 * RecordSuccess, then TryCommit, with Cancel allowed only before success. BridgeReplica accepts
 * only newer server snapshots and reads tooltip text from their binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ADAPPrototype
{
    /// <summary>Decay and upgrade are pickup dimensions, not item bonus stacks.</summary>
    public readonly struct CandidateValue : IEquatable<CandidateValue>
    {
        public readonly int Index;
        public readonly int Pickup;
        public readonly int Upgrade;
        public readonly float Decay;

        public CandidateValue(int index, int pickup, float decay, int upgrade)
        {
            // Only index and decay are checked: a negative index or a NaN or infinite decay
            // throws, while pickup and upgrade accept any int.
            if (index < 0 || float.IsNaN(decay) || float.IsInfinity(decay)) throw new ArgumentException("Invalid candidate value.");
            Index = index; Pickup = pickup; Decay = decay; Upgrade = upgrade;
        }
        /// <summary>
        /// Two values match only when all four fields match exactly, so the same index with a
        /// different pickup, decay or upgrade counts as a different candidate.
        /// </summary>
        public bool Equals(CandidateValue other) => Index == other.Index && Pickup == other.Pickup && Decay.Equals(other.Decay) && Upgrade == other.Upgrade;
        public override bool Equals(object obj) => obj is CandidateValue v && Equals(v);
        /// <summary>
        /// Hashing on Index alone agrees with Equals, since equal values share an index; tuples
        /// that differ only in other fields collide.
        /// </summary>
        public override int GetHashCode() => Index;
    }

    /// <summary>Atomic candidate-value tuple and roll payloads. No application transitions.</summary>
    public sealed class BridgeOffer
    {
        public readonly RewardKey Key;
        public readonly uint RunId;
        public readonly FrozenOffer Rolls;
        /// <summary>
        /// Copied from the constructor argument, so later writes to the caller's array do not alter
        /// the frozen mapping.
        /// </summary>
        private readonly CandidateValue[] candidates;
        public int Count => candidates.Length;
        /// <summary>
        /// Throws for a slot outside 0..Count-1.
        /// </summary>
        public CandidateValue Candidate(int slot) => candidates[slot];

        public BridgeOffer(RewardKey key, uint runId, uint owner, CandidateValue[] values, AttributeRoll[] rolls)
        {
            // An offer needs 1 to 3 candidates, exactly one roll per candidate, distinct indices,
            // and non-zero run and owner; for example, indices {0,2,2} fail the distinct check.
            if (runId == 0 || owner == 0 || values == null || rolls == null || values.Length < 1 || values.Length > 3 || values.Length != rolls.Length || values.Select(v => v.Index).Distinct().Count() != values.Length)
                throw new ArgumentException("Invalid frozen candidate mapping.");
            Key = key; RunId = runId; candidates = (CandidateValue[])values.Clone(); Rolls = new FrozenOffer(key.Reward, owner, rolls);
        }

        /// <summary>Map a pickup/index TUPLE, not an index alone, to a frozen roll slot.</summary>
        public int Slot(CandidateValue candidate)
        {
            // Linear scan over at most three slots that returns the first exact tuple match, or -1
            // when the index exists but any other field differs.
            for (int i = 0; i < Count; i++) if (candidates[i].Equals(candidate)) return i;
            return -1;
        }
    }

    public sealed class BridgeBinding
    {
        public readonly BridgeOffer Offer;
        public readonly uint PickerId;
        public readonly ulong Display;
        public BridgeBinding(BridgeOffer offer, uint picker, ulong display)
        {
            // Zero picker and display are refused because zero is the default Picker and Display
            // of an unbound BridgeState entry.
            if (offer == null || picker == 0 || display == 0) throw new ArgumentException("Invalid picker binding.");
            Offer = offer; PickerId = picker; Display = display;
        }
    }

    /// <summary>Pure generational model. Duplicate/ stale events cannot mutate state.</summary>
    public sealed class BridgeState
    {
        /// <summary>
        /// Per-key mutable record: Display and Picker stay zero until Bind, and SelectedSlot is
        /// meaningful only once SuccessRecorded is set.
        /// </summary>
        private sealed class Entry { internal BridgeOffer Offer; internal ulong Display; internal uint Picker; internal bool Cancelled; internal bool SuccessRecorded, Committed; internal int SelectedSlot; }
        private readonly Dictionary<RewardKey, Entry> entries = new Dictionary<RewardKey, Entry>();
        /// <summary>
        /// Keys that committed or were cancelled; Queue returns null for them, so a replayed queue
        /// event cannot reopen a finished reward.
        /// </summary>
        private readonly HashSet<RewardKey> terminal = new HashSet<RewardKey>();
        private readonly RunAttributeLedger ledger = new RunAttributeLedger();
        public uint RunId { get; private set; }
        public ulong Revision { get; private set; }
        public BridgeBinding Visible { get; private set; }
        public IReadOnlyDictionary<uint, AttributePool> Pools => ledger.Pools;
        public AttributePool Get(uint owner) => ledger.Get(owner);

        public void Reset(uint run)
        {
            // Clears every entry, terminal key and ledger pool, so keys from the previous run can
            // be queued again under the new run id.
            entries.Clear(); terminal.Clear(); ledger.Reset(); Visible = null; Revision = 0; RunId = run;
        }
        /// <summary>
        /// checked makes the counter throw OverflowException instead of wrapping to zero, which
        /// would make later revisions look older.
        /// </summary>
        private void Advance() { checked { Revision++; } }

        public BridgeOffer Queue(RewardKey key, uint run, uint owner, CandidateValue[] candidates, Func<AttributeRoll> next)
        {
            // Run 0 is refused even while RunId is still 0 before any Reset.
            if (run == 0 || run != RunId || owner == 0) throw new InvalidOperationException("Reward outside current server run/owner.");
            if (terminal.Contains(key)) return null;
            // A repeat queue for a live key must carry the same run, owner and candidate tuples in
            // the same order. It then returns the existing offer without drawing new rolls;
            // otherwise it throws.
            if (entries.TryGetValue(key, out Entry old))
            {
                if (old.Offer.RunId != run || old.Offer.Rolls.Owner != owner || old.Offer.Count != candidates.Length || !Enumerable.Range(0, candidates.Length).All(i => old.Offer.Candidate(i).Equals(candidates[i]))) throw new InvalidOperationException("Conflicting frozen reward identity.");
                return old.Offer;
            }
            var dummy = new BridgeOffer(key, run, owner, candidates, candidates.Select(_ => new AttributeRoll(true, 5)).ToArray());
            // next is called once per candidate, in candidate order, and the resulting rolls stay
            // frozen in the offer for the life of the key.
            var offer = new BridgeOffer(key, run, owner, candidates, candidates.Select(_ => next()).ToArray());
            entries.Add(key, new Entry { Offer = offer });
            return offer;
        }

        public bool Bind(RewardKey key, uint run, uint owner, uint picker, ulong display)
        {
            // Binding fails after a cancel or a recorded success, for another owner or a zero
            // picker, and unless display is strictly greater than the stored one. For example, a
            // stored 5 rejects 5 and 4 but accepts 6.
            if (run != RunId || !entries.TryGetValue(key, out Entry e) || e.Cancelled || e.SuccessRecorded || e.Offer.Rolls.Owner != owner || picker == 0 || display <= e.Display) return false;
            // The newest accepted binding becomes Visible, replacing a binding of any other key,
            // and the revision advances.
            e.Display = display; e.Picker = picker; Visible = new BridgeBinding(e.Offer, picker, display); Advance(); return true;
        }

        public bool RecordSuccess(RewardKey key, uint run, uint owner, uint picker, CandidateValue selected)
        {
            // Only the picker from the last Bind may succeed; an entry that was never bound has
            // Picker 0, which the picker == 0 check also rejects.
            if (run != RunId || !entries.TryGetValue(key, out Entry e) || e.Cancelled || e.Committed || e.Offer.Rolls.Owner != owner || e.Picker != picker || picker == 0) return false;
            int slot = e.Offer.Slot(selected);
            // A repeated success for the same slot returns true again; a different slot after
            // success returns false, so the first choice sticks.
            if (slot < 0 || (e.SuccessRecorded && e.SelectedSlot != slot)) return false;
            // Revision is not advanced here; only Bind, TryCommit and Cancel change it.
            e.SelectedSlot = slot; e.SuccessRecorded = true; return true;
        }

        /// <summary>beforeCommit is the rollback-capable app-state side effect; recorded success guarantees singular commit.</summary>
        public bool TryCommit(RewardKey key, Action beforeCommit = null)
        {
            if (!entries.TryGetValue(key, out Entry e) || !e.SuccessRecorded || e.Committed) return false;
            // Runs before the ledger commit. If the ledger refuses, false is returned with the
            // entry still pending, so PendingSuccesses lists it again and a retry invokes the
            // action again.
            beforeCommit?.Invoke();
            if (!ledger.Commit(e.Offer.Rolls.Owner, e.Offer.Rolls, e.SelectedSlot, out _)) return false;
            // After commit the key leaves entries for the terminal set, so later events for it
            // fail or return null.
            e.Committed = true; terminal.Add(key); entries.Remove(key); HideIf(key); Advance(); return true;
        }

        /// <summary>
        /// Keys with a recorded success still awaiting TryCommit, such as one whose ledger commit
        /// was refused.
        /// </summary>
        public RewardKey[] PendingSuccesses() => entries.Where(p => p.Value.SuccessRecorded && !p.Value.Committed).Select(p => p.Key).ToArray();
        public bool Cancel(RewardKey key)
        {
            // Cancelling is refused once a success is recorded, so a late cancel cannot drop an
            // accepted pick.
            if (!entries.TryGetValue(key, out Entry e) || e.Cancelled || e.SuccessRecorded || e.Committed) return false;
            e.Cancelled = true; terminal.Add(key); entries.Remove(key); HideIf(key); Advance(); return true;
        }
        /// <summary>
        /// Clears Visible only when it shows this key; a binding for another reward stays visible.
        /// </summary>
        private void HideIf(RewardKey key) { if (Visible != null && Visible.Offer.Key.Equals(key)) Visible = null; }
    }

    /// <summary>Client unmodified CandidateText snapshot; no binding authority, RNG, or commits.</summary>
    public sealed class BridgeReplica
    {
        private GrowthSnapshotData snapshot;
        public void Reset() => snapshot = null;
        /// <summary>
        /// Returns default(AttributePool) before any snapshot arrives or for an owner the snapshot
        /// lacks.
        /// </summary>
        public AttributePool Get(uint owner) => snapshot != null && snapshot.Pools.TryGetValue(owner, out var p) ? p : default(AttributePool);
        public bool Receive(GrowthSnapshotData value, uint run, bool isServer, bool fromServer, out string rejection)
        {
            rejection = null;
            // Rejects anything handled on a server or not marked as coming from the server.
            if (isServer || !fromServer) rejection = "Unauthorized growth snapshot source."; // ordinary host uses server object directly
            else if (run == 0 || value.RunId != run) rejection = "Growth snapshot run mismatch.";
            else if (snapshot != null && value.Revision <= snapshot.Revision) rejection = "Duplicate or stale growth revision.";
            if (rejection != null) return false;
            // Stores the result of an encode and decode round trip rather than the received object
            // itself.
            snapshot = GrowthSnapshotData.Decode(value.Encode()); return true;
        }
        public string Text(uint run, uint picker, uint owner, RewardKey? logical, CandidateValue candidate)
        {
            // Text is given only for the snapshot's binding when run, picker and owner all match,
            // and also the logical key when one is supplied.
            var b = snapshot?.Binding; if (b == null || snapshot.RunId != run || b.PickerId != picker || b.Offer.Rolls.Owner != owner || (logical.HasValue && !logical.Value.Equals(b.Offer.Key))) return null;
            // Slot lookup uses the full tuple, so a candidate whose pickup differs from the
            // snapshot's gets null.
            int slot = b.Offer.Slot(candidate); return slot >= 0 ? b.Offer.Rolls[slot].RichText : null;
        }
    }
}
