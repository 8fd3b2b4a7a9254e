/*
 * Checks that item sources and damage-over-time effects use the owner's neutral damage, the mean
 * of AD and AP, while the plugin's hooks are in. It also checks that the IL resolver finds exactly
 * one damage read per rule and refuses altered bodies. ItemTests grows a Host's Commando and reads
 * every source through Sources; destroying the plugin's game object and recalculating stats must
 * restore native damage. ResolverTests builds bodies with Mono.Cecil in one shared module and
 * checks what CombatSourceResolver and CombatHooks.Apply select or throw.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.Utils;
using EntityStates.GlobalSkills.LunarNeedle;
using RoR2;
using Xunit;

namespace ADAPPrototype.Tests
{
    public class ItemTests
    {
        /// <summary>
        /// DotIndex 0, which CombatModel.IndependentDot counts as independent when its flag is
        /// false.
        /// </summary>
        static readonly DotController.DotIndex Index0 = 0;

        /// <summary>What each of the five stand-in sources deals or returns, read from where the host sees it.</summary>
        static float[] Sources(Host host, CharacterBody owner)
        {
            // maxShield is fixed before the ShieldBooster read so every call sees the same shield.
            owner.maxShield = 100f;
            float shield = owner.healthComponent.GetShieldBoosterDamage(1);
            // Each value here is divided by the factor its source applies, so every entry should
            // equal the damage the hook read. The ?? keeps one behaviour per owner, and the later
            // War Bonds loop fetches that same behaviour with GetComponent.
            float warBonds = (owner.GetComponent<BarrageOnBossBehaviour>() ?? owner.gameObject.AddComponent<BarrageOnBossBehaviour>()).CalculateMissileDamage(host.Target.body) / .5f;
            float needle = host.Fire(new FireLunarNeedle(), owner)[0] / FireLunarNeedle.damageCoefficient;
            var victim = host.Target.gameObject.GetComponent<DotController>() ?? host.Target.gameObject.AddComponent<DotController>();
            // Clearing both lists lets the Single calls below see only this ignite's hit and dot;
            // leftovers from an earlier call would make Single throw.
            victim.dots.Clear(); host.Target.hits.Clear();
            GlobalEventManager.ProcIgniteOnKill(new DamageReport { attackerBody = owner }, 1, null, TeamIndex.Player);
            // The blast hit and the burn total are divided by 1.5; the burn's attackerDamage is
            // taken as it is.
            float blast = host.Target.hits.Single() / 1.5f, burn = victim.dots.Single().attackerDamage, burnTotal = victim.dots.Single().totalDamage / 1.5f;
            victim.AddDot(owner.gameObject, 1f, null, Index0, 1f, default, null, null, null);
            // Seven values come back: the ignite gives three of them, and dots.Last() is the
            // Index0 dot just added.
            return new[] { shield, warBonds, needle, blast, burn, burnTotal, victim.dots.Last().attackerDamage };
        }

        [Fact]
        public void ItemSourcesUseTheNeutralDamageOfTheOwner()
        {
            using var host = new Host();
            // Only five of 33 hooks install on this Host; each of the 28 failures writes its own
            // FAILED line, and the next assertion counts those lines.
            Assert.Contains("[ADAP Combat Hooks] installed=5/33 failed=28", host.Log);
            Assert.Equal(28, Regex.Matches(host.Log, Regex.Escape("[ADAP Hook FAILED; source left native]")).Count);
            var (ad, ap) = host.Grow();
            // Every entry must equal the mean to three decimals; AD 20 and AP 10 would give 15 for
            // all seven.
            Assert.All(Sources(host, host.Commando), d => Assert.Equal((ad + ap) / 2f, d, 3));
            var victim = host.Target.gameObject.GetComponent<DotController>();
            // Skip(2) passes over the ignite burn and the Index0 dot from Sources; an index-2 dot
            // and a Burn added with a total damage of 5 must keep Host.Base.
            victim.AddDot(host.Commando.gameObject, 1f, null, (DotController.DotIndex)2, 1f, default, null, null, null);
            victim.AddDot(host.Commando.gameObject, 1f, null, DotController.DotIndex.Burn, 1f, default, null, 5f, null);
            Assert.All(victim.dots.Skip(2).Select(d => d.attackerDamage), d => Assert.Equal(Host.Base, d, 4));

            // A body spawned with playerControlled false keeps native damage in all seven entries.
            Assert.All(Sources(host, StandInGame.Spawn(3f, playerControlled: false)), d => Assert.Equal(16.8f, d, 4));
            // After 130 more reads the whole log holds exactly 120 '[ADAP Independent]' lines, so
            // that tag stops being written before the calls run out.
            for (int i = 0; i < 130; i++) host.Commando.GetComponent<BarrageOnBossBehaviour>().CalculateMissileDamage(host.Target.body);
            Assert.Equal(120, Regex.Matches(host.Log, Regex.Escape("[ADAP Independent]")).Count);
            UnityEngine.Object.Destroy(host.Adap.gameObject);
            host.Commando.RecalculateStats();
            Assert.All(Sources(host, host.Commando), d => Assert.Equal(16.8f, d, 4));
        }
    
        [Fact]
        public void IndependentDotsAndTheGasolineMark()
        {
            // Range(-1, 14) covers -1 through 12; only 0, 1, 6, 7, 8 and 11 are independent with
            // the flag false, and none are with it true.
            Assert.Equal(new[] { 0, 1, 6, 7, 8, 11 }, Enumerable.Range(-1, 14).Where(i => CombatModel.IndependentDot(i, false)));
            Assert.DoesNotContain(Enumerable.Range(-1, 14), i => CombatModel.IndependentDot(i, true));
            using var host = new Host();
            var (ad, ap) = host.Grow();
            // Dot gives Host.Base for a Burn both before and after the GasBurn calls, so GasBurn
            // changes only the dots it inflicts.
            Assert.Equal(Host.Base, IndependentDamage.Dot(host.Commando, Host.Base, DotController.DotIndex.Burn, 5f), 4);
            var victim = host.Target.gameObject.AddComponent<DotController>();
            foreach (var index in new[] { DotController.DotIndex.Burn, DotController.DotIndex.StrongerBurn, (DotController.DotIndex)2 })
            {
                var info = new InflictDotInfo { attackerObject = host.Commando.gameObject, victimObject = victim.gameObject, dotIndex = index, damageMultiplier = 1f, totalDamage = 5f };
                IndependentDamage.GasBurn(ref info);
            }
            // Dots are read in the order inflicted: both burns take the mean, and index 2 keeps
            // Host.Base.
            Assert.Equal((ad + ap) / 2f, victim.dots[0].attackerDamage, 3);
            Assert.Equal((ad + ap) / 2f, victim.dots[1].attackerDamage, 3);
            Assert.Equal(Host.Base, victim.dots[2].attackerDamage, 4);
            Assert.Equal(Host.Base, IndependentDamage.Dot(host.Commando, Host.Base, DotController.DotIndex.Burn, 5f), 4);
        }
    }

    public class ResolverTests
    {
        /// <summary>
        /// Every reference T builds uses this module as its module and scope, and built methods
        /// take their void and float types from it.
        /// </summary>
        static readonly ModuleDefinition module = ModuleDefinition.CreateModule("Built", ModuleKind.Dll);
        /// <summary>
        /// System.Single and System.Int32 come from the type system. Other names split at the last
        /// dot into namespace and name, and a part after '/' becomes a nested type. For
        /// "RoR2.DotController/DotIndex" that makes DotController in RoR2 the DeclaringType of
        /// DotIndex. A name without a dot makes Substring throw.
        /// </summary>
        static TypeReference T(string fullName)
        {
            if (fullName == "System.Single") return module.TypeSystem.Single;
            if (fullName == "System.Int32") return module.TypeSystem.Int32;
            string[] nested = fullName.Split('/');
            int dot = nested[0].LastIndexOf('.');
            var type = new TypeReference(nested[0].Substring(0, dot), nested[0].Substring(dot + 1), module, module);
            return nested.Length == 1 ? type : new TypeReference("", nested[1], module, module) { DeclaringType = type };
        }
        static MethodReference M(string ret, string type, string name, params string[] args)
        {
            var m = new MethodReference(name, T(ret), T(type)) { HasThis = true };
            foreach (string a in args) m.Parameters.Add(new ParameterDefinition(T(a)));
            return m;
        }
        static FieldReference F(string fieldType, string type, string name) => new FieldReference(name, T(fieldType), T(type));
        /// <summary>
        /// These are properties or methods, so they make a new Instruction on every use. Damage,
        /// the get_damage call, is the one instruction DamageRead matches in each rule's code.
        /// </summary>
        static Instruction Damage => Instruction.Create(OpCodes.Callvirt, M("System.Single", "RoR2.CharacterBody", "get_damage"));
        static Instruction Body => Instruction.Create(OpCodes.Call, M("RoR2.CharacterBody", "RoR2.Items.BaseItemBodyBehavior", "get_body"));
        static Instruction Kill => Instruction.Create(OpCodes.Call, M("System.Single", "RoR2.Util", "OnKillProcDamage", "System.Single", "System.Single"));
        static Instruction Ld(string fieldType, string type, string name) => Instruction.Create(OpCodes.Ldfld, F(fieldType, type, name));

        /// <summary>
        /// The rule code loads locals 0 to 3, takes local 2's address and loads the dotIndex
        /// parameter, so the method needs four float locals and that parameter. The delegate
        /// receives the method so it can reference them, and a ret is always appended.
        /// </summary>
        static MethodDefinition Method(Func<MethodDefinition, Instruction[]> code)
        {
            var method = new MethodDefinition("Built", MethodAttributes.Public, module.TypeSystem.Void);
            for (int i = 0; i < 4; i++) method.Body.Variables.Add(new VariableDefinition(module.TypeSystem.Single));
            method.Parameters.Add(new ParameterDefinition("dotIndex", ParameterAttributes.None, T("RoR2.DotController/DotIndex")));
            foreach (Instruction i in code(method)) method.Body.Instructions.Add(i);
            method.Body.Instructions.Add(Instruction.Create(OpCodes.Ret));
            return method;
        }
        static Instruction[] Select(MethodDefinition method, SourceRule rule) =>
            CombatSourceResolver.Select(method, new SourceSpec("Built", "Built", 1, rule, 1), method.Body.Instructions.Where(CombatSourceResolver.DamageRead).ToArray());

        /// <summary>
        /// Each entry wraps a single damage read in the shape its rule expects; Retaliation has two
        /// shapes, one via an Attack's attackerBody and one via HealthComponent.body.
        /// </summary>
        static readonly (SourceRule rule, Func<MethodDefinition, Instruction[]> code)[] rules =
        {
            (SourceRule.OnKill, m => new[] { Instruction.Create(OpCodes.Ldloc_0), Damage, Instruction.Create(OpCodes.Ldloc_1), Kill }),
            (SourceRule.StunAndPierce, m => new[] {
                Instruction.Create(OpCodes.Ldsfld, F("RoR2.ItemDef", "RoR2.DLC2Content/Items", "StunAndPierce")), Instruction.Create(OpCodes.Callvirt, M("System.Int32", "RoR2.Inventory", "GetItemCountEffective", "RoR2.ItemDef")), Instruction.Create(OpCodes.Stloc_2),
                Instruction.Create(OpCodes.Ldloc_0), Damage, Instruction.Create(OpCodes.Ldc_R4, .4f), Instruction.Create(OpCodes.Mul), Instruction.Create(OpCodes.Ldloc_2), Instruction.Create(OpCodes.Conv_R4), Instruction.Create(OpCodes.Mul) }),
            (SourceRule.Retaliation, m => new[] { Ld("RoR2.CharacterBody", "RoR2.HealthComponent/Attack", "attackerBody"), Damage, Instruction.Create(OpCodes.Ldloc_1), Kill }),
            (SourceRule.Retaliation, m => new[] { Instruction.Create(OpCodes.Ldc_R4, 1.6f), Instruction.Create(OpCodes.Ldarg_0), Ld("RoR2.CharacterBody", "RoR2.HealthComponent", "body"), Damage, Instruction.Create(OpCodes.Mul), Instruction.Create(OpCodes.Stloc_3) }),
            (SourceRule.Shuriken, m => new[] { Instruction.Create(OpCodes.Ldarg_0), Body, Damage, Ld("System.Single", "RoR2.PrimarySkillShurikenBehavior", "damageCoefficientBase"), Ld("System.Single", "RoR2.PrimarySkillShurikenBehavior", "damageCoefficientPerStack") }),
            (SourceRule.LittleSun, m => new[] { Instruction.Create(OpCodes.Ldarg_0), Body, Damage, Ld("System.Single", "RoR2.LunarSunBehavior", "baseDamageCoefficient"), Instruction.Create(OpCodes.Mul), Instruction.Create(OpCodes.Stfld, F("System.Single", "RoR2.Projectile.FireProjectileInfo", "damage")) }),
            (SourceRule.WarBonds, m => new[] { Instruction.Create(OpCodes.Ldarg_0), Body, Damage, Instruction.Create(OpCodes.Ldarg_0), Ld("System.Single", "RoR2.BarrageOnBossBehaviour", "normalEnemyDamageRatio"), Instruction.Create(OpCodes.Mul) }),
            (SourceRule.Sawmerang, m => new[] { Instruction.Create(OpCodes.Ldarg_0), Instruction.Create(OpCodes.Call, M("RoR2.CharacterBody", "RoR2.EquipmentSlot", "get_characterBody")), Damage, Instruction.Create(OpCodes.Stfld, F("System.Single", "RoR2.Projectile.FireProjectileInfo", "damage")) }),
            (SourceRule.Dot, m => new[] { Instruction.Create(OpCodes.Ldloc_0), Damage, Instruction.Create(OpCodes.Stloc_1), Instruction.Create(OpCodes.Ldsfld, F("RoR2.DotController/DotDef[]", "RoR2.DotController", "dotDefs")), Instruction.Create(OpCodes.Ldarg_S, m.Parameters[0]) }),
            (SourceRule.Ground, m => {
                var get = new GenericInstanceMethod(M("System.Boolean", "UnityEngine.GameObject", "TryGetComponent")); get.GenericArguments.Add(T("RoR2.CharacterBody"));
                return new[] { Instruction.Create(OpCodes.Ldarg_0), Ld("UnityEngine.GameObject", "EntityStates.ImmobilizeState", "attackGameObject"), Instruction.Create(OpCodes.Ldloca_S, m.Body.Variables[2]), Instruction.Create(OpCodes.Callvirt, get),
                    Instruction.Create(OpCodes.Pop), Instruction.Create(OpCodes.Ldloc_1), Instruction.Create(OpCodes.Ldloc_2), Damage, Ld("System.Single", "EntityStates.ImmobilizeState", "minimumDamageCoefficient"), Instruction.Create(OpCodes.Mul), Instruction.Create(OpCodes.Add) }; }),
        };

        [Fact]
        public void EachRuleSelectsItsReadAndRefusesAChangedOne()
        {
            foreach (var (rule, code) in rules)
            {
                MethodDefinition method = Method(code);
                Assert.Same(method.Body.Instructions.Single(CombatSourceResolver.DamageRead), Select(method, rule).Single());
                Instruction next = method.Body.Instructions.Single(CombatSourceResolver.DamageRead).Next;
                // Turning the instruction after the read into a nop, in place, must make Select
                // throw for every rule.
                next.OpCode = OpCodes.Nop; next.Operand = null;
                Assert.Contains("Semantic damage roles changed", Assert.Throws<InvalidOperationException>(() => Select(method, rule)).Message);
            }
            Assert.Contains("Missing semantic rule", Assert.Throws<InvalidOperationException>(() => Select(Method(rules[0].code), SourceRule.Strict)).Message);
            // Skip(3) drops the item load, the GetItemCountEffective call and the store to local
            // 2, so the count loaded later has no source.
            Assert.Contains("item-count source changed", Assert.Throws<InvalidOperationException>(() => Select(Method(m => rules[1].code(m).Skip(3).ToArray()), SourceRule.StunAndPierce)).Message);
        }

        [Fact]
        public void SawmerangMatchesByItsLocalFunctionPrefix()
        {
            SourceSpec saw = CombatSourcePlan.All.Single(s => s.Rule == SourceRule.Sawmerang);
            string name = "<FireSaw>g__FireSingleSaw|42_0";
            string full = "System.Void RoR2.EquipmentSlot::" + name + "(RoR2.CharacterBody,UnityEngine.Vector3,UnityEngine.Quaternion)";
            // Matches needs both the full signature and the name: a Vector2 parameter fails, and
            // so does FireSaw in place of FireSingleSaw.
            Assert.True(CombatSourceResolver.Matches(saw, full, name));
            Assert.False(CombatSourceResolver.Matches(saw, full.Replace("Vector3", "Vector2"), name));
            Assert.False(CombatSourceResolver.Matches(saw, full.Replace("FireSingleSaw", "FireSaw"), name.Replace("FireSingleSaw", "FireSaw")));
            MethodDefinition caller = Method(m => new[] { Instruction.Create(OpCodes.Call, M("System.Void", "RoR2.EquipmentSlot", name, "RoR2.CharacterBody", "UnityEngine.Vector3", "UnityEngine.Quaternion")) });
            // ValidateSawCaller accepts a caller whose call targets that exact local function and
            // throws when the expected suffix is 43_0.
            CombatSourceResolver.ValidateSawCaller(caller, full);
            Assert.Throws<InvalidOperationException>(() => CombatSourceResolver.ValidateSawCaller(caller, full.Replace("42_0", "43_0")));
        }

        /// <summary>The stand-in's ShieldBooster body, changed; CombatHooks.Apply must refuse it and leave it as it was.</summary>
        static void Refused(Action<Mono.Collections.Generic.Collection<Instruction>> change, string why)
        {
            SourceSpec spec = CombatSourcePlan.All.Single(s => s.Key == "ShieldBooster");
            // DynamicMethodDefinition gives an editable Cecil copy of the real
            // GetShieldBoosterDamage body.
            using var read = new DynamicMethodDefinition(typeof(HealthComponent).GetMethod(nameof(HealthComponent.GetShieldBoosterDamage)));
            var body = read.Definition.Body.Instructions;
            change(body);
            // The text is taken after the change and compared again after Apply throws, so Apply
            // must refuse before it edits anything.
            string before = string.Join("\n", body);
            Assert.Contains(why, Assert.Throws<InvalidOperationException>(() => CombatHooks.Apply(new ILContext(read.Definition), spec)).Message);
            Assert.Equal(before, string.Join("\n", body));
        }

        [Fact]
        public void ApplyRefusesChangedBodies()
        {
            // Inserting a copy of the call at index 2 right after it makes a second native read.
            // The other cases remove the first two instructions, or change an opcode before or
            // after the anchor.
            Refused(b => b.Insert(3, Instruction.Create(OpCodes.Callvirt, (MethodReference)b[2].Operand)), "Native read count changed");
            Refused(b => { b.RemoveAt(0); b.RemoveAt(0); }, "Truncated anchor");
            Refused(b => b[1].OpCode = OpCodes.Ldflda, "Pre-anchor changed");
            Refused(b => b[5].OpCode = OpCodes.Call, "Post-anchor changed");
        }
    }
}
