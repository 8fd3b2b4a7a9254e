// The host's part for the tests: loads the plug-ins through the stand-in loader, has the game load, starts a
// run with a level 3 player Commando, captures the log, and tears everything down afterwards.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using RoR2;
using ThreeChoiceChests;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ADAPPrototype.Tests
{
    public sealed class Host : IDisposable
    {
        readonly StringWriter log = new StringWriter();
        readonly TextWriter console = Console.Out;
        public readonly BaseUnityPlugin[] Plugins;
        public readonly CharacterBody Commando;
        public readonly HealthComponent Target;

        public Host(bool chest = true, params Type[] leaveOut)
        {
            Console.SetOut(log);
            Chainloader.PluginInfos.Clear();
            Plugins = chest ? Chainloader.Load(typeof(ThreeChoiceChestsPlugin), typeof(Plugin)) : Chainloader.Load(typeof(Plugin));
            StandInGame.Load(leaveOut);
            StandInGame.StartRun();
            Commando = StandInGame.Spawn(3f);
            HealthComponent.target = Target = StandInGame.Spawn(1f, false, TeamIndex.Monster).healthComponent;
        }

        public string Log => log.ToString();
        public static UniquePickup[] Pickups(int count) => Enumerable.Range(1, count).Select(i => new UniquePickup(new PickupIndex(i))).ToArray();
        public static PickupPickerController Picker() => new GameObject("Picker").AddComponent<PickupPickerController>();

        /// <summary>Queues a one-candidate reward for the Commando, opens it and picks it.</summary>
        public void PickOne()
        {
            ChoiceSnapshot reward = ChoiceExtensionApi.QueueReward(Commando.master, Pickups(1));
            ChoiceExtensionApi.Open(reward, Picker());
            ChoiceExtensionApi.Pick(reward, 0);
        }
        public Plugin Adap => (Plugin)Plugins.Last();

        /// <summary>Runs the state on the Commando and returns the hits the target took.</summary>
        public float[] Fire(EntityState state, CharacterBody body = null)
        {
            Target.hits.Clear();
            (body ?? Commando).GetComponent<EntityStateMachine>().SetState(state);
            return Target.hits.ToArray();
        }

        public const float Base = 12f * 1.02f;
        /// <summary>Picks chest candidates until the Commando has gained both AD and AP; returns the AD and AP values at level 3.</summary>
        public (float ad, float ap) Grow()
        {
            var picker = Picker();
            for (int n = 0; n < 100; n++)
            {
                AttributePool pool = ChoiceGrowth.GetPool(Commando.master);
                if (pool.ADPoints > 0 && pool.APPoints > 0) return (Base * (1f + pool.ADPercent), Base * (1f + pool.APPercent));
                ChoiceSnapshot reward = ChoiceExtensionApi.QueueReward(Commando.master, Pickups(3));
                int pick = Array.FindIndex(ChoiceExtensionApi.Open(reward, picker), t => t.EndsWith(pool.ADPoints == 0 ? "AD</color>" : "AP</color>"));
                if (pick < 0) ChoiceExtensionApi.Close(reward); else ChoiceExtensionApi.Pick(reward, pick);
            }
            throw new InvalidOperationException("No AD and AP picks in 100 rewards.");
        }

        public void Dispose()
        {
            foreach (var c in UnityEngine.Object.FindObjectsOfType<UnityEngine.Component>(true)) UnityEngine.Object.Destroy(c.gameObject);
            NetworkServer.active = false; NetworkServer.handlers.Clear(); NetworkClient.allClients.Clear();
            RoR2Application.isInSinglePlayer = false; Language.currentLanguageName = "en";
            Console.SetOut(console);
        }
    }
}
