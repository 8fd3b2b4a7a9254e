// Stand-in for the game's own start-up: its content load (the Commando body prefab and skill definitions,
// the language tables), a run on the server, and a player's spawn. The host (example, tests) calls these.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class StandInGame
    {
        public static readonly Type[] CommandoSkills = { typeof(FirePistol2), typeof(FireFMJ), typeof(FireBarrage), typeof(FireShotgunBlast), typeof(ThrowGrenade), typeof(SabotageSpread) };
        static CharacterBody commandoPrefab;

        /// <summary>Fills the catalogs (leaving out the skill states given) and raises RoR2Application.onLoad.</summary>
        public static void Load(params Type[] leaveOut)
        {
            var prefab = new GameObject("CommandoBody"); prefab.SetActive(false);
            commandoPrefab = prefab.AddComponent<CharacterBody>();
            commandoPrefab.baseNameToken = "COMMANDO_BODY_NAME"; commandoPrefab.baseDamage = 12f; commandoPrefab.levelDamage = 2.4f;
            BodyCatalog.SetBodyPrefabs(commandoPrefab);
            EntityStates.Commando.StickyGrenade.StickyGrenadeExplodeState.stickyPrefab = new GameObject("StickyGrenadeProjectile");
            SkillCatalog.SetSkillDefs(CommandoSkills.Except(leaveOut).Select(t => new SkillDef { activationState = new SerializableEntityStateType(t), skillDescriptionToken = Token(t) }).ToArray());
            Language.Add("en", CommandoSkills.ToDictionary(Token, t => "Native " + t.Name + " description."));
            Language.Add("zh-CN", CommandoSkills.ToDictionary(Token, t => "原生 " + t.Name + " 描述。"));
            RoR2Application.onLoad?.Invoke();
        }

        public static string Token(Type state) => "COMMANDO_" + state.Name.ToUpperInvariant() + "_DESCRIPTION";

        /// <summary>Starts a run with the server active, starting the server first when it is not.</summary>
        public static Run StartRun(bool singlePlayer = false)
        {
            RoR2Application.isInSinglePlayer = singlePlayer;
            if (!NetworkServer.active) { NetworkServer.active = true; Networking.NetworkManagerSystem.onStartServerGlobal?.Invoke(); }
            return new GameObject("Run").AddComponent<Run>();
        }

        /// <summary>Spawns a body from the Commando prefab with a master, on a team, and recalculates it at the level.</summary>
        public static CharacterBody Spawn(float level, bool playerControlled = true, TeamIndex team = TeamIndex.Player)
        {
            var go = new GameObject("CommandoBody(Clone)");
            go.SetActive(false);
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = commandoPrefab.baseNameToken; body.baseDamage = commandoPrefab.baseDamage; body.levelDamage = commandoPrefab.levelDamage; body.bodyIndex = commandoPrefab.bodyIndex;
            body.isPlayerControlled = playerControlled; body.level = level;
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<HealthComponent>(); go.AddComponent<EntityStateMachine>();
            body.master = new GameObject("CommandoMaster").AddComponent<CharacterMaster>();
            go.SetActive(true);
            body.RecalculateStats();
            return body;
        }
    }
}
