/*
 * Replaces the damage of Commando's SabotageSpread projectiles with a Base, AD and AP coefficient
 * formula. Install finds Sabotage.FireProjectile by reflection and IL-hooks it with Apply, which
 * checks the method's instruction shape and routes its damageStat read through Read. Resolve must
 * run once the skill catalog is filled: it collects the matching description tokens and checks the
 * native projectile and explosion numbers, and until it succeeds Supported, Read, Localize and
 * Tooltip change nothing. SabotageText builds the replacement description and the tooltip line
 * with current values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EntityStates.Commando.CommandoWeapon;
using EntityStates.Commando.StickyGrenade;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ADAPPrototype
{
    internal static class SabotageSkill
    {
        static MethodInfo fireMethod;
        static bool installed;
        static bool resolved;
        static readonly HashSet<string> tokens = new HashSet<string>();
        /// <summary>
        /// Explosion coefficient Resolve requires the native sticky explosion to keep.
        /// </summary>
        internal const int NativeExplosionCoefficient = 4;
        internal const string FireMethod =
            "System.Void EntityStates.Commando.CommandoWeapon.Sabotage::FireProjectile()";

        internal static readonly SkillCoefficients Explosion =
            new SkillCoefficients(2f, 1f, 1f);
        /// <summary>
        /// Projectile payload coefficients are Explosion divided by NativeExplosionCoefficient, the
        /// native explosion multiplier Resolve requires to stay at 4.
        /// </summary>
        static readonly SkillCoefficients payload = Explosion.Divide(4);

        internal static void Install()
        {
            // Clearing first keeps a repeated Install from stacking a second modification and
            // resets resolved state.
            Remove();
            // Looks only for a non-public, parameterless instance method declared on Sabotage
            // itself.
            fireMethod = typeof(Sabotage).GetMethod(
                "FireProjectile",
                BindingFlags.Instance | BindingFlags.NonPublic |
                BindingFlags.DeclaredOnly,
                null,
                Type.EmptyTypes,
                null);
            try
            {
                if (fireMethod == null ||
                    fireMethod.ReturnType != typeof(void))
                {
                    throw new InvalidOperationException(
                        "Native Sabotage.FireProjectile signature changed.");
                }
                HookEndpointManager.Modify(fireMethod, (Action<ILContext>)Apply);
                installed = true;
                Plugin.Log.LogInfo("[ADAP Sabotage Hook OK] Sabotage.FireProjectile damage snapshot; " +
                    "only SabotageSpread is eligible.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[ADAP Sabotage Hook FAILED] " + ex);
                Remove();
                // Rethrows after cleanup so the caller also sees the failure.
                throw;
            }
        }

        internal static void Remove()
        {
            resolved = false;
            tokens.Clear();
            // The method is kept locally because the field is cleared before Unmodify needs it.
            MethodInfo method = fireMethod;
            fireMethod = null;
            if (!installed)
                return;
            installed = false;
            try
            {
                HookEndpointManager.Unmodify(method, (Action<ILContext>)Apply);
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null)
                    Plugin.Log.LogError("[ADAP Sabotage Hook removal failed] " + ex);
            }
        }

        internal static void Resolve()
        {
            resolved = false;
            tokens.Clear();
            // Only skills whose activation state is exactly SabotageSpread contribute their
            // description token.
            foreach (SkillDef definition in SkillCatalog.allSkillDefs)
                if (definition.activationState.stateType == typeof(SabotageSpread))
                    tokens.Add(definition.skillDescriptionToken);
            // A fresh instance exposes the native defaults: 3 projectiles, coefficient 1, a
            // prefab, and explosion coefficient 4; any mismatch throws and leaves resolved false.
            var state = new SabotageSpread();
            if (tokens.Count == 0 ||
                state.projectileCount != 3 ||
                state.damageCoefficient != 1f ||
                !state.projectilePrefab ||
                StickyGrenadeExplodeState.damageCoefficient !=
                (float)NativeExplosionCoefficient)
            {
                throw new InvalidOperationException(
                    "SabotageSpread catalog/payload/explosion budget changed; " +
                    "ADAP must remain inactive.");
            }
            resolved = true;
            Plugin.Log.LogInfo("[ADAP Sabotage Ready] 3 native projectiles; each explosion = " +
                "200% Base + 100% AD + 100% AP; native projectile coefficient 1 and explosion " +
                "coefficient 4 retained.");
        }

        /// <summary>
        /// Matches by the operand's full member name; a null instruction or an operand that is not
        /// a member reference gives false.
        /// </summary>
        internal static bool at(Mono.Cecil.Cil.Instruction i, string name)
        {
            Mono.Cecil.MemberReference member = i?.Operand as Mono.Cecil.MemberReference;
            return member != null && member.FullName == name;
        }

        static bool Supported(CharacterBody body)
        {
            // Requires Resolve to have succeeded, Stats.Applies, player team and a master.
            return resolved && Stats.Applies(body) && body.teamComponent &&
                body.teamComponent.teamIndex == TeamIndex.Player && body.master;
        }

        internal static float Read(float nativeDamage, Sabotage state)
        {
            CharacterBody body = StateAccess.Body(state);
            // The exact type check leaves base Sabotage and any other subclass at native damage.
            return state.GetType() == typeof(SabotageSpread) && Supported(body)
                ? Stats.SkillDamage(body, nativeDamage, payload, "Sabotage/projectile-payload")
                : nativeDamage;
        }

        internal static void Apply(ILContext il)
        {
            // Accepts the method itself or a static form taking the Sabotage as its only
            // parameter; in both, argument 0 is the Sabotage, which the emitted Ldarg_0 relies on.
            bool instance = il.Method.HasThis && il.Method.Parameters.Count == 0 &&
                il.Method.DeclaringType.FullName == "EntityStates.Commando.CommandoWeapon.Sabotage";
            bool detour = !il.Method.HasThis && il.Method.Parameters.Count == 1 &&
                il.Method.Parameters[0].ParameterType.FullName ==
                "EntityStates.Commando.CommandoWeapon.Sabotage";
            if (il.Method.ReturnType.FullName != "System.Void" || (!instance && !detour))
                throw new InvalidOperationException(
                    "Unexpected Sabotage source argument layout: " + il.Method.FullName);
            var damageStat = il.Body.Instructions.Where(i =>
                i.OpCode == Mono.Cecil.Cil.OpCodes.Ldfld &&
                i.Operand is Mono.Cecil.FieldReference field &&
                field.FullName == "System.Single EntityStates.BaseState::damageStat").ToArray();
            // Expects the stored damage as this.damageStat × this.damageCoefficient, with exactly
            // one FireProjectile call and one isAuthority read in the method.
            bool invariant = damageStat.Length == 1 &&
                damageStat[0].Previous.OpCode == Mono.Cecil.Cil.OpCodes.Ldarg_0 &&
                damageStat[0].Next.OpCode == Mono.Cecil.Cil.OpCodes.Ldarg_0 &&
                at(damageStat[0].Next.Next, "System.Single EntityStates.Commando." +
                    "CommandoWeapon.Sabotage::damageCoefficient") &&
                damageStat[0].Next.Next.Next.OpCode == Mono.Cecil.Cil.OpCodes.Mul &&
                at(damageStat[0].Next.Next.Next.Next,
                    "System.Single RoR2.Projectile.FireProjectileInfo::damage") &&
                il.Body.Instructions.Count(i => at(i, "System.Void RoR2.Projectile." +
                    "ProjectileManager::FireProjectile(RoR2.Projectile.FireProjectileInfo)")) == 1 &&
                il.Body.Instructions.Count(i => at(i, "System.Boolean EntityStates." +
                    "EntityState::get_isAuthority()")) == 1;
            if (!invariant)
                throw new InvalidOperationException(
                    "Sabotage cached damage / authority / native fire anchors changed.");
            ILCursor c = new ILCursor(il);
            // Inserting right after the damageStat load means the returned value is what gets
            // multiplied by damageCoefficient.
            c.Goto(damageStat[0], MoveType.After);
            c.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
            c.EmitDelegate<Func<float, Sabotage, float>>(Read);
        }

        internal static string Localize(string token, bool zh)
        {
            // Returns null for tokens not collected by Resolve, or before it succeeds.
            return resolved && tokens.Contains(token) ? SabotageText.Description(zh) : null;
        }

        internal static string Tooltip(GenericSkill skill)
        {
            CharacterBody body = skill ? skill.characterBody : null;
            if (!Supported(body) || !skill.skillDef ||
                skill.skillDef.activationState.stateType != typeof(SabotageSpread))
                return null;
            DamageValues v = Stats.Values(body);
            // Explosion damage from the body's Base, AD and AP values, times
            // Stats.ExistingDamageScale for the body's current damage.
            var per = Explosion.Damage(v.BaseDamage, v.AD, v.AP) *
                Stats.ExistingDamageScale(body, body.damage);
            return SabotageText.Append(Language.GetString(skill.skillDef.skillDescriptionToken),
                Descriptions.IsChinese, per);
        }
    }

    internal static class SabotageText
    {
        internal static string Description(bool zh)
        {
            return zh
                ? "投掷3枚可附着的爆炸物。受到攻击时引爆并电击敌人，每枚造成" +
                    AttributeText.Base(2f) + " + " + AD("100% AD") + " + " +
                    AP("100% AP") + "伤害。"
                : "Throw 3 sticky explosives. Attacks detonate them and shock enemies. Each explosion " +
                    "deals " + AttributeText.Base(2f) + " + " + AD("100% AD") + " + " +
                    AP("100% AP") + " damage.";
        }

        internal static string Append(string text, bool zh, float damage)
        {
            return text + "\n" + (zh ? "当前每枚：" : "Current per explosive: ") +
                AttributeText.Number(damage) + (zh ? "\u30003枚合计：" : "\u3000All 3: ") +
                AttributeText.Number(damage * 3f);
        }

        static string AD(string text) { return AttributeText.Color(text, "#F2A65A"); }
        static string AP(string text) { return AttributeText.Color(text, "#66B5F5"); }
    }
}
