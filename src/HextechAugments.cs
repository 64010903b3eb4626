using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using RoR2;

namespace HextechAugments
{
    // ---------------------------------------------------------------------
    // Aggregated per-player augment state. Memoized — recompute only when
    // HexState.ownedStamp / kills changes.
    // Caller should always use this rather than iterating HexState.owned
    // each time they want a multiplier.
    // ---------------------------------------------------------------------
    public class HexAgg
    {
        public float damageMult;           // + damage multiplier (0.3 = +30%)
        public float healthMult;           // + max health multiplier
        public float moveSpeedMult;        // + move speed multiplier
        public float attackSpeedMult;      // + attack speed multiplier
        public float critAdd;              // + crit chance (0.2 = +20)
        public float armorAdd;             // + armor flat
        public float armorFromCrit;        // + armor scaled from current crit chance
        public float damageFromMoveSpeed;  // + damage per fraction of move speed above 7
        public float regenMult;            // + regen multiplier
        public float perSilver;            // + damage per Silver-tier augment owned

        // --- player-cost, support ---
        public float shieldPerLevel;       // + max shield per level
        public float capPenalty;           // - max health fraction, stacked
        public float critMultAdd;          // + crit damage multiplier (e.g. 0.5 = +50% crit damage)

        // --- minion-owner — applied to the bodies of minions owned by the player ---
        public float minionDamageMult;
        public float minionHealthMult;

        // --- on-hit (collected across owned augments) ---
        public int burnStacks;             // burn stacks on hit
        public int bleedStacks;            // bleed stacks on hit
        public int explosionBurnStacks;    // burn stacks added on explosions
        public float slowPctOnHit;         // slow fraction on hit
        public float slowSeconds;          // slow duration
        public float arrowOnHit;
        public float explosionOnHit;       // explosion damage (fraction of attacker damage)
        public float explosionRadius;
        public float equipDamageMult;
        public float shredPctOnHit;        // cumulative
        public float shredPctBoss;         // boss targets
        public float chainOnHit;
        public float chainSlowPct;
        public float chainSlowSeconds;
        public float chainInterval;
        public int chainJumps;
        public float cooldownPctOnKill;

        // --- conditional crits ---
        public bool specialCrit;
        public bool specialResetOnKill;
        public float specialBonusPerStack;
        public int specialMaxStacks;

        // --- armor-gated outputs ---
        public float armorMultAdd;         // armor × (1 + X)
        public float armorLowHealthAdd;    // + armor while below the low-health threshold
        public float lowHealthThreshold;   // health fraction (defaults to 0.4)
        public float armorMoveSpeedGate;   // armor >= 100 → +speed

        // --- low-health proc ---
        public float rescueHealPct;        // rescue heal (fraction of max HP)
        public float rescueCooldown;
        public float rescueRadius;

        // --- cast/mark active payoffs ---
        public float castBlastPct;
        public float castBlastRadius;
        public float castBlastArmorScale;  // blast damage += armor × scale
        public float markDuration;
        public float markBonusPct;
        public float markCooldownPct;
        public float primaryExtraPct;

        // --- slime puddle ---
        public float slimeSeconds;          // puddle lifetime (0 = defaults)
        public float slimeRadius;           // contact radius around puddle center
        public float slimeDamagePct;        // tick damage fraction
        public float slimeHealPct;          // per-tick self heal fraction

        // --- aggregate gate flag (skip per-hit work if nothing's there) ---
        public bool hasHitFx;
    }

