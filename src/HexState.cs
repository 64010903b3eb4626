/*
 * Keeps per-player augment progress in HexState, with one instance per CharacterMaster in
 * HexStates' static map. HexStates also offers ownership checks, a cached list copy of the owned
 * ids, and kill-based stack counts. SetCounter and the grant code bump ownedStamp. Snapshot
 * rebuilds its list only when the stamp differs from the last one it saw.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace HextechAugments
{
    public class HexState
    {
        public CharacterMaster master;
        public readonly HashSet<string> owned = new HashSet<string>();
        public int levelPicks;
        public int kills;
        public bool openingGranted;
        public float introDelay;
        public bool hasPending;
        public bool pendingIsOpening;
        public bool pendingIsBonus;
        public int bonusPicksLeft;
        public string bonusPickTier;
        /// <summary>
        /// An id with no stored counter reads as 0.
        /// </summary>
        public int Counter(string id)
        {
            int v;
            return counters.TryGetValue(id, out v) ? v : 0;
        }
        /// <summary>
        /// Also bumps ownedStamp, so counter changes invalidate stamp-keyed caches.
        /// </summary>
        public void SetCounter(string id, int v) { counters[id] = v; ownedStamp++; }
        public bool upgradeNext;
        public float moneyBank;
        public float bonusShield;
        public bool podStarted;
        public bool podReady;
        public float podCheckAt;
        public float podSince;
        public readonly Dictionary<string, int> counters = new Dictionary<string, int>();
        /// <summary>
        /// -1 means no baseline yet.
        /// </summary>
        public int lastStage = -1;
        public int ownedStamp;
        public int rerollsLeft = 3;
        public int aggStamp = -1;
        public int aggKills = -1;
        public int snapshotStamp = -1;
        public HexAgg agg;
        public List<string> ownedSnapshot;
        public float arrowAt;
        public float explosionAt;
        public float chainAt;
        public float castAt = -99f;
        public int castSlot = -1;
        public bool castWatchInit;
        public bool impactPending;
        public readonly int[] lastStock = new int[4];
        public readonly float[] lastRecharge = new float[4];
        public int specialStacks;
        public float specialBonus;
        public float rescueAt;
        public float slimeAt;
        public float slimeHealAt;
        public float markAt;
    }

    /// <summary>状态表（用 CharacterMaster 做键）。</summary>
    public static class HexStates
    {
        private static readonly Dictionary<CharacterMaster, HexState> map = new Dictionary<CharacterMaster, HexState>();

        public static HexState Get(CharacterMaster master)
        {
            if (master == null) return null;
            HexState s;
            return map.TryGetValue(master, out s) ? s : null;
        }

        public static HexState GetOrCreate(CharacterMaster master)
        {
            HexState s = Get(master);
            if (s != null) return s;
            s = new HexState { master = master };
            map[master] = s;
            return s;
        }

        public static void Clear()
        {
            map.Clear();
        }

        public static bool Owns(HexState state, string id)
        {
            return state != null && state.owned.Contains(id);
        }

        public static List<string> Snapshot(HexState state)
        {
            if (state == null) return null;
            if (state.ownedSnapshot == null || state.snapshotStamp != state.ownedStamp)
            {
                // Reuses the same list object, so a caller holding an earlier result sees it
                // rewritten on the next rebuild.
                List<string> snap = state.ownedSnapshot ?? new List<string>();
                snap.Clear();
                foreach (string id in state.owned) snap.Add(id);
                state.ownedSnapshot = snap;
                state.snapshotStamp = state.ownedStamp;
            }
            return state.ownedSnapshot;
        }

        public static int Stacks(HexState state, AugmentDef def)
        {
            if (state == null || def == null || def.fx == null) return 0;
            if (def.fx.killsPerStack <= 0) return 0;
            // Stacks are whole multiples of killsPerStack from total kills, doubled when
            // StackosaurusRex is owned. For example, 25 kills at 10 per stack gives 2, or 4 with
            // it.
            int s = state.kills / def.fx.killsPerStack;
            if (Owns(state, "StackosaurusRex")) s *= 2;
            return s;
        }
    }
}
