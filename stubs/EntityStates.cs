// Stand-in for the game's EntityStates: the Commando skill states and the lunar skills, run as the game runs
// them. OnEnter snapshots damageStat = body.damage, then fires through the state's own methods.
using System;
using System.Runtime.CompilerServices;
using HG;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates
{
    public struct SerializableEntityStateType
    {
        public Type stateType { get; }
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }

    public struct CommonComponentCache { public CharacterBody characterBody; }

    public class EntityStateMachine : MonoBehaviour
    {
        public CommonComponentCache commonComponents;
        void Awake() => commonComponents.characterBody = GetComponent<CharacterBody>();
        /// <summary>Puts the state on this machine and enters it.</summary>
        public void SetState(EntityState newState) { newState.outer = this; newState.OnEnter(); }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        protected CharacterBody characterBody => outer.commonComponents.characterBody;
        /// <summary>The stand-in host has authority over every body.</summary>
        protected bool isAuthority => outer;
        public virtual void OnEnter() { }
    }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat;
        /// <summary>
        /// Only damage and attack speed are copied here; the game's BaseState also snapshots crit
        /// and move speed.
        /// </summary>
        public override void OnEnter() { damageStat = characterBody.damage; attackSpeedStat = characterBody.attackSpeed; }
    }

    public class GenericBulletBaseState : BaseState
    {
        public float damageCoefficient = 1f;
        public int bulletCount = 1;
        public override void OnEnter() { base.OnEnter(); GenerateBulletAttack(default(Ray)).Fire(); }
        public BulletAttack GenerateBulletAttack(Ray aimRay) => HookChain<On.EntityStates.GenericBulletBaseState.hook_GenerateBulletAttack>.Wrap<On.EntityStates.GenericBulletBaseState.orig_GenerateBulletAttack>(
            (self, ray) => new BulletAttack { damage = self.damageStat * self.damageCoefficient, bulletCount = self.bulletCount },
            (hook, orig) => (self, ray) => hook(orig, self, ray))(this, aimRay);
    }

    public class GenericProjectileBaseState : BaseState
    {
        public float damageCoefficient = 1f;
        public override void OnEnter()
        {
            base.OnEnter();
            var info = new FireProjectileInfo { damage = damageStat * damageCoefficient };
            ModifyProjectileInfo(ref info);
            ProjectileManager.instance.FireProjectile(info);
        }
        public virtual void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo) { }
    }
}

namespace EntityStates.Commando.CommandoWeapon
{
    public class FirePistol2 : BaseState
    {
        public static float damageCoefficient = 1f;
        public override void OnEnter() { base.OnEnter(); FireBullet(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void FireBullet() => new BulletAttack { damage = damageCoefficient * damageStat }.Fire();
    }

    public class FireBarrage : BaseState
    {
        public static float damageCoefficient = 1f;
        public static int baseBulletCount = 6;
        public override void OnEnter()
        {
            base.OnEnter();
            // Every bullet is fired at once here in OnEnter, whereas the game's FireBarrage fires
            // them one by one over the state's duration.
            int bulletCount = (int)(baseBulletCount * attackSpeedStat);
            for (int i = 0; i < bulletCount; i++) FireBullet();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void FireBullet() => new BulletAttack { damage = damageCoefficient * damageStat }.Fire();
    }

    public class FireFMJ : GenericProjectileBaseState
    {
        public FireFMJ() { damageCoefficient = 3f; }
        public override void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo) => HookChain<On.EntityStates.Commando.CommandoWeapon.FireFMJ.hook_ModifyProjectileInfo>.Wrap<On.EntityStates.Commando.CommandoWeapon.FireFMJ.orig_ModifyProjectileInfo>(
            (FireFMJ self, ref FireProjectileInfo info) => { }, (hook, orig) => (FireFMJ self, ref FireProjectileInfo info) => hook(orig, self, ref info))(this, ref fireProjectileInfo);
    }

    public class ThrowGrenade : GenericProjectileBaseState
    {
        public ThrowGrenade() { damageCoefficient = 7f; }
        public override void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo) => HookChain<On.EntityStates.Commando.CommandoWeapon.ThrowGrenade.hook_ModifyProjectileInfo>.Wrap<On.EntityStates.Commando.CommandoWeapon.ThrowGrenade.orig_ModifyProjectileInfo>(
            (ThrowGrenade self, ref FireProjectileInfo info) => { }, (hook, orig) => (ThrowGrenade self, ref FireProjectileInfo info) => hook(orig, self, ref info))(this, ref fireProjectileInfo);
    }

    public class FireShotgunBlast : GenericBulletBaseState
    {
        public FireShotgunBlast() { bulletCount = 4; }
    }

    public class Sabotage : BaseState
    {
        public int projectileCount;
        public float damageCoefficient;
        public GameObject projectilePrefab;
        public override void OnEnter() { base.OnEnter(); for (int i = 0; i < projectileCount; i++) FireProjectile(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void FireProjectile()
        {
            if (!isAuthority) return;
            FireProjectileInfo info = new FireProjectileInfo { projectilePrefab = projectilePrefab };
            info.damage = damageStat * damageCoefficient;
            ProjectileManager.instance.FireProjectile(info);
        }
    }

    public class SabotageSpread : Sabotage
    {
        public SabotageSpread() { projectileCount = 3; damageCoefficient = 1f; projectilePrefab = StickyGrenade.StickyGrenadeExplodeState.stickyPrefab; }
    }
}

namespace EntityStates.Commando.StickyGrenade
{
    public class StickyGrenadeExplodeState : BaseState
    {
        public static float damageCoefficient = 4f;
        /// <summary>The blank placeholder prefab of the sticky explosive, made by the content load.</summary>
        internal static GameObject stickyPrefab;
        /// <summary>An attack detonates the stuck explosive: it deals its projectile damage times the explosion coefficient.</summary>
        internal static void Explode(float projectileDamage) => HealthComponent.Hit(projectileDamage * damageCoefficient);
    }
}

namespace EntityStates.GlobalSkills.LunarNeedle
{
    public class ThrowLunarSecondary : BaseState
    {
        public static float damageCoefficient = 1f;
        public override void OnEnter()
        {
            base.OnEnter();
            var info = new FireProjectileInfo { damage = damageStat * damageCoefficient };
            ModifyProjectile(ref info);
            ProjectileManager.instance.FireProjectile(info);
        }
        void ModifyProjectile(ref FireProjectileInfo fireProjectileInfo) => HookChain<On.EntityStates.GlobalSkills.LunarNeedle.ThrowLunarSecondary.hook_ModifyProjectile>.Wrap<On.EntityStates.GlobalSkills.LunarNeedle.ThrowLunarSecondary.orig_ModifyProjectile>(
            (ThrowLunarSecondary self, ref FireProjectileInfo info) => { }, (hook, orig) => (ThrowLunarSecondary self, ref FireProjectileInfo info) => hook(orig, self, ref info))(this, ref fireProjectileInfo);
    }

    public class FireLunarNeedle : BaseState
    {
        public static float damageCoefficient = .05f;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            FireProjectileInfo info = default(FireProjectileInfo);
            info.damage = base.characterBody.damage * damageCoefficient;
            ProjectileManager.instance.FireProjectile(info);
        }
    }
}

namespace EntityStates.GlobalSkills.LunarDetonator
{
    public class Detonate : BaseState
    {
        public class DetonationController { public float damageStat; public void Run() => HealthComponent.Hit(damageStat); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            new DetonationController { damageStat = damageStat }.Run();
        }
    }
}
