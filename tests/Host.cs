// The host's part for the tests: loads the plug-ins through the stand-in loader, has the game load, starts a
// run with a level 3 player Commando, captures the log, and tears everything down afterwards.
using System;
using System.IO;
using System.Linq;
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
        public Plugin Adap => (Plugin)Plugins.Last();

        /// <summary>Runs the state on the Commando and returns the hits the target took.</summary>
        public float[] Fire(EntityState state, CharacterBody body = null)
        {
            Target.hits.Clear();
            (body ?? Commando).GetComponent<EntityStateMachine>().SetState(state);
            return Target.hits.ToArray();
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
