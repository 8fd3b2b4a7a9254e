/*
 * Routes the damage of two lunar skill states through IndependentDamage. For the secondary, native
 * ModifyProjectile fills the projectile info first, and its damage is then scaled by the ratio of
 * the IndependentDamage value to the state's native damage. For the detonation, an IL hook passes
 * the single damageStat read that feeds the detonation controller's snapshot through
 * IndependentDamage.Read. Each hook is added in its own try block, so one failing leaves the other
 * in place and its skill native.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using EntityStates.GlobalSkills.LunarDetonator;
using EntityStates.GlobalSkills.LunarNeedle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Projectile;

namespace ADAPPrototype
{
    internal static class LunarItemDamage
    {
        private static bool installed;

        public static void Install()
        {
            // Set before hooking so Remove unsubscribes both hooks even when one failed.
            installed = true;
            try
            {
                On.EntityStates.GlobalSkills.LunarNeedle.ThrowLunarSecondary.ModifyProjectile +=
                    Secondary;
                Plugin.Log.LogInfo("[ADAP Hook OK] LunarSecondary native projectile info.");
            }
            catch (Exception ex)
            {
                // Unsubscribing here keeps a half-applied hook from staying attached after a
                // failure.
                On.EntityStates.GlobalSkills.LunarNeedle.ThrowLunarSecondary.ModifyProjectile -=
                    Secondary;
                Plugin.Log.LogError("[ADAP Hook FAILED; source left native] LunarSecondary " + ex);
            }
            try
            {
                IL.EntityStates.GlobalSkills.LunarDetonator.Detonate.OnEnter += Detonate;
                Plugin.Log.LogInfo("[ADAP Hook OK] LunarDetonate native controller snapshot.");
            }
            catch (Exception ex)
            {
                IL.EntityStates.GlobalSkills.LunarDetonator.Detonate.OnEnter -= Detonate;
                Plugin.Log.LogError("[ADAP Hook FAILED; source left native] LunarDetonate " + ex);
            }
        }

        public static void Remove()
        {
            if (!installed) return;
            On.EntityStates.GlobalSkills.LunarNeedle.ThrowLunarSecondary.ModifyProjectile -= Secondary;
            IL.EntityStates.GlobalSkills.LunarDetonator.Detonate.OnEnter -= Detonate;
            installed = false;
        }

        static void Secondary(On.EntityStates.GlobalSkills.LunarNeedle.ThrowLunarSecondary.orig_ModifyProjectile orig,
            ThrowLunarSecondary self, ref FireProjectileInfo info)
        {
            orig(self, ref info);
            CharacterBody body = StateAccess.Body(self);
            float native = StateAccess.Damage(self);
            // A zero or negative native stat skips scaling rather than dividing by it. Example:
            // native 12, Read returns 18, so projectile damage 24 becomes 24 × 18 / 12 = 36.
            if (IndependentDamage.Supported(body, true) && native > 0f)
                info.damage *= IndependentDamage.Read(body, native, "LunarSecondary", true) / native;
        }

        internal static void Detonate(ILContext il)
        {
            var loads = il.Body.Instructions.Where(i => i.OpCode == Mono.Cecil.Cil.OpCodes.Ldfld &&
                i.Operand is Mono.Cecil.FieldReference field &&
                field.FullName == "System.Single EntityStates.BaseState::damageStat").ToArray();
            // Requires exactly one damageStat load, read from this and stored straight into the
            // controller's damageStat; otherwise it throws, and Install logs the hook as failed.
            if (loads.Length != 1 || loads[0].Previous.OpCode != Mono.Cecil.Cil.OpCodes.Ldarg_0 ||
                !(loads[0].Next.Operand is Mono.Cecil.FieldReference target &&
                 loads[0].Next.OpCode == Mono.Cecil.Cil.OpCodes.Stfld &&
                 target.FullName ==
                 "System.Single EntityStates.GlobalSkills.LunarDetonator.Detonate/DetonationController::damageStat"))
                throw new InvalidOperationException("LunarDetonate native snapshot anchor changed.");
            ILCursor c = new ILCursor(il);
            c.Goto(loads[0], MoveType.After);
            // After the load the native float is on the stack; pushing the state lets the delegate
            // replace it, so the following stfld stores the adjusted value.
            c.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
            c.EmitDelegate<Func<float, EntityStates.BaseState, float>>((native, state) =>
                IndependentDamage.Read(StateAccess.Body(state), native, "LunarDetonate", false));
        }
    }
}
