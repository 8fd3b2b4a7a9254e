/*
 * Tests the AD/AP growth bridge from two sides. ChoiceTests drive a Host through the chest API:
 * queue a reward, open it on a picker to get each candidate's roll text and label, advance frames,
 * then pick, cancel or spoil the reward and check the owner's pool and the log. BridgeStateTests
 * call BridgeState and its value types directly, checking the transitions, the terminal cancel,
 * the roll weights, argument checks and checked pool addition.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.UI;
using ThreeChoiceChests;
using UnityEngine;
using Xunit;

namespace ADAPPrototype.Tests
{
    public class ChoiceTests
    {
        /// <summary>
        /// Accepts only a whole colour-tagged "+N% AD" or "+N% AP" whose hex agrees with the
        /// attribute (F2A65A with AD, 66B5F5 with AP). For example "&lt;color=#66B5F5&gt;+12%
        /// AP&lt;/color&gt;" gives (false, 12), and the same text tagged F2A65A fails.
        /// </summary>
        static (bool ad, int percent) Roll(string text)
        {
            Match m = Regex.Match(text, @"^<color=#(F2A65A|66B5F5)>\+(\d+)% (AD|AP)</color>$");
            Assert.True(m.Success, text);
            Assert.Equal(m.Groups[1].Value == "F2A65A", m.Groups[3].Value == "AD");
            return (m.Groups[3].Value == "AD", int.Parse(m.Groups[2].Value));
        }
        /// <summary>
        /// Single runs over all labels, inactive ones included, whose grandparent is the button,
        /// and throws on none or several. So each call also checks that there is one label per
        /// button.
        /// </summary>
        static HGTextMeshProUGUI Strip(MPButton button) =>
            UnityEngine.Object.FindObjectsOfType<HGTextMeshProUGUI>(true).Single(l => l.transform.parent.parent == button.transform);

        [Fact]
        public void PickingACandidateCommitsExactlyItsFrozenRoll()
        {
            using var host = new Host();
            CharacterMaster owner = host.Commando.master;
            ChoiceSnapshot reward = ChoiceExtensionApi.QueueReward(owner, Host.Pickups(3));
            PickupPickerController picker = Host.Picker();
            string[] texts = ChoiceExtensionApi.Open(reward, picker);
            var rolls = texts.Select(Roll).ToArray();
            // Reopening must return the same texts while the log keeps a single roll line, so
            // rolls are fixed on the first open, not redrawn.
            Assert.Equal(texts, ChoiceExtensionApi.Open(reward, picker));
            Assert.Single(Regex.Matches(host.Log, @"\[Choice Roll\]"));

            MPButton[] buttons = picker.panel.buttons.ToArray();
            for (int i = 0; i < 3; i++) { Assert.Equal(texts[i], Strip(buttons[i]).text); Assert.True(Strip(buttons[i]).enabled); }
            // The label is still enabled after two frames and disabled after the third; any change
            // to how long it lasts breaks this exact count.
            StandInLoop.Frame(); StandInLoop.Frame();
            Assert.True(Strip(buttons[0]).enabled);
            StandInLoop.Frame();
            Assert.False(Strip(buttons[0]).enabled);

            // With no picker given, the chest API reports the one Open bound. The pool must hold
            // candidate 1's roll on its own attribute only: a roll of (true, 8) gives AD 8 and AP
            // 0.
            ChoiceExtensionApi.Pick(reward, 1);
            AttributePool pool = ChoiceGrowth.GetPool(owner);
            Assert.Equal(rolls[1].ad ? rolls[1].percent : 0, pool.ADPoints);
            Assert.Equal(rolls[1].ad ? 0 : rolls[1].percent, pool.APPoints);
            Assert.Matches(@"\[Choice Growth\] choice=\S+ committed once; pools=\d+:AD=" + pool.ADPoints + "%/AP=" + pool.APPoints + "%", host.Log);
            Assert.Contains($"totalAD={pool.ADPoints}% totalAP={pool.APPoints}%", host.Log.Substring(host.Log.IndexOf("[Choice Growth]")));
        }
    
        /// <summary>Opens a three-candidate reward, lets the change spoil it, then picks candidate 1.</summary>
        static void Refused(Func<ChoiceSnapshot, PickupPickerController> spoil, string warning, bool pickTwice = false)
        {
            // spoil runs between Open and Pick and returns the picker that Pick reports; null
            // means the bound one. With pickTwice the first pick is valid, so only the repeat on
            // the original picker must change nothing. Otherwise the spoiled pick must leave both
            // pools at zero, and in both cases the warning appears once.
            using var host = new Host();
            ChoiceSnapshot reward = ChoiceExtensionApi.QueueReward(host.Commando.master, Host.Pickups(3));
            PickupPickerController picker = Host.Picker();
            ChoiceExtensionApi.Open(reward, picker);
            ChoiceExtensionApi.Pick(reward, 1, spoil(reward));
            AttributePool after = ChoiceGrowth.GetPool(host.Commando.master);
            if (pickTwice) ChoiceExtensionApi.Pick(reward, 1, picker);
            else Assert.Equal(0, after.ADPoints + after.APPoints);
            AttributePool pool = ChoiceGrowth.GetPool(host.Commando.master);
            Assert.Equal((after.ADPoints, after.APPoints), (pool.ADPoints, pool.APPoints));
            Assert.Single(Regex.Matches(host.Log, Regex.Escape("[ADAP Bridge] " + warning)));
        }

        [Fact]
        public void RefusedEventsChangeNothingAndWarnOnce()
        {
            // Each case gets its own Host. The cases are a repeated pick, a pick from a picker the
            // reward was never opened on, candidate 1 made unavailable, and the owner or run id
            // shifted by one after queuing.
            Refused(r => null, "Rejected duplicate/invalid success", pickTwice: true);
            Refused(r => Host.Picker(), "Rejected duplicate/invalid success");
            Refused(r => { r.Candidates[1].Available = false; return null; }, "Rejected TCC success with unavailable/mismatched candidate.");
            Refused(r => { r.OwnerNetId++; return null; }, "Rejected TCC reward owner mismatch/destroyed owner.");
            Refused(r => { r.RunNetId++; return null; }, "Rejected TCC callback outside current server run/owner.");
        }

        [Fact]
        public void CancellingGivesNoGrowthAndANewRunResetsThePools()
        {
            using var host = new Host();
            CharacterMaster owner = host.Commando.master;
            ChoiceSnapshot cancelled = ChoiceExtensionApi.QueueReward(owner, Host.Pickups(2));
            PickupPickerController picker = Host.Picker();
            ChoiceExtensionApi.Open(cancelled, picker);
            ChoiceExtensionApi.Close(cancelled);
            // The chest API keeps the last non-null handler text, so all nulls mean no handler
            // describes a cancelled reward. The pick that follows must add nothing.
            Assert.All(ChoiceExtensionApi.Open(cancelled, picker), Assert.Null);
            ChoiceExtensionApi.Pick(cancelled, 0);
            Assert.Equal(0, ChoiceGrowth.GetPool(owner).ADPoints + ChoiceGrowth.GetPool(owner).APPoints);

            // A normal pick makes the pools nonzero first, so the zero after destroying the run
            // and starting another shows a reset.
            host.PickOne();
            Assert.NotEqual(0, ChoiceGrowth.GetPool(owner).ADPoints + ChoiceGrowth.GetPool(owner).APPoints);
            UnityEngine.Object.Destroy(Run.instance.gameObject);
            StandInGame.StartRun();
            Assert.Equal(0, ChoiceGrowth.GetPool(owner).ADPoints + ChoiceGrowth.GetPool(owner).APPoints);
        }
    }

    public class BridgeStateTests
    {
        static readonly Guid session = Guid.NewGuid();
        static RewardKey Key(ulong reward) => new RewardKey(session, 1, reward);
        static CandidateValue[] Values(int count) => Enumerable.Range(0, count).Select(i => new CandidateValue(i, 10 + i, 0f, 0)).ToArray();
        /// <summary>
        /// rolled is static and never reset, so across the whole class each Next gives an AD roll
        /// one percent above the last, starting at 5. Tests therefore read percents back from the
        /// offer.
        /// </summary>
        static int rolled;
        static AttributeRoll Next() => new AttributeRoll(true, 5 + rolled++);

        [Fact]
        public void TransitionsQueueBindSucceedCommit()
        {
            var state = new BridgeState(); state.Reset(7);
            // Requeuing a key with equal values returns the same offer. Other values for that key,
            // or another key with 8 where Reset took 7, throw.
            BridgeOffer offer = state.Queue(Key(1), 7, 3, Values(3), Next);
            Assert.Same(offer, state.Queue(Key(1), 7, 3, Values(3), Next));
            Assert.Throws<InvalidOperationException>(() => state.Queue(Key(1), 7, 3, Values(2), Next));
            Assert.Throws<InvalidOperationException>(() => state.Queue(Key(2), 8, 3, Values(1), Next));
            Assert.False(state.RecordSuccess(Key(1), 7, 3, 9, Values(3)[1]));
            // Binding is accepted once. The same bind again, or 3 after 4 as the last argument, is
            // refused, and Revision reads 1 after one queue and one bind.
            Assert.True(state.Bind(Key(1), 7, 3, 9, 4));
            Assert.False(state.Bind(Key(1), 7, 3, 9, 4));
            Assert.False(state.Bind(Key(1), 7, 3, 9, 3));
            Assert.Equal(1ul, state.Revision);
            // A success must match the bound 9 and the queued candidate. 8 or a value of 99 is
            // refused, the match is accepted and accepted again on repeat, and another candidate
            // afterwards is refused.
            Assert.False(state.RecordSuccess(Key(1), 7, 3, 8, Values(3)[1]));
            Assert.False(state.RecordSuccess(Key(1), 7, 3, 9, new CandidateValue(1, 99, 0f, 0)));
            Assert.True(state.RecordSuccess(Key(1), 7, 3, 9, Values(3)[1]));
            Assert.True(state.RecordSuccess(Key(1), 7, 3, 9, Values(3)[1]));
            Assert.False(state.RecordSuccess(Key(1), 7, 3, 9, Values(3)[2]));
            Assert.False(state.Cancel(Key(1)));
            Assert.Equal(new[] { Key(1) }, state.PendingSuccesses());
            Assert.True(state.TryCommit(Key(1)));
            Assert.False(state.TryCommit(Key(1)));
            // Next gives only AD rolls, so the AD points equal candidate 1's percent. Once
            // committed, the key is neither visible nor queueable.
            Assert.Equal(offer.Rolls[1].Percent, state.Get(3).ADPoints);
            Assert.Null(state.Visible);
            Assert.Null(state.Queue(Key(1), 7, 3, Values(3), Next));
        }

        [Fact]
        public void CancelIsTerminal()
        {
            var state = new BridgeState(); state.Reset(7);
            state.Queue(Key(1), 7, 3, Values(2), Next);
            Assert.True(state.Bind(Key(1), 7, 3, 9, 1));
            Assert.True(state.Cancel(Key(1)));
            // After a cancel, further cancels, successes and binds are refused, queuing gives
            // null, and the pool stays at zero.
            Assert.False(state.Cancel(Key(1)));
            Assert.False(state.RecordSuccess(Key(1), 7, 3, 9, Values(2)[0]));
            Assert.False(state.Bind(Key(1), 7, 3, 9, 2));
            Assert.Null(state.Queue(Key(1), 7, 3, Values(2), Next));
            Assert.Equal(0, state.Get(3).ADPoints);
        }

        [Fact]
        public void RollWeightsCoverTheTicketRange()
        {
            // Tickets run from 0 to WeightTotal - 1. All weights are positive and sum to
            // WeightTotal, ticket 0 gives RollMin, the last ticket gives RollMax, and -1 or
            // WeightTotal throws.
            Assert.Equal(SliceTuning.WeightTotal, RollDistribution.Weights.Sum());
            Assert.All(RollDistribution.Weights, w => Assert.True(w > 0));
            Assert.Equal(SliceTuning.RollMin, RollDistribution.FromTicket(0));
            Assert.Equal(SliceTuning.RollMax, RollDistribution.FromTicket(SliceTuning.WeightTotal - 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => RollDistribution.FromTicket(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => RollDistribution.FromTicket(SliceTuning.WeightTotal));
        }

        [Fact]
        public void IdentitiesRefuseInvalidValues()
        {
            var rolls = new[] { new AttributeRoll(true, 5), new AttributeRoll(false, 6) };
            // Refused values: zero for either number after the key, a roll count unlike the
            // candidate count, duplicate candidate indexes, a negative index, a non-finite float,
            // and zero run or reward numbers.
            Assert.Throws<ArgumentException>(() => new BridgeOffer(Key(1), 0, 3, Values(2), rolls));
            Assert.Throws<ArgumentException>(() => new BridgeOffer(Key(1), 7, 0, Values(2), rolls));
            Assert.Throws<ArgumentException>(() => new BridgeOffer(Key(1), 7, 3, Values(3), rolls));
            Assert.Throws<ArgumentException>(() => new BridgeOffer(Key(1), 7, 3, new[] { Values(1)[0], Values(1)[0] }, rolls));
            Assert.Throws<ArgumentException>(() => new CandidateValue(-1, 1, 0f, 0));
            Assert.Throws<ArgumentException>(() => new CandidateValue(0, 1, float.NaN, 0));
            Assert.Throws<ArgumentException>(() => new CandidateValue(0, 1, float.PositiveInfinity, 0));
            Assert.Throws<ArgumentException>(() => new RewardKey(Guid.Empty, 1, 1));
            Assert.Throws<ArgumentException>(() => new RewardKey(session, 0, 1));
            Assert.Throws<ArgumentException>(() => new RewardKey(session, 1, 0));
        }

        [Fact]
        public void PoolAdditionIsChecked()
        {
            // Add throws OverflowException rather than wrapping past int.MaxValue, for AD and AP
            // alike.
            Assert.Throws<OverflowException>(() => new AttributePool(int.MaxValue, 0).Add(new AttributeRoll(true, 5)));
            Assert.Throws<OverflowException>(() => new AttributePool(0, int.MaxValue).Add(new AttributeRoll(false, 5)));
        }
    }
}
