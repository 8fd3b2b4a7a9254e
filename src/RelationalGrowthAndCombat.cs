/*
 * Connects the game to an external three-choice reward API and syncs growth snapshots between
 * server and clients. Install first probes the API by reflection. Only if version 1 and every
 * needed event and method are present does it install ChoiceGrowth and subscribe the typed
 * handlers, undoing both if either throws. The handlers check that owner and picker objects are
 * alive and match their recorded network ids before forwarding queue, bind, success, cancel and
 * tooltip calls to ChoiceGrowth. GrowthTransport claims one message id on server and clients: the
 * server sends snapshots and only logs uploads, while clients decode snapshots from their server
 * connection. Damage formulas and skill text follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace ADAPPrototype
{
    /// <summary>Hard TCC capability gate: reflection, no project reference; no API-less fallback.</summary>
    public static class BridgeCompatibility
    {
        /// <summary>
        /// Returns false with a diagnostic instead of throwing; any exception during the probe,
        /// including a missing member, ends in the catch.
        /// </summary>
        public static bool Supports(Assembly assembly, out string diagnostic)
        {
            diagnostic = null;
            try
            {
                // Looks the type up by name, so no compile-time reference is needed; passing false
                // makes a missing type yield null instead of throwing.
                var api = assembly?.GetType("ThreeChoiceChests.ChoiceExtensionApi", false);
                // ApiVersion must be a literal constant field, read from metadata; a non-int value
                // or any value other than 1 fails the gate.
                object v = api?.GetField("ApiVersion", BindingFlags.Public | BindingFlags.Static)?.GetRawConstantValue();
                if (api == null || !(v is int version) || version != 1)
                {
                    diagnostic = "TCC Choice Extension API v1 missing; plugin version 1.3.1 alone is insufficient. ADAP disabled.";
                    return false;
                }
                // Each of the five events and the binding method must exist; a missing one throws
                // into the catch, so its name appears in the diagnostic.
                foreach (var name in new[] { "RewardQueued", "PickerBound", "RewardSucceeded", "RewardCancelled", "CandidateText" })
                    if (api.GetEvent(name) == null) throw new MissingMemberException(api.FullName, name);
                if (api.GetMethod("TryGetServerBinding") == null) throw new MissingMethodException(api.FullName, "TryGetServerBinding");
                return true;
            }
            catch (Exception e) { diagnostic = "TCC API probe failed; ADAP disabled. " + e; return false; }
        }
    }

    internal static class BridgeBootstrap
    {
        /// <summary>
        /// Non-null exactly while installed, holding the teardown to run.
        /// </summary>
        private static Action uninstall;
        internal static bool Install()
        {
            // Repeated calls after a successful install do nothing.
            if (uninstall != null) return true;
            string why = null;
            // Fails when no plugin with this id is loaded or its assembly fails the probe; in the
            // first case why is still null, which selects the "missing" message.
            if (!Chainloader.PluginInfos.TryGetValue("com.local.threechoicechests", out var info) || !BridgeCompatibility.Supports(info.Instance.GetType().Assembly, out why)) { Plugin.Log.LogError("[ADAP Bridge] " + (why ?? "TCC plugin missing.")); return false; }
            StartTyped(); return true;
        }
        /// <summary>
        /// NoInlining keeps the typed install in its own method, apart from the probe in Install.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartTyped()
        {
            // Set before installing, so a throw in either step can run the full teardown through
            // Uninstall before rethrowing.
            uninstall = StopTyped;
            try { ChoiceGrowth.Install(); TccChoiceBridge.Install(); }
            catch { Uninstall(); throw; }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StopTyped() { TccChoiceBridge.Uninstall(); ChoiceGrowth.Uninstall(); }
        /// <summary>
        /// Clears the field before invoking, so repeated or nested calls run the teardown at most
        /// once per install.
        /// </summary>
        internal static void Uninstall() { var f = uninstall; uninstall = null; f?.Invoke(); }
    }

    /// <summary>The one static link to types that exist only when TCC 1.3.1 is loaded.</summary>
    internal static class TccChoiceBridge
    {
        /// <summary>
        /// Set before subscribing, so the catch below can call Uninstall, which returns at once
        /// while this is false.
        /// </summary>
        private static bool installed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Install()
        {
            if (installed) return;
            installed = true;
            try
            {
                ThreeChoiceChests.ChoiceExtensionApi.RewardQueued += Queued;
                ThreeChoiceChests.ChoiceExtensionApi.PickerBound += Bound;
                ThreeChoiceChests.ChoiceExtensionApi.RewardSucceeded += Succeeded;
                ThreeChoiceChests.ChoiceExtensionApi.RewardCancelled += Cancelled;
                ThreeChoiceChests.ChoiceExtensionApi.CandidateText += Describe;
            }
            catch { Uninstall(); throw; }
        }

        internal static void Uninstall()
        {
            if (!installed) return;
            installed = false;
            ThreeChoiceChests.ChoiceExtensionApi.RewardQueued -= Queued;
            ThreeChoiceChests.ChoiceExtensionApi.PickerBound -= Bound;
            ThreeChoiceChests.ChoiceExtensionApi.RewardSucceeded -= Succeeded;
            ThreeChoiceChests.ChoiceExtensionApi.RewardCancelled -= Cancelled;
            ThreeChoiceChests.ChoiceExtensionApi.CandidateText -= Describe;
        }

        /// <summary>
        /// Builds the local key from the three identity numbers of the external id.
        /// </summary>
        private static RewardKey Key(ThreeChoiceChests.ChoiceId id) => new RewardKey(id.SessionId, id.RunNumber, id.RewardNumber);
        /// <summary>
        /// Copies the tuple fields from the pickup; the CandidateValue constructor throws on a
        /// negative index or a non-finite decay.
        /// </summary>
        private static CandidateValue Value(int index, UniquePickup pickup) => new CandidateValue(index, pickup.pickupIndex.value, pickup.decayValue, pickup.upgradeValue);

        private static bool OwnerValid(ThreeChoiceChests.ChoiceSnapshot reward)
        {
            // Unity's bool check fails for a destroyed owner, and the net id comparison rejects an
            // owner object whose id differs from the one recorded in the reward.
            bool good = reward != null && reward.Owner && reward.Owner.netId.Value == reward.OwnerNetId;
            if (!good) ChoiceGrowth.Diagnose("owner", "Rejected TCC reward owner mismatch/destroyed owner.");
            return good;
        }

        private static void Queued(ThreeChoiceChests.ChoiceSnapshot reward)
        {
            if (!OwnerValid(reward)) return;
            // Keeps only available candidates with a valid pickup, in source order with their
            // source indices, so slot numbers can differ from indices.
            var candidates = reward.Candidates.Where(c => c.Available && c.Pickup.isValid).Select(c => Value(c.Index, c.Pickup)).ToArray();
            ChoiceGrowth.Queue(Key(reward.Id), reward.RunNetId, reward.Owner, candidates);
        }

        private static void Bound(ThreeChoiceChests.ChoiceBinding binding)
        {
            // The picker must be alive with its recorded net id, and the reward owner must pass
            // the same check.
            if (binding == null || !binding.Picker || binding.Picker.netId.Value != binding.PickerNetId || !OwnerValid(binding.Reward)) return;
            ChoiceGrowth.Bind(Key(binding.Reward.Id), binding.Reward.RunNetId, binding.Reward.Owner, binding.PickerNetId, binding.DisplayNumber);
        }

        private static void Succeeded(ThreeChoiceChests.ChoiceSuccess success)
        {
            if (success == null || !OwnerValid(success.Reward)) return;
            // Exactly one available candidate may carry the selected index.
            var matches = success.Reward.Candidates.Where(c => c.Index == success.SelectedIndex && c.Available).ToArray();
            // The candidate's pickup and the reported pickup must form the same tuple. For
            // example, the same index and item with a different decay is rejected and logged.
            if (matches.Length != 1 || !Value(success.SelectedIndex, matches[0].Pickup).Equals(Value(success.SelectedIndex, success.SelectedPickup))) { ChoiceGrowth.Diagnose("selection", "Rejected TCC success with unavailable/mismatched candidate."); return; }
            ChoiceGrowth.Succeeded(Key(success.Reward.Id), success.Reward.RunNetId, success.Reward.Owner, success.PickerNetId, Value(success.SelectedIndex, success.SelectedPickup));
        }

        private static void Cancelled(ThreeChoiceChests.ChoiceCancellation cancellation)
        {
            // Forwarded with only key and run; the owner is not checked here.
            if (cancellation != null) ChoiceGrowth.Cancel(Key(cancellation.Reward.Id), cancellation.Reward.RunNetId);
        }

        private static string Describe(ThreeChoiceChests.CandidateTooltipContext context)
        {
            // Returns null unless picker and owner both exist with their recorded net ids and the
            // candidate is available.
            if (context == null || !context.Picker || context.Picker.netId.Value != context.PickerNetId || !context.Candidate.Available || !context.Owner || context.Owner.netId.Value != context.OwnerNetId) return null;
            // The logical key is passed as null when the context has none.
            string text = ChoiceGrowth.CandidateText(context.RunNetId, context.PickerNetId, context.OwnerNetId, context.LogicalId.HasValue ? Key(context.LogicalId.Value) : (RewardKey?)null, Value(context.Candidate.Index, context.Candidate.Pickup));
            // The same text, possibly null, is also given to the picker's UI for this candidate
            // index.
            ChoiceAttributeUI.SetCandidate(context.Picker, context.Candidate.Index, text);
            return text;
        }
    }

    /// <summary>A distinct NetworkWriter message; the vanilla game loop has no free custom byte channel.</summary>
    internal static class GrowthTransport
    {
        /// <summary>
        /// Fixed id shared by server and clients; a foreign handler already on it is treated as a
        /// collision and left in place.
        /// </summary>
        internal const short MessageId = 18741;
        private static bool installed;
        /// <summary>
        /// Records the handler registered on each client, so teardown removes only handlers that
        /// still belong to this class.
        /// </summary>
        private static readonly Dictionary<NetworkClient, NetworkMessageDelegate> clients = new Dictionary<NetworkClient, NetworkMessageDelegate>();
        /// <summary>
        /// WriteBytesFull writes a length prefix before the bytes, which the client reads back with
        /// ReadBytesAndSize.
        /// </summary>
        private sealed class SnapshotMessage : MessageBase { internal byte[] Payload; public override void Serialize(NetworkWriter writer) => writer.WriteBytesFull(Payload); }
        /// <summary>
        /// Server handler that only logs; holding the id on the server means client uploads are
        /// never decoded or applied.
        /// </summary>
        private static readonly NetworkMessageDelegate rejectUpload = _ => ChoiceGrowth.Diagnose("upload", "Rejected client-uploaded growth snapshot; no deserialize, mutation or forwarding.");

        internal static void Install()
        {
            if (installed) return;
            installed = true;
            // The global hooks cover servers and clients started later; the two calls below cover
            // ones already running.
            NetworkManagerSystem.onStartServerGlobal += RegisterServer;
            NetworkManagerSystem.onStartClientGlobal += RegisterClient;
            NetworkManagerSystem.onStopClientGlobal += ClearClients;
            if (NetworkServer.active) RegisterServer();
            foreach (var client in NetworkClient.allClients) RegisterClient(client);
        }

        private static void RegisterServer()
        {
            // Re-registering our own handler is allowed, but any other handler keeps the id, and
            // Send then stays disabled because it requires rejectUpload.
            if (NetworkServer.handlers.TryGetValue(MessageId, out var existing) && existing != rejectUpload)
            {
                ChoiceGrowth.Diagnose("channel", "Growth message ID collision (18741); server sync disabled, existing handler preserved.");
                return;
            }
            NetworkServer.RegisterHandler(MessageId, rejectUpload);
        }

        private static void RegisterClient(NetworkClient client)
        {
            // Skips a client that already holds our handler, so repeated start events do not
            // register twice.
            if (client == null || (clients.TryGetValue(client, out var own) && client.handlers.TryGetValue(MessageId, out var cur) && cur == own)) return;
            if (client.handlers.ContainsKey(MessageId))
            {
                ChoiceGrowth.Diagnose("channel", "Growth message ID collision (18741); client sync disabled, existing handler preserved.");
                return;
            }
            NetworkMessageDelegate handler = message =>
            {
                // On a host the server side is active, so the client copy ignores the message.
                if (NetworkServer.active) return;
                // Only messages on this client's own server connection are accepted.
                if (message.conn == null || message.conn != client.connection) { ChoiceGrowth.Diagnose("source", "Rejected growth message outside the client's server connection."); return; }
                // Malformed bytes throw during decode and are logged without calling Receive.
                try { ChoiceGrowth.Receive(GrowthSnapshotData.Decode(message.reader.ReadBytesAndSize()), true); }
                catch (Exception e) { ChoiceGrowth.Diagnose("decode", "Rejected malformed growth snapshot. " + e); }
            };
            // Overwrites any stale entry for this client.
            clients[client] = handler;
            client.RegisterHandler(MessageId, handler);
        }

        internal static void Send(GrowthSnapshotData data)
        {
            // Sends only from an active server that still holds the id with rejectUpload.
            if (!NetworkServer.active || !NetworkServer.handlers.TryGetValue(MessageId, out var handler) || handler != rejectUpload) return;
            if (!NetworkServer.SendToAll(MessageId, new SnapshotMessage { Payload = data.Encode() }))
                ChoiceGrowth.Diagnose("delivery", "Growth snapshot transport returned false; periodic resync retained.");
        }

        internal static void Uninstall()
        {
            if (!installed) return; installed = false;
            NetworkManagerSystem.onStartServerGlobal -= RegisterServer;
            NetworkManagerSystem.onStartClientGlobal -= RegisterClient;
            NetworkManagerSystem.onStopClientGlobal -= ClearClients;
            // The server id is released only if it still has our handler.
            if (NetworkServer.handlers.TryGetValue(MessageId, out var cur) && cur == rejectUpload) NetworkServer.UnregisterHandler(MessageId);
            ClearClients();
        }
        private static void ClearClients()
        {
            // Unregisters only handlers that are still ours, then forgets every client, including
            // ones whose handler was replaced.
            foreach (var pair in clients) if (pair.Key.handlers.TryGetValue(MessageId, out var cur) && cur == pair.Value) pair.Key.UnregisterHandler(MessageId);
            clients.Clear();
        }
    }

    /// <summary>Pure damage conversions; no networking state.</summary>
    public static class CombatModel
    {
        /// <summary>
        /// Fixed coefficient sets for the two alternate skills.
        /// </summary>
        public static readonly SkillCoefficients PhaseBlast = new SkillCoefficients(1f, .5f, .5f);
        public static readonly SkillCoefficients Grenade = new SkillCoefficients(3f, 2f, 2f);

        /// <summary>
        /// Average of AD and AP; for example, AD 10 and AP 30 give 20.
        /// </summary>
        public static float Neutral(DamageValues values) => (values.AD + values.AP) * .5f;
        /// <summary>
        /// Scales the neutral value; with the numbers above and nativeScale 1.5 the result is 30.
        /// </summary>
        public static float Independent(DamageValues values, float nativeScale) => Neutral(values) * nativeScale;
        /// <summary>
        /// True only when all six conditions hold.
        /// </summary>
        public static bool Eligible(bool active, bool server, bool player, bool commando, bool playerTeam, bool owner) => active && server && player && commando && playerTeam && owner;
        /// <summary>
        /// An explicit total always gives false; otherwise only indices 0, 1, 6, 7, 8 and 11 count
        /// as independent.
        /// </summary>
        public static bool IndependentDot(int index, bool explicitTotal) => !explicitTotal && (index == 0 || index == 1 || index == 6 || index == 7 || index == 8 || index == 11);
    }

    /// <summary>Static descriptions and read-only numeric display for alternate Commando skills.</summary>
    internal static class AlternateSkillText
    {
        /// <summary>
        /// blast selects the pellet text and otherwise the grenade text; zh selects the Chinese
        /// strings over English.
        /// </summary>
        public static string Description(bool blast, bool zh)
        {
            if (!blast) return zh ? "投掷破片手雷，爆炸中心造成" + AttributeText.Base(3f) + " + " + AD("200% AD") + " + " + AP("200% AP") + "伤害。"
                : "Throw a frag grenade. The explosion center deals " + AttributeText.Base(3f) + " + " + AD("200% AD") + " + " + AP("200% AP") + " damage.";
            return zh ? "连续发射两轮霰弹，每轮4发；每弹造成" + AttributeText.Base(1f) + " + " + AD("50% AD") + " + " + AP("50% AP") + "伤害。"
                : "Fire two bursts of 4 pellets. Each pellet deals " + AttributeText.Base(1f) + " + " + AD("50% AD") + " + " + AP("50% AP") + " damage.";
        }

        public static string Append(string text, bool blast, bool zh, float damage)
        {
            // For blast, the total multiplies by 8, two bursts of 4 pellets, so 12.5 per pellet
            // shows 100; the grenade line shows only the center value.
            return text + "\n" + (zh ? (blast ? "当前每弹：" : "当前爆炸中心：") + AttributeText.Number(damage) + (blast ? "　8弹合计：" + AttributeText.Number(damage * 8f) : "")
                : (blast ? "Current per pellet: " : "Current center: ") + AttributeText.Number(damage) + (blast ? "　8 pellets: " + AttributeText.Number(damage * 8f) : ""));
        }
        /// <summary>
        /// Wraps the labels in fixed colors, one for AD and one for AP.
        /// </summary>
        private static string AD(string text) => AttributeText.Color(text, "#F2A65A");
        private static string AP(string text) => AttributeText.Color(text, "#66B5F5");
    }
}
