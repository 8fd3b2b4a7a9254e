// Stand-in for the companion chest plug-in (com.local.threechoicechests) and its Choice Extension API v1.
// It does the chest plug-in's part plainly: rewards of one to three candidates, opened on a picker, picked
// or closed. It grants no real item. The host (example, tests) drives it.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;

namespace ThreeChoiceChests
{
    /// <summary>
    /// A disabled behaviour gets Awake here only once it is enabled. Unity sends Awake as soon as
    /// the GameObject is active, even to a disabled component.
    /// </summary>
    [BepInPlugin("com.local.threechoicechests", "Three Choice Chests", "1.3.1")]
    public sealed class ThreeChoiceChestsPlugin : BaseUnityPlugin { }

    public struct ChoiceId
    {
        public Guid SessionId; public ulong RunNumber, RewardNumber;
    }

    public sealed class ChoiceCandidate
    {
        public int Index; public bool Available; public UniquePickup Pickup;
    }

    public sealed class ChoiceSnapshot
    {
        public ChoiceId Id; public CharacterMaster Owner; public uint OwnerNetId, RunNetId;
        public ChoiceCandidate[] Candidates;
    }

    public sealed class ChoiceBinding
    {
        public ChoiceSnapshot Reward; public PickupPickerController Picker; public uint PickerNetId; public ulong DisplayNumber;
    }

    public sealed class ChoiceSuccess
    {
        public ChoiceSnapshot Reward; public int SelectedIndex; public UniquePickup SelectedPickup; public uint PickerNetId;
    }

    public sealed class ChoiceCancellation { public ChoiceSnapshot Reward; }

    public sealed class CandidateTooltipContext
    {
        public PickupPickerController Picker; public uint PickerNetId; public CharacterMaster Owner; public uint OwnerNetId, RunNetId;
        public ChoiceId? LogicalId; public ChoiceCandidate Candidate;
    }

    public static class ChoiceExtensionApi
    {
        public const int ApiVersion = 1;
        public static event Action<ChoiceSnapshot> RewardQueued;
        public static event Action<ChoiceBinding> PickerBound;
        public static event Action<ChoiceSuccess> RewardSucceeded;
        public static event Action<ChoiceCancellation> RewardCancelled;
        public static event Func<CandidateTooltipContext, string> CandidateText;

        static readonly Guid session = Guid.NewGuid();
        static Run lastRun;
        static ulong runNumber, rewardNumber, displayNumber;
        static readonly List<ChoiceBinding> bindings = new List<ChoiceBinding>();

        public static bool TryGetServerBinding(PickupPickerController picker, out ChoiceBinding binding)
        {
            binding = bindings.LastOrDefault(b => b.Picker == picker && picker);
            return binding != null;
        }

        /// <summary>A chest reward for the owner: one candidate per pickup, queued with RewardQueued.</summary>
        public static ChoiceSnapshot QueueReward(CharacterMaster owner, params UniquePickup[] pickups)
        {
            if (pickups.Length < 1 || pickups.Length > 3) throw new ArgumentException("A reward has one to three candidates.");
            if (Run.instance != lastRun) { lastRun = Run.instance; runNumber++; }
            var reward = new ChoiceSnapshot
            {
                Id = new ChoiceId { SessionId = session, RunNumber = runNumber, RewardNumber = ++rewardNumber },
                Owner = owner, OwnerNetId = owner.netId.Value, RunNetId = Run.instance ? Run.instance.netId.Value : 0u,
                Candidates = pickups.Select((p, i) => new ChoiceCandidate { Index = i, Available = true, Pickup = p }).ToArray()
            };
            RewardQueued?.Invoke(reward);
            return reward;
        }

        /// <summary>Opens the reward on a picker: binds it (on the server), lets the panel create its buttons, and collects each candidate's text.</summary>
        public static string[] Open(ChoiceSnapshot reward, PickupPickerController picker)
        {
            var binding = new ChoiceBinding { Reward = reward, Picker = picker, PickerNetId = picker.netId.Value, DisplayNumber = ++displayNumber };
            bindings.RemoveAll(b => b.Picker == picker || b.Reward == reward);
            bindings.Add(binding);
            if (UnityEngine.Networking.NetworkServer.active) PickerBound?.Invoke(binding);
            picker.SetOptions(reward.Candidates.Select(c => new PickupPickerController.Option { available = c.Available }).ToArray());
            return reward.Candidates.Select(c => Describe(binding, c)).ToArray();
        }

        static string Describe(ChoiceBinding binding, ChoiceCandidate candidate)
        {
            if (CandidateText == null) return null;
            var context = new CandidateTooltipContext
            {
                Picker = binding.Picker, PickerNetId = binding.PickerNetId, Owner = binding.Reward.Owner, OwnerNetId = binding.Reward.OwnerNetId,
                RunNetId = binding.Reward.RunNetId, LogicalId = binding.Reward.Id, Candidate = candidate
            };
            string text = null;
            foreach (Func<CandidateTooltipContext, string> describe in CandidateText.GetInvocationList()) text = describe(context) ?? text;
            return text;
        }

        /// <summary>Picks a candidate on the picker the reward is bound to (or on another picker): raises RewardSucceeded.</summary>
        public static void Pick(ChoiceSnapshot reward, int index, PickupPickerController picker = null)
        {
            ChoiceBinding binding = bindings.LastOrDefault(b => b.Reward == reward);
            picker = picker ?? binding?.Picker;
            ChoiceCandidate candidate = reward.Candidates.First(c => c.Index == index);
            RewardSucceeded?.Invoke(new ChoiceSuccess { Reward = reward, SelectedIndex = index, SelectedPickup = candidate.Pickup, PickerNetId = picker ? picker.netId.Value : 0u });
            bindings.Remove(binding);
        }

        /// <summary>Closes the reward without a pick: raises RewardCancelled.</summary>
        public static void Close(ChoiceSnapshot reward)
        {
            bindings.RemoveAll(b => b.Reward == reward);
            RewardCancelled?.Invoke(new ChoiceCancellation { Reward = reward });
        }
    }
}
