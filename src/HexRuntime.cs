/*
 * Applies augment effects to a player's body at runtime. Each tick it watches for skill casts and
 * fires timed rescue and slime blasts. Handlers for kills, damage, picks and stage clears read
 * each owned augment's definition from AugmentCatalog and apply heals, barriers, cooldown refunds,
 * gold and new grants. Every handler receives the player's HexState and shares its owned ids,
 * named counters and ownedStamp with the grant routines. Those routines add ids, bump the stamp
 * and recalculate stats. The kill and stage handlers loop over the list from HexStates.Snapshot,
 * not over owned itself, because grants made inside the loop add to owned.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using System.Reflection;

namespace HextechAugments
{
    public static class HexRuntime
    {
        /// <summary>
        /// Sets current health directly and clamps it to maxHealth. Amounts of zero or less, and
        /// bodies without a HealthComponent, are ignored.
        /// </summary>
        static void Heal(CharacterBody body, float amount)
        {
            if (body == null || amount <= 0f) return;
            HealthComponent hc = body.healthComponent;
            if (hc == null) return;
            hc.health = Mathf.Min(hc.health + amount, body.maxHealth);
        }
        /// <summary>
        /// Raises state.bonusShield and recalculates stats before topping up hc.shield. The Min/Max
        /// pair always evaluates to hc.shield + amount, because the Max term is at least that sum.
        /// </summary>
        static void AddShield(HexState state, CharacterBody body, float amount)
        {
            if (state == null || body == null || amount <= 0f) return;
            HealthComponent hc = body.healthComponent;
            if (hc == null) return;
            state.bonusShield += amount;
            body.RecalculateStats();
            hc.shield = Mathf.Min(hc.shield + amount, Mathf.Max(body.maxShield, hc.shield + amount));
        }
        /// <summary>
        /// Maps slots 0 to 3 to primary, secondary, utility and special. Any other slot, or a
        /// missing SkillLocator, gives null.
        /// </summary>
        static GenericSkill SkillAt(CharacterBody body, int slot)
        {
            if (body == null) return null;
            SkillLocator loc = body.skillLocator;
            if (loc == null) return null;
            switch (slot)
            {
                case 0: return loc.primary;
                case 1: return loc.secondary;
                case 2: return loc.utility;
                case 3: return loc.special;
                default: return null;
            }
        }
        /// <summary>
        /// Reflection handle on GenericSkill's non-public finalRechargeInterval instance field. If
        /// the field is not found the handle is null, and RechargeInterval falls back to 1.
        /// </summary>
        static readonly FieldInfo fFinalRecharge = typeof(GenericSkill).GetField("finalRechargeInterval", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Returns 1 when the handle or skill is missing, when the value is not a float, or when it
        /// is 0.01 or less. For example, 0.005 yields 1, so refunds and resets never work from a
        /// near-zero interval.
        /// </summary>
        static float RechargeInterval(GenericSkill skill)
        {
            if (fFinalRecharge == null || skill == null) return 1f;
            object v = fFinalRecharge.GetValue(skill);
            float fr = v is float ? (float)v : 1f;
            return fr > 0.01f ? fr : 1f;
        }
        /// <summary>
        /// Acts only while the skill has no stock. It moves the stopwatch forward by pct of the
        /// interval, capped at the full interval; an 8 s interval with pct 0.25 shifts it by 2 s.
        /// Slot 0..3 is primary..special.
        /// </summary>
        public static void RefundCooldown(CharacterBody body, int slot, float pct)
        {
            if (pct <= 0f) return;
            GenericSkill skill = SkillAt(body, slot);
            if (skill == null || skill.stock > 0) return;
            float tick = RechargeInterval(skill);
            skill.rechargeStopwatch = Mathf.Min(tick, skill.rechargeStopwatch + tick * pct);
        }
        /// <summary>
        /// Sets the stopwatch to the full interval. Unlike RefundCooldown, it does not check the
        /// stock count.
        /// </summary>
        public static void ResetSkill(CharacterBody body, int slot)
        {
            GenericSkill skill = SkillAt(body, slot);
            if (skill == null) return;
            skill.rechargeStopwatch = RechargeInterval(skill);
        }
        /// <summary>
        /// Time of the last missing-health heal for each body. OnDamaged uses it with unscaled time
        /// to allow at most one such heal per body per second.
        /// </summary>
        static readonly Dictionary<CharacterBody, float> lastAidTime = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Detects casts by comparing each slot's stock and stopwatch with the previous tick's
        /// values stored in the state. The first call only records baselines.
        /// </summary>
        static void WatchSkills(HexState state, CharacterBody body)
        {
            if (body == null || body.skillLocator == null) return;
            for (int s = 0; s < 4; s++)
            {
                GenericSkill skill = SkillAt(body, s);
                if (skill == null) continue;
                float recharge = skill.rechargeStopwatch;
                int stock = skill.stock;
                if (!state.castWatchInit)
                {
                    state.lastStock[s] = stock;
                    state.lastRecharge[s] = recharge;
                    continue;
                }
                // A cast is a drop in stock, or the stopwatch falling by more than 0.02 while
                // stock did not rise. For example, stock 2→1 counts, stopwatch 3.0→0.5 at the same
                // stock counts, and 3.0→2.99 does not.
                bool cast = stock < state.lastStock[s] || (recharge < state.lastRecharge[s] - 0.02f && stock <= state.lastStock[s]);
                state.lastStock[s] = stock;
                state.lastRecharge[s] = recharge;
                if (cast)
                {
                    // If several slots cast in the same tick, castSlot ends on the highest slot
                    // index. castAt equal to the current Time.time marks a cast on this frame.
                    state.castAt = Time.time;
                    state.castSlot = s;
                }
            }
            // Set only after the loop, so every slot gets its baseline on the first call.
            state.castWatchInit = true;
            HexAgg agg = HexAggs.Get(state);
            // Armed only on the tick that counted a cast, so one cast gives one blast.
            if (agg != null && agg.castBlastPct > 0f && state.castAt == Time.time) state.impactPending = true;
        }
        /// <summary>
        /// Static, so it is shared across all states. PruneShred runs at most once per 5 s of game
        /// time, from whichever Tick reaches it first.
        /// </summary>
        static float pruneAt;
        /// <summary>
        /// Runs cast watching first, then the throttled prune, then the rescue and slime effects.
        /// Each effect is gated by the aggregate from HexAggs.Get and by its own ready time in the
        /// state.
        /// </summary>
        public static void Tick(HexState state, CharacterBody body)
        {
            if (state == null || body == null) return;
            WatchSkills(state, body);
            if (Time.time >= pruneAt) { pruneAt = Time.time + 5f; HexOnHit.PruneShred(); }
            HexAgg agg = HexAggs.Get(state);
            if (agg == null) return;
            if (agg.rescueHealPct > 0f)
            {
                HealthComponent hc = body.healthComponent;
                if (hc != null && hc.alive && body.maxHealth > 0f)
                {
                    // Settings of zero or less fall back to defaults: a 0.3 health threshold, a 70
                    // s cooldown and a radius of 12.
                    float threshold = agg.lowHealthThreshold > 0f ? agg.lowHealthThreshold : 0.3f;
                    float pct = hc.health / body.maxHealth;
                    // For example, 25 of 100 health is 0.25, which is below the default 0.3.
                    // rescueAt starts at 0, so the first low-health tick is always past it.
                    if (pct < threshold && Time.time >= state.rescueAt)
                    {
                        // The next ready time is set before the blast and heal, so each cooldown
                        // window triggers them once.
                        state.rescueAt = Time.time + (agg.rescueCooldown > 0f ? agg.rescueCooldown : 70f);
                        // Zero damage and zero proc coefficient with 700 base force and linear
                        // falloff, so the blast only pushes what it hits. NeverHitSelf keeps the
                        // owner out.
                        new BlastAttack
                        {
                            attacker = body.gameObject,
                            inflictor = body.gameObject,
                            teamIndex = body.teamComponent != null ? body.teamComponent.teamIndex : TeamIndex.Neutral,
                            position = body.corePosition,
                            radius = agg.rescueRadius > 0f ? agg.rescueRadius : 12f,
                            falloffModel = BlastAttack.FalloffModel.Linear,
                            baseDamage = 0f,
                            baseForce = 700f,
                            procCoefficient = 0f,
                            attackerFiltering = AttackerFiltering.NeverHitSelf
                        }.Fire();
                        // For example, rescueHealPct 0.4 with 500 max health restores 200, capped
                        // at max health by Heal.
                        Heal(body, body.maxHealth * agg.rescueHealPct);
                        Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#9fe6a0>拯救触发：" + Mathf.RoundToInt(agg.rescueHealPct * 100f) + "% 生命回复</color>" });
                    }
                }
            }
            // Repeats every slimeSeconds (default 8), with a default radius of 8. For example,
            // body damage 20 with slimeDamagePct 0.5 gives 10 base damage at the centre, less
            // toward the edge.
            if (agg.slimeDamagePct > 0f && Time.time >= state.slimeAt)
            {
                state.slimeAt = Time.time + (agg.slimeSeconds > 0f ? agg.slimeSeconds : 8f);
                new BlastAttack
                {
                    attacker = body.gameObject,
                    inflictor = body.gameObject,
                    teamIndex = body.teamComponent != null ? body.teamComponent.teamIndex : TeamIndex.Neutral,
                    position = body.corePosition,
                    radius = agg.slimeRadius > 0f ? agg.slimeRadius : 8f,
                    falloffModel = BlastAttack.FalloffModel.Linear,
                    baseDamage = body.damage * agg.slimeDamagePct,
                    baseForce = 0f,
                    procCoefficient = 0f,
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                }.Fire();
            }
        }

        /// <summary>
        /// Applies every owned augment's on-kill effects. Heals, barriers and skill effects need a
        /// body, but the egg counter advances even when body is null.
        /// </summary>
        public static void OnKill(HexState state, CharacterBody body)
        {
            if (state == null) return;
            List<string> owned = HexStates.Snapshot(state);
            foreach (string id in owned)
            {
                AugmentDef def = AugmentCatalog.Get(id);
                if (def != null && def.fx != null)
                {
                    AugmentFx fx = def.fx;
                    if (fx.healPctMaxOnKill > 0f && body != null) Heal(body, body.maxHealth * fx.healPctMaxOnKill);
                    // The on-kill barrier goes through HexTemp.Add and is sized from max health,
                    // not max shield.
                    if (fx.shieldPctMaxOnKill > 0f && body != null) HexTemp.Add(body, body.maxHealth * fx.shieldPctMaxOnKill);
                    if (fx.cooldownPctOnKill > 0f && body != null) RefundCooldown(body, 3, fx.cooldownPctOnKill);
                    if (fx.specialResetOnKill && body != null)
                    {
                        ResetSkill(body, 3);
                        // Each reset adds a stack up to specialMaxStacks (default 3), and each
                        // stack adds specialBonusPerStack (default 0.4). With defaults, three
                        // kills reach 3 stacks and a bonus of 1.2. Later kills still reset the
                        // skill but add nothing.
                        int sCap = fx.specialMaxStacks > 0 ? fx.specialMaxStacks : 3;
                        if (state.specialStacks < sCap)
                        {
                            state.specialStacks++;
                            state.specialBonus += fx.specialBonusPerStack > 0f ? fx.specialBonusPerStack : 0.4f;
                        }
                    }
                    if (fx.eggKills > 0)
                    {
                        // The counter for this augment id counts kills. At eggKills it resets to 0
                        // and grants one random Prismatic augment, so eggKills 10 hatches on every
                        // tenth kill.
                        int c = state.Counter(id) + 1;
                        if (c >= fx.eggKills) { state.SetCounter(id, 0); GrantAugment(state, "Prismatic", 1, "棱彩蛋孵化"); }
                        else state.SetCounter(id, c);
                    }
                }
            }
        }
        /// <summary>
        /// Sums moneyPctOnKill over owned augments and banks that share of the victim's gold reward
        /// as a float. Only whole units are paid out and fractions carry over. For example, pct
        /// 0.15 on 10 gold banks 1.5, pays 1 and keeps 0.5.
        /// </summary>
        public static void OnKillMoney(HexState state, CharacterBody victim)
        {
            if (state == null || state.master == null || victim == null) return;
            float pct = 0f;
            foreach (string id in state.owned)
            {
                AugmentDef def = AugmentCatalog.Get(id);
                if (def != null && def.fx != null) pct += def.fx.moneyPctOnKill;
            }
            if (pct <= 0f) return;
            DeathRewards dr = victim.GetComponent<DeathRewards>();
            if (dr == null) return;
            float baseGold = dr.goldReward;
            if (baseGold <= 0f) return;
            state.moneyBank += baseGold * pct;
            int pay = Mathf.FloorToInt(state.moneyBank);
            if (pay <= 0) return;
            state.moneyBank -= pay;
            state.master.GiveMoney((uint)pay);
        }
        /// <summary>
        /// Heals the summed healPctMissingOnDamaged share of missing health, capped at 100%. For
        /// example, 0.1 with 300 health missing heals 30.
        /// </summary>
        public static void OnDamaged(HealthComponent hc)
        {
            if (hc == null || hc.body == null) return;
            CharacterBody body = hc.body;
            CharacterMaster master = body.master;
            if (master == null) return;
            HexState state = HexStates.Get(master);
            if (state == null) return;
            float missing = Mathf.Max(0f, body.maxHealth - hc.health);
            if (missing <= 0f) return;
            float t = Time.unscaledTime;
            float last;
            if (lastAidTime.TryGetValue(body, out last) && t - last < 1f) return;
            float pct = 0f;
            foreach (string id in state.owned)
            {
                AugmentDef def = AugmentCatalog.Get(id);
                if (def != null && def.fx != null) pct += def.fx.healPctMissingOnDamaged;
            }
            if (pct <= 0f) return;
            // The timestamp is written only when a heal follows, so hits with no eligible augment
            // do not start the one-second window.
            lastAidTime[body] = t;
            Heal(body, missing * Mathf.Min(pct, 1f));
        }

        /// <summary>
        /// Runs the one-time effects of a newly picked augment, then recalculates stats and
        /// refreshes the owner's minions.
        /// </summary>
        public static void OnPick(HexState state, AugmentDef def, CharacterBody body)
        {
            if (state == null || def == null || def.fx == null) return;
            AugmentFx fx = def.fx;
            // Only a chat notice is sent here for the max-health cost.
            if (fx.maxHealthCostPct > 0f)
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#c86f6f>献祭了 " + Mathf.RoundToInt(fx.maxHealthCostPct * 100f) + "% 生命上限</color>" });
            }

            if (fx.rerollBonus > 0)
            {
                state.rerollsLeft += fx.rerollBonus;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#7fc8ff>刷新次数 +" + fx.rerollBonus + "（剩余 " + state.rerollsLeft + "）</color>" });
            }
            if (fx.upgradeNextCandidates) state.upgradeNext = true;
            if (body != null && !string.IsNullOrEmpty(fx.grantItemsTier))
                GrantItems(body, fx.grantItemsTier, Mathf.Max(1, fx.grantItemsCount));
            // Pandora runs before grantAugmentTier, so augments granted by the same pick are added
            // after the reset and kept.
            if (fx.pandora) Pandora(state);
            if (!string.IsNullOrEmpty(fx.grantAugmentTier))
                GrantAugment(state, fx.grantAugmentTier, Mathf.Max(1, fx.grantAugmentCount), null);
            if (!string.IsNullOrEmpty(fx.sacrificeTier))
            {
                // Counter 0 starts the countdown that CheckStage advances. CheckStage later stores
                // -1 so the payout happens once.
                state.SetCounter(def.id, 0);
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#d7b46a>再经过 " + fx.sacrificeStages + " 次传送器事件后恢复上限并兑现</color>" });
            }

            if (body != null)
            {
                // Any rise in max health is added to current health. For example, max 400→500 adds
                // 100 health, capped at the new max. A drop is not passed on.
                float before = body.maxHealth;
                body.RecalculateStats();
                float after = body.maxHealth;
                HealthComponent hc = body.healthComponent;
                if (hc != null && after > before)
                    hc.health = Mathf.Min(hc.health + (after - before), after);
            }
            RefreshMinions(state);
        }
        /// <summary>
        /// Recalculates stats for every live body whose master's MinionOwnership points at this
        /// state's master.
        /// </summary>
        static void RefreshMinions(HexState state)
        {
            CharacterMaster owner = state != null ? state.master : null;
            if (owner == null) return;
            var list = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < list.Count; i++)
            {
                CharacterBody b = list[i];
                if (b == null || b.master == null) continue;
                MinionOwnership mo = b.master.minionOwnership;
                if (mo == null || mo.ownerMaster != owner) continue;
                b.RecalculateStats();
            }
        }

        /// <summary>
        /// Returns the definition's own tier, or "Silver" when def is null. The state argument is
        /// not read.
        /// </summary>
        public static string EffectiveTier(HexState state, AugmentDef def)
        {
            if (def == null) return "Silver";
            return def.tier;
        }

        /// <summary>
        /// Advances every owned sacrifice countdown by the number of stage clears since the last
        /// call. The first call, or a count lower than the stored one, only resets the baseline.
        /// For example, with lastStage 2 and count 3, a counter at 1 with sacrificeStages 2 reaches
        /// 2 and pays out.
        /// </summary>
        public static void CheckStage(HexState state)
        {
            Run run = Run.instance;
            if (run == null || state == null) return;
            int count = run.stageClearCount;
            if (state.lastStage < 0 || count < state.lastStage) { state.lastStage = count; return; }
            if (count == state.lastStage) return;
            int delta = count - state.lastStage;
            state.lastStage = count;
            List<string> owned = HexStates.Snapshot(state);
            foreach (string id in owned)
            {
                AugmentDef def = AugmentCatalog.Get(id);
                if (def == null || def.fx == null) continue;
                if (def.fx.sacrificeStages <= 0) continue;
                int c = state.Counter(id);
                // A negative counter marks a sacrifice that has already paid out.
                if (c < 0) continue;
                int nc = c + delta;
                if (nc >= def.fx.sacrificeStages)
                {
                    state.SetCounter(id, -1);
                    CharacterBody body = state.master != null ? state.master.GetBody() : null;
                    if (body != null) { body.RecalculateStats(); Heal(body, body.maxHealth); }
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#9fe6a0>献祭兑现：生命上限已恢复</color>" });
                    // If extraPickCount is positive, the payout queues that many bonus picks
                    // instead of granting an augment. The pick tier is extraPickTier, or
                    // sacrificeTier when that is empty. Each payout overwrites bonusPickTier.
                    int extra = def.fx.extraPickCount;
                    if (extra > 0)
                    {
                        state.bonusPicksLeft += extra;
                        state.bonusPickTier = string.IsNullOrEmpty(def.fx.extraPickTier) ? def.fx.sacrificeTier : def.fx.extraPickTier;
                        Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#d7b46a>额外 " + extra + " 次海克斯选择，选择界面马上弹出</color>" });
                    }
                    else
                    {
                        GrantAugment(state, def.fx.sacrificeTier, 1, "献祭兑现");
                    }
                }
                else state.SetCounter(id, nc);
            }
        }
        public static void GiveGold(HexState state, uint amount)
        {
            if (state == null || state.master == null || amount == 0u) return;
            state.master.GiveMoney(amount);
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#ffd479>获得 " + amount + " 金币</color>" });
        }
        /// <summary>
        /// Draws count random items from the Tier1, Tier2 or Tier3 list; any other name does
        /// nothing. Each draw is independent, so duplicates are possible. An item without a pickup
        /// index goes straight to the inventory instead of dropping.
        /// </summary>
        public static void GrantItems(CharacterBody body, string tier, int count)
        {
            Inventory inv = body != null ? body.inventory : null;
            if (inv == null) return;
            List<ItemIndex> pool = null;
            if (tier == "Tier1") pool = ItemCatalog.tier1ItemList;
            else if (tier == "Tier2") pool = ItemCatalog.tier2ItemList;
            else if (tier == "Tier3") pool = ItemCatalog.tier3ItemList;
            if (pool == null || pool.Count == 0) return;
            for (int i = 0; i < count; i++)
            {
                ItemIndex it = pool[UnityEngine.Random.Range(0, pool.Count)];
                string iname = ItemCatalog.GetItemDef(it) != null ? Language.GetString(ItemCatalog.GetItemDef(it).nameToken) : "物品";
                PickupIndex pickup = PickupCatalog.FindPickupIndex(it);
                bool dropped = false;
                if (pickup != PickupIndex.none && body != null)
                {
                    float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    float rad = UnityEngine.Random.Range(0.6f, 2f);
                    // Drops each item 0.6 to 2 units out in a random direction and 1.4 up,
                    // launched upward at 5 to 8, so droplets scatter around the body.
                    Vector3 pos = body.transform.position + new Vector3(Mathf.Cos(ang) * rad, 1.4f, Mathf.Sin(ang) * rad);
                    Vector3 vel = new Vector3(UnityEngine.Random.Range(-1.6f, 1.6f), UnityEngine.Random.Range(5f, 8f), UnityEngine.Random.Range(-1.6f, 1.6f));
                    PickupDropletController.CreatePickupDroplet(pickup, pos, vel);
                    dropped = true;
                }
                if (!dropped) inv.GiveItem(it, 1);
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = dropped ? "<color=#9fe6a0>掉落物品：" + iname + "（在你脚边）</color>" : "<color=#9fe6a0>获得物品：" + iname + "</color>" });
            }
        }
        /// <summary>
        /// Rebuilds the pool on every iteration from in-pool, unowned augments of the tier, or of
        /// any tier for "Any". A single call therefore never grants the same augment twice. An
        /// empty pool stops early, so asking for 3 when 2 remain grants 2.
        /// </summary>
        public static void GrantAugment(HexState state, string tier, int count, string reason)
        {
            if (state == null) return;
            for (int i = 0; i < count; i++)
            {
                List<AugmentDef> pool = new List<AugmentDef>();
                foreach (AugmentDef d in AugmentCatalog.All)
                {
                    if (!AugmentCatalog.InPool(d)) continue;
                    if (state.owned.Contains(d.id)) continue;
                    if (tier != "Any" && d.tier != tier) continue;
                    pool.Add(d);
                }
                if (pool.Count == 0) return;
                AugmentDef def = pool[UnityEngine.Random.Range(0, pool.Count)];
                state.owned.Add(def.id);
                // Bumping the stamp makes stamp-keyed caches such as Snapshot rebuild.
                state.ownedStamp++;
                CharacterBody body = state.master != null ? state.master.GetBody() : null;
                if (body != null) body.RecalculateStats();
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#ffd479>" + (string.IsNullOrEmpty(reason) ? "额外获得海克斯：" : reason + "：") + def.name + "</color>" });
            }
        }
        /// <summary>
        /// Returns false, granting nothing, for a null state, an empty or unknown id, or an id
        /// already owned.
        /// </summary>
        public static bool GrantExact(HexState state, string id, string reason)
        {
            if (state == null || string.IsNullOrEmpty(id)) return false;
            if (state.owned.Contains(id)) return false;
            AugmentDef def = AugmentCatalog.Get(id);
            if (def == null) return false;
            state.owned.Add(id);
            state.ownedStamp++;
            CharacterBody body = state.master != null ? state.master.GetBody() : null;
            if (body != null) body.RecalculateStats();
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#c792ff>" + (string.IsNullOrEmpty(reason) ? "获得海克斯：" : reason + "：") + def.name + "</color>" });
            if (id == DragonEggId)
            {
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#ffd24a>远古之龙已经苏醒。</color>" });
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#ffd24a>接受它的力量吧！</color>" });
            }
            HextechPlugin.Log.LogInfo("[彩蛋] 发放 " + def.name + "（" + id + "）");
            return true;
        }
        public const string DragonEggId = "AncientDragonSoul";
        static readonly string[] dragonSouls = new string[] { "InfernalSoul", "OceanSoul", "MountainSoul", "HextechSoul" };
        /// <summary>
        /// Grants DragonEggId once at least three of the four soul ids are owned. The ownership
        /// check at the top prevents a second grant.
        /// </summary>
        public static void CheckDragonEgg(HexState state)
        {
            if (state == null || state.owned.Contains(DragonEggId)) return;
            int c = 0;
            for (int i = 0; i < dragonSouls.Length; i++)
                if (state.owned.Contains(dragonSouls[i])) c++;
            if (c < 3) return;
            GrantExact(state, DragonEggId, "三龙共鸣");
        }
        /// <summary>
        /// Replaces all owned augments with Prismatic ones. The count is the number of owned ids
        /// found in the catalog, but at least 3: 5 known ids give 5 and 1 gives 3. Counters are
        /// cleared as well, which drops sacrifice and egg progress. Because owned is empty when
        /// GrantAugment runs, earlier augments can be drawn again.
        /// </summary>
        static void Pandora(HexState state)
        {
            List<AugmentDef> kept = new List<AugmentDef>();
            foreach (string id in state.owned)
            {
                AugmentDef d = AugmentCatalog.Get(id);
                if (d != null) kept.Add(d);
            }
            int total = Mathf.Max(kept.Count, 3);
            state.owned.Clear();
            state.ownedStamp++;
            state.counters.Clear();
            GrantAugment(state, "Prismatic", total, "潘朵拉");
        }
    }
}
