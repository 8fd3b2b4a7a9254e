/*
 * Checks how growth pools and candidate texts reach clients. The server sends GrowthSnapshotData
 * under message Id, and clients apply it only from their server connection and for a newer
 * revision of the same run. Growth resets when the network stops. Tests flip NetworkServer.active
 * off to act as the client before DeliverPending. SnapshotTests cover the byte layout, Decode's
 * refusals and BridgeReplica's checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.Networking;
using ThreeChoiceChests;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace ADAPPrototype.Tests
{
    public class SyncTests
    {
        const short Id = 18741;
        /// <summary>
        /// Raising onStartClientGlobal lets the plugin register its handler on the new client.
        /// </summary>
        static NetworkClient StartClient() { var client = new NetworkClient(); NetworkManagerSystem.onStartClientGlobal(client); return client; }
        /// <summary>
        /// Each pending message holds a size-prefixed payload; decoding these shows what the server
        /// queued.
        /// </summary>
        static GrowthSnapshotData[] Sent(NetworkClient client) => client.pending.Select(m => GrowthSnapshotData.Decode(new NetworkReader(m.Value).ReadBytesAndSize())).ToArray();
        static int Points(CharacterMaster owner) { AttributePool p = ChoiceGrowth.GetPool(owner); return p.ADPoints + p.APPoints; }
        /// <summary>
        /// WriteBytesFull writes the payload in the same size-prefixed form that Sent reads back.
        /// </summary>
        static void Enqueue(NetworkClient client, byte[] payload) { var w = new NetworkWriter(); w.WriteBytesFull(payload); client.pending.Enqueue(new KeyValuePair<short, byte[]>(Id, w.ToArray())); }

        [Fact]
        public void ClientsSeeTheServersPoolsAndCandidateTexts()
        {
            using var host = new Host();
            NetworkClient client = StartClient();
            CharacterMaster owner = host.Commando.master;
            ChoiceSnapshot reward = ChoiceExtensionApi.QueueReward(owner, Host.Pickups(3));
            PickupPickerController picker = Host.Picker();
            string[] texts = ChoiceExtensionApi.Open(reward, picker);
            // With the server flag off, the delivered snapshot must give the client the same texts
            // the server showed.
            NetworkServer.active = false;
            client.DeliverPending();
            Assert.Equal(texts, ChoiceExtensionApi.Open(reward, picker));

            NetworkServer.active = true;
            ChoiceExtensionApi.Pick(reward, 2);
            AttributePool server = ChoiceGrowth.GetPool(owner);
            // Only one snapshot is queued after the pick, at revision 2; DeliverPending emptied
            // the queue of what came before.
            Assert.Equal(new ulong[] { 2 }, Sent(client).Select(s => s.Revision));
            NetworkServer.active = false;
            // Before delivery the client side still shows no points.
            Assert.Equal(0, Points(owner));
            client.DeliverPending();
            Assert.Equal((server.ADPoints, server.APPoints), (ChoiceGrowth.GetPool(owner).ADPoints, ChoiceGrowth.GetPool(owner).APPoints));
            Assert.NotEqual(0, Points(owner));
        }

        [Fact]
        public void TheServerResendsEveryTwoSecondsAndNotInSinglePlayer()
        {
            using var host = new Host();
            NetworkClient client = StartClient();
            // Two one-second frames queue one snapshot, and one more frame queues the second.
            StandInLoop.Frame(1f); StandInLoop.Frame(1f);
            Assert.Single(client.pending);
            StandInLoop.Frame();
            Assert.Equal(2, client.pending.Count);
            // In single player, neither more frames nor a pick add anything.
            RoR2Application.isInSinglePlayer = true;
            StandInLoop.Frame(2f); StandInLoop.Frame(2f);
            host.PickOne();
            Assert.Equal(2, client.pending.Count);
        }

        /// <summary>A client that took one real snapshot then gets the message the change makes; its pool stays as it was.</summary>
        static void Refused(Action<NetworkClient, byte[]> deliver, string warning)
        {
            using var host = new Host();
            NetworkClient client = StartClient();
            host.PickOne();
            // The payload is read before DeliverPending empties the queue; each case then changes
            // the payload or how it arrives.
            byte[] payload = new NetworkReader(client.pending.Last().Value).ReadBytesAndSize();
            NetworkServer.active = false;
            client.DeliverPending();
            int before = Points(host.Commando.master);
            deliver(client, payload);
            Assert.Equal(before, Points(host.Commando.master));
            // A null warning means the refusal must be silent; otherwise that warning must appear
            // exactly once.
            if (warning == null) Assert.DoesNotMatch(@"\[ADAP Bridge\]", host.Log);
            else Assert.Single(Regex.Matches(host.Log, Regex.Escape("[ADAP Bridge] " + warning)));
        }

        [Fact]
        public void RefusedSnapshotsChangeNothing()
        {
            // Replaying the accepted payload changes nothing and logs nothing.
            Refused((c, p) => { Enqueue(c, p); c.DeliverPending(); }, null);
            // The message is delivered to the server's handler as if it came from the client's
            // connection.
            Refused((c, p) => { NetworkServer.active = true; NetworkServer.Deliver(c.connection, Id, p); NetworkServer.active = false; }, "Rejected client-uploaded growth snapshot");
            Refused((c, p) => { Enqueue(c, p); c.DeliverPending(new NetworkConnection()); }, "Rejected growth message outside the client's server connection.");
            // Bytes 1 and 5 are the first bytes of the run id and the revision, so both values
            // change.
            Refused((c, p) => { p[1]++; p[5]++; Enqueue(c, p); c.DeliverPending(); }, "Growth snapshot run mismatch.");
            // Dropping the last byte makes the reader run off the end.
            Refused((c, p) => { Enqueue(c, p.Take(p.Length - 1).ToArray()); c.DeliverPending(); }, "Rejected malformed growth snapshot. System.IO.EndOfStreamException");
            Refused((c, p) => { p[0] = 3; p[5]++; Enqueue(c, p); c.DeliverPending(); }, "Rejected malformed growth snapshot. System.IO.InvalidDataException: Growth protocol mismatch");
        }

        [Fact]
        public void StoppingTheNetworkResetsGrowth()
        {
            using var host = new Host();
            NetworkClient client = StartClient();
            host.PickOne();
            Assert.NotEqual(0, Points(host.Commando.master));
            // Stopping the server clears the pools, a snapshot delivered afterwards restores them,
            // and stopping the client clears them again.
            NetworkManagerSystem.onStopServerGlobal();
            Assert.Equal(0, Points(host.Commando.master));
            NetworkServer.active = false;
            client.DeliverPending();
            Assert.NotEqual(0, Points(host.Commando.master));
            NetworkManagerSystem.onStopClientGlobal();
            Assert.Equal(0, Points(host.Commando.master));
        }

        [Fact]
        public void AHeldMessageIdIsLeftInPlaceAndSyncStaysOff()
        {
            using var host = new Host();
            NetworkMessageDelegate foreign = _ => { };
            // A handler registered for Id before the plugin sees the client stays in place; the
            // plugin logs the collision and turns client sync off.
            var held = new NetworkClient(); held.RegisterHandler(Id, foreign);
            NetworkManagerSystem.onStartClientGlobal(held);
            NetworkClient free = StartClient();
            Assert.Same(foreign, held.handlers[Id]);
            Assert.Contains("message ID collision (18741); client sync disabled", host.Log);
            // With the server handler also held, the pick sends nothing to the free client, even
            // though its own handler is registered.
            NetworkServer.handlers[Id] = foreign;
            NetworkManagerSystem.onStartServerGlobal();
            host.PickOne();
            Assert.Empty(free.pending);
            Assert.True(free.handlers.ContainsKey(Id));
            // Destroying the plugin removes only its own handler and leaves the held ones.
            UnityEngine.Object.Destroy(host.Adap.gameObject);
            Assert.Same(foreign, held.handlers[Id]);
            Assert.Same(foreign, NetworkServer.handlers[Id]);
            Assert.False(free.handlers.ContainsKey(Id));
        }
    }

    public class SnapshotTests
    {
        /// <summary>
        /// A random key made once when the class is loaded, shared by Data and the assertions.
        /// </summary>
        static readonly RewardKey key = new RewardKey(Guid.NewGuid(), 1, 4);
        /// <summary>Two pools and a bound offer of one candidate; the layout offsets below follow from it.</summary>
        static GrowthSnapshotData Data() => new GrowthSnapshotData
        {
            RunId = 9, Revision = 5, Pools = { [3] = new AttributePool(20, 0), [6] = new AttributePool(0, 35) },
            Binding = new BridgeBinding(new BridgeOffer(key, 9, 3, new[] { new CandidateValue(0, 12, .5f, 1) }, new[] { new AttributeRoll(false, 17) }), 8, 2)
        };
        static byte[] With(Action<List<byte>> change) { var bytes = Data().Encode().ToList(); change(bytes); return bytes.ToArray(); }
        /// <summary>
        /// Writes the int's BitConverter bytes over the four bytes starting at the offset.
        /// </summary>
        static void Put(List<byte> bytes, int at, int value) { byte[] v = BitConverter.GetBytes(value); for (int i = 0; i < 4; i++) bytes[at + i] = v[i]; }

        [Fact]
        public void RoundTripsPoolsAndBinding()
        {
            GrowthSnapshotData back = GrowthSnapshotData.Decode(Data().Encode());
            Assert.Equal((9u, 5ul), (back.RunId, back.Revision));
            Assert.Equal(new[] { (3u, 20, 0), (6u, 0, 35) }, back.Pools.Select(p => (p.Key, p.Value.ADPoints, p.Value.APPoints)));
            Assert.Equal((8u, 2ul, 3u), (back.Binding.PickerId, back.Binding.Display, back.Binding.Offer.Rolls.Owner));
            Assert.Equal(key, back.Binding.Offer.Key);
            Assert.Equal(new CandidateValue(0, 12, .5f, 1), back.Binding.Offer.Candidate(0));
            Assert.Equal("+17% AP", back.Binding.Offer.Rolls[0].ToString());
        }

        [Fact]
        public void DecodeRefusesMalformedPayloads()
        {
            // Offsets follow Data's layout. Byte 0 is the protocol, 1 the run id, 5 the revision
            // and 13 the pool count. Pools take 12 bytes each from 17, so the second owner sits at
            // 29 and the byte after the pools at 41. Byte 90 holds the candidate count, and
            // putting 3 at 29 repeats the first owner.
            var size = "Invalid payload size."; var count = "Invalid pool count."; var candidates = "Invalid candidate count.";
            // Null and a payload of 16385 bytes both fail the size check.
            foreach (var (bad, why) in new[] {
                (null, size), (new byte[16385], size),
                (With(b => b[0] = 1), "Growth protocol mismatch (expected 2)."),
                (With(b => Put(b, 1, 0)), "Invalid run identity."),
                (With(b => Put(b, 13, 1025)), count), (With(b => Put(b, 13, -1)), count),
                (With(b => Put(b, 29, 3)), "Invalid/duplicate owner."),
                (With(b => b[41] = 2), "Invalid boolean flag."),
                (With(b => Put(b, 90, 4)), candidates), (With(b => Put(b, 90, 0)), candidates),
                (With(b => b.Add(0)), "Unexpected payload suffix.") })
                Assert.Equal(why, Assert.Throws<System.IO.InvalidDataException>(() => GrowthSnapshotData.Decode(bad)).Message);
        }

        [Fact]
        public void ReplicaRefusesForeignStaleAndOtherRunSnapshots()
        {
            var replica = new BridgeReplica();
            // The third flag must be false and the fourth true, or the source is unauthorized.
            Assert.False(replica.Receive(Data(), 9, true, true, out string why)); Assert.Equal("Unauthorized growth snapshot source.", why);
            Assert.False(replica.Receive(Data(), 9, false, false, out why)); Assert.Equal("Unauthorized growth snapshot source.", why);
            // Data's run is 9, so runs 0 and 10 are refused.
            Assert.False(replica.Receive(Data(), 0, false, true, out why)); Assert.Equal("Growth snapshot run mismatch.", why);
            Assert.False(replica.Receive(Data(), 10, false, true, out why)); Assert.Equal("Growth snapshot run mismatch.", why);
            Assert.True(replica.Receive(Data(), 9, false, true, out why));
            // The same revision a second time is refused as stale.
            Assert.False(replica.Receive(Data(), 9, false, true, out why)); Assert.Equal("Duplicate or stale growth revision.", why);
            Assert.Equal(35, replica.Get(6).APPoints);
            // Text returns the roll only for the binding's picker id 8; picker 7 gets null.
            Assert.Equal("<color=#66B5F5>+17% AP</color>", replica.Text(9, 8, 3, key, new CandidateValue(0, 12, .5f, 1)));
            Assert.Null(replica.Text(9, 7, 3, key, new CandidateValue(0, 12, .5f, 1)));
        }
    }
}