    public static class HexAggs
    {
        // Merge of one owned augment's fx into the aggregate. Called per owned entry.
        static void Fold(HexAgg a, HexState state, string id, AugmentDef d)
        {
            var fx = d.fx;

            // --- per-augment plain additions ---
            a.damageMult       += fx.damageMult;
            a.healthMult       += fx.healthMult;
            a.moveSpeedMult    += fx.moveSpeedMult;
            a.attackSpeedMult  += fx.attackSpeedMult;
            a.critAdd          += fx.critAdd;
            a.armorAdd         += fx.armorAdd;
            a.armorFromCrit    += fx.armorFromCrit;
            a.damageFromMoveSpeed += fx.damageFromMoveSpeed;
            a.regenMult        += fx.regenMult;
            a.perSilver        += fx.damageMultPerSilver;
            a.shieldPerLevel   += fx.shieldPerLevel;
            a.critMultAdd      += fx.critMultAdd;

            // --- stack-aware per-augment requirements (damage/health mult per stack) ---
            int stacks = HexStates.Stacks(state, d);
            a.healthMult  += fx.healthMultPerStack * stacks;
            a.damageMult  += fx.damageMultPerStack * stacks;

            // --- per-augment max-health cost ---
            if (fx.maxHealthCostPct > 0f && state.Counter(id) >= 0)
            { a.capPenalty += fx.maxHealthCostPct; }

            // --- minion-owner ---
            a.minionDamageMult   += fx.minionDamageMult;
            a.minionHealthMult   += fx.minionHealthMult;

            // --- on-hit collected ---
            a.burnStacks        += fx.burnStacksOnHit;
            a.bleedStacks       += fx.bleedStacksOnHit;
            // slow: take max (different sources shouldn't compound)
            if (fx.slowPctOnHit > a.slowPctOnHit) { a.slowPctOnHit = fx.slowPctOnHit; a.slowSeconds = Mathf.Max(a.slowSeconds, fx.slowSeconds); }
            a.arrowOnHit        += fx.arrowOnHit;
            // Radius comes from the strongest explosion source. Explosion burn stacks are added
            // only when a source raises the explosion damage, so a weaker or equal source
            // contributes no burn.
            if (fx.explosionOnHit > a.explosionOnHit)
            {
                a.explosionOnHit = fx.explosionOnHit;
                a.explosionRadius = fx.explosionRadius;
                a.explosionBurnStacks += fx.explosionBurnStacks;
            }
            a.equipDamageMult   += fx.equipDamageMult;
            a.shredPctOnHit     += fx.shredPctOnHit;
            if (fx.shredPctBoss > a.shredPctBoss) a.shredPctBoss = fx.shredPctBoss;
            a.chainOnHit        += fx.chainOnHit;
            if (fx.chainJumps > a.chainJumps) a.chainJumps = fx.chainJumps;
            if (fx.chainSlowPct > a.chainSlowPct)
            {
                a.chainSlowPct = fx.chainSlowPct;
                a.chainSlowSeconds = Mathf.Max(a.chainSlowSeconds, fx.chainSlowSeconds);
            }
            if (fx.chainInterval > a.chainInterval) a.chainInterval = fx.chainInterval;
            a.cooldownPctOnKill += fx.cooldownPctOnKill;

            // --- conditional crits ---
            a.specialCrit |= fx.specialCrit;
            a.specialResetOnKill |= fx.specialResetOnKill;
            a.specialBonusPerStack += fx.specialBonusPerStack;
            if (fx.specialMaxStacks > a.specialMaxStacks) a.specialMaxStacks = fx.specialMaxStacks;

            // --- armor-gated ---
            a.armorMultAdd      += fx.armorMultAdd;
            a.armorLowHealthAdd += fx.armorLowHealthAdd;
            a.armorMoveSpeedGate += fx.armorMoveSpeedGate;
            if (fx.lowHealthThreshold > a.lowHealthThreshold) a.lowHealthThreshold = fx.lowHealthThreshold;

            // --- low-health rescue ---
            a.rescueHealPct += fx.rescueHealPct;
            if (fx.rescueCooldown > a.rescueCooldown) a.rescueCooldown = fx.rescueCooldown;
            if (fx.rescueRadius > a.rescueRadius) a.rescueRadius = fx.rescueRadius;

            // --- active payoffs ---
            a.castBlastPct += fx.castBlastPct;
            if (fx.castBlastRadius > a.castBlastRadius) a.castBlastRadius = fx.castBlastRadius;
            a.castBlastArmorScale += fx.castBlastArmorScale;
            if (fx.markDuration > a.markDuration) a.markDuration = fx.markDuration;
            a.markBonusPct += fx.markBonusPct;
            a.markCooldownPct += fx.markCooldownPct;
            a.primaryExtraPct += fx.primaryExtraPct;

            // --- slime puddle ---
            // slimeSeconds: keep the shortest non-zero value found on any owned slime augment.
            if (fx.slimeSeconds > 0f)
            {
                // Zero means no slime augment set a lifetime, so the first non-zero value is taken
                // even though it is larger than zero.
                if (a.slimeSeconds <= 0f || fx.slimeSeconds < a.slimeSeconds) a.slimeSeconds = fx.slimeSeconds;
            }
            if (fx.slimeRadius > a.slimeRadius) a.slimeRadius = fx.slimeRadius;
            a.slimeDamagePct    += fx.slimeDamagePct;
            a.slimeHealPct      += fx.slimeHealPct;
        }

