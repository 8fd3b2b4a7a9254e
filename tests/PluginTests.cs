/*
 * Checks the plugin's start and teardown. With the chest plugin present it becomes Active and
 * Double Tap is scaled. A missing chest plugin, a failed catalog check or destroying the plugin
 * leave native 16.8 damage and no transpiler on FirePistol2.FireBullet. The last two tests cover
 * BridgeCompatibility and DamageModel's level clamp.
 */
using System.Collections.Generic;
using System.Reflection;
using EntityStates.Commando.CommandoWeapon;
using HarmonyLib;
using Xunit;

namespace ADAPPrototype.Tests
{
    public class PluginTests
    {
        static MethodBase DoubleTap => typeof(FirePistol2).GetMethod("FireBullet", BindingFlags.Instance | BindingFlags.NonPublic);

        [Fact]
        public void StartsWithTheChestPluginAndScalesDoubleTapAtLevel3()
        {
            using var host = new Host();
            Assert.True(Plugin.Active, host.Log);
            Assert.Contains("[ADAP Ready]", host.Log);
            Assert.Equal(12.24f, host.Fire(new FirePistol2())[0], 4);
        }

        [Fact]
        public void WithoutTheChestPluginInstallsNothingAndKeepsNativeDamage()
        {
            using var host = new Host(chest: false);
            Assert.Contains("[ADAP Bridge] TCC plugin missing.", host.Log);
            Assert.DoesNotContain("[ADAP Init]", host.Log);
            Assert.False(Plugin.Active);
            // Harmony's GetPatchInfo can return null for an unpatched method, so ?? swaps in an
            // empty array and Assert.Empty covers both cases.
            Assert.Empty(Harmony.GetPatchInfo(DoubleTap)?.Transpilers ?? (IEnumerable<Patch>)new Patch[0]);
            Assert.Equal(16.8f, host.Fire(new FirePistol2())[0], 4);
        }

        [Fact]
        public void AMissingCommandoSkillLeavesThePluginInactive()
        {
            using var host = new Host(true, typeof(FireBarrage));
            Assert.Contains("[ADAP FATAL] Catalog/API validation failed", host.Log);
            Assert.False(Plugin.Active);
            Assert.Equal(16.8f, host.Fire(new FirePistol2())[0], 4);
        }

        [Fact]
        public void DestroyingThePluginRemovesEveryHook()
        {
            using var host = new Host();
            UnityEngine.Object.Destroy(host.Adap.gameObject);
            host.Commando.RecalculateStats();
            Assert.False(Plugin.Active);
            Assert.Empty(Harmony.GetPatchInfo(DoubleTap)?.Transpilers ?? (IEnumerable<Patch>)new Patch[0]);
            Assert.Equal(16.8f, host.Fire(new FirePistol2())[0], 4);
        }

        [Fact]
        public void BridgeRefusesAnAssemblyWithoutTheApi()
        {
            Assert.False(BridgeCompatibility.Supports(typeof(object).Assembly, out string why));
            Assert.Contains("API v1 missing", why);
            Assert.True(BridgeCompatibility.Supports(typeof(ThreeChoiceChests.ChoiceExtensionApi).Assembly, out why));
        }

        [Fact]
        public void DamageModelClampsLevelsBelowOne()
        {
            // Level 0 is clamped to 1, so the base stays 12; AD is then 12 × 1.25 = 15 and AP is
            // 12 × 1.1 = 13.2.
            DamageValues v = DamageModel.Calculate(12f, 0f, .01f, .25f, .1f);
            Assert.Equal(12f, v.BaseDamage);
            Assert.Equal(15f, v.AD, 4);
            Assert.Equal(13.2f, v.AP, 4);
        }
    }
}
