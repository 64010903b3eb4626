// Stand-in for the game's API (namespace RoR2): bodies, masters, skills, the run, items, chat.
// Plain state and the simple rules the plug-in's code expects; stubs/Game builds the world.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { Neutral, Player, Monster }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;

        public float baseDamage = 12f, baseMaxHealth = 110f, baseMoveSpeed = 7f, baseAttackSpeed = 1f;
        public float baseCrit = 1f, baseArmor, baseRegen = 1f;
        public float level = 1f;
        public bool isPlayerControlled, isBoss;
        public CharacterMaster master;

        public float damage { get; private set; }
        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float moveSpeed { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public float regen { get; private set; }
        public float critMultiplier { get; private set; }

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public Inventory inventory => master != null ? master.inventory : null;
        public Vector3 corePosition => transform.position;

        void Awake() { instances.Add(this); }
        void OnDestroy() { instances.Remove(this); }

        /// <summary>
        /// Every stat starts again from the base values, so nothing added later compounds. Health
        /// is kept within maxHealth each frame (HealthComponent.FixedUpdate), after the patches.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            damage = baseDamage;
            maxHealth = baseMaxHealth;
            maxShield = 0f;
            moveSpeed = baseMoveSpeed;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            armor = baseArmor;
            regen = baseRegen;
            critMultiplier = 2f;
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, shield, barrier;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;

        public void AddBarrier(float value) { barrier += value; }

        public void FixedUpdate()
        {
            // Only clamps health here: the stub gives no regeneration from regen and no barrier
            // decay, both of which the game applies over time.
            if (health > body.maxHealth) health = body.maxHealth;
        }

        /// <summary>Barrier goes first, then shield, then health; at zero health the body dies.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            // The damage here is applied as given: armor and the crit flag change nothing, while
            // the game reduces damage by armor and multiplies crits.
            if (!alive) return;
            float left = damageInfo.damage;
            float fromBarrier = Mathf.Min(barrier, left);
            barrier -= fromBarrier;
            left -= fromBarrier;
            float fromShield = Mathf.Min(shield, left);
            shield -= fromShield;
            left -= fromShield;
            health = Mathf.Max(0f, health - left);
            if (alive) return;
            var attackerBody = damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            GlobalEventManager.RaiseDeath(new DamageReport
            {
                damageInfo = damageInfo,
                attackerBody = attackerBody,
                attackerMaster = attackerBody != null ? attackerBody.master : null,
                victimBody = body
            });
        }
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public CharacterBody attackerBody, victimBody;
        public CharacterMaster attackerMaster;
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onCharacterDeathGlobal;
        internal static void RaiseDeath(DamageReport report) { onCharacterDeathGlobal?.Invoke(report); }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public uint money;
        public CharacterBody body;
        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public CharacterBody GetBody() { return body; }
        public void GiveMoney(uint amount) { money += amount; }
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        public bool hasEffectiveAuthority = true;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        void Awake() { instances.Add(this); }
        void OnDestroy() { instances.Remove(this); }
    }

    public class Run
    {
        public static Run instance;
        public float fixedTime;
        public int stageClearCount;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public class GenericSkill
    {
        public int stock = 1, maxStock = 1;
        public float rechargeStopwatch;
        float finalRechargeInterval;

        public GenericSkill(float rechargeInterval) { finalRechargeInterval = rechargeInterval; }

        /// <summary>
        /// The stopwatch counts up while stock is short; at the interval a stock comes back and it
        /// starts again at 0.
        /// </summary>
        public void RunRecharge(float dt)
        {
            if (stock >= maxStock) return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch < finalRechargeInterval) return;
            stock++;
            rechargeStopwatch = 0f;
        }
    }

    public class Inventory : MonoBehaviour
    {
        public readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();
        public void GiveItem(ItemIndex item, int count)
        {
            counts.TryGetValue(item, out int n);
            counts[item] = n + count;
        }
    }

    public class DeathRewards : MonoBehaviour
    {
        public uint goldReward;
    }

    public static class Chat
    {
        public class SimpleChatMessage
        {
            public string baseToken;
        }

        /// <summary>
        /// Prints the raw token, while the game resolves it through Language before showing it.
        /// </summary>
        public static void SendBroadcastChat(SimpleChatMessage message) { Console.WriteLine("[Chat] " + message.baseToken); }
    }
}
