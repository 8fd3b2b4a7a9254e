/*
 * Replaces the damage of player-controlled Commando skills with a model that splits damage into a
 * base value plus AD and AP parts, and shows the results in skill text and tooltips. Awake
 * subscribes every hook, but Active becomes true only in CatalogReady, after the skill tokens and
 * Barrage's bullet count check out. Every damage path tests Active through Stats.Applies.
 * Recalculate sets level growth to 1% of base. The IL patches and PhaseProjectile send each hit
 * through Stats.SkillDamage. That method builds base, AD and AP from level and the attribute pool,
 * then multiplies by how far the native damage snapshot sits above the plain 1%-growth value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using ThreeChoiceChests;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using BaseUnityPlugin=BepInEx.BaseUnityPlugin;
using DmgOrigin=On.RoR2.CharacterBody;
namespace ADAPPrototype
{
    /// <summary>
    /// Both dependencies are hard, so BepInEx skips loading this plugin unless both are present.
    /// </summary>
    [BepInPlugin(Guid,"RoR2 AD/AP Commando Slice","0.0.1")]
    [BepInDependency("com.bepis.r2api.networking",BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.local.threechoicechests",BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin:BaseUnityPlugin
    {
        /// <summary>
        /// Active gates all damage rewriting and text changes. hooksStarted records that Awake got
        /// past the bridge, which tells RemoveHooks whether there is anything to undo.
        /// </summary>
        public const string Guid="com.local.ror2adapprototype"; internal static ManualLogSource Log; internal static bool Active; bool hooksStarted;
        void Awake()
        {
            Log=Logger;
            // If the bridge refuses, Awake returns with nothing hooked and hooksStarted false.
            // hooksStarted is set before the first Install call, so a throw partway through still
            // lets the catch unwind whatever was already attached.
            try{ if(!BridgeBootstrap.Install()) return; hooksStarted=true; Patches.Install(); AlternateSkills.Install(); SabotageSkill.Install(); CombatHooks.Install(); LunarItemDamage.Install(); On.RoR2.CharacterBody.RecalculateStats+=Recalculate; On.EntityStates.Commando.CommandoWeapon.FireFMJ.ModifyProjectileInfo+=PhaseProjectile; On.RoR2.Language.GetLocalizedStringByToken+=Descriptions.Localize; BuildInfoUI.Install(); RoR2Application.onLoad+=CatalogReady; Run.onRunStartGlobal+=RunStarted; Run.onRunDestroyGlobal+=RunEnded; NetworkManagerSystem.onStopClientGlobal+=NetworkStopped; NetworkManagerSystem.onStopServerGlobal+=NetworkStopped; ChoiceGrowth.Changed+=GrowthChanged; Logger.LogInfo("[ADAP Init] TCC API v1 bridge subscribed; ADAP owns frozen rolls, ledger and protocol v2. Legacy item hooks are not installed.");}
            catch(Exception e){Active=false;Log.LogError("[ADAP FATAL] Slice registration failed: "+e);RemoveHooks();}
        }
        void CatalogReady(){
            try{
                // Barrage's per-bullet coefficients are the total divided by baseBulletCount, so a
                // zero or negative count is rejected here, before anything can divide by it.
                Descriptions.ResolveSkills(); AlternateSkills.Resolve(); SabotageSkill.Resolve(); if(EntityStates.Commando.CommandoWeapon.FireBarrage.baseBulletCount<=0)throw new InvalidOperationException("Native Barrage baseBulletCount must be positive.");
                // Active is turned on only after every resolve step and the count check succeed.
                // If any of them throws, the catch keeps the slice inert.
                Active=true; Logger.LogInfo($"[ADAP Ready] Growth={0.01f:P0}; native Barrage base count={EntityStates.Commando.CommandoWeapon.FireBarrage.baseBulletCount}; native item effects remain enabled.");
            }catch(Exception e){Active=false;Log.LogError("[ADAP FATAL] Catalog/API validation failed: "+e);}
        }
        /// <summary>
        /// A new run clears the growth state, the report dedupe cache, the skill-log sample counter
        /// and the independent damage state.
        /// </summary>
        static void RunStarted(Run run){ ChoiceGrowth.Reset(run); Stats.ResetDiagnostics(); IndependentDamage.Reset(); }
        static void RunEnded(Run _) => ChoiceGrowth.Reset(null);
        static void NetworkStopped() => ChoiceGrowth.Reset(null);
        /// <summary>
        /// Growth is ticked every frame only while the hooks are installed.
        /// </summary>
        void Update(){ if(hooksStarted) ChoiceGrowth.Tick(); }
        /// <summary>
        /// When the attribute pool changes, every applying body is reported again. Report skips any
        /// body whose level and points match its last logged key.
        /// </summary>
        static void GrowthChanged(){foreach(CharacterBody b in CharacterBody.readOnlyInstancesList) if(Stats.Applies(b)) Stats.Report(b);}
        static void Recalculate(DmgOrigin.orig_RecalculateStats orig,CharacterBody self){
            if(!Stats.Applies(self)){orig(self);return;}
            // levelDamage is swapped only for the duration of orig, so the stat pass uses
            // 1%-of-base growth. The finally restores the field even if orig throws, so the body
            // is never left with the modified value.
            float saved=self.levelDamage; try{self.levelDamage=self.baseDamage*0.01f;orig(self);}finally{self.levelDamage=saved;}Stats.Report(self);
        }
        /// <summary>
        /// Native projectile setup runs first. The projectile damage is then replaced, and the
        /// state's damageStat snapshot is passed in so any existing multipliers carry through
        /// ExistingDamageScale.
        /// </summary>
        static void PhaseProjectile(On.EntityStates.Commando.CommandoWeapon.FireFMJ.orig_ModifyProjectileInfo orig,EntityStates.Commando.CommandoWeapon.FireFMJ self,ref RoR2.Projectile.FireProjectileInfo info){orig(self,ref info);CharacterBody body=StateAccess.Body(self);if(Stats.Applies(body))info.damage=Stats.SkillDamage(body,StateAccess.Damage(self),SliceTuning.PhaseRound,"PhaseRound");}
        void RemoveHooks()
        {
            // Clearing Active first disables damage logic immediately. Resetting hooksStarted
            // makes a second call, such as OnDestroy after a failed Awake, a no-op.
            Active=false; if(!hooksStarted) return; hooksStarted=false;
            BridgeBootstrap.Uninstall();
            RoR2Application.onLoad-=CatalogReady; Run.onRunStartGlobal-=RunStarted; Run.onRunDestroyGlobal-=RunEnded; NetworkManagerSystem.onStopClientGlobal-=NetworkStopped; NetworkManagerSystem.onStopServerGlobal-=NetworkStopped; ChoiceGrowth.Changed-=GrowthChanged; On.RoR2.CharacterBody.RecalculateStats-=Recalculate; On.EntityStates.Commando.CommandoWeapon.FireFMJ.ModifyProjectileInfo-=PhaseProjectile; On.RoR2.Language.GetLocalizedStringByToken-=Descriptions.Localize; BuildInfoUI.Uninstall(); LunarItemDamage.Remove(); CombatHooks.Remove(); SabotageSkill.Remove(); AlternateSkills.Remove(); Patches.Remove(); ChoiceGrowth.Reset(null);
        }
        void OnDestroy()=>RemoveHooks();
    }

    public static class Patches
    {
        internal static void Install(){IL.EntityStates.Commando.CommandoWeapon.FirePistol2.FireBullet+=Primary; IL.EntityStates.Commando.CommandoWeapon.FireBarrage.FireBullet+=BarrageDamage;}
        internal static void Remove(){IL.EntityStates.Commando.CommandoWeapon.FirePistol2.FireBullet-=Primary;IL.EntityStates.Commando.CommandoWeapon.FireBarrage.FireBullet-=BarrageDamage;}
        /// <summary>
        /// Requires exactly one matching field access. Zero or several matches throw, so a changed
        /// method body fails instead of being patched at a guessed spot.
        /// </summary>
        static Instruction SingleField(ILContext il, Code code, string type, string name){Instruction[] items=il.Body.Instructions.Where(i=>i.OpCode.Code==code&&i.Operand is Mono.Cecil.FieldReference f&&f.DeclaringType.FullName==type&&f.Name==name).ToArray();if(items.Length!=1)throw new InvalidOperationException(il.Method.FullName+": "+name+" expected one anchor, got "+items.Length);return items[0];}
        static void ReplaceDamage(ILContext il,string type,Func<SkillCoefficients> coefficients,string source){
            // Two anchors are used: the load of the state type's static damageCoefficient, and the
            // load of the damageStat snapshot.
            Instruction loadCoefficient=SingleField(il,Code.Ldsfld,type,"damageCoefficient");
            Instruction loadSnapshot=SingleField(il,Code.Ldfld,"EntityStates.BaseState","damageStat");
            ILCursor c=new ILCursor(il);
            // Ldarg_0 pushes the state, so the delegate consumes the value just loaded plus the
            // state and pushes one float back. The stack shape is unchanged. For applying bodies
            // the native coefficient becomes 1, because the model's damage already includes the
            // skill coefficients.
            c.Goto(loadCoefficient,MoveType.After);c.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);c.EmitDelegate<Func<float,EntityStates.BaseState,float>>((native,state)=>{
                return Stats.Applies(StateAccess.Body(state))?1f:native;
            });
            // Replaces the damageStat value with the full model damage. The original snapshot is
            // still passed in so SkillDamage can derive the scale from it.
            c.Goto(loadSnapshot,MoveType.After);c.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);c.EmitDelegate<Func<float,EntityStates.BaseState,float>>((native,state)=>{
                CharacterBody body=StateAccess.Body(state); return Stats.Applies(body)?Stats.SkillDamage(body,native,coefficients(),source):native;
            });
        }
        public static void Primary(ILContext il)=>ReplaceDamage(il,typeof(EntityStates.Commando.CommandoWeapon.FirePistol2).FullName,()=>SliceTuning.Primary,"DoubleTap");
        /// <summary>
        /// The coefficients are read through a lambda at fire time, so BarragePerBullet reflects
        /// the current baseBulletCount rather than a value captured when the patch was applied.
        /// </summary>
        public static void BarrageDamage(ILContext il)=>ReplaceDamage(il,typeof(EntityStates.Commando.CommandoWeapon.FireBarrage).FullName,()=>Stats.BarragePerBullet,"BarrageBullet");
    }

    internal static class Stats
    {
        /// <summary>
        /// damageSamples limits skill logging to 80 lines per run. lastReports maps an owner's
        /// netId to its last logged "level:AD:AP" key.
        /// </summary>
        static int damageSamples; static readonly Dictionary<uint,string> lastReports=new Dictionary<uint,string>();
        public static void ResetDiagnostics(){damageSamples=0;lastReports.Clear();}
        public static void Report(CharacterBody body)
        {
            if(!Applies(body))return;
            AttributePool pool=ChoiceGrowth.GetPool(body.master);
            string key=body.level.ToString("R")+":"+pool.ADPoints+":"+pool.APPoints;
            // The master's netId is preferred so the dedupe key stays stable across body respawns.
            // The body's own netId is used only when there is no master.
            uint networkKey=body.master?((UnityEngine.Networking.NetworkBehaviour)body.master).netId.Value:((UnityEngine.Networking.NetworkBehaviour)body).netId.Value;
            if(lastReports.TryGetValue(networkKey,out string previous)&&previous==key)return;
            lastReports[networkKey]=key;
            DamageValues v=Values(body);
            Plugin.Log.LogInfo($"[ADAP Stats] owner={networkKey} level={body.level:F0} totalAD={pool.ADPoints}% totalAP={pool.APPoints}% Base={v.BaseDamage:F3} AD={v.AD:F3} AP={v.AP:F3}");
        }
        public static bool IsCommando(CharacterBody body) => body && body.baseNameToken=="COMMANDO_BODY_NAME";
        public static bool Applies(CharacterBody body) => Plugin.Active && IsCommando(body) && body.isPlayerControlled;
        public static float Level1BaseDamage(CharacterBody body)
        {
            // The catalog prefab's baseDamage gives the unmodified level-1 value. If no prefab is
            // found, the instance's own baseDamage is used instead.
            if(!body)return 0f; CharacterBody prefab=BodyCatalog.GetBodyPrefabBodyComponent(body.bodyIndex); return prefab?prefab.baseDamage:body.baseDamage;
        }
        public static DamageValues Values(CharacterBody body)
        {
            if(!body)return default(DamageValues); AttributePool pool=ChoiceGrowth.GetPool(body.master);
            // Growth is fixed at 1% per level, matching the levelDamage that Recalculate installs.
            // The pool supplies AD and AP as fractions.
            return DamageModel.Calculate(Level1BaseDamage(body),body.level,0.01f,pool.ADPercent,pool.APPercent);
        }
        public static float ExistingDamageScale(CharacterBody body,float stateDamage)
        {
            if(!body || !Applies(body)) return 1f;
            // For example, with baseDamage 12 at level 3, expected is 12 × 1.02 = 12.24. A
            // snapshot of 14.688 then gives a scale of 1.2. The Max guard keeps a zero base from
            // dividing by zero.
            float expected=body.baseDamage * (1f + 0.01f*Mathf.Max(0f,body.level-1f));
            return stateDamage/Mathf.Max(0.0001f,expected);
        }
        public static float SkillDamage(CharacterBody body,float stateDamage,SkillCoefficients coefficients,string source)
        {
            // The coefficient damage is computed from the freshly calculated base, AD and AP, then
            // multiplied by the scale taken from the native snapshot.
            DamageValues values=Values(body); float damage=coefficients.Damage(values.BaseDamage,values.AD,values.AP)*ExistingDamageScale(body,stateDamage);
            if(damageSamples++<80) Plugin.Log.LogInfo($"[ADAP Skill] owner={body.master?.netId} skill={source} level={body.level:F0} Base={values.BaseDamage:F3} AD={values.AD:F3} AP={values.AP:F3} damage={damage:F3}");
            return damage;
        }
        public static SkillCoefficients BarragePerBullet=>SliceTuning.BarrageTotal.Divide(EntityStates.Commando.CommandoWeapon.FireBarrage.baseBulletCount);
        /// <summary>
        /// The shot count is the base count times attack speed, truncated and never below 1. For
        /// example, a base of 6 at attack speed 1.5 gives 9 shots.
        /// </summary>
        public static int BarrageShots(CharacterBody body)=>Mathf.Max(1,(int)(EntityStates.Commando.CommandoWeapon.FireBarrage.baseBulletCount*body.attackSpeed));
    }

    internal static class StateAccess
    {
        /// <summary>
        /// Built once during type initialization. A missing or retyped damageStat field throws at
        /// that point, so the first use of StateAccess fails instead of reading the wrong field.
        /// </summary>
        static readonly Func<EntityStates.BaseState,float> damage=CreateDamageGetter();
        /// <summary>
        /// Returns null when the state has no outer state machine. Applies treats null as not
        /// applying.
        /// </summary>
        public static CharacterBody Body(EntityStates.EntityState state)=>state.outer?state.outer.commonComponents.characterBody:null;
        public static float Damage(EntityStates.BaseState state)=>damage(state);
        static Func<EntityStates.BaseState,float> CreateDamageGetter()
        {
            FieldInfo field=typeof(EntityStates.BaseState).GetField("damageStat",BindingFlags.NonPublic|BindingFlags.Instance);
            if(field==null||field.FieldType!=typeof(float))throw new MissingFieldException("BaseState.damageStat changed.");
            // skipVisibility is true, so the emitted method can read the non-public field
            // directly, without a reflection lookup on each call.
            DynamicMethod method=new DynamicMethod("ADAP_ReadNativeDamageSnapshot",typeof(float),new[]{typeof(EntityStates.BaseState)},typeof(StateAccess),true);
            ILGenerator il=method.GetILGenerator(); il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);il.Emit(System.Reflection.Emit.OpCodes.Ldfld,field);il.Emit(System.Reflection.Emit.OpCodes.Ret);
            return (Func<EntityStates.BaseState,float>)method.CreateDelegate(typeof(Func<EntityStates.BaseState,float>));
        }
    }

    public readonly struct DamageValues
    {
        /// <summary>
        /// The bonus values are the parts of AD and AP above base. They are zero when the matching
        /// percent is zero.
        /// </summary>
        public float BaseDamage{get;} public float AD{get;} public float AP{get;} public float BonusAD=>AD-BaseDamage; public float BonusAP=>AP-BaseDamage;
        internal DamageValues(float baseDamage,float ad,float ap){BaseDamage=baseDamage;AD=ad;AP=ap;}
    }

    public static class DamageModel
    {
        public static DamageValues Calculate(float level1BaseDamage,float level,float growth,float totalADPercent,float totalAPPercent)
        {
            // For example, level-1 base 12 at level 5 with growth 0.01 gives Base = 12.48. An AD
            // of 0.1 then gives 13.728, and an AP of 0.2 gives 14.976. Levels below 1 are clamped
            // to no growth.
            float Base=level1BaseDamage*(1f+growth*Math.Max(0f,level-1f));
            return new DamageValues(Base,Base*(1f+totalADPercent),Base*(1f+totalAPPercent));
        }
        public static float SkillDamage(DamageValues stats,float adCoefficient,float apCoefficient)=>adCoefficient*stats.AD+apCoefficient*stats.AP;
    }
    /// <summary>
    /// Weights the AD and AP bonus parts separately on top of base. Dual (1,1) with the example
    /// values above gives 12.48 + 1.248 + 2.496 = 16.224 before the coefficient.
    /// </summary>
    public readonly struct IndependentScaling
    {
        public float ADWeight{get;} public float APWeight{get;}
        IndependentScaling(float adWeight,float apWeight){ADWeight=adWeight;APWeight=apWeight;}
        public static IndependentScaling PureAD=>new IndependentScaling(1f,0f);
        public static IndependentScaling PureAP=>new IndependentScaling(0f,1f);
        public static IndependentScaling Dual=>new IndependentScaling(1f,1f);
        public static IndependentScaling WeightedDual(float adWeight,float apWeight)=>new IndependentScaling(adWeight,apWeight);
        public float EffectiveStat(DamageValues stats)=>stats.BaseDamage+ADWeight*stats.BonusAD+APWeight*stats.BonusAP;
        public float Damage(DamageValues stats,float coefficient)=>coefficient*EffectiveStat(stats);
    }

    static class AttributeText
    {
        public const string ADColor="#F2A65A";
        public const string APColor="#66B5F5";
        public const string BaseColor="#F6D365";
        /// <summary>
        /// Uses invariant culture with at most two decimals, so 0.125 formats through Percent as
        /// "12.5%" in every locale.
        /// </summary>
        public static string Number(float value)=>value.ToString("0.##",CultureInfo.InvariantCulture);
        public static string Percent(float value)=>Number(value*100f)+"%";
        public static string Color(string text,string color)=>"<color="+color+">"+text+"</color>";
        public static string AD(float value)=>Color(Percent(value)+" AD",ADColor);
        public static string AP(float value)=>Color(Percent(value)+" AP",APColor);
        public static string Base(float value)=>Color(Percent(value)+" Base",BaseColor);
        public static string StatLine(float ad,float ap)
        {
            // Zero parts are omitted. When both parts are present they are joined by one space,
            // and when both are zero the result is empty.
            string text=ad!=0f?Color("AD+"+Percent(ad),ADColor):"";
            if(ap!=0f) text+=(text.Length>0?" ":"")+Color("AP+"+Percent(ap),APColor);
            return text;
        }
    }

    static class Descriptions
    {
        static readonly Dictionary<string,string> skills=new Dictionary<string,string>();
        /// <summary>
        /// Checks the globally current language. Localize instead checks the Language instance it
        /// was handed.
        /// </summary>
        public static bool IsChinese=>string.Equals(Language.currentLanguageName,"zh-CN",StringComparison.OrdinalIgnoreCase);
        public static string CurrentAttributes(float ad,float ap,bool prefix)=>
            (prefix?(IsChinese?"当前：":"Current: "):"")
            +AttributeText.Color("AD "+AttributeText.Number(ad),AttributeText.ADColor)
            +"　"
            +AttributeText.Color("AP "+AttributeText.Number(ap),AttributeText.APColor);
        public static void ResolveSkills()
        {
            // The map is rebuilt from scratch, keyed by description token and holding the slot
            // name the text builder expects.
            skills.Clear();
            foreach(RoR2.Skills.SkillDef def in RoR2.Skills.SkillCatalog.allSkillDefs){ Type type=def.activationState.stateType;
                if(type==typeof(EntityStates.Commando.CommandoWeapon.FirePistol2))skills[def.skillDescriptionToken]="Primary";
                else if(type==typeof(EntityStates.Commando.CommandoWeapon.FireFMJ))skills[def.skillDescriptionToken]="Phase";
                else if(type==typeof(EntityStates.Commando.CommandoWeapon.FireBarrage))skills[def.skillDescriptionToken]="Barrage";}
            // Fails unless exactly three distinct tokens were found. A shared token, or extra
            // skill definitions using these states with their own tokens, would change the count.
            if(skills.Count!=3)throw new InvalidOperationException("Expected three Commando skill description tokens.");
        }
        public static string Localize(On.RoR2.Language.orig_GetLocalizedStringByToken orig,Language self,string token)
        {
            string original=orig(self,token); if(!Plugin.Active)return original; bool chinese=string.Equals(self?.name,"zh-CN",StringComparison.OrdinalIgnoreCase);
            // Mapped skill tokens get generated text, falling back to the native string when the
            // builder returns null. Other tokens go to the alternate skills, then sabotage, then
            // the native string.
            if(skills.TryGetValue(token,out string slot))return SkillFeedbackText.Description(slot,chinese,EntityStates.Commando.CommandoWeapon.FireBarrage.baseBulletCount)??original;
            return AlternateSkills.Localize(token,chinese)??SabotageSkill.Localize(token,chinese)??original;
        }
    }

    public static class BuildInfo
    {
        public static DamageValues GetCoreStats(CharacterBody body)=>Stats.Values(body);
        public static float GetBaseDamage(CharacterBody body)=>Stats.Values(body).BaseDamage;
        /// <summary>
        /// Scales by the body's current damage rather than a skill-state snapshot, so the shown
        /// values include the same existing multipliers. A null body gives 0.
        /// </summary>
        public static float GetCurrentAD(CharacterBody body)=>body?Stats.Values(body).AD*Stats.ExistingDamageScale(body,body.damage):0f;
        public static float GetCurrentAP(CharacterBody body)=>body?Stats.Values(body).AP*Stats.ExistingDamageScale(body,body.damage):0f;
        /// <summary>
        /// For non-applying bodies it returns false with both outputs set to 0.
        /// </summary>
        public static bool TryGetCurrent(CharacterBody body,out float ad,out float ap){ad=ap=0f;if(!Stats.Applies(body))return false;ad=GetCurrentAD(body);ap=GetCurrentAP(body);return true;}
        internal static string SkillTooltip(GenericSkill skill)
        {
            CharacterBody body=skill?skill.characterBody:null;
            // A null result tells callers to leave the native tooltip alone.
            if(!Stats.Applies(body)||!skill.skillDef)return null;
            Type state=skill.skillDef.activationState.stateType; SkillCoefficients source; string slot;
            if(state==typeof(EntityStates.Commando.CommandoWeapon.FirePistol2)){source=SliceTuning.Primary;slot="Primary";}
            else if(state==typeof(EntityStates.Commando.CommandoWeapon.FireFMJ)){source=SliceTuning.PhaseRound;slot="Phase";}
            else if(state==typeof(EntityStates.Commando.CommandoWeapon.FireBarrage)){source=Stats.BarragePerBullet;slot="Barrage";}
            else {string alternate=AlternateSkills.Tooltip(skill);return alternate??SabotageSkill.Tooltip(skill);}
            DamageValues values=Stats.Values(body);
            // Uses the same formula as Stats.SkillDamage, but scales by body.damage, so the
            // tooltip follows live stat changes between shots.
            float damage=source.Damage(values.BaseDamage,values.AD,values.AP)*Stats.ExistingDamageScale(body,body.damage);
            string text=RoR2.Language.GetString(skill.skillDef.skillDescriptionToken);
            return SkillFeedbackText.AppendDamage(text,slot,Descriptions.IsChinese,damage,Stats.BarrageShots(body),body.attackSpeed);
        }
    }

    static class BuildInfoUI
    {
        static bool installed;
        internal static void Install()
        {
            // The installed flag makes Install idempotent. If any hook throws, the partial install
            // is undone and the exception is rethrown up to Awake's handler.
            if(installed)return; installed=true;
            try{On.RoR2.UI.ScoreboardController.OnEnable+=ScoreboardEnable;On.RoR2.UI.SkillIcon.LateUpdate+=SkillUpdate;On.RoR2.UI.TooltipController.SetTooltipProvider+=TooltipContent;ChoiceAttributeUI.Install();Plugin.Log.LogInfo("[ADAP UI] SkillIcon.LateUpdate / scoreboard / tooltip hooks installed.");}
            catch{Uninstall();throw;}
        }
        static void ScoreboardEnable(On.RoR2.UI.ScoreboardController.orig_OnEnable orig,ScoreboardController self)
        {
            // Reuses an existing ScoreboardBuildInfo so repeated enables do not stack components.
            orig(self); ScoreboardBuildInfo info=self.GetComponent<ScoreboardBuildInfo>(); if(!info)info=self.gameObject.AddComponent<ScoreboardBuildInfo>(); info.Initialize(self);
        }
        static void SkillUpdate(On.RoR2.UI.SkillIcon.orig_LateUpdate orig,SkillIcon self)
        {
            orig(self); if(!self.tooltipProvider)return;
            string tooltip=BuildInfo.SkillTooltip(self.targetSkill); SkillDamageTooltip marker=self.GetComponent<SkillDamageTooltip>();
            // When the skill no longer applies, the marker puts back the provider's earlier
            // override text.
            if(tooltip==null){if(marker)marker.Restore();return;}
            if(!marker)marker=self.gameObject.AddComponent<SkillDamageTooltip>(); marker.Set(self.tooltipProvider,tooltip);
        }
        static void TooltipContent(On.RoR2.UI.TooltipController.orig_SetTooltipProvider orig,RoR2.UI.TooltipController self,RoR2.UI.TooltipProvider provider)
        {
            RoR2.UI.SkillIcon icon=provider?provider.GetComponent<RoR2.UI.SkillIcon>():null;
            // overrideBodyText is set before orig so the controller builds its body from the new
            // text when it opens.
            if(icon){string tooltip=BuildInfo.SkillTooltip(icon.targetSkill);if(tooltip!=null)provider.overrideBodyText=tooltip;}
            orig(self,provider);
            LiveSkillDamageTooltip live=self.GetComponent<LiveSkillDamageTooltip>();
            // A live refresher is bound only while the skill has damage text. Otherwise an
            // existing one is rebound with a null skill, which stops its LateUpdate from writing.
            if(icon&&BuildInfo.SkillTooltip(icon.targetSkill)!=null){if(!live)live=self.gameObject.AddComponent<LiveSkillDamageTooltip>();live.Bind(self,provider,icon.targetSkill);}
            else if(live)live.Bind(self,provider,null);
        }
        internal static void Uninstall()
        {
            if(!installed)return;installed=false;ChoiceAttributeUI.Uninstall();
            On.RoR2.UI.ScoreboardController.OnEnable-=ScoreboardEnable;On.RoR2.UI.SkillIcon.LateUpdate-=SkillUpdate;On.RoR2.UI.TooltipController.SetTooltipProvider-=TooltipContent;
            // Passing true also finds components on inactive objects. Each one restores its text
            // before being destroyed.
            foreach(ScoreboardBuildInfo info in UnityEngine.Object.FindObjectsOfType<ScoreboardBuildInfo>(true)){info.Dispose();UnityEngine.Object.Destroy(info);}
            foreach(SkillDamageTooltip marker in UnityEngine.Object.FindObjectsOfType<SkillDamageTooltip>(true)){marker.Restore();UnityEngine.Object.Destroy(marker);}
            foreach(LiveSkillDamageTooltip live in UnityEngine.Object.FindObjectsOfType<LiveSkillDamageTooltip>(true)){live.Dispose();UnityEngine.Object.Destroy(live);}
        }
    }

    sealed class LiveSkillDamageTooltip:MonoBehaviour
    {
        /// <summary>
        /// nextRefresh uses unscaled time, so refreshing continues while the game is paused.
        /// </summary>
        RoR2.UI.TooltipController controller; RoR2.UI.TooltipProvider provider; GenericSkill skill; float nextRefresh;
        internal void Bind(RoR2.UI.TooltipController target,RoR2.UI.TooltipProvider source,GenericSkill targetSkill){controller=target;provider=source;skill=targetSkill;nextRefresh=0f;}
        void LateUpdate()
        {
            if(!skill||!controller||!controller.bodyLabel||Time.unscaledTime<nextRefresh)return;
            // The label is refreshed at most every 0.1 seconds, and is written only when the text
            // actually differs.
            nextRefresh=Time.unscaledTime+0.1f;string tooltip=BuildInfo.SkillTooltip(skill);
            if(tooltip!=null&&controller.bodyLabel.text!=tooltip)controller.bodyLabel.text=tooltip;
        }
        /// <summary>
        /// Puts the provider's own body text back into the label and drops the skill so later
        /// frames do nothing.
        /// </summary>
        internal void Dispose(){if(controller&&controller.bodyLabel&&provider)controller.bodyLabel.text=provider.bodyText;skill=null;}
    }

    sealed class SkillDamageTooltip:MonoBehaviour
    {
        RoR2.UI.TooltipProvider provider; string original;
        internal void Set(RoR2.UI.TooltipProvider target,string text)
        {
            // The original override text is captured only on the first Set, so later calls don't
            // record this mod's own text as the original.
            if(!provider){provider=target;original=target.overrideBodyText;}
            target.overrideBodyText=text;target.disableBodyRichText=false;
        }
        /// <summary>
        /// Clearing provider means a later Set captures a fresh original. It also makes the
        /// OnDestroy call after an explicit Restore a no-op.
        /// </summary>
        internal void Restore(){if(provider)provider.overrideBodyText=original;provider=null;}
        void OnDestroy()=>Restore();
    }
}
