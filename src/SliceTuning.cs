/*
 * Runs attribute growth: it draws AD or AP percentage rolls from a fixed integer-weighted
 * distribution, keeps point pools per owner, and holds offers whose one pick is committed into a
 * pool. ChoiceGrowth is the entry point the game hooks call. On the server it queues offers for a
 * reward key, binds them to a picker, records a success and then commits the chosen roll, retrying
 * failed commits and sending a snapshot every SnapshotInterval seconds. Clients hold a replica fed
 * by decoded GrowthSnapshotData and read pools and candidate text from it. All state is static and
 * is reset whenever the current run changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace ADAPPrototype {
/// <summary>Damage = Base*basis + AD*ad + AP*ap.</summary>
public readonly struct SkillCoefficients {
    public readonly float Base, AD, AP;
    public SkillCoefficients(float basis, float ad, float ap) { Base=basis; AD=ad; AP=ap; }
    /// <summary>
    /// The result is linear in each attribute: coefficients (.5,.5,0) with basis 10, ad 20 and ap
    /// 30 give 5 + 10 + 0 = 15.
    /// </summary>
    public float Damage(float basis, float ad, float ap) => Base*basis + AD*ad + AP*ap;
    public SkillCoefficients Divide(int count) {
        if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
        return new SkillCoefficients(Base/count, AD/count, AP/count);
    }
}

public static class SliceTuning {
    public const float GrowthPerLevel = 0.01f;
    /// <summary>
    /// Compared against rng.Next(TypeWeightTotal) in RollDistribution.Next, so AD is chosen when
    /// the draw falls in [0, 500000), which is half of the range.
    /// </summary>
    public const int ADTypeWeight = 500_000; // 50%
    public const int TypeWeightTotal = 1_000_000;
    /// <summary>
    /// Roll percentages span 5..50 inclusive, split into a low band 5..15, a plateau 16..35 and a
    /// high band 36..50.
    /// </summary>
    public const int RollMin = 5, LowEnd = 15, PlateauEnd = 35, RollMax = 50;
    /// <summary>
    /// The three band weights below must sum to exactly this total; otherwise BuildWeights throws
    /// at type initialization.
    /// </summary>
    public const int WeightTotal = 1_000_000_000;
    public const int LowWeight = 200_000_000;     // 20.000%
    public const int PlateauWeight = 700_000_000; // 70.000%
    public const int HighWeight = 100_000_000;    // 10.000%
    public const double LowDecay = .1212;         // exp(.1212 (p-15)) on 5..15
    public const double HighDecay = .2977;        // exp(-.2977 (p-36)) on 36..50
    public const float SnapshotInterval = 2f;
    public static readonly SkillCoefficients Primary = new SkillCoefficients(.5f, .5f, 0);
    public static readonly SkillCoefficients PhaseRound = new SkillCoefficients(1, 1, 1);
    public static readonly SkillCoefficients BarrageTotal = new SkillCoefficients(2, 2, 2);
    public const string ADColor = "#F2A65A", APColor = "#66B5F5";
}

/// <summary>One consumed percentage button.</summary>
public readonly struct AttributeRoll {
    public readonly bool IsAD; public readonly int Percent;
    public AttributeRoll(bool isAD, int percent) {
        // Rejects percentages outside 5..50, so every roll, including decoded ones, stays within
        // the distribution's range.
        if (percent < SliceTuning.RollMin || percent > SliceTuning.RollMax) throw new ArgumentOutOfRangeException(nameof(percent));
        IsAD = isAD; Percent = percent;
    }
    /// <summary>
    /// Formats as a color-tagged label such as +23% AD, drawn in the AD color.
    /// </summary>
    public string RichText => "<color=" + (IsAD ? SliceTuning.ADColor : SliceTuning.APColor) + ">+" + Percent.ToString(CultureInfo.InvariantCulture) + "% " + (IsAD ? "AD" : "AP") + "</color>";
    public override string ToString() => "+" + Percent + "% " + (IsAD ? "AD" : "AP");
}

/// <summary>Exact weighted 5..50 distribution.</summary>
public static class RollDistribution {
    /// <summary>
    /// Built once at type load; index i holds the weight of percent RollMin + i, giving 46 entries
    /// that cover 5..50.
    /// </summary>
    static readonly int[] weights = BuildWeights();
    public static IReadOnlyList<int> Weights => Array.AsReadOnly(weights);

    static int[] BuildWeights() {
        var output = new int[SliceTuning.RollMax-SliceTuning.RollMin+1];
        // Exact 20/70/10 levels, with a normalized monotone density shape inside
        // each region. Largest-remainder balancing guarantees the global mass.
        Allocate(output, SliceTuning.RollMin, SliceTuning.LowEnd, SliceTuning.LowWeight, v => Math.Exp(SliceTuning.LowDecay*(v-SliceTuning.LowEnd)));
        // The plateau covers 16..35, which is twenty values, so 700000000 / 20 gives 35000000
        // each; the divisibility check keeps this band exact.
        int plateauCount = SliceTuning.PlateauEnd-SliceTuning.LowEnd;
        if (SliceTuning.PlateauWeight % plateauCount != 0) throw new InvalidOperationException("Nonintegral plateau weights.");
        int perValue = SliceTuning.PlateauWeight/plateauCount;
        for (int i=SliceTuning.LowEnd+1;i<=SliceTuning.PlateauEnd;i++) output[i-SliceTuning.RollMin] = perValue;
        // The high band shape starts at 1 for 36 and decays toward 50, so higher rolls are rarer.
        Allocate(output, SliceTuning.PlateauEnd+1, SliceTuning.RollMax, SliceTuning.HighWeight, v => Math.Exp(-SliceTuning.HighDecay*(v-SliceTuning.PlateauEnd-1)));
        // A rounding slip or an empty weight would make FromTicket skip a value or leave tickets
        // uncovered, so a bad table fails at load.
        if (output.Sum() != SliceTuning.WeightTotal || output.Any(w => w <= 0)) throw new InvalidOperationException("Invalid roll weight budget.");
        return output;
    }

    /// <summary>
    /// Spreads an integer budget over min..max in proportion to shape. Each value first gets the
    /// floor of its exact share, then the leftover units go one each to the largest fractional
    /// parts, with ties broken by the lower value. For example, a budget of 10 over shares 3.6, 3.3
    /// and 3.1 floors to 3, 3, 3, and the single leftover goes to the first, giving 4, 3, 3.
    /// </summary>
    static void Allocate(int[] output, int min, int max, int budget, Func<int, double> shape) {
        var raw = Enumerable.Range(min, max-min+1).Select(shape).Sum();
        var remainders = new List<KeyValuePair<int,double>>();
        int assigned = 0;
        for (int value=min; value<=max; value++) {
            double exact = shape(value)/raw*budget;
            int floor = (int)Math.Floor(exact);
            output[value-SliceTuning.RollMin] = floor; assigned += floor;
            remainders.Add(new KeyValuePair<int,double>(value, exact-floor));
        }
        foreach (var extra in remainders.OrderByDescending(p => p.Value).ThenBy(p => p.Key).Take(budget-assigned))
            output[extra.Key-SliceTuning.RollMin]++;
    }

    /// <summary>Ticket is in [0,1e9).</summary>
    public static int FromTicket(int ticket) {
        if (ticket < 0 || ticket >= SliceTuning.WeightTotal) throw new ArgumentOutOfRangeException(nameof(ticket));
        // Walks cumulative weights: tickets 0..weights[0]-1 map to 5, the next weights[1] tickets
        // map to 6, and so on, so each percent's chance is its weight over 1e9.
        for (int i=0;i<weights.Length;i++) {
            if (ticket < weights[i]) return SliceTuning.RollMin+i;
            ticket -= weights[i];
        }
        throw new InvalidOperationException("Uncovered roll ticket.");
    }

    /// <summary>
    /// The AD/AP type and the percent come from two independent rng calls.
    /// </summary>
    public static AttributeRoll Next(Random rng) =>
        new AttributeRoll(rng.Next(SliceTuning.TypeWeightTotal) < SliceTuning.ADTypeWeight,
            FromTicket(rng.Next(SliceTuning.WeightTotal)));
}

public readonly struct AttributePool {
    public readonly int ADPoints, APPoints;
    public AttributePool(int ad, int ap) { ADPoints=ad; APPoints=ap; }
    public float ADPercent => ADPoints/100f;
    public float APPercent => APPoints/100f;
    public AttributePool Add(AttributeRoll roll) =>
        new AttributePool(checked(ADPoints+(roll.IsAD?roll.Percent:0)), checked(APPoints+(roll.IsAD?0:roll.Percent)));
}

/// <summary>
/// Holds a fixed set of rolls for one owner; the candidate array is cloned so later changes by the
/// caller cannot alter it, and at most one consume ever succeeds.
/// </summary>
public sealed class FrozenOffer {
    public readonly ulong Id; public readonly uint Owner;
    private readonly AttributeRoll[] rolls;
    public int Count => rolls.Length;
    public bool Consumed { get; private set; }
    public FrozenOffer(ulong id, uint owner, AttributeRoll[] candidates) {
        Id=id; Owner=owner; rolls=(AttributeRoll[])candidates.Clone();
    }
    public AttributeRoll this[int index] => rolls[index];
    public bool TryConsume(uint owner, int index, out AttributeRoll roll) {
        roll = default(AttributeRoll);
        // Any failed check leaves the offer unconsumed, so a wrong owner or a bad index does not
        // use up the choice.
        if (Consumed || owner != Owner || index<0 || index>=Count) return false;
        Consumed = true; roll = rolls[index]; return true;
    }
}

/// <summary>
/// Pools are kept per owner id; owners that never committed read as an empty pool.
/// </summary>
public sealed class RunAttributeLedger {
    readonly Dictionary<uint,AttributePool> pools = new Dictionary<uint,AttributePool>();
    public IReadOnlyDictionary<uint,AttributePool> Pools => pools;
    public AttributePool Get(uint owner) { AttributePool value; return pools.TryGetValue(owner,out value)?value:new AttributePool(0,0); }
    public bool Commit(uint owner, FrozenOffer offer, int index, out AttributeRoll roll) {
        roll = default(AttributeRoll);
        if (offer==null || offer.Consumed || offer.Owner!=owner || index<0 || index>=offer.Count) return false;
        // The new pool is computed before consuming, so an overflow from Add throws while the
        // offer is still open and the pool is unchanged.
        var pool = Get(owner).Add(offer[index]);
        if (!offer.TryConsume(owner,index,out roll)) return false;
        pools[owner] = pool;
        return true;
    }
    /// <summary>
    /// Replaces all pools with the snapshot; a duplicate key in it throws from Add partway through,
    /// leaving only the pools added before it.
    /// </summary>
    public void Replace(IEnumerable<KeyValuePair<uint,AttributePool>> snapshot) {
        pools.Clear();
        foreach (var p in snapshot) pools.Add(p.Key,p.Value);
    }
    public void Reset() { pools.Clear(); }
}

public static class ChoiceGrowth {
    /// <summary>
    /// server and replica are the authoritative view and the client-side view; only one is read,
    /// chosen by NetworkServer.active.
    /// </summary>
    static readonly BridgeState server = new BridgeState();
    static readonly BridgeReplica replica = new BridgeReplica();
    static readonly Random rng = new Random(Guid.NewGuid().GetHashCode());
    /// <summary>
    /// scope is the run the static state belongs to; nextSnapshot is the unscaled time of the next
    /// periodic snapshot.
    /// </summary>
    static RoR2.Run scope; static float nextSnapshot;
    static readonly HashSet<string> diagnostics = new HashSet<string>();
    public static event Action Changed;
    internal static void Install() { GrowthTransport.Install(); }
    internal static void Uninstall() { GrowthTransport.Uninstall(); }
    public static AttributePool GetPool(RoR2.CharacterMaster master) {
        // Outside the scoped run, or for a missing master, everyone reads as zero points.
        if (!RoR2.Run.instance || scope!=RoR2.Run.instance || !master) return new AttributePool(0,0);
        return UnityEngine.Networking.NetworkServer.active ? server.Get(master.netId.Value) : replica.Get(master.netId.Value);
    }
    public static bool TryGetOffer(RoR2.PickupPickerController picker, out FrozenOffer offer) {
        // Offers are exposed only on the server; on a client visible is null and this returns
        // false.
        var visible = UnityEngine.Networking.NetworkServer.active ? server.Visible : null;
        offer = visible?.Offer.Rolls;
        return RoR2.Run.instance && scope==RoR2.Run.instance && picker && visible != null &&
            picker.netId.Value==visible.PickerId && !offer.Consumed;
    }
    internal static BridgeOffer Queue(RewardKey key, uint run, RoR2.CharacterMaster owner, CandidateValue[] values) {
        // Returns null unless this is the server for the current run and owner; the log line lists
        // each candidate index with its rolled attribute.
        if (!Authoritative(run,owner)) return null;
        EnsureScope();
        var result = server.Queue(key, run, owner.netId.Value, values, () => RollDistribution.Next(rng));
        if (result != null) Plugin.Log.LogInfo("[Choice Roll] choice=" + key + " owner=" + owner.netId +
            " candidates=" + string.Join(", ", Enumerable.Range(0,result.Count).Select(i => { var c=result.Candidate(i); return c.Index+":"+result.Rolls[i]; })));
        return result;
    }
    internal static void Bind(RewardKey key, uint run, RoR2.CharacterMaster owner, uint picker, ulong display) {
        if (!Authoritative(run,owner)) return;
        EnsureScope();
        // Publishing on a successful bind pushes the new visible offer to listeners and clients at
        // once, rather than at the next periodic snapshot.
        if (server.Bind(key,run,owner.netId.Value,picker,display)) Publish();
        else Diagnose("binding","Rejected unknown/terminal/duplicate binding " + key + ", picker=" + picker + ", display=" + display + ".");
    }
    internal static void Succeeded(RewardKey key, uint run, RoR2.CharacterMaster owner, uint picker, CandidateValue selected) {
        if (!Authoritative(run,owner)) return;
        EnsureScope();
        // Persist guaranteed-add/item truth before any transform-dependent
        // attribute commit. A body transition can then retry only the latter.
        if (!server.RecordSuccess(key,run,owner.netId.Value,picker,selected)) {
            Diagnose("success", "Rejected duplicate/invalid success " + key + ", owner=" + owner.netId + ", picker=" + picker + ", index=" + selected.Index + ".");
            return;
        }
        // The commit is attempted right away; if it fails it stays pending and Tick retries it.
        Recover(key);
    }
    static void Recover(RewardKey key) {
        try {
            // A false result means there is nothing to commit now, so nothing is logged or
            // published; an exception is logged once per key and the key is retried later.
            if (!server.TryCommit(key, null)) return;
            Plugin.Log.LogInfo("[Choice Growth] choice=" + key + " committed once; pools=" +
                string.Join(", ", server.Pools.Select(p => p.Key + ":AD=" + p.Value.ADPoints + "%/AP=" + p.Value.APPoints + "%")));
            Publish();
        } catch (Exception exception) {
            Diagnose("commit:"+key, "Native item already granted; recorded growth intent retained for periodic same-run retry. " + exception);
        }
    }
    internal static void Cancel(RewardKey key, uint run) {
        if (scope==null || server.RunId!=run) return;
        if (server.Cancel(key) && UnityEngine.Networking.NetworkServer.active) Publish();
    }
    /// <summary>Rich text for one candidate of the current offer, or null.</summary>
    internal static string CandidateText(uint run, uint picker, uint owner, RewardKey? logical, CandidateValue candidate) {
        if (!RoR2.Run.instance || scope!=RoR2.Run.instance || RoR2.Run.instance.netId.Value!=run) return null;
        // Clients answer from the replica; the server matches picker, owner and logical key
        // against the visible offer before returning any text.
        if (!UnityEngine.Networking.NetworkServer.active) return replica.Text(run,picker,owner,logical,candidate);
        var visible = server.Visible;
        if (visible == null || visible.PickerId != picker || visible.Offer.Rolls.Owner != owner || !logical.HasValue || !logical.Value.Equals(visible.Offer.Key)) return null;
        // A negative slot means no match and yields null.
        int slot = visible.Offer.Slot(candidate);
        return slot >= 0 ? visible.Offer.Rolls[slot].RichText : null;
    }
    static bool Authoritative(uint run, RoR2.CharacterMaster owner) {
        // An owner id of 0 is rejected, matching Encode and Decode, which also reject owner 0.
        bool valid = UnityEngine.Networking.NetworkServer.active && RoR2.Run.instance && RoR2.Run.instance.netId.Value==run && owner && owner.netId.Value != 0;
        if (!valid) Diagnose("authority", "Rejected TCC callback outside current server run/owner.");
        return valid;
    }
    /// <summary>
    /// A new run resets all state; within the same run, a server whose state still has RunId 0 is
    /// re-scoped once the run's netId becomes nonzero.
    /// </summary>
    static void EnsureScope() { if (scope!=RoR2.Run.instance) Reset(RoR2.Run.instance); else if (UnityEngine.Networking.NetworkServer.active && RoR2.Run.instance && server.RunId==0 && RoR2.Run.instance.netId.Value!=0) server.Reset(RoR2.Run.instance.netId.Value); }
    internal static void Reset(RoR2.Run run) {
        server.Reset(run ? run.netId.Value : 0u); replica.Reset(); scope=run; nextSnapshot=0; diagnostics.Clear(); Notify();
    }
    internal static void Tick() {
        if (!UnityEngine.Networking.NetworkServer.active || !RoR2.Run.instance) return;
        // Throttled to one pass per SnapshotInterval of unscaled time, so pausing does not stop
        // resyncs.
        EnsureScope(); if (UnityEngine.Time.unscaledTime<nextSnapshot) return; nextSnapshot=UnityEngine.Time.unscaledTime+SliceTuning.SnapshotInterval;
        // Retry growth commits for recorded successes.
        foreach (var ambiguous in server.PendingSuccesses()) Recover(ambiguous);
        SendSnapshot();
    }
    static void Publish() { Notify(); SendSnapshot(); }
    static void Notify() {
        if (Changed == null) return;
        // Each listener runs in its own try, so one throwing handler does not stop the others; the
        // failure is logged once per method name.
        foreach (Action listener in Changed.GetInvocationList()) try { listener(); } catch (Exception exception) { Diagnose("changed:"+listener.Method.Name, exception.ToString()); }
    }
    static void SendSnapshot() {
        // Single player has no clients to receive the snapshot, so nothing is sent.
        if (!RoR2.Run.instance || !UnityEngine.Networking.NetworkServer.active || RoR2.RoR2Application.isInSinglePlayer) return;
        try {
            GrowthTransport.Send(new GrowthSnapshotData {
                RunId = server.RunId, Revision = server.Revision,
                Pools = server.Pools.ToDictionary(p => p.Key,p => p.Value), Binding = server.Visible
            });
        } catch (Exception exception) { Diagnose("send", "Growth snapshot send failed; next periodic resync will retry. " + exception); }
    }
    internal static void Receive(GrowthSnapshotData value, bool fromServer) {
        // A server never accepts snapshots, and a client only accepts those marked as coming from
        // the server.
        if (UnityEngine.Networking.NetworkServer.active || !fromServer) { Diagnose("source","Rejected unauthorized growth snapshot."); return; }
        if (!RoR2.Run.instance) return; EnsureScope();
        string diagnostic;
        if (replica.Receive(value, RoR2.Run.instance.netId.Value, false, fromServer, out diagnostic)) Notify();
        else if (!diagnostic.StartsWith("Duplicate", StringComparison.Ordinal)) Diagnose("receive", diagnostic);
    }
    internal static void Diagnose(string key, string message) {
        // At most 16 distinct keys are logged per run, each only once, since Reset clears the set.
        if (diagnostics.Count<16 && diagnostics.Add(key)) Plugin.Log?.LogWarning("[ADAP Bridge] " + message);
    }
}

/// <summary>Serialized growth pools and the visible offer binding.</summary>
public sealed class GrowthSnapshotData {
    /// <summary>
    /// Written first; Decode rejects any other version.
    /// </summary>
    public const byte ProtocolVersion = 2;
    public uint RunId; public ulong Revision; public BridgeBinding Binding;
    public Dictionary<uint,AttributePool> Pools = new Dictionary<uint,AttributePool>();
    public byte[] Encode() {
        using var buffer = new System.IO.MemoryStream();
        using (var writer = new System.IO.BinaryWriter(buffer)) {
            // The run id and pool count limits mirror the checks in Decode.
            if (RunId==0 || Pools==null || Pools.Count>1024) throw new System.IO.InvalidDataException("Invalid scope/pools.");
            writer.Write(ProtocolVersion); writer.Write(RunId); writer.Write(Revision);
            writer.Write(Pools.Count);
            // Pools are written in owner order, so the same snapshot always encodes to the same
            // bytes.
            foreach (var pool in Pools.OrderBy(p => p.Key)) {
                if (pool.Key==0 || pool.Value.ADPoints<0 || pool.Value.APPoints<0) throw new System.IO.InvalidDataException("Invalid owner/pool.");
                writer.Write(pool.Key); writer.Write(pool.Value.ADPoints); writer.Write(pool.Value.APPoints);
            }
            // A consumed offer is omitted, so clients stop showing candidates once the choice is
            // taken.
            bool hasOffer = Binding != null && !Binding.Offer.Rolls.Consumed; writer.Write(hasOffer);
            if (hasOffer) {
                var offer = Binding.Offer;
                if (offer.RunId != RunId) throw new System.IO.InvalidDataException("Binding run mismatch.");
                writer.Write(Binding.PickerId); writer.Write(Binding.Display);
                writer.Write(offer.Key.Session.ToByteArray()); writer.Write(offer.Key.Run); writer.Write(offer.Key.Reward);
                writer.Write(offer.Rolls.Owner); writer.Write(offer.Count);
                // Each candidate writes index, pickup, decay and upgrade, then the roll's flag and
                // percent; Decode reads the fields in exactly this order.
                for (int i=0;i<offer.Count;i++) { var c=offer.Candidate(i); var r=offer.Rolls[i]; writer.Write(c.Index); writer.Write(c.Pickup); writer.Write(c.Decay); writer.Write(c.Upgrade); writer.Write(r.IsAD); writer.Write(r.Percent); }
            }
            return buffer.ToArray();
        }
    }
    public static GrowthSnapshotData Decode(byte[] payload) {
        if (payload==null || payload.Length>16384) throw new System.IO.InvalidDataException("Invalid payload size.");
        using var buffer = new System.IO.MemoryStream(payload, false);
        using var reader = new System.IO.BinaryReader(buffer);
        byte protocol=reader.ReadByte(); if (protocol!=ProtocolVersion) throw new System.IO.InvalidDataException("Growth protocol mismatch (expected 2).");
        var data = new GrowthSnapshotData { RunId=reader.ReadUInt32(), Revision=reader.ReadUInt64() };
        if (data.RunId==0) throw new System.IO.InvalidDataException("Invalid run identity.");
        int count=reader.ReadInt32(); if (count<0 || count>1024) throw new System.IO.InvalidDataException("Invalid pool count.");
        // Duplicate or zero owners and negative points reject the whole payload.
        for (int i=0;i<count;i++) { uint owner=reader.ReadUInt32(); int ad=reader.ReadInt32(),ap=reader.ReadInt32(); if (owner==0||ad<0||ap<0||data.Pools.ContainsKey(owner)) throw new System.IO.InvalidDataException("Invalid/duplicate owner."); data.Pools.Add(owner,new AttributePool(ad,ap)); }
        if (ReadFlag(reader)) {
            uint picker=reader.ReadUInt32(); ulong display=reader.ReadUInt64();
            var guidBytes=reader.ReadBytes(16); if (guidBytes.Length!=16) throw new System.IO.EndOfStreamException();
            var key=new RewardKey(new Guid(guidBytes),reader.ReadUInt64(),reader.ReadUInt64());
            // Only one to three candidates are accepted.
            uint selector=reader.ReadUInt32(); int n=reader.ReadInt32(); if (n<1 || n>3) throw new System.IO.InvalidDataException("Invalid candidate count.");
            var values=new CandidateValue[n]; var rolls=new AttributeRoll[n];
            // AttributeRoll's constructor also rejects percents outside 5..50.
            for (int i=0;i<n;i++) { values[i]=new CandidateValue(reader.ReadInt32(),reader.ReadInt32(),reader.ReadSingle(),reader.ReadInt32()); rolls[i]=new AttributeRoll(ReadFlag(reader),reader.ReadInt32()); }
            data.Binding=new BridgeBinding(new BridgeOffer(key,data.RunId,selector,values,rolls),picker,display);
        }
        // Trailing bytes reject the payload, so a mismatch between reader and writer surfaces
        // instead of being ignored.
        if (buffer.Position!=buffer.Length) throw new System.IO.InvalidDataException("Unexpected payload suffix.");
        return data;
    }
    static bool ReadFlag(System.IO.BinaryReader reader) {
        // Only bytes 0 and 1 are valid booleans; BinaryWriter writes a bool as one such byte.
        byte raw=reader.ReadByte(); if (raw>1) throw new System.IO.InvalidDataException("Invalid boolean flag.");
        return raw!=0;
    }
}
}
