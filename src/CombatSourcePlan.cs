/*
 * Declares, as data only, a set of game methods together with the instruction runs around the
 * places in them where an owner's CharacterBody is loaded, each under a short source key. Each
 * SourceSpec names one method by its full signature and gives how many reads are expected and how
 * many sites are replaced. It either lists explicit SourceAnchor patterns or names a SourceRule.
 * Flags on a spec mark the damage-over-time, gasoline and native-authority sources. Nothing in
 * this file acts on the table.
 */
namespace ADAPPrototype
{
    /// <summary>
    /// Describes one pattern inside a method. Before and After hold instructions in the printed CIL
    /// form, such as "ldarg.0" or "ldfld &lt;type&gt; &lt;owner&gt;::&lt;field&gt;".
    /// </summary>
    internal sealed class SourceAnchor
    {
        /// <summary>
        /// Tells apart anchors within the same spec. In the Gasoline entry both anchors have
        /// identical Before lines and differ only in Ordinal (0 and 1) and in After.
        /// </summary>
        public readonly int Ordinal;
        /// <summary>
        /// Most Before runs end by loading a CharacterBody through a field, a getter or
        /// GetComponent. The two VolcanicEgg anchors instead end with a damage coefficient field
        /// and a local, and Firework with ldnull and ldloc.0. After holds a second short run, which
        /// often contains mul or a store into a damage field.
        /// </summary>
        public readonly string[] Before, After;

        public SourceAnchor(int ordinal, string[] before, string[] after)
        {
            Ordinal = ordinal;
            Before = before;
            After = after;
        }
    }

    /// <summary>
    /// Describes one damage source method, located either by explicit anchors or by a named rule.
    /// </summary>
    internal sealed class SourceSpec
    {
        /// <summary>
        /// Key is the short label, such as "Tesla". Method is the full name with return type,
        /// declaring type and parameter types, as in "System.Void
        /// RoR2.FireworkLauncher::FireMissile()".
        /// </summary>
        public readonly string Key, Method;
        /// <summary>
        /// These are separate counts. Anchor specs in the table set them equal (1 and 1, or 2 and 2
        /// for Gasoline), while rule specs can differ: StunAndPierce expects 15 reads but 1
        /// replacement, and OnKill expects 4 and 3.
        /// </summary>
        public readonly int ExpectedReads, ReplacementCount;
        /// <summary>
        /// Only the rule constructor assigns Rule, so anchor specs leave it at the enum's default
        /// value.
        /// </summary>
        public readonly SourceRule Rule;
        /// <summary>
        /// Rule specs get a zero-length array here rather than null.
        /// </summary>
        public readonly SourceAnchor[] Anchors;
        /// <summary>
        /// In the table, Dot is true only for the IndependentDot rule spec, Gas only for Gasoline,
        /// and NativeAuthority only for Headstompers, GoldGat and LunarNeedle.
        /// </summary>
        public readonly bool Dot, Gas, NativeAuthority;

        /// <summary>
        /// Builds the rule form. Dot follows from the rule being SourceRule.Dot, Gas and
        /// NativeAuthority are false, and there are no anchors.
        /// </summary>
        public SourceSpec(string key, string method, int reads, SourceRule rule, int replacements)
            : this(key, method, reads, rule == SourceRule.Dot, false, false, new SourceAnchor[0])
        {
            // Runs after the chained constructor has already stored every other field.
            Rule = rule;
            // Must come after the chained call, which set ReplacementCount to the anchor count (0
            // here). This line overwrites it, so OnKill ends with 3.
            ReplacementCount = replacements;
        }

        /// <summary>
        /// Builds the anchor form. The replacement count is derived from the anchors, so Gasoline,
        /// with two anchors, gets 2 and each other anchor spec gets 1.
        /// </summary>
        public SourceSpec(string key, string method, int reads, bool dot, bool gas, bool nativeAuthority,
            params SourceAnchor[] anchors)
        {
            Key = key;
            Method = method;
            ExpectedReads = reads;
            Dot = dot;
            Gas = gas;
            NativeAuthority = nativeAuthority;
            Anchors = anchors;
            // If no anchors are passed, which params allows, this is 0.
            ReplacementCount = anchors.Length;
        }
    }

