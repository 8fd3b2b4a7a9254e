// Stand-in for the game's RoR2 code: a plain game-like model of bodies, masters, runs, catalogs, language,
// projectiles, DoTs and the few item sources the plug-in patches. Not the game: only what the plug-in calls.
// Methods patched by IL are NoInlining and keep the instruction shapes the plug-in's patches check.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HG;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex { Player = 1, Monster = 2 }
    public enum BodyIndex { None = -1 }

    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex; }

    public class CharacterMaster : NetworkBehaviour { }

    public class CharacterBody : NetworkBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
        public string baseNameToken;
        public float baseDamage, levelDamage, level = 1f, attackSpeed = 1f;
        public float maxShield { get; set; }
        public float damage { get; private set; }
        public BodyIndex bodyIndex = BodyIndex.None;
        public bool isPlayerControlled;
        public CharacterMaster master;
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        /// <summary>
        /// Only damage is recomputed, as base plus per-level damage, with no item, buff or
        /// multiplier terms and no other stat touched; the game's RecalculateStats rebuilds every
        /// stat of the body.
        /// </summary>
        public void RecalculateStats() => HookChain<On.RoR2.CharacterBody.hook_RecalculateStats>.Wrap<On.RoR2.CharacterBody.orig_RecalculateStats>(
            self => self.damage = self.baseDamage + self.levelDamage * (self.level - 1f), (hook, orig) => self => hook(orig, self))(this);
    }

    /// <summary>Stand-in: records every hit it takes. Shots and projectiles hit <see cref="target"/>.</summary>
    public class HealthComponent : MonoBehaviour
    {
        public static HealthComponent target;
        /// <summary>Deals the damage to the target, if there is one.</summary>
        internal static void Hit(float damage) => target?.hits.Add(damage);
        public readonly List<float> hits = new List<float>();
        public CharacterBody body;
        void Awake() => body = GetComponent<CharacterBody>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetShieldBoosterDamage(int itemCount) => body.damage * body.maxShield * 0.01f * itemCount;
    }

    public struct PickupIndex { public int value; public PickupIndex(int value) { this.value = value; } }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex; public float decayValue; public int upgradeValue;
        public bool isValid => pickupIndex.value >= 0;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; decayValue = 0f; upgradeValue = 0; }
    }

    public class PickupPickerController : NetworkBehaviour
    {
        public struct Option { public bool available; }
        public Option[] options;
        public UI.PickupPickerPanel panel;
        /// <summary>Shows the options: the picker's panel creates one button per option.</summary>
        public void SetOptions(Option[] newOptions)
        {
            options = newOptions;
            if (!panel) { panel = new GameObject("PickupPickerPanel").AddComponent<UI.PickupPickerPanel>(); panel.pickerController = this; }
            panel.SetPickupOptions(newOptions);
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public Skills.SkillDef skillDef;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        void Awake() { instance = this; onRunStartGlobal?.Invoke(this); }
        void OnDestroy() { onRunDestroyGlobal?.Invoke(this); if (instance == this) instance = null; }
    }

    public static class RoR2Application
    {
        public static Action onLoad;
        public static bool isInSinglePlayer;
    }

    public static class BodyCatalog
    {
        static CharacterBody[] bodies = new CharacterBody[0];
        /// <summary>Stand-in only: the game's content load fills the catalog with body prefabs.</summary>
        public static void SetBodyPrefabs(params CharacterBody[] prefabs) { bodies = prefabs; for (int i = 0; i < prefabs.Length; i++) prefabs[i].bodyIndex = (BodyIndex)i; }
        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex index) => index >= 0 && (int)index < bodies.Length ? bodies[(int)index] : null;
    }

    public class Language
    {
        static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();
        public static string currentLanguageName = "en";
        public readonly string name;
        readonly Dictionary<string, string> strings;
        Language(string name, Dictionary<string, string> strings) { this.name = name; this.strings = strings; }
        /// <summary>Stand-in only: the game's language files become this small table.</summary>
        public static Language Add(string name, Dictionary<string, string> strings) => languages[name] = new Language(name, strings);
        public static Language FindLanguageByName(string name) => languages.TryGetValue(name, out var l) ? l : null;
        public static string GetString(string token) => FindLanguageByName(currentLanguageName)?.GetLocalizedStringByToken(token) ?? token;
        public string GetLocalizedStringByToken(string token) => HookChain<On.RoR2.Language.hook_GetLocalizedStringByToken>.Wrap<On.RoR2.Language.orig_GetLocalizedStringByToken>(
            (self, t) => self.strings.TryGetValue(t, out var s) ? s : t, (hook, orig) => (self, t) => hook(orig, self, t))(this, token);
    }

    public struct InflictDotInfo
    {
        public GameObject attackerObject, victimObject;
        public DotController.DotIndex dotIndex;
        public float duration, damageMultiplier;
        public float? totalDamage;
    }

    public struct ProcChainMask { }
    public class HurtBox : MonoBehaviour { }

    /// <summary>Stand-in: a victim's damage over time; every DoT it takes is recorded in <see cref="dots"/>.</summary>
    public class DotController : MonoBehaviour
    {
        public enum DotIndex { Burn = 1, StrongerBurn = 7 }
        public class DotDef { public float interval = .2f, damageCoefficient = .2f; }
        public struct Dot { public DotIndex index; public float attackerDamage, damagePerTick, totalDamage; }
        public static DotDef[] dotDefs = Enumerable.Range(0, 12).Select(_ => new DotDef()).ToArray();
        public readonly List<Dot> dots = new List<Dot>();

        public static void InflictDot(ref InflictDotInfo info)
        {
            DotController victim = info.victimObject.GetComponent<DotController>() ?? info.victimObject.AddComponent<DotController>();
            victim.AddDot(info.attackerObject, info.duration, null, info.dotIndex, info.damageMultiplier, default(ProcChainMask), null, info.totalDamage, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDot(GameObject attackerObject, float duration, HurtBox hitHurtBox, DotIndex dotIndex, float damageMultiplier, ProcChainMask procChainMask, uint? maxStacksFromAttacker, float? totalDamage, DotIndex? preUpgradeDotIndex)
        {
            CharacterBody attackerBody = attackerObject.GetComponent<CharacterBody>();
            if (!attackerBody) return;
            float attackerDamage = attackerBody.damage;
            DotDef def = dotDefs[(int)dotIndex];
            float perTick = attackerDamage * def.damageCoefficient * damageMultiplier;
            if (totalDamage.HasValue && perTick > 0f) duration = totalDamage.Value / perTick * def.interval;
            // The DoT is only recorded, never ticked, so no damage reaches the victim's health;
            // the game's DotController deals it over time.
            dots.Add(new Dot { index = dotIndex, attackerDamage = attackerDamage, damagePerTick = perTick, totalDamage = perTick * duration / def.interval });
        }
    }

    public class DamageReport { public CharacterBody attackerBody; }

    public static class GlobalEventManager
    {
        /// <summary>Gasoline: a blast around the dead victim and a burn on every other enemy of the attacker.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ProcIgniteOnKill(DamageReport damageReport, int igniteOnKillCount, CharacterBody victimBody, TeamIndex attackerTeamIndex)
        {
            float radius = 8f + 4f * igniteOnKillCount;
            float radiusSqr = radius * radius;
            float blastCoefficient = 1.5f;
            float blastDamage = damageReport.attackerBody.damage * blastCoefficient;
            float burnCoefficient = .75f * (1 + igniteOnKillCount);
            float burnDamage = burnCoefficient * damageReport.attackerBody.damage;
            for (int i = 0; i < CharacterBody.readOnlyInstancesList.Count; i++)
            {
                CharacterBody enemy = CharacterBody.readOnlyInstancesList[i];
                // No distance test is made, so every other body off the attacker's team takes the
                // blast and the burn wherever it stands; the game limits both to enemies inside
                // the radius.
                if (enemy == victimBody || enemy.teamComponent.teamIndex == attackerTeamIndex || radiusSqr <= 0f) continue;
                enemy.healthComponent.hits.Add(blastDamage);
                InflictDotInfo dotInfo = new InflictDotInfo { attackerObject = damageReport.attackerBody.gameObject, victimObject = enemy.gameObject, totalDamage = burnDamage, damageMultiplier = 1f, dotIndex = DotController.DotIndex.Burn };
                DotController.InflictDot(ref dotInfo);
            }
        }
    }

    public class BarrageOnBossBehaviour : Items.BaseItemBodyBehavior
    {
        public float normalEnemyDamageRatio = .5f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float CalculateMissileDamage(CharacterBody target) => base.body.damage * normalEnemyDamageRatio;
    }

    public class BulletAttack
    {
        public float damage;
        public int bulletCount = 1;
        /// <summary>
        /// Each bullet hits HealthComponent.target directly, with no aim, raycast, falloff or crit,
        /// unlike the game's BulletAttack.
        /// </summary>
        public void Fire() { for (int i = 0; i < bulletCount; i++) HealthComponent.Hit(damage); }
    }
}

namespace RoR2.Items
{
    public class BaseItemBodyBehavior : MonoBehaviour
    {
        public CharacterBody body => GetComponent<CharacterBody>();
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public EntityStates.SerializableEntityStateType activationState;
        public string skillDescriptionToken;
    }

    public static class SkillCatalog
    {
        static SkillDef[] defs = new SkillDef[0];
        public static IEnumerable<SkillDef> allSkillDefs => defs;
        /// <summary>Stand-in only: the game's content load fills the catalog.</summary>
        public static void SetSkillDefs(params SkillDef[] skillDefs) => defs = skillDefs;
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public float damage;
    }

    public class ProjectileManager
    {
        public static ProjectileManager instance { get; } = new ProjectileManager();
        /// <summary>Stand-in: the projectile hits the target at once; a sticky one hits through its explosion.</summary>
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            if (fireProjectileInfo.projectilePrefab && fireProjectileInfo.projectilePrefab == EntityStates.Commando.StickyGrenade.StickyGrenadeExplodeState.stickyPrefab)
                EntityStates.Commando.StickyGrenade.StickyGrenadeExplodeState.Explode(fireProjectileInfo.damage);
            else HealthComponent.Hit(fireProjectileInfo.damage);
        }
    }
}
