/*
 * Runs the on-hit and on-damage reactions for an attacker whose master has hex state with hit
 * effects, reading tuning values from that state's aggregate. OnHit and OnDamageDealt are the two
 * entry points, each called with one damage event. They share per-victim dictionaries for slows,
 * marks and max-HP shred, plus per-master cooldown timestamps kept on the state object. The extra
 * attacks they spawn carry procCoefficient 0, and ExtraDamage also raises applyingExtra, so both
 * entry points ignore those hits. Tick and PruneShred sweep out expired slow entries and the shred
 * entries of dead bodies.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace HextechAugments
{
    // Every on-hit and on-damage reaction:
    //   burning / bleeding, slow, seeking arrow, explosion, chain lightning, lifesteal,
    //   extra damage, special crits, cast blast, marks and max-HP shred.
    public static class HexOnHit
    {
        /// <summary>
        /// Expiry time per body, in Time.time seconds, for the slow fraction in slowPct; SetSlow
        /// writes both dictionaries and every removal clears both together.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> slowUntil = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Slow fraction per body, clamped to 0..1 by SetSlow.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> slowPct = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Expiry time of an Assassin mark per victim; an entry is removed only when a marked
        /// primary hit consumes it, otherwise a later mark overwrites it.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> markUntil = new Dictionary<CharacterBody, float>();

        // Junk Drawer Scissors: originals captured once; the shred compounds from there so
        // repeated procs stack up to the floor.
        private static readonly Dictionary<CharacterBody, float> shredOrig = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Current fraction of the captured original base max health, starting at 1 and only ever
        /// shrinking.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> shredFactor = new Dictionary<CharacterBody, float>();

        /// <summary>
        /// Compounds the shred on the original base max health. Example: orig 1000, pct 0.2 gives
        /// factor 1 → 0.8 (800), then 0.64 (640), and so on until it clamps at 0.1 (100). Once at
        /// the floor the clamp makes next equal factor, so the call returns without touching stats.
        /// </summary>
        public static void ShredMaxHealth(CharacterBody victim, float pct)
        {
            if (victim == null || victim.healthComponent == null || pct <= 0f)
                return;
            // Players are immune.
            if (victim.isPlayerControlled)
                return;
            float orig;
            // The first shred on a body captures its base max health before any change, so every
            // later step multiplies against that value rather than the shrunken one.
            if (!shredOrig.TryGetValue(victim, out orig))
            {
                orig = victim.baseMaxHealth;
                shredOrig[victim] = orig;
                shredFactor[victim] = 1f;
            }
            // Bodies with a base max health of 1 or less are left alone, though they still get an
            // entry.
            if (orig <= 1f)
                return;
            float factor = shredFactor[victim];
            float next = factor * (1f - pct);
            if (next < 0.1f) // never below 10% of original max HP
                next = 0.1f;
            // Skips any step smaller than 0.0005 of the original, not just the floor case; factor
            // 1 with pct 0.0004 gives 0.9996 and is ignored.
            if (next >= factor - 0.0005f)
                return; // capped at the floor
            shredFactor[victim] = next;
            victim.baseMaxHealth = orig * next;
            // Stats are recalculated first so maxHealth reflects the new base, and only then is
            // current health clamped down to it.
            victim.RecalculateStats();
            var hc = victim.healthComponent;
            if (hc != null && hc.health > victim.maxHealth)
                hc.health = victim.maxHealth;
        }

        // Drop shred entries of destroyed or dead bodies.
        public static void PruneShred()
        {
            if (shredOrig.Count == 0)
                return;
            // Dead keys are gathered first because removing from a Dictionary while enumerating it
            // throws.
            var dead = new List<CharacterBody>();
            foreach (var kv in shredOrig)
                if (kv.Key == null || kv.Key.healthComponent == null || !kv.Key.healthComponent.alive)
                    dead.Add(kv.Key);
            for (int i = 0; i < dead.Count; i++)
            {
                shredOrig.Remove(dead[i]);
                shredFactor.Remove(dead[i]);
            }
        }

        /// <summary>
        /// A new slow replaces the old one instead of stacking, so a weaker slow can overwrite a
        /// stronger one. Duration is at least 0.1 s; the body's stats are recalculated straight
        /// away.
        /// </summary>
        public static void SetSlow(CharacterBody body, float pct, float seconds)
        {
            if (body == null || pct <= 0f)
                return;
            slowUntil[body] = Time.time + Mathf.Max(0.1f, seconds);
            slowPct[body] = Mathf.Clamp01(pct);
            body.RecalculateStats();
        }

        /// <summary>
        /// A body with no entry reads an expiry of 0, which counts as expired and returns 0. An
        /// expired entry is removed here without recalculating stats; that recalculation only
        /// happens in Tick.
        /// </summary>
        public static float ActiveSlow(CharacterBody body)
        {
            if (body == null)
                return 0f;
            float until;
            slowUntil.TryGetValue(body, out until);
            if (until <= Time.time)
            {
                slowUntil.Remove(body);
                slowPct.Remove(body);
                return 0f;
            }
            float p;
            return slowPct.TryGetValue(body, out p) ? p : 0f;
        }

        /// <summary>
        /// The expired list is created only when something has expired, so a sweep with nothing due
        /// allocates nothing.
        /// </summary>
        public static void Tick()
        {
            // Drop expired slows so destroyed bodies don't linger.
            // Mark expiry is lazy (checked on use), no sweep needed.
            if (slowUntil.Count == 0)
                return;
            List<CharacterBody> expired = null;
            foreach (var kv in slowUntil)
                if (kv.Value <= Time.time)
                {
                    if (expired == null)
                        expired = new List<CharacterBody>();
                    expired.Add(kv.Key);
                }
            if (expired == null)
                return;
            for (int i = 0; i < expired.Count; i++)
            {
                var body = expired[i];
                slowUntil.Remove(body);
                slowPct.Remove(body);
                // Unity's null check also catches destroyed bodies. Stats are recalculated so the
                // slow stops applying once its entry is gone.
                if (body != null)
                    body.RecalculateStats();
            }
        }

        // === on-hit reactions ==============================================

        // Set while we apply damage ourselves so our own hits don't re-trigger.
        private static bool applyingExtra;

        /// <summary>
        /// Burn lasts 4 s, bleed 3 s, and each on-hit DoT is capped at MaxDotStacks stacks from
        /// this attacker.
        /// </summary>
        private const float BurnDuration = 4f;
        private const float BleedDuration = 3f;
        private const int MaxDotStacks = 5;
        /// <summary>
        /// Minimum gap in seconds between seeking-arrow procs, and between explosion procs, for one
        /// master regardless of victim.
        /// </summary>
        private const float ProcInterval = 0.2f;

        // Called once per damage event.
        public static void OnHit(CharacterBody attacker, CharacterBody victim, DamageInfo info)
        {
            // Set by ExtraDamage while it calls TakeDamage, so the extra hit does not re-enter
            // the reaction pipeline. The plug-in's other attacks carry procCoefficient 0 for the
            // same end.
            if (applyingExtra || info.procCoefficient == 0f)
                return;
            // Reactions need a master whose hex state has an aggregate with hit effects; any
            // missing link ends the call silently.
            if (attacker == null || victim == null)
                return;
            var master = attacker.master;
            if (master == null)
                return;
            var state = HexStates.Get(master);
            if (state == null)
                return;
            var agg = HexAggs.Get(state);
            if (agg == null || !agg.hasHitFx)
                return;
            if (!victim.healthComponent.alive)
                return;
            // no self-procs and never on friendlies
            var aTeam = attacker.teamComponent;
            var vTeam = victim.teamComponent;
            // The team check applies only when both bodies have a team component; if either is
            // missing, the hit proceeds.
            if (aTeam != null && vTeam != null && aTeam.teamIndex == vTeam.teamIndex)
                return;
            // don't let our own burning DoT re-trigger the whole on-hit pipeline
            if (info.damageType.damageSource == DamageSource.DOT)
                return;

            var attGo = attacker.gameObject;
            var vicGo = victim.gameObject;
            // InflictDot gives a victim without a DotController its first one.
            if (agg.burnStacks > 0)
                DotController.InflictDot(vicGo, attGo, DotController.DotIndex.Burn,
                    BurnDuration, 1f, (uint)MaxDotStacks);
            // Bleed works like burn above. Only whether the stack count is above zero matters, not
            // its size.
            if (agg.bleedStacks > 0)
                DotController.InflictDot(vicGo, attGo, DotController.DotIndex.Bleed,
                    BleedDuration, 1f, (uint)MaxDotStacks);

            // slow proc
            if (agg.slowPctOnHit > 0f)
                SetSlow(victim, agg.slowPctOnHit, agg.slowSeconds > 0f ? agg.slowSeconds : 2.5f);

            // seeking arrow proc (Bughorn 2.0)
            if (agg.arrowOnHit > 0f && Time.time >= state.arrowAt)
            {
                // The next allowed time is set before firing, so the arrow's own hit cannot fire
                // another arrow.
                state.arrowAt = Time.time + ProcInterval;
                FireSeekingArrow(attacker, victim, agg.arrowOnHit);
            }

            // projectile AoE explosion proc (Ruined Mortar)
            if (agg.explosionOnHit > 0f && Time.time >= state.explosionAt)
            {
                state.explosionAt = Time.time + ProcInterval;
                // A 4 m radius is used when none is configured; BurnAround uses the same radius,
                // so the burn reaches exactly the blast area.
                float radius = agg.explosionRadius > 0f ? agg.explosionRadius : 4f;
                Explode(attacker, victim, agg.explosionOnHit, radius);
                // explosionBurnStacks only switches the burn on; each nearby body gets one burn
                // stack per explosion.
                if (agg.explosionBurnStacks > 0)
                    BurnAround(attacker, victim, radius);
            }

            // Ludens chain lightning: jumps to nearby enemies with falloff + extra slow
            if (agg.chainOnHit > 0f && Time.time >= state.chainAt)
            {
                // Chain cooldown defaults to 0.6 s when chainInterval is unset.
                state.chainAt = Time.time + (agg.chainInterval > 0f ? agg.chainInterval : 0.6f);
                ChainLightning(attacker, victim, agg);
            }

            // Mortal Reminder lifesteal: heal % of max HP on hits
            if (agg.slimeHealPct > 0f && Time.time >= state.slimeHealAt)
            {
                // Heals at most once every 0.5 s. Example: maxHealth 500 and slimeHealPct 0.02 add
                // 10 HP, capped at maxHealth, by writing health directly.
                state.slimeHealAt = Time.time + 0.5f;
                var hc = attacker.healthComponent;
                if (hc != null && attacker.maxHealth > 0f)
                    hc.health = Mathf.Min(hc.health + attacker.maxHealth * agg.slimeHealPct,
                        attacker.maxHealth);
            }
        }

        // Ludens: instant bullet attacks (replicate to clients via normal damage events)
        private static void ChainLightning(CharacterBody attacker, CharacterBody first, HexAgg agg)
        {
            // Defaults to 3 jumps. Each jump searches 24 m around the previous target, not the
            // attacker, and every body already hit is excluded.
            int jumps = agg.chainJumps > 0 ? agg.chainJumps : 3;
            var visited = new List<CharacterBody> { first };
            var from = first;
            for (int i = 0; i < jumps; i++)
            {
                var target = NearestEnemy(from, visited, 24f);
                if (target == null)
                    break;
                // Damage falls by 25% of the base per jump: chainOnHit 1.0 gives 1.0, 0.75, 0.5,
                // 0.25, then 0 ends the chain. At most four jumps deal damage whatever chainJumps
                // says.
                float coefficient = agg.chainOnHit * (1f - 0.25f * i);
                if (coefficient <= 0f)
                    break;
                var origin = from.corePosition;
                var aim = target.corePosition - origin;
                // A target sitting on the hop point gives no usable direction, so the chain stops
                // there.
                if (aim.sqrMagnitude < 0.01f)
                    break;
                new BulletAttack
                {
                    // The bullet runs from the current hop toward the target, with 4 m of range
                    // past it so the shot reaches. Its procCoefficient of 0 makes both entry
                    // points skip the resulting damage.
                    owner = attacker.gameObject,
                    weapon = attacker.gameObject,
                    origin = origin,
                    aimVector = aim.normalized,
                    maxDistance = aim.magnitude + 4f,
                    damage = attacker.damage * coefficient,
                    bulletCount = 1u,
                    procCoefficient = 0f,
                    damageType = DamageType.Generic,
                    isCrit = false
                }.Fire();
                // Each jumped-to target is also slowed; the slow lasts 2 s when chainSlowSeconds
                // is unset.
                if (agg.chainSlowPct > 0f)
                    SetSlow(target, agg.chainSlowPct, agg.chainSlowSeconds > 0f ? agg.chainSlowSeconds : 2f);
                visited.Add(target);
                from = target;
            }
        }

        // Extra damage, max-HP shred, marks, cast blast, special crits and the stored
        // special bonus, applied on every damage event.
        public static void OnDamageDealt(CharacterBody attacker, CharacterBody victim, DamageInfo info)
        {
            if (applyingExtra || info.procCoefficient == 0f)
                return;
            if (attacker == null || victim == null)
                return;
            var master = attacker.master;
            if (master == null)
                return;
            var state = HexStates.Get(master);
            if (state == null)
                return;
            var agg = HexAggs.Get(state);
            // The steps below run in a fixed order on one event. Marking needs a skill source and
            // consuming needs a primary-like source, so one hit can never both mark and spend a
            // mark. The special crit roll happens before the stored special bonus is consumed.
            if (agg == null || !agg.hasHitFx)
                return;

            // equipment damage bonus (Dazzling Drop): extra damage on equipment hits
            if (agg.equipDamageMult > 0f && info.damageType.damageSource == DamageSource.Equipment)
                ExtraDamage(attacker, victim, info, agg.equipDamageMult);

            // Junk Drawer Scissors: primary hits shred the target's max HP
            if ((agg.shredPctOnHit > 0f || agg.shredPctBoss > 0f) && IsPrimaryLike(info) && victim.healthComponent.alive)
                ShredMaxHealth(victim, victim.isBoss ? agg.shredPctBoss : agg.shredPctOnHit);

            // primary attack damage bonus (Hatred 10%, Gaze of the Deep 10%, Temporal Primary 20%)
            if (agg.primaryExtraPct > 0f && IsPrimaryLike(info))
                ExtraDamage(attacker, victim, info, agg.primaryExtraPct);

            // Junk Drawer Assassin: skill hits mark the enemy; the next primary hit on it
            // gains the mark bonus plus a cooldown refund.
            if (agg.markDuration > 0f && IsSkillSource(info) && victim.healthComponent.alive)
                markUntil[victim] = Time.time + agg.markDuration;

            // Temporal Blast Impact / Hatred on-cast mode: first primary hit after a counted cast
            if (agg.castBlastPct > 0f && state.impactPending && IsPrimaryLike(info)
                && Time.time - state.castAt <= 10f)
            {
                // Cleared first, so a pending cast gives at most one blast, and only if the
                // primary hit lands within 10 s of castAt.
                state.impactPending = false;
                // Reads as 1 + (armor/100) × armorScale, with negative armor counted as 0.
                // Example: armor 50 and an unset scale give 1.5; castBlastPct 2 then deals 3 ×
                // attacker.damage in a 6 m radius with no force.
                float scale = 1f + Mathf.Max(0f, attacker.armor) / 100f
                    * (agg.castBlastArmorScale > 0f ? agg.castBlastArmorScale : 1f);
                Blast(attacker, victim, agg.castBlastPct * scale,
                    agg.castBlastRadius > 0f ? agg.castBlastRadius : 6f, 0f);
            }

            // Junk Drawer Assassin: primary hit on a marked enemy
            if (agg.markBonusPct > 0f && IsPrimaryLike(info)
                && markUntil.TryGetValue(victim, out var until)
                && Time.time <= until && Time.time >= state.markAt)
            {
                // A 0.5 s per-master cooldown. The mark is removed so each mark pays out once, and
                // the refund goes to the slot recorded as state.castSlot.
                state.markAt = Time.time + 0.5f;
                markUntil.Remove(victim);
                ExtraDamage(attacker, victim, info, agg.markBonusPct);
                HexRuntime.RefundCooldown(attacker, state.castSlot, agg.markCooldownPct);
            }

            // Niten Full / Wild Insight: special hits may crit again at the attacker's
            // crit chance, scaled by the crit multiplier.
            if (agg.specialCrit && info.damageType.damageSource == DamageSource.Special
                && victim.healthComponent.alive
                && UnityEngine.Random.value < attacker.crit / 100f)
                ExtraDamage(attacker, victim, info, Mathf.Max(0f, attacker.critMultiplier - 1f));

            // Stored Special-damage bonus, consumed on the first special hit
            if (state.specialBonus > 0f && info.damageType.damageSource == DamageSource.Special)
            {
                // The bonus is read and zeroed, and the stack count reset, before the extra damage
                // is applied, so one special hit spends all of it.
                float pct = state.specialBonus;
                state.specialBonus = 0f;
                state.specialStacks = 0;
                ExtraDamage(attacker, victim, info, pct);
            }
        }

        /// <summary>
        /// Primary and unspecified sources are excluded; they count as primary-like below.
        /// </summary>
        private static bool IsSkillSource(DamageInfo info)
        {
            var src = info.damageType.damageSource;
            return src == DamageSource.Secondary
                || src == DamageSource.Utility || src == DamageSource.Special;
        }

        // Primary hits, or hits with no specified source.
        private static bool IsPrimaryLike(DamageInfo info)
        {
            var src = info.damageType.damageSource;
            return src == DamageSource.Primary || src == DamageSource.NoneSpecified;
        }

        /// <summary>
        /// Deals pct of this event's damage as a separate hit, e.g. a 200 hit with pct 0.1 adds 20.
        /// The extra hit never crits and has procCoefficient 0; its attacker falls back to the
        /// attacker's object when the event has none.
        /// </summary>
        private static void ExtraDamage(CharacterBody attacker, CharacterBody victim, DamageInfo info,
            float pct, DamageType type = DamageType.Generic)
        {
            if (pct <= 0f || victim == null || !victim.healthComponent.alive)
                return;
            var extra = new DamageInfo
            {
                attacker = info.attacker != null ? info.attacker : attacker.gameObject,
                inflictor = info.inflictor,
                damage = info.damage * pct,
                crit = false,
                procCoefficient = 0f,
                damageType = type,
                damageColorIndex = DamageColorIndex.Default,
                position = info.position
            };
            // While TakeDamage runs, any nested entry-point call sees this flag and returns. The
            // finally clears it even if TakeDamage throws, so later hits are not silenced.
            applyingExtra = true;
            try
            {
                victim.healthComponent.TakeDamage(extra);
            }
            finally
            {
                applyingExtra = false;
            }
        }

        /// <summary>
        /// A blast centred on the victim with linear falloff. Its team is the attacker's, or
        /// Neutral when the attacker has no team component, and it never hits the attacker.
        /// </summary>
        private static void Blast(CharacterBody attacker, CharacterBody victim,
            float coefficient, float radius, float force)
        {
            if (victim == null)
                return;
            new BlastAttack
            {
                attacker = attacker.gameObject,
                inflictor = attacker.gameObject,
                teamIndex = attacker.teamComponent != null ? attacker.teamComponent.teamIndex : TeamIndex.Neutral,
                position = victim.corePosition,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.Linear,
                baseDamage = attacker.damage * coefficient,
                baseForce = force,
                procCoefficient = 0f,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }

        /// <summary>
        /// Returns the closest living body on the same team as center within maxDist, or null. A
        /// body exactly at maxDist still counts, and on a tie the one found first in the list wins.
        /// </summary>
        private static CharacterBody NearestEnemy(CharacterBody center, List<CharacterBody> exclude, float maxDist)
        {
            if (center == null)
                return null;
            var team = center.teamComponent;
            float maxSq = maxDist * maxDist;
            CharacterBody best = null;
            float bestSq = float.MaxValue;
            // Scans every body instance on each call, so each chain jump costs one pass over all
            // bodies.
            var list = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < list.Count; i++)
            {
                var body = list[i];
                if (body == null || !body.healthComponent.alive || exclude.Contains(body))
                    continue;
                var t = body.teamComponent;
                // Only the center's teammates, the attacker's enemies, are chosen; bodies without a
                // team component never are.
                if (t == null || team == null || t.teamIndex != team.teamIndex)
                    continue;
                float sq = (body.corePosition - center.corePosition).sqrMagnitude;
                if (sq > maxSq || sq >= bestSq)
                    continue;
                bestSq = sq;
                best = body;
            }
            return best;
        }

        /// <summary>
        /// Burns every living teammate of center within radius, excluding center itself, with one
        /// stack each. The burn is credited to center when there is no attacker.
        /// </summary>
        private static void BurnAround(CharacterBody attacker, CharacterBody center, float radius)
        {
            if (center == null)
                return;
            float sq = radius * radius;
            var team = center.teamComponent;
            var list = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < list.Count; i++)
            {
                var body = list[i];
                if (body == null || body == center || !body.healthComponent.alive)
                    continue;
                var t = body.teamComponent;
                // The victim's teammates burn, not the attacker's.
                if (t == null || team == null || t.teamIndex != team.teamIndex)
                    continue;
                if ((body.corePosition - center.corePosition).sqrMagnitude > sq)
                    continue;
                DotController.InflictDot(body.gameObject,
                    attacker != null ? attacker.gameObject : center.gameObject,
                    DotController.DotIndex.Burn, BurnDuration, 1f, 1u);
            }
        }

        /// <summary>
        /// Fires one straight bullet from the attacker's core to the victim's core, aimed once at
        /// fire time. Range is 400 m, it never crits, and nothing fires when the two points
        /// overlap.
        /// </summary>
        private static void FireSeekingArrow(CharacterBody attacker, CharacterBody victim, float coefficient)
        {
            if (victim == null)
                return;
            var origin = attacker.corePosition;
            var aim = victim.corePosition - origin;
            if (aim.sqrMagnitude < 0.01f)
                return;
            new BulletAttack
            {
                owner = attacker.gameObject,
                weapon = attacker.gameObject,
                origin = origin,
                aimVector = aim.normalized,
                maxDistance = 400f,
                damage = attacker.damage * coefficient,
                bulletCount = 1u,
                procCoefficient = 0f,
                damageType = DamageType.Generic,
                isCrit = false
            }.Fire();
        }

        /// <summary>
        /// Same blast shape as Blast but with zero force. It reads victim without a null check, so
        /// callers must pass a live victim, as OnHit does.
        /// </summary>
        private static void Explode(CharacterBody attacker, CharacterBody victim,
            float coefficient, float radius)
        {
            new BlastAttack
            {
                attacker = attacker.gameObject,
                inflictor = attacker.gameObject,
                teamIndex = attacker.teamComponent != null ? attacker.teamComponent.teamIndex : TeamIndex.Neutral,
                position = victim.corePosition,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.Linear,
                baseDamage = attacker.damage * coefficient,
                baseForce = 0f,
                procCoefficient = 0f,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }
    }
}
