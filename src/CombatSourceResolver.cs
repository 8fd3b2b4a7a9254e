using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
namespace ADAPPrototype { static class CombatSourceResolver {
    /// <summary>
    /// For Sawmerang, the reflected name replaces itself with the prefix ending in '|', so
    /// spec.Method holds only that prefix and the text after '|' is never compared.
    /// </summary>
    internal static bool Matches(SourceSpec spec, string fullName, string name) => spec.Rule==SourceRule.Sawmerang ? name.StartsWith("<FireSaw>g__FireSingleSaw|",StringComparison.Ordinal) && fullName.Replace(name,"<FireSaw>g__FireSingleSaw|")==spec.Method : fullName==spec.Method;
    internal static bool DamageRead(Instruction i) => Call(i,"System.Single RoR2.CharacterBody::get_damage()");
    internal static void ValidateSawCaller(MethodDefinition caller,string nativeTarget) { if(!caller.Body.Instructions.Any(i=>i.Operand is MethodReference m&&m.FullName==nativeTarget)) throw new InvalidOperationException("Sawmerang local function is no longer called by FireSaw."); }
    /// <summary>
    /// These helpers return false or -1 on null, so pattern chains that run past either end of the
    /// body fail to match instead of throwing.
    /// </summary>
    static bool Call(Instruction i,string member)=>i!=null && (i.OpCode==OpCodes.Call || i.OpCode==OpCodes.Callvirt) && i.Operand is MethodReference m && m.FullName==member;
    static bool Field(Instruction i,string member)=>i!=null && (i.OpCode==OpCodes.Ldfld || i.OpCode==OpCodes.Ldsfld) && i.Operand is FieldReference f && f.FullName==member;
    static bool Code(Instruction i,OpCode code)=>i!=null && i.OpCode==code;
    /// <summary>
    /// Exact comparison works because the operand is the literal constant itself, e.g. 0.4f.
    /// </summary>
    static bool Float(Instruction i,float value)=>Code(i,OpCodes.Ldc_R4) && (float)i.Operand==value;
    /// <summary>
    /// Returns the local's index for short and long forms and -1 otherwise; store switches to
    /// stloc. ldloc.2 gives 2, ldloc.s V_5 gives 5.
    /// </summary>
    static int Local(Instruction i,bool store=false) { if(i==null) return -1; if(i.OpCode==(store?OpCodes.Stloc_0:OpCodes.Ldloc_0)) return 0; if(i.OpCode==(store?OpCodes.Stloc_1:OpCodes.Ldloc_1)) return 1; if(i.OpCode==(store?OpCodes.Stloc_2:OpCodes.Ldloc_2)) return 2; if(i.OpCode==(store?OpCodes.Stloc_3:OpCodes.Ldloc_3)) return 3; return (i.OpCode==(store?OpCodes.Stloc:OpCodes.Ldloc) || i.OpCode==(store?OpCodes.Stloc_S:OpCodes.Ldloc_S)) && i.Operand is VariableDefinition v ? v.Index : -1; }
    static bool Body(Instruction read)=>Call(read.Previous,"RoR2.CharacterBody RoR2.Items.BaseItemBodyBehavior::get_body()") && Code(read.Previous.Previous,OpCodes.Ldarg_0);
    static bool SelfBody(Instruction read)=>Field(read.Previous,"RoR2.CharacterBody RoR2.HealthComponent::body") && Code(read.Previous.Previous,OpCodes.Ldarg_0);
    /// <summary>
    /// The read must be followed by a local load and then Util.OnKillProcDamage.
    /// </summary>
    static bool KillConsumer(Instruction read)=>Local(read.Next)>=0 && Call(read.Next.Next,"System.Single RoR2.Util::OnKillProcDamage(System.Single,System.Single)");
    internal static Instruction[] Select(MethodDefinition method,SourceSpec spec,Instruction[] reads) {
        int itemCount=-1;
        // Exactly one local may receive the StunAndPierce count. The rule then requires read * 0.4
        // * (float)count, with count loaded from that same local.
        if(spec.Rule==SourceRule.StunAndPierce) { var counts=method.Body.Instructions.Where(i=>Field(i,"RoR2.ItemDef RoR2.DLC2Content/Items::StunAndPierce") && Call(i.Next,"System.Int32 RoR2.Inventory::GetItemCountEffective(RoR2.ItemDef)") && Local(i.Next.Next,store:true)>=0).ToArray(); if(counts.Length!=1) throw new InvalidOperationException("StunAndPierce item-count source changed."); itemCount=Local(counts[0].Next.Next,store:true); }
        // Each rule describes the instructions around a damage read that mark its role. A rule
        // without an entry throws, failing that source.
        var targets=reads.Where(r=>spec.Rule switch {
            SourceRule.OnKill => Local(r.Previous)>=0 && KillConsumer(r),
            SourceRule.StunAndPierce => Local(r.Previous)>=0 && Float(r.Next,0.4f) && Code(r.Next.Next,OpCodes.Mul) && Local(r.Next.Next.Next)==itemCount && Code(r.Next.Next.Next.Next,OpCodes.Conv_R4) && Code(r.Next.Next.Next.Next.Next,OpCodes.Mul),
            SourceRule.Retaliation => (r.Previous.Operand is FieldReference f && f.Name=="attackerBody" && f.FieldType.FullName=="RoR2.CharacterBody" && f.DeclaringType?.DeclaringType?.FullName=="RoR2.HealthComponent" && KillConsumer(r)) || (SelfBody(r) && Float(r.Previous.Previous.Previous,1.6f) && Code(r.Next,OpCodes.Mul) && Local(r.Next.Next,store:true)>=0),
            SourceRule.Shuriken => Body(r) && Field(r.Next,"System.Single RoR2.PrimarySkillShurikenBehavior::damageCoefficientBase") && Field(r.Next.Next,"System.Single RoR2.PrimarySkillShurikenBehavior::damageCoefficientPerStack"),
            SourceRule.LittleSun => Body(r) && Field(r.Next,"System.Single RoR2.LunarSunBehavior::baseDamageCoefficient") && Code(r.Next.Next,OpCodes.Mul) && r.Next.Next.Next.Operand is FieldReference f && f.FullName=="System.Single RoR2.Projectile.FireProjectileInfo::damage",
            SourceRule.WarBonds => Body(r) && Code(r.Next,OpCodes.Ldarg_0) && Field(r.Next.Next,"System.Single RoR2.BarrageOnBossBehaviour::normalEnemyDamageRatio") && Code(r.Next.Next.Next,OpCodes.Mul),
            SourceRule.Sawmerang => Code(r.Previous.Previous,OpCodes.Ldarg_0) && Call(r.Previous,"RoR2.CharacterBody RoR2.EquipmentSlot::get_characterBody()") && Code(r.Next,OpCodes.Stfld) && ((FieldReference)r.Next.Operand).FullName=="System.Single RoR2.Projectile.FireProjectileInfo::damage",
            SourceRule.Dot => Local(r.Previous)>=0 && Local(r.Next,store:true)>=0 && Field(r.Next.Next,"RoR2.DotController/DotDef[] RoR2.DotController::dotDefs") && r.Next.Next.Next.Operand is ParameterDefinition p && p.Name=="dotIndex",
            SourceRule.Ground => r.Previous.Previous.Previous.Previous is var w && Code(w,OpCodes.Callvirt) && w.Operand is GenericInstanceMethod gm && gm.Name=="TryGetComponent" && gm.DeclaringType.FullName=="UnityEngine.GameObject" && gm.GenericArguments.Single().FullName=="RoR2.CharacterBody" && Field(w.Previous.Previous,"UnityEngine.GameObject EntityStates.ImmobilizeState::attackGameObject") && w.Previous.Operand is VariableDefinition v && v.Index==Local(r.Previous) && Field(r.Next,"System.Single EntityStates.ImmobilizeState::minimumDamageCoefficient") && Code(r.Next.Next,OpCodes.Mul) && Code(r.Next.Next.Next,OpCodes.Add),
            _ => throw new InvalidOperationException("Missing semantic rule: "+spec.Key)
        }).ToArray();
        // Any count other than ReplacementCount fails the whole source, so only a complete set of
        // reads is ever rewritten.
        if(targets.Length!=spec.ReplacementCount) throw new InvalidOperationException("Semantic damage roles changed: "+spec.Key+" expected="+spec.ReplacementCount+" found="+targets.Length);
        return targets;
    }
}}
