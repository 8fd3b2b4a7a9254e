// The start: does the host's part. Loads the chest plug-in and ADAPPrototype.Plugin through the stand-in
// loader, has the game load, starts a run with one player Commando at level 3, fires Double Tap, then
// destroys the plug-in and fires again.
using System;
using BepInEx.Bootstrap;
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using RoR2;
using ThreeChoiceChests;

var plugins = Chainloader.Load(typeof(ThreeChoiceChestsPlugin), typeof(ADAPPrototype.Plugin));
StandInGame.Load();
StandInGame.StartRun();
CharacterBody commando = StandInGame.Spawn(3f);
HealthComponent.target = StandInGame.Spawn(1f, false, TeamIndex.Monster).healthComponent;

float Fire()
{
    HealthComponent.target.hits.Clear();
    commando.GetComponent<EntityStateMachine>().SetState(new FirePistol2());
    return HealthComponent.target.hits[0];
}

Console.WriteLine($"Double Tap with the plug-in loaded: {Fire():0.###} per bullet");
UnityEngine.Object.Destroy(plugins[1].gameObject);
commando.RecalculateStats();
Console.WriteLine($"Double Tap after the plug-in is destroyed: {Fire():0.###} per bullet");
