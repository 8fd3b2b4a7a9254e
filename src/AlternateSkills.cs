/*
 * Recomputes the damage of two Commando skill states, the shotgun blast and the grenade throw,
 * through hooks that let the native code build each attack first and then overwrite only its
 * damage for supported player bodies. Resolve maps each skill's description token to which of the
 * two states it starts. Localize reads that map, while Tooltip checks the skill's state type
 * directly and appends a computed damage figure. Install and Remove add and drop both hooks
 * together.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace ADAPPrototype
{
    internal static class AlternateSkills
    {
        /// <summary>
        /// Guards Remove so that it unsubscribes only after Install has run.
        /// </summary>
        static bool installed;
        /// <summary>
        /// Maps a description token to a skill kind: true for the shotgun blast state, false for
        /// the grenade throw. It stays empty until Resolve runs, so Localize returns null for every
        /// token before then.
        /// </summary>
        static readonly Dictionary<string, bool> tokens = new Dictionary<string, bool>();

        public static void Install()
        {
            installed = true;
            On.EntityStates.GenericBulletBaseState.GenerateBulletAttack += Blast;
            On.EntityStates.Commando.CommandoWeapon.ThrowGrenade.ModifyProjectileInfo += Grenade;
        }

        public static void Remove()
        {
            if (!installed)
                return;
            On.EntityStates.GenericBulletBaseState.GenerateBulletAttack -= Blast;
            On.EntityStates.Commando.CommandoWeapon.ThrowGrenade.ModifyProjectileInfo -= Grenade;
            installed = false;
            tokens.Clear();
        }

        public static void Resolve()
        {
            // Rebuilding from empty drops stale tokens on a repeat call. A token used by both
            // states keeps the kind of the last definition scanned.
            tokens.Clear();
            foreach (SkillDef definition in SkillCatalog.allSkillDefs)
            {
                Type type = definition.activationState.stateType;
                if (type == typeof(FireShotgunBlast))
                    tokens[definition.skillDescriptionToken] = true;
                else if (type == typeof(ThrowGrenade))
                    tokens[definition.skillDescriptionToken] = false;
            }
            // Both kinds must be found, so a catalog missing either state makes Resolve throw.
            if (!tokens.ContainsValue(true) || !tokens.ContainsValue(false))
                throw new InvalidOperationException("Both native Commando alternate skill states must be present.");
        }

        public static string Localize(string token, bool zh)
        {
            bool blast;
            return tokens.TryGetValue(token, out blast) ? AlternateSkillText.Description(blast, zh) : null;
        }

        static bool Supported(CharacterBody body)
        {
            return Stats.Applies(body) && body.teamComponent
                && body.teamComponent.teamIndex == TeamIndex.Player && body.master;
        }

        static BulletAttack Blast(On.EntityStates.GenericBulletBaseState.orig_GenerateBulletAttack orig, GenericBulletBaseState self, Ray ray)
        {
            // The native attack is built first, so only its damage changes and every other bullet
            // setting stays as the game made it. States other than FireShotgunBlast pass through
            // unchanged.
            BulletAttack attack = orig(self, ray);
            CharacterBody body = StateAccess.Body(self);
            if (self is FireShotgunBlast && Supported(body))
                attack.damage = Stats.SkillDamage(body, StateAccess.Damage(self), CombatModel.PhaseBlast, "PhaseBlast/pellet");
            return attack;
        }

        static void Grenade(On.EntityStates.Commando.CommandoWeapon.ThrowGrenade.orig_ModifyProjectileInfo orig, ThrowGrenade self, ref FireProjectileInfo info)
        {
            // Same order as Blast: the native code fills info first, and then only the damage is
            // overwritten.
            orig(self, ref info);
            CharacterBody body = StateAccess.Body(self);
            if (Supported(body))
                info.damage = Stats.SkillDamage(body, StateAccess.Damage(self), CombatModel.Grenade, "Grenade/center");
        }

        public static string Tooltip(GenericSkill skill)
        {
            CharacterBody body = skill ? skill.characterBody : null;
            if (!Supported(body) || !skill.skillDef)
                return null;
            Type type = skill.skillDef.activationState.stateType;
            bool blast = type == typeof(FireShotgunBlast);
            if (!blast && type != typeof(ThrowGrenade))
                return null;
            SkillCoefficients skill2 = blast ? CombatModel.PhaseBlast : CombatModel.Grenade;
            DamageValues values = Stats.Values(body);
            // Gives the tooltip figure: the skill's coefficients applied to the body's stat
            // values, times ExistingDamageScale against the body's current damage. For example, a
            // coefficient result of 3 and a scale of 1.5 shows 4.5.
            float damage = skill2.Damage(values.BaseDamage, values.AD, values.AP)
                * Stats.ExistingDamageScale(body, body.damage);
            return AlternateSkillText.Append(Language.GetString(skill.skillDef.skillDescriptionToken),
                blast, Descriptions.IsChinese, damage);
        }
    }
}