    /// <summary>
    /// Holds the source table as a single static array built at type initialization.
    /// </summary>
    internal static class CombatSourcePlan
    {
        /// <summary>
        /// Keys differ across entries. VolcanicEgg appears as two entries, "/contact" and "/blast",
        /// one for OnPassengerEnter and one for DetonateServer, while "VoidsentFlame+Razorwire"
        /// covers two sources in TakeDamageProcess with two replacements. Molotov and
        /// VendingMachine carry identical Before and After runs and are told apart only by Method.
        /// IndependentDot's method signature lists every AddDot parameter, including the nullable
        /// ones, so an overload with a different list would not match that string.
        /// </summary>
        public static readonly SourceSpec[] All =
        {
            new SourceSpec("Gasoline", "System.Void RoR2.GlobalEventManager::ProcIgniteOnKill(RoR2.DamageReport,System.Int32,RoR2.CharacterBody,RoR2.TeamIndex)", 2, false, true, false,
                new SourceAnchor(0, new[]{ "ldarg.0", "ldfld RoR2.CharacterBody RoR2.DamageReport::attackerBody" }, new[]{ "ldloc.2", "mul", "stloc.3" }),
                new SourceAnchor(1, new[]{ "ldarg.0", "ldfld RoR2.CharacterBody RoR2.DamageReport::attackerBody" }, new[]{ "mul", "stloc.s V_5", "ldc.i4.0" })),
            new SourceSpec("OnKill", "System.Void RoR2.GlobalEventManager::OnCharacterDeath(RoR2.DamageReport)", 4, SourceRule.OnKill, 3),
            new SourceSpec("StunAndPierce", "System.Void RoR2.GlobalEventManager::ProcessHitEnemy(RoR2.DamageInfo,UnityEngine.GameObject)", 15, SourceRule.StunAndPierce, 1),
            new SourceSpec("VoidsentFlame+Razorwire", "System.Void RoR2.HealthComponent::TakeDamageProcess(RoR2.DamageInfo)", 4, SourceRule.Retaliation, 2),
            new SourceSpec("ShieldBooster", "System.Single RoR2.HealthComponent::GetShieldBoosterDamage(System.Int32)", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldarg.0", "ldfld RoR2.CharacterBody RoR2.HealthComponent::body" },
                    new[]{ "ldarg.0", "ldfld RoR2.CharacterBody RoR2.HealthComponent::body", "callvirt System.Single RoR2.CharacterBody::get_maxShield()" })),
            new SourceSpec("Firework", "System.Void RoR2.FireworkLauncher::FireMissile()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldnull", "ldloc.0" },
                    new[]{ "ldarg.0", "ldfld System.Single RoR2.FireworkLauncher::damageCoefficient", "mul" })),
            new SourceSpec("Shuriken", "System.Void RoR2.PrimarySkillShurikenBehavior::FireShuriken()", 1, SourceRule.Shuriken, 1),
            new SourceSpec("RunicLens", "System.Single RoR2.MeteorAttackOnHighDamageBodyBehavior::CalculateDamage(System.Int32,System.Int32)", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldarg.0", "ldfld RoR2.CharacterBody RoR2.MeteorAttackOnHighDamageBodyBehavior::attackerBody" },
                    new[]{ "ldloc.3", "mul", "ret" })),
            new SourceSpec("Tesla", "System.Void RoR2.Items.ShockNearbyBodyBehavior::FixedUpdate()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldarg.0", "call RoR2.CharacterBody RoR2.Items.BaseItemBodyBehavior::get_body()" },
                    new[]{ "ldc.r4 2", "mul", "stfld System.Single RoR2.Orbs.LightningOrb::damageValue" })),
            new SourceSpec("LittleDisciple", "System.Void RoR2.Items.SprintWispBodyBehavior::Fire()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldarg.0", "call RoR2.CharacterBody RoR2.Items.BaseItemBodyBehavior::get_body()" },
                    new[]{ "ldsfld System.Single RoR2.Items.SprintWispBodyBehavior::damageCoefficient", "mul", "ldarg.0" })),
            new SourceSpec("Faraday", "System.Void RoR2.Items.JumpDamageStrikeBodyBehavior::DischargeEffects()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldarg.0", "call RoR2.CharacterBody RoR2.Items.BaseItemBodyBehavior::get_body()" },
                    new[]{ "ldloc.2", "mul", "stloc.3" })),
            new SourceSpec("FrostRelic", "System.Void RoR2.IcicleAuraController::FixedUpdate()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldflda RoR2.IcicleAuraController/OwnerInfo RoR2.IcicleAuraController::cachedOwnerInfo", "ldfld RoR2.CharacterBody RoR2.IcicleAuraController/OwnerInfo::characterBody" },
                    new[]{ "ldarg.0", "ldfld System.Single RoR2.IcicleAuraController::icicleDamageCoefficientPerTick", "ldarg.0" })),
            new SourceSpec("MiredUrn", "System.Void RoR2.SiphonNearbyController::Tick()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldfld RoR2.NetworkedBodyAttachment RoR2.SiphonNearbyController::networkedBodyAttachment", "callvirt RoR2.CharacterBody RoR2.NetworkedBodyAttachment::get_attachedBody()" },
                    new[]{ "mul", "ldarg.0", "ldfld System.Single RoR2.SiphonNearbyController::tickRate" })),
            new SourceSpec("LittleSun", "System.Void RoR2.LunarSunBehavior::FixedUpdate()", 1, SourceRule.LittleSun, 1),
            new SourceSpec("GenesisLoop", "System.Void EntityStates.VagrantNovaItem.DetonateState::OnEnter()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldarg.0", "call RoR2.CharacterBody EntityStates.BaseBodyAttachmentState::get_attachedBody()" },
                    new[]{ "ldsfld System.Single EntityStates.VagrantNovaItem.DetonateState::blastDamageCoefficient", "mul", "stfld System.Single RoR2.BlastAttack::baseDamage" })),
            new SourceSpec("LaserDisc", "System.Single EntityStates.LaserTurbine.LaserTurbineBaseState::GetDamage()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldarg.0", "call RoR2.CharacterBody EntityStates.LaserTurbine.LaserTurbineBaseState::get_ownerBody()" },
                    new[]{ "stloc.0", "ldarg.0", "call RoR2.CharacterBody EntityStates.LaserTurbine.LaserTurbineBaseState::get_ownerBody()" })),
            new SourceSpec("Headstompers", "System.Void EntityStates.Headstompers.HeadstompersFall::DoStompExplosionAuthority()", 1, false, false, true,
                new SourceAnchor(0, new[]{ "ldarg.0", "ldfld RoR2.CharacterBody EntityStates.Headstompers.BaseHeadstompersState::body" },
                    new[]{ "ldloc.3", "mul", "stfld System.Single RoR2.BlastAttack::baseDamage" })),
            new SourceSpec("DisposableMissile", "System.Void RoR2.EquipmentSlot::FireMissile()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldarg.0", "call RoR2.CharacterBody RoR2.EquipmentSlot::get_characterBody()" },
                    new[]{ "ldloc.1", "mul", "ldloc.2" })),
            new SourceSpec("Meteor", "System.Boolean RoR2.EquipmentSlot::FireMeteor()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldarg.0", "call RoR2.CharacterBody RoR2.EquipmentSlot::get_characterBody()" },
                    new[]{ "stfld System.Single RoR2.MeteorStormController::ownerDamage", "dup", "ldarg.0" })),
            new SourceSpec("RoyalCapacitor", "System.Boolean RoR2.EquipmentSlot::FireLightning()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldarg.0", "call RoR2.CharacterBody RoR2.EquipmentSlot::get_characterBody()" },
                    new[]{ "ldc.r4 30", "mul", "stfld System.Single RoR2.Orbs.GenericDamageOrb::damageValue" })),
            new SourceSpec("BFG", "System.Void RoR2.EquipmentSlot::MyFixedUpdate(System.Single)", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldarg.0", "call RoR2.CharacterBody RoR2.EquipmentSlot::get_characterBody()" },
                    new[]{ "ldc.r4 2", "mul", "ldc.r4 0" })),
            new SourceSpec("Sawmerang", "System.Void RoR2.EquipmentSlot::<FireSaw>g__FireSingleSaw|(RoR2.CharacterBody,UnityEngine.Vector3,UnityEngine.Quaternion)", 1, SourceRule.Sawmerang, 1),
            new SourceSpec("VolcanicEgg/contact", "System.Void RoR2.FireballVehicle::OnPassengerEnter(UnityEngine.GameObject)", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldfld System.Single RoR2.FireballVehicle::overlapDamageCoefficient", "ldloc.1" },
                    new[]{ "mul", "stfld System.Single RoR2.OverlapAttack::damage", "dup" })),
            new SourceSpec("VolcanicEgg/blast", "System.Void RoR2.FireballVehicle::DetonateServer()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldfld System.Single RoR2.FireballVehicle::blastDamageCoefficient", "ldloc.0" },
                    new[]{ "mul", "stfld System.Single RoR2.BlastAttack::baseDamage", "dup" })),
            new SourceSpec("GhostGun", "System.Single RoR2.GhostGunController::CalcDamage()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldfld UnityEngine.GameObject RoR2.GhostGunController::owner", "callvirt !!0 UnityEngine.GameObject::GetComponent<RoR2.CharacterBody>()" },
                    new[]{ "stloc.0", "ldc.r4 5", "ldc.r4 2" })),
            new SourceSpec("WarBonds", "System.Single RoR2.BarrageOnBossBehaviour::CalculateMissileDamage(RoR2.CharacterBody)", 1, SourceRule.WarBonds, 1),
            new SourceSpec("IndependentDot", "System.Void RoR2.DotController::AddDot(UnityEngine.GameObject,System.Single,RoR2.HurtBox,RoR2.DotController/DotIndex,System.Single,RoR2.ProcChainMask,System.Nullable`1<System.UInt32>,System.Nullable`1<System.Single>,System.Nullable`1<RoR2.DotController/DotIndex>)", 1, SourceRule.Dot, 1),
            new SourceSpec("GoldGat", "System.Void EntityStates.GoldGat.GoldGatFire::FireBullet()", 1, false, false, true,
                new SourceAnchor(0, new[]{ "ldarg.0", "ldfld RoR2.CharacterBody EntityStates.GoldGat.BaseGoldGatState::body" },
                    new[]{ "ldsfld System.Single EntityStates.GoldGat.GoldGatFire::damageCoefficient", "mul", "stfld System.Single RoR2.BulletAttack::damage" })),
            new SourceSpec("Molotov", "System.Boolean RoR2.EquipmentSlot::FireMolotov()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldarg.0", "call RoR2.CharacterBody RoR2.EquipmentSlot::get_characterBody()" },
                    new[]{ "ldc.r4 0", "ldarg.0", "call RoR2.CharacterBody RoR2.EquipmentSlot::get_characterBody()" })),
            new SourceSpec("VendingMachine", "System.Boolean RoR2.EquipmentSlot::FireVendingMachine()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldarg.0", "call RoR2.CharacterBody RoR2.EquipmentSlot::get_characterBody()" },
                    new[]{ "ldc.r4 0", "ldarg.0", "call RoR2.CharacterBody RoR2.EquipmentSlot::get_characterBody()" })),
            new SourceSpec("GroundEnemies", "System.Void EntityStates.ImmobilizeState::HitGround(UnityEngine.Vector3)", 1, SourceRule.Ground, 1),
            new SourceSpec("LunarNeedle", "System.Void EntityStates.GlobalSkills.LunarNeedle.FireLunarNeedle::OnEnter()", 1, false, false, true,
                new SourceAnchor(0, new[]{ "ldarg.0", "call RoR2.CharacterBody EntityStates.EntityState::get_characterBody()" },
                    new[]{ "ldsfld System.Single EntityStates.GlobalSkills.LunarNeedle.FireLunarNeedle::damageCoefficient", "mul", "stfld System.Single RoR2.Projectile.FireProjectileInfo::damage" })),
            new SourceSpec("Destructible", "System.Void EntityStates.Destructible.DestructibleSpawnerObjectDeath::Explode()", 1, false, false, false,
                new SourceAnchor(0, new[]{ "ldfld RoR2.Items.DestructibleSpawerDynamiteController EntityStates.Destructible.DestructibleSpawnerObjectDeath::controller", "ldfld RoR2.CharacterBody RoR2.Items.DestructibleSpawerDynamiteController::ownerBody" },
                    new[]{ "ldloc.0", "mul", "ldloc.1" })) };
    }
}
