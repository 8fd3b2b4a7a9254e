/*
 * Checks the damage that each Commando skill and two lunar skills deal once the Host's stats are
 * grown. Player bodies that aren't the Commando, non-player bodies and a destroyed plugin keep
 * native damage. It also checks the BuildInfo and DamageModel values, and that each IL patch
 * refuses a body whose anchor fields appear twice. Deals runs a fresh Host per skill and compares
 * every hit with a formula in Base, AD and AP.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using EntityStates.GlobalSkills.LunarDetonator;
using EntityStates.GlobalSkills.LunarNeedle;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using ThreeChoiceChests;
using UnityEngine;
using Xunit;

namespace ADAPPrototype.Tests
{
    public class SkillTests
    {
        const float Base = Host.Base;
        static void Deals(Func<EntityState> state, Func<float, float, float> expected, int hits)
        {
            using var host = new Host();
            var (ad, ap) = host.Grow();
            float[] dealt = host.Fire(state());
            Assert.Equal(hits, dealt.Length);
            Assert.All(dealt, d => Assert.Equal(expected(ad, ap), d, 3));
        }

        [Fact] public void DoubleTap() => Deals(() => new FirePistol2(), (ad, ap) => .5f * Base + .5f * ad, 1);
        /// <summary>
        /// Six bullets share a total of 2 Base, 2 AD and 2 AP, so each bullet deals a third of
        /// each.
        /// </summary>
        [Fact] public void SuppressiveFire() => Deals(() => new FireBarrage(), (ad, ap) => (2f * Base + 2f * ad + 2f * ap) / 6f, 6);
        [Fact] public void PhaseRound() => Deals(() => new FireFMJ(), (ad, ap) => Base + ad + ap, 1);
        [Fact] public void PhaseBlast() => Deals(() => new FireShotgunBlast(), (ad, ap) => Base + .5f * ad + .5f * ap, 4);
        [Fact] public void FragGrenade() => Deals(() => new ThrowGrenade(), (ad, ap) => 3f * Base + 2f * ad + 2f * ap, 1);
        [Fact] public void Sabotage() => Deals(() => new SabotageSpread(), (ad, ap) => 2f * Base + ad + ap, 3);
        /// <summary>
        /// The lunar skills use the mean of AD and AP, and the secondary multiplies it by its own
        /// damageCoefficient.
        /// </summary>
        [Fact] public void LunarSecondary() => Deals(() => new ThrowLunarSecondary(), (ad, ap) => (ad + ap) / 2f * ThrowLunarSecondary.damageCoefficient, 1);
        [Fact] public void LunarDetonation() => Deals(() => new Detonate(), (ad, ap) => (ad + ap) / 2f, 1);

        [Fact]
        public void BodiesThatDontApplyKeepNativeDamage()
        {
            using var host = new Host();
            CharacterBody bot = StandInGame.Spawn(3f, playerControlled: false);
            // Changing baseNameToken and recalculating gives a player body that the plugin must
            // still leave alone.
            CharacterBody other = StandInGame.Spawn(3f); other.baseNameToken = "HUNTRESS_BODY_NAME"; other.RecalculateStats();
            foreach (CharacterBody body in new[] { bot, other })
            {
                Assert.Equal(16.8f, host.Fire(new FirePistol2(), body)[0], 4);
                // Sabotage's first value is four times native damage, and Phase Round's below is
                // three times.
                Assert.Equal(16.8f * 4f, host.Fire(new SabotageSpread(), body)[0], 4);
                Assert.Equal(16.8f, host.Fire(new Detonate(), body)[0], 4);
                Assert.False(BuildInfo.TryGetCurrent(body, out _, out _));
            }
            // After the plugin is destroyed, the Commando's own skills return to those native
            // multiples.
            UnityEngine.Object.Destroy(host.Adap.gameObject);
            host.Commando.RecalculateStats();
            Assert.Equal(16.8f * 3f, host.Fire(new FireFMJ())[0], 4);
            Assert.Equal(16.8f * 4f, host.Fire(new SabotageSpread())[0], 4);
            Assert.Equal(16.8f, host.Fire(new Detonate())[0], 4);
            Assert.Equal(16.8f, host.Fire(new ThrowLunarSecondary())[0], 4);
        }

        [Fact]
        public void BuildInfoAndTheDamageScaleFollowGrowth()
        {
            using var host = new Host();
            var (ad, ap) = host.Grow();
            Assert.Equal(Base, BuildInfo.GetBaseDamage(host.Commando), 4);
            Assert.Equal(ad, BuildInfo.GetCoreStats(host.Commando).AD, 4);
            Assert.True(BuildInfo.TryGetCurrent(host.Commando, out float currentAD, out float currentAP));
            Assert.Equal(ad, currentAD, 4);
            Assert.Equal(ap, currentAP, 4);
            Assert.Equal(currentAD, BuildInfo.GetCurrentAD(host.Commando));
            Assert.Equal(currentAP, BuildInfo.GetCurrentAP(host.Commando));
            // ExistingDamageScale gives 2 for 24.48 on the grown Commando, and 1 on a non-player
            // body whatever the value.
            Assert.Equal(2f, Stats.ExistingDamageScale(host.Commando, 24.48f), 4);
            Assert.Equal(1f, Stats.ExistingDamageScale(StandInGame.Spawn(3f, playerControlled: false), 99f));
            for (int i = 0; i < 20; i++) host.Fire(new FireBarrage());
            // Twenty Suppressive Fire casts leave exactly 80 '[ADAP Skill]' lines in the whole
            // log.
            Assert.Equal(80, Regex.Matches(host.Log, @"\[ADAP Skill\]").Count);
        }

        [Fact]
        public void PublicDamageModels()
        {
            // Level 11 at .01 per level gives a base of 12 × 1.1 = 13.2, and AD adds 25% to reach
            // 16.5. With the last argument 0, PureAP's effective stat below equals the base.
            DamageValues values = DamageModel.Calculate(12f, 11f, .01f, .25f, 0f);
            Assert.Equal(13.2f, values.BaseDamage, 4);
            Assert.Equal(16.5f, values.AD, 4);
            // SkillDamage(values, 2, 1) is 2 × AD + 1 × base = 46.2.
            Assert.Equal(2f * 16.5f + 13.2f, DamageModel.SkillDamage(values, 2f, 1f), 4);
            Assert.Equal(16.5f, IndependentScaling.Dual.EffectiveStat(values), 4);
            Assert.Equal(13.2f, IndependentScaling.PureAP.EffectiveStat(values), 4);
            // WeightedDual(.5, 1) adds half of AD over base (3.3) to 13.2, then doubles it: 2 ×
            // 14.85 = 29.7.
            Assert.Equal(2f * (13.2f + .5f * 3.3f), IndependentScaling.WeightedDual(.5f, 1f).Damage(values, 2f), 4);
        }

        [Fact]
        public void DivideSplitsCoefficientsAndRefusesNoCount()
        {
            SkillCoefficients each = SliceTuning.BarrageTotal.Divide(4);
            // BarrageTotal.Divide(4) gives .5 per stat, so the total is 2 each; a count of zero or
            // below throws.
            Assert.Equal((.5f, .5f, .5f), (each.Base, each.AD, each.AP));
            Assert.Throws<ArgumentOutOfRangeException>(() => SliceTuning.BarrageTotal.Divide(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => SliceTuning.BarrageTotal.Divide(-1));
        }

        /// <summary>A Cecil-built method with the given anchors loaded twice: each patch must refuse it and leave it unchanged.</summary>
        static void RefusedTwice(Action<ILContext> patch, Type parameter, params System.Reflection.FieldInfo[] anchors)
        {
            var module = ModuleDefinition.CreateModule("Built", ModuleKind.Dll);
            var type = new TypeDefinition("Built", "State", TypeAttributes.Public, module.TypeSystem.Object);
            module.Types.Add(type);
            var method = new MethodDefinition("FireProjectile", MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.Void);
            method.Parameters.Add(new ParameterDefinition(module.ImportReference(parameter)));
            type.Methods.Add(method);
            ILProcessor il = method.Body.GetILProcessor();
            // Each anchor is loaded twice, instance fields through Ldarg_0 on the parameter, and
            // popped, so no patch finds exactly one.
            foreach (var field in anchors.Concat(anchors))
            {
                if (!field.IsStatic) il.Emit(OpCodes.Ldarg_0);
                il.Emit(field.IsStatic ? OpCodes.Ldsfld : OpCodes.Ldfld, module.ImportReference(field));
                il.Emit(OpCodes.Pop);
            }
            il.Emit(OpCodes.Ret);
            string before = string.Join("\n", method.Body.Instructions);
            Assert.Throws<InvalidOperationException>(() => patch(new ILContext(method)));
            Assert.Equal(before, string.Join("\n", method.Body.Instructions));
        }

        /// <summary>
        /// BaseState's non-public damageStat, the anchor every patch below shares.
        /// </summary>
        static readonly System.Reflection.FieldInfo damageStat = typeof(BaseState).GetField("damageStat", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        [Fact]
        public void PatchesRefuseAnchorsThatAreNotExactlyOne()
        {
            RefusedTwice(Patches.Primary, typeof(FirePistol2), typeof(FirePistol2).GetField("damageCoefficient"), damageStat);
            RefusedTwice(SabotageSkill.Apply, typeof(EntityStates.Commando.CommandoWeapon.Sabotage), damageStat);
            RefusedTwice(LunarItemDamage.Detonate, typeof(Detonate), damageStat);
        }
    }
}