        public static HexAgg Get(HexState state)
        {
            if (state == null) return null;
            if (state.agg != null && state.aggStamp == state.ownedStamp && state.aggKills == state.kills)
                return state.agg;

            var a = new HexAgg();
            foreach (string id in state.owned)
            {
                var d = AugmentCatalog.Get(id);
                if (d == null || d.fx == null) continue;
                Fold(a, state, id, d);
            }
            // Fold takes the highest threshold seen, so 0.4 applies only when no owned augment
            // sets one.
            if (a.lowHealthThreshold <= 0f) a.lowHealthThreshold = 0.4f;
            // The per-Silver rate is summed first and multiplied once by the owned Silver count.
            // For example, a rate of 0.05 with 3 Silver augments adds 0.15 to damageMult.
            if (a.perSilver != 0f)
            {
                int silvers = AugmentCatalog.CountTier(state, "Silver");
                a.damageMult += a.perSilver * silvers;
            }

            // This is computed after every fold. A new on-hit field must be added here, or hits
            // that only use that field skip per-hit work.
            a.hasHitFx = a.burnStacks > 0 || a.bleedStacks > 0 || a.slowPctOnHit > 0f
                || a.arrowOnHit > 0f || a.explosionOnHit > 0f || a.equipDamageMult > 0f
                || a.shredPctOnHit > 0f || a.chainOnHit > 0f || a.markBonusPct > 0f
                || a.castBlastPct > 0f || a.primaryExtraPct > 0f || a.specialCrit
                || a.slimeHealPct > 0f || a.slimeDamagePct > 0f || a.specialResetOnKill
                || a.shredPctBoss > 0f;

            state.agg = a;
            state.aggStamp = state.ownedStamp;
            state.aggKills = state.kills;
            return a;
        }
    }

    // ---------------------------------------------------------------------
    public static class HexEffects
    {
        // Reflection setters for CharacterBody stat properties whose setters are not public.
        static MethodInfo Setter(string name)
        {
            // NonPublic together with GetSetMethod(true) also finds non-public setters. A missing
            // property gives null, and Set then does nothing.
            var p = typeof(CharacterBody).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            return p == null ? null : p.GetSetMethod(true);
        }
        /// <summary>
        /// One argument array is reused for every setter call instead of allocating a new one per
        /// call.
        /// </summary>
        static readonly object[] box = new object[1];
        static MethodInfo setDamage   = Setter(nameof(CharacterBody.damage));
        static MethodInfo setMaxHealth= Setter(nameof(CharacterBody.maxHealth));
        static MethodInfo setMaxShield= Setter(nameof(CharacterBody.maxShield));
        static MethodInfo setMoveSpeed= Setter(nameof(CharacterBody.moveSpeed));
        static MethodInfo setAttackSpeed= Setter(nameof(CharacterBody.attackSpeed));
        static MethodInfo setCrit     = Setter(nameof(CharacterBody.crit));
        static MethodInfo setArmor    = Setter(nameof(CharacterBody.armor));
        static MethodInfo setRegen    = Setter(nameof(CharacterBody.regen));
        static MethodInfo setCritMultiplier = Setter(nameof(CharacterBody.critMultiplier));

        static void Set(MethodInfo setter, CharacterBody body, float value)
        {
            if (setter == null) return;
            box[0] = value;
            setter.Invoke(body, box);
        }

