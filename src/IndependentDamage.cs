/*
 * Swaps a native damage value for one from CombatModel.Independent when the owner is an eligible
 * player-controlled Commando, and logs the first 120 swaps. Dot applies the same swap to
 * damage-over-time ticks. GasBurn marks one burn owner and index in thread-static fields while
 * DotController.InflictDot runs, so Dot also accepts that tick. Reset restarts the log count.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ADAPPrototype
{
    internal static class IndependentDamage
    {
        /// <summary>
        /// Counts only supported reads. Values 0 to 119 log, so at most 120 lines appear until
        /// Reset.
        /// </summary>
        static int samples;
        [System.ThreadStatic] static CharacterBody gasBody;
        [System.ThreadStatic] static DotController.DotIndex gasIndex;

        public static bool Supported(CharacterBody body, bool nativeAuthority = false)
        {
            // When nativeAuthority is true, eligibility no longer requires NetworkServer.active.
            return CombatModel.Eligible(Plugin.Active, NetworkServer.active || nativeAuthority,
                body && body.isPlayerControlled, Stats.IsCommando(body),
                body && body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player,
                body && body.master);
        }

        public static float Read(CharacterBody body, float nativeDamage, string source, bool nativeAuthority = false)
        {
            if (!Supported(body, nativeAuthority))
                return nativeDamage;
            DamageValues values = Stats.Values(body);
            float value = CombatModel.Independent(values, Stats.ExistingDamageScale(body, nativeDamage));
            if (samples++ < 120)
                Plugin.Log.LogInfo("[ADAP Independent] source=" + source + " owner=" + body.master.netId
                    + " Base=" + values.BaseDamage.ToString("F3")
                    + " AD=" + values.AD.ToString("F3") + " AP=" + values.AP.ToString("F3")
                    + " Neutral=" + CombatModel.Neutral(values).ToString("F3")
                    + " native=" + nativeDamage.ToString("F3") + " effective=" + value.ToString("F3"));
            return value;
        }

        public static float Dot(CharacterBody body, float nativeDamage, DotController.DotIndex index, float? total)
        {
            // A tick matches the marked burn only if it has a total and the same owner and index
            // GasBurn stored. Such a tick goes through Read even when IndependentDot rejects the
            // index.
            bool existingGas = total.HasValue && body == gasBody && index == gasIndex;
            if (!(CombatModel.IndependentDot((int)index, total.HasValue) || existingGas))
                return nativeDamage;
            return Read(body, nativeDamage, "Dot/" + index, false);
        }

        public static void GasBurn(ref InflictDotInfo info)
        {
            CharacterBody owner = info.attackerObject
                ? info.attackerObject.GetComponent<CharacterBody>() : null;
            bool marked = info.totalDamage.HasValue && Supported(owner)
                && (info.dotIndex == DotController.DotIndex.Burn || info.dotIndex == DotController.DotIndex.StrongerBurn);
            // Saved and restored in finally, so a nested GasBurn or an exception inside InflictDot
            // puts back the outer marker.
            CharacterBody oldBody = gasBody;
            DotController.DotIndex oldIndex = gasIndex;
            try
            {
                if (marked)
                {
                    gasBody = owner;
                    gasIndex = info.dotIndex;
                }
                DotController.InflictDot(ref info);
            }
            finally
            {
                gasBody = oldBody;
                gasIndex = oldIndex;
            }
        }

        public static void Reset()
        {
            samples = 0;
        }
    }
}
