// Stand-in for MonoMod HookGen's generated On.* and IL.* events for the game methods the plug-in hooks.
// On.* events add to the method's HG.HookChain; IL.* events add and remove through HookEndpointManager.
using System.Reflection;
using HG;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;
using RoR2.Projectile;

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        /// <summary>
        /// Adding appends the hook to the HG.HookChain list kept for this hook delegate type and
        /// detours nothing, unlike HookGen's generated event, which registers through
        /// HookEndpointManager.Add and detours the game method at once; each On.* event below does
        /// the same.
        /// </summary>
        public static event hook_RecalculateStats RecalculateStats { add => HookChain<hook_RecalculateStats>.Add(value); remove => HookChain<hook_RecalculateStats>.Remove(value); }
    }

    public static class Language
    {
        public delegate string orig_GetLocalizedStringByToken(global::RoR2.Language self, string token);
        public delegate string hook_GetLocalizedStringByToken(orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token);
        public static event hook_GetLocalizedStringByToken GetLocalizedStringByToken { add => HookChain<hook_GetLocalizedStringByToken>.Add(value); remove => HookChain<hook_GetLocalizedStringByToken>.Remove(value); }
    }
}

namespace On.RoR2.UI
{
    public static class ScoreboardController
    {
        public delegate void orig_OnEnable(global::RoR2.UI.ScoreboardController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.UI.ScoreboardController self);
        public static event hook_OnEnable OnEnable { add => HookChain<hook_OnEnable>.Add(value); remove => HookChain<hook_OnEnable>.Remove(value); }
    }

    public static class SkillIcon
    {
        public delegate void orig_LateUpdate(global::RoR2.UI.SkillIcon self);
        public delegate void hook_LateUpdate(orig_LateUpdate orig, global::RoR2.UI.SkillIcon self);
        public static event hook_LateUpdate LateUpdate { add => HookChain<hook_LateUpdate>.Add(value); remove => HookChain<hook_LateUpdate>.Remove(value); }
    }

    public static class TooltipController
    {
        public delegate void orig_SetTooltipProvider(global::RoR2.UI.TooltipController self, global::RoR2.UI.TooltipProvider provider);
        public delegate void hook_SetTooltipProvider(orig_SetTooltipProvider orig, global::RoR2.UI.TooltipController self, global::RoR2.UI.TooltipProvider provider);
        public static event hook_SetTooltipProvider SetTooltipProvider { add => HookChain<hook_SetTooltipProvider>.Add(value); remove => HookChain<hook_SetTooltipProvider>.Remove(value); }
    }

    public static class PickupPickerPanel
    {
        public delegate void orig_OnCreateButton(global::RoR2.UI.PickupPickerPanel self, int index, global::RoR2.UI.MPButton button);
        public delegate void hook_OnCreateButton(orig_OnCreateButton orig, global::RoR2.UI.PickupPickerPanel self, int index, global::RoR2.UI.MPButton button);
        public static event hook_OnCreateButton OnCreateButton { add => HookChain<hook_OnCreateButton>.Add(value); remove => HookChain<hook_OnCreateButton>.Remove(value); }
    }
}

namespace On.EntityStates
{
    public static class GenericBulletBaseState
    {
        public delegate global::RoR2.BulletAttack orig_GenerateBulletAttack(global::EntityStates.GenericBulletBaseState self, UnityEngine.Ray aimRay);
        public delegate global::RoR2.BulletAttack hook_GenerateBulletAttack(orig_GenerateBulletAttack orig, global::EntityStates.GenericBulletBaseState self, UnityEngine.Ray aimRay);
        public static event hook_GenerateBulletAttack GenerateBulletAttack { add => HookChain<hook_GenerateBulletAttack>.Add(value); remove => HookChain<hook_GenerateBulletAttack>.Remove(value); }
    }
}

namespace On.EntityStates.Commando.CommandoWeapon
{
    public static class FireFMJ
    {
        public delegate void orig_ModifyProjectileInfo(global::EntityStates.Commando.CommandoWeapon.FireFMJ self, ref FireProjectileInfo fireProjectileInfo);
        public delegate void hook_ModifyProjectileInfo(orig_ModifyProjectileInfo orig, global::EntityStates.Commando.CommandoWeapon.FireFMJ self, ref FireProjectileInfo fireProjectileInfo);
        public static event hook_ModifyProjectileInfo ModifyProjectileInfo { add => HookChain<hook_ModifyProjectileInfo>.Add(value); remove => HookChain<hook_ModifyProjectileInfo>.Remove(value); }
    }

    public static class ThrowGrenade
    {
        public delegate void orig_ModifyProjectileInfo(global::EntityStates.Commando.CommandoWeapon.ThrowGrenade self, ref FireProjectileInfo fireProjectileInfo);
        public delegate void hook_ModifyProjectileInfo(orig_ModifyProjectileInfo orig, global::EntityStates.Commando.CommandoWeapon.ThrowGrenade self, ref FireProjectileInfo fireProjectileInfo);
        public static event hook_ModifyProjectileInfo ModifyProjectileInfo { add => HookChain<hook_ModifyProjectileInfo>.Add(value); remove => HookChain<hook_ModifyProjectileInfo>.Remove(value); }
    }
}

namespace On.EntityStates.GlobalSkills.LunarNeedle
{
    public static class ThrowLunarSecondary
    {
        public delegate void orig_ModifyProjectile(global::EntityStates.GlobalSkills.LunarNeedle.ThrowLunarSecondary self, ref FireProjectileInfo fireProjectileInfo);
        public delegate void hook_ModifyProjectile(orig_ModifyProjectile orig, global::EntityStates.GlobalSkills.LunarNeedle.ThrowLunarSecondary self, ref FireProjectileInfo fireProjectileInfo);
        public static event hook_ModifyProjectile ModifyProjectile { add => HookChain<hook_ModifyProjectile>.Add(value); remove => HookChain<hook_ModifyProjectile>.Remove(value); }
    }
}

namespace IL.EntityStates.Commando.CommandoWeapon
{
    public static class FirePistol2
    {
        static MethodBase Target => typeof(global::EntityStates.Commando.CommandoWeapon.FirePistol2).GetMethod("FireBullet", BindingFlags.Instance | BindingFlags.NonPublic);
        public static event ILContext.Manipulator FireBullet { add => HookEndpointManager.Modify(Target, value); remove => HookEndpointManager.Unmodify(Target, value); }
    }

    public static class FireBarrage
    {
        static MethodBase Target => typeof(global::EntityStates.Commando.CommandoWeapon.FireBarrage).GetMethod("FireBullet", BindingFlags.Instance | BindingFlags.NonPublic);
        public static event ILContext.Manipulator FireBullet { add => HookEndpointManager.Modify(Target, value); remove => HookEndpointManager.Unmodify(Target, value); }
    }
}

namespace IL.EntityStates.GlobalSkills.LunarDetonator
{
    public static class Detonate
    {
        static MethodBase Target => typeof(global::EntityStates.GlobalSkills.LunarDetonator.Detonate).GetMethod("OnEnter");
        public static event ILContext.Manipulator OnEnter { add => HookEndpointManager.Modify(Target, value); remove => HookEndpointManager.Unmodify(Target, value); }
    }
}