        // Apply passive aggregate stats to a body after its stats are recalculated.
        public static void Apply(CharacterBody body)
        {
            if (body == null) return;

            // --- active slow (applied to any body, owner or not) ---
            float activeSlow = HexOnHit.ActiveSlow(body);
            if (activeSlow > 0f)
                Set(setMoveSpeed, body, Mathf.Max(0f, body.moveSpeed * (1f - activeSlow)));

            var master = body.master;
            if (master == null) return;

            var state = HexStates.Get(master);
            // A master with no state of its own may be a minion, so it takes its owner's minion
            // bonuses instead.
            if (state == null)
            {
                // --- minion bodies inherit from their owner ---
                var ownership = master.minionOwnership;
                var ownerMaster = ownership != null ? ownership.ownerMaster : null;
                if (ownerMaster == null) return;
                var ownerState = HexStates.Get(ownerMaster);
                if (ownerState == null || ownerState.owned.Count == 0) return;
                ApplyToMinion(body, ownerState);
                return;
            }
            if (state.owned.Count == 0) return;

            var a = HexAggs.Get(state);
            if (a == null) return;

            // --- base stats (capture originals so multipliers don't compound) ---
            float baseDamage    = body.damage;
            float baseMaxHealth = body.maxHealth;
            float baseMoveSpeed = body.moveSpeed;
            float baseAttackSpeed = body.attackSpeed;
            float baseCrit      = body.crit;
            float baseArmor     = body.armor;
            float baseRegen     = body.regen;

            // --- derived per-augment ---
            float damageMult = a.damageMult;
            if (a.damageFromMoveSpeed != 0f)
            {
                // Only speed above 7 counts. For example, speed 10.5 gives an extra of 0.5, and
                // with damageFromMoveSpeed 0.4 that adds 0.2 to damageMult.
                float extra = (baseMoveSpeed / 7f) - 1f;
                if (extra > 0f) damageMult += extra * a.damageFromMoveSpeed;
            }

            if (damageMult != 0f)
                Set(setDamage, body, Mathf.Max(0f, baseDamage * (1f + damageMult)));
            if (a.healthMult != 0f || a.capPenalty != 0f)
                Set(setMaxHealth, body, Mathf.Max(1f, baseMaxHealth * (1f + a.healthMult) * (1f - Mathf.Min(a.capPenalty, 0.95f))));
            if (a.regenMult != 0f)
                Set(setRegen, body, Mathf.Max(0f, baseRegen * (1f + a.regenMult)));
            if (a.moveSpeedMult != 0f)
                Set(setMoveSpeed, body, Mathf.Max(0f, baseMoveSpeed * (1f + a.moveSpeedMult)));
            if (a.attackSpeedMult != 0f)
                Set(setAttackSpeed, body, Mathf.Max(0f, baseAttackSpeed * (1f + a.attackSpeedMult)));
            if (a.critAdd != 0f)
                Set(setCrit, body, Mathf.Clamp(baseCrit + a.critAdd * 100f, 0f, 100f));

            // armor — derived from baseArmor plus the conditional bonuses
            float armor = baseArmor + a.armorAdd + (body.crit * a.armorFromCrit);
            if (a.armorMultAdd != 0f) armor *= (1f + a.armorMultAdd);
            if (a.armorLowHealthAdd != 0f)
            {
                var hc = body.healthComponent;
                // The fraction uses maxHealth after the health change above. Without a health
                // component the body counts as full health, so the bonus never applies.
                float hp = (hc != null && body.maxHealth > 0f) ? (hc.health / body.maxHealth) : 1f;
                float thr = a.lowHealthThreshold > 0f ? a.lowHealthThreshold : 0.4f;
                if (hp < thr) armor += a.armorLowHealthAdd;
            }
            // Armor is written only when it changed, and it never goes below -100.
            if (armor != baseArmor) Set(setArmor, body, Mathf.Max(-100f, armor));
            // The gate checks the computed armor and scales the current moveSpeed, which already
            // includes moveSpeedMult. For example, 7 × 1.2 = 8.4, and with a gate of 0.1 that
            // becomes 9.24.
            if (a.armorMoveSpeedGate > 0f && armor >= 100f)
                Set(setMoveSpeed, body, Mathf.Max(0f, body.moveSpeed * (1f + a.armorMoveSpeedGate)));

            // --- shield: per-level plus flat bonus ---
            float shieldBonus = a.shieldPerLevel * body.level + state.bonusShield;
            if (shieldBonus != 0f) Set(setMaxShield, body, Mathf.Max(0f, body.maxShield + shieldBonus));

            // --- crit damage multiplier ---
            if (a.critMultAdd != 0f)
                Set(setCritMultiplier, body, Mathf.Max(1f, body.critMultiplier + a.critMultAdd));
        }

        // Minion bodies get their owner's minion damage/health bonuses.
        static void ApplyToMinion(CharacterBody body, HexState ownerState)
        {
            // Minions use their owner's cached total but only receive the minion damage and health
            // fields, not the owner's own stat bonuses.
            var a = HexAggs.Get(ownerState);
            if (a == null) return;
            if (a.minionDamageMult != 0f)
                Set(setDamage, body, Mathf.Max(0f, body.damage * (1f + a.minionDamageMult)));
            if (a.minionHealthMult != 0f)
                Set(setMaxHealth, body, Mathf.Max(1f, body.maxHealth * (1f + a.minionHealthMult)));
        }
    }
}
