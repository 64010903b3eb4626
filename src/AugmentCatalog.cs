/*
 * Loads augment definitions from an augments.json file into a shared list and an id index, then
 * answers lookups against them. Load must run before Get or CountTier return anything, since both
 * read only what Load stored. Each AugmentDef carries its text fields plus an AugmentFx of effect
 * parameters that other code reads field by field. Entries marked hidden stay loadable for old
 * saves, and InPool separates them from the drawable ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace HextechAugments
{
    /// <summary>
    /// JsonUtility fills these fields by matching JSON keys, so any key an entry leaves out keeps
    /// its default of 0, false or null.
    /// </summary>
    [Serializable]
    public class AugmentFx
    {
        public float damageMult;
        public float healthMult;
        public float moveSpeedMult;
        public float attackSpeedMult;
        public float critAdd;
        public float armorAdd;
        public float armorFromCrit;        // fx: armorFromCrit（护体之光）
        public float damageFromMoveSpeed;  // fx: damageFromMoveSpeed（哈迪斯）
        public float regenMult;
        public float scaleMult;
        public int killsPerStack;
        public float healthMultPerStack;
        public float damageMultPerStack;
        public bool stackDoubler;
        // 个人（本次集合）
        public float healPctMaxOnKill;          // 杀怪回血：你的最大生命值的 %
        public float shieldPctMaxOnKill;        // 杀怪获得护盾：%（持续 5 秒，反复刷新）
        public float healPctMissingOnDamaged;   // 受伤立即回复 你的已损失生命值 %
        public float moneyPctOnKill;            // 杀怪 +金钱：% 当前金钱（同怪免疫）
        public float shieldPerLevel;            // 等级护盾：每级护盾
        public float damageMultPerSilver;       // 金钱提升伤害：每 100 金+ %
        // 环境（降低效果）
        public float minionDamageMult;          // 降低仆伤害：×0.2
        public float minionHealthMult;          // 降低仆生命：×0.3
        public int burnStacksOnHit;             // 被击命中→燎痕层数
        public int bleedStacksOnHit;            // 被击命中→流血层数
        public float slowPctOnHit;              // 被击减速目标：最大 %
        public float slowSeconds;               // 减速持续秒数
        public float arrowOnHit;                // 被击追加箭矢：你的伤害 %（每颗敌人每 0.3 秒）
        public float explosionOnHit;            // 被击爆炸：你的伤害 %（每颗敌人每 3 秒）
        public float explosionRadius;
        public int explosionBurnStacks;         // 被击爆炸附加燎痕层数
        // 个人
        public float critMultAdd;           // 暴击伤害：+ %
        public float equipDamageMult;       // 使用物品伤害：×（不含野心药剂/生命三物品）
        public int rerollBonus;             // 刷新额外次数
        public bool upgradeNextCandidates;  // 下 1/2/3 个强化候选提高一档概率
        public string grantItemsTier;       // 多少个指定等级的物品：等级棱镜
        public int grantItemsCount;
        public string grantAugmentTier;     // 多少个指定等级的强化：暴富契约
        public int grantAugmentCount;
        public bool pandora;                // 潘多拉魔盒（本次集合）
        public float maxHealthCostPct;      // 消耗生命上限换饰品
        public string sacrificeTier;        // 饰品/强化等级升一级（本次集合）
        public int sacrificeStages;         // 用多少次累计阶段阈值兑换（可持久化）
        public int extraPickCount;          // 选择额外次数（本次集合）
        public string extraPickTier;
        public int eggKills;                // 灵魂蛋（可持久化）
        // 个人
        public float chainOnHit;            // 连射电击：主目标伤害 % / 次（可持久化）
        public int chainJumps;
        public float chainSlowPct;
        public float chainSlowSeconds;
        public float chainInterval;
        public float cooldownPctOnKill;     // 杀怪缩短技能冷却：% / 怪（本次集合）
        public bool specialCrit;            // 暴击奖励（可持久化）
        public bool specialResetOnKill;
        public float specialBonusPerStack;
        public int specialMaxStacks;
        public float armorMultAdd;          // 护甲 +%
        public float armorLowHealthAdd;     // 满血减护甲，低血加护甲
        public float lowHealthThreshold;
        public float armorMoveSpeedGate;
        public float rescueHealPct;         // 免难护心
        public float rescueCooldown;
        public float rescueRadius;
        public float castBlastPct;          // 蓄力爆破
        public float castBlastRadius;
        public float castBlastArmorScale;
        public float markDuration;          // 咸鱼印记
        public float markBonusPct;
        public float markCooldownPct;
        public float primaryExtraPct;       // 使用技能追加普攻
        public float slimeSeconds;          // 滑溜溜的史莱姆
        public float slimeRadius;
        public float slimeDamagePct;
        public float slimeHealPct;
        public float shredPctOnHit;         // 护甲穿透 0.5% / 次（可持久化）
        public float shredPctBoss;
    }

    /// <summary>
    /// One catalog entry; only entries with impl set and a non-empty id survive Load.
    /// </summary>
    [Serializable]
    public class AugmentDef
    {
        public string id;
        public string name;
        public string tier;
        public string desc;
        public bool impl;     // 为 true 才进池
        public bool hidden;   // 已下架、兼容“自选强化”异空间签名的旧档
        public string[] tags; // 标签，用于 upgradeNextCandidates 的跨档分带
        /// <summary>
        /// Starts as an empty AugmentFx, so an entry built without effects reads zero values
        /// instead of null.
        /// </summary>
        public AugmentFx fx = new AugmentFx();
    }

    /// <summary>
    /// JsonUtility cannot parse a bare top-level array, so the file must be an object whose items
    /// key holds the entries.
    /// </summary>
    [Serializable]
    public class CatalogFile
    {
        public AugmentDef[] items;
    }

    public static class AugmentCatalog
    {
        /// <summary>
        /// Keeps file order and every accepted entry, including duplicates and hidden ones; byId is
        /// rebuilt alongside it on each Load.
        /// </summary>
        public static readonly List<AugmentDef> All = new List<AugmentDef>();
        private static readonly Dictionary<string, AugmentDef> byId = new Dictionary<string, AugmentDef>();

        public static void Load()
        {
            // The copy beside the plugin assembly wins; the BepInEx plugins subfolder is tried
            // only when that file is absent.
            string path = Path.Combine(Path.GetDirectoryName(typeof(AugmentCatalog).Assembly.Location), "augments.json");
            if (!File.Exists(path))
            {
                path = Path.Combine(Paths.PluginPath, "HextechAugments", "augments.json");
            }
            // Returning here skips the Clear calls below, so a reload that finds no file keeps the
            // previously loaded catalog.
            if (!File.Exists(path))
            {
                HextechPlugin.Log.LogError("找不到 augments.json：" + path);
                return;
            }
            // Parsing happens before clearing, so a parse exception leaves All and byId untouched.
            CatalogFile cf = JsonUtility.FromJson<CatalogFile>(File.ReadAllText(path));
            All.Clear();
            byId.Clear();
            // A file with no items leaves the catalog empty, because both collections were already
            // cleared.
            if (cf == null || cf.items == null)
            {
                return;
            }
            foreach (AugmentDef d in cf.items)
            {
                if (d.impl && !string.IsNullOrEmpty(d.id))
                {
                    All.Add(d);
                    // For a repeated id, All holds both entries while byId keeps the later one, so
                    // Get returns the last definition in the file.
                    byId[d.id] = d;
                }
            }
            HextechPlugin.Log.LogInfo("已载入可用强化 " + All.Count + " 条");
        }

        /// <summary>
        /// Returns null for ids that were never loaded, including entries without impl; a null id
        /// throws, as Dictionary rejects null keys.
        /// </summary>
        public static AugmentDef Get(string id)
        {
            AugmentDef d;
            return byId.TryGetValue(id, out d) ? d : null;
        }

        // 标记为 hidden 的强化：保留 catalog 和效果代码兼容旧档，但不进入抽取/背包/统计。
        public static bool InPool(AugmentDef def)
        {
            // A null definition counts as outside the pool, so callers can pass Get's result
            // directly.
            return def != null && !def.hidden;
        }

        public static int CountTier(HexState state, string tier)
        {
            int n = 0;
            if (state == null)
            {
                return 0;
            }
            // Each occurrence in owned is counted, so owned ids ["a", "a", "b"] where "a" has
            // effective tier X give CountTier(state, X) = 2.
            foreach (string id in state.owned)
            {
                AugmentDef d = Get(id);
                // Compares the runtime effective tier rather than the catalog tier field, and
                // owned ids that Get cannot resolve are skipped.
                if (d != null && HexRuntime.EffectiveTier(state, d) == tier)
                {
                    n++;
                }
            }
            return n;
        }
    }
}
