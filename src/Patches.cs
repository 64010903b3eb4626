using HarmonyLib;
using UnityEngine;
using RoR2;

namespace HextechAugments
{
    // After the body recalculates its stats, fold in the player's hex augments.
    [HarmonyPatch(typeof(CharacterBody), "RecalculateStats")]
    internal static class PatchRecalculateStats
    {
        /// <summary>
        /// Runs after the vanilla calculation, so HexEffects works on the finished stats.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(CharacterBody __instance)
        {
            if (!HextechPlugin.Enabled) return;
            HexEffects.Apply(__instance);
        }
    }

    // While the body is immune, skip TakeDamage entirely.
    [HarmonyPatch(typeof(HealthComponent), "TakeDamage")]
    internal static class PatchTakeDamage
    {
        /// <summary>
        /// Returning false skips the original TakeDamage. The other patches still run and read
        /// __runOriginal, so neither the on-hit reactions nor OnDamaged see a blocked hit.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(HealthComponent __instance)
        {
            if (!HextechPlugin.Enabled) return true;
            if (__instance == null) return true;
            var body = __instance.body;
            if (body != null && ChoiceUI.IsImmune(body))
                return false;
            return true;
        }

        // Let the runtime react after the damage call, unless the call was skipped.
        [HarmonyPostfix]
        public static void Postfix(HealthComponent __instance, bool __runOriginal)
        {
            if (!HextechPlugin.Enabled || !__runOriginal) return;
            HexRuntime.OnDamaged(__instance);
        }
    }

    /// <summary>
    /// A second patch on the same method. Its prefix runs after the immunity prefix, so both
    /// halves know whether the hit was blocked.
    /// </summary>
    [HarmonyPatch(typeof(HealthComponent), "TakeDamage")]
    internal static class PatchOnHitEffects
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        public static void Prefix(HealthComponent __instance, DamageInfo damageInfo, bool __runOriginal)
        {
            if (!HextechPlugin.Enabled || !__runOriginal) return;
            if (__instance == null) return;
            var victim = __instance.body;
            // Hits without an attacker object, or whose attacker has no CharacterBody, get no
            // on-hit effects.
            if (victim == null || damageInfo.attacker == null) return;
            var attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
            if (attackerBody == null) return;
            HexOnHit.OnHit(attackerBody, victim, damageInfo);
        }

        // Postfix: the damage has already been applied to the victim.
        [HarmonyPostfix]
        public static void Postfix(HealthComponent __instance, DamageInfo damageInfo, bool __runOriginal)
        {
            // The checks are repeated because nothing is carried over from the prefix.
            if (!HextechPlugin.Enabled || !__runOriginal) return;
            if (__instance == null) return;
            var victim = __instance.body;
            if (victim == null || damageInfo.attacker == null) return;
            var attackerBody = damageInfo.attacker.GetComponent<CharacterBody>();
            if (attackerBody == null) return;
            HexOnHit.OnDamageDealt(attackerBody, victim, damageInfo);
        }
    }
}
