// Stand-in for the game's damage, attacks, damage over time and item catalog (namespace RoR2).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum DamageType { Generic }
    public enum DamageSource { NoneSpecified, Primary, Secondary, Utility, Special, Equipment, DOT }
    public enum DamageColorIndex { Default }
    public enum AttackerFiltering { Default, NeverHitSelf }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;
        public static implicit operator DamageTypeCombo(DamageType type) { return new DamageTypeCombo { damageType = type }; }
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public Vector3 position;
    }

    static class Targets
    {
        /// <summary>Live bodies not of the given team, in spawn order.</summary>
        public static CharacterBody[] Enemies(TeamIndex team)
        {
            return CharacterBody.readOnlyInstancesList
                .Where(b => b.healthComponent != null && b.healthComponent.alive
                    && (b.teamComponent == null || b.teamComponent.teamIndex != team))
                .ToArray();
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius, baseDamage, baseForce, procCoefficient;
        public FalloffModel falloffModel;
        public AttackerFiltering attackerFiltering;

        /// <summary>Damages every live body of another team within radius, less with distance.</summary>
        public void Fire()
        {
            var self = attacker != null ? attacker.GetComponent<CharacterBody>() : null;
            foreach (var body in Targets.Enemies(teamIndex))
            {
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && body == self) continue;
                float distance = (body.corePosition - position).magnitude;
                if (distance > radius) continue;
                // Example: with Linear falloff, a body 3 m into a 6 m radius takes baseDamage ×
                // 0.5; at the edge it takes 0.
                float scale = falloffModel == FalloffModel.Linear && radius > 0f ? 1f - distance / radius : 1f;
                body.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * scale,
                    procCoefficient = procCoefficient, damageType = DamageType.Generic, position = body.corePosition
                });
            }
        }
    }

    public class BulletAttack
    {
        public GameObject owner, weapon;
        public Vector3 origin, aimVector;
        public float maxDistance, damage, procCoefficient;
        public uint bulletCount;
        public DamageTypeCombo damageType;
        public bool isCrit;

        /// <summary>
        /// Damages the first body of another team that the ray meets. Bodies are 1 m spheres, and a
        /// ray that starts inside one passes out of it.
        /// </summary>
        public void Fire()
        {
            var ownerBody = owner != null ? owner.GetComponent<CharacterBody>() : null;
            var team = ownerBody != null && ownerBody.teamComponent != null ? ownerBody.teamComponent.teamIndex : TeamIndex.Neutral;
            CharacterBody hit = null;
            float nearest = maxDistance;
            foreach (var body in Targets.Enemies(team))
            {
                var offset = body.corePosition - origin;
                float along = Vector3.Dot(offset, aimVector);
                // Bodies that lie behind the origin, lie beyond the nearest hit so far, or contain
                // the origin are skipped.
                if (offset.magnitude < 1f || along < 0f || along > nearest) continue;
                if ((offset - aimVector * along).magnitude > 1f) continue;
                nearest = along;
                hit = body;
            }
            if (hit == null) return;
            hit.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = owner, inflictor = weapon, damage = damage, crit = isCrit,
                procCoefficient = procCoefficient, damageType = damageType, position = hit.corePosition
            });
        }
    }

    public class DotController : MonoBehaviour
    {
        public enum DotIndex { Bleed, Burn }

        readonly List<(DotIndex index, float until)> stacks = new List<(DotIndex, float)>();

        public int GetStacks(DotIndex index)
        {
            // Only counts unexpired stacks; these stacks deal no damage here, unlike the game's
            // damage over time.
            return stacks.Count(s => s.index == index && s.until > Time.time);
        }

        public static DotController FindDotController(GameObject victim)
        {
            return victim != null ? victim.GetComponent<DotController>() : null;
        }

        /// <summary>Adds one stack for its duration, up to maxStacks live stacks of that kind; the
        /// first one gives the victim its controller.</summary>
        public static void InflictDot(GameObject victim, GameObject attacker, DotIndex index, float duration, float damageMultiplier, uint maxStacks)
        {
            if (victim == null) return;
            var dc = FindDotController(victim) ?? victim.AddComponent<DotController>();
            if (dc.GetStacks(index) >= maxStacks) return;
            dc.stacks.Add((index, Time.time + duration));
        }
    }

    public enum ItemIndex { None = -1 }

    public class ItemDef
    {
        public string nameToken;
    }

    public static class ItemCatalog
    {
        static readonly string[] tokens =
        {
            "ITEM_SYRINGE_NAME", "ITEM_HOOF_NAME", "ITEM_CROWBAR_NAME",
            "ITEM_FEATHER_NAME", "ITEM_UKULELE_NAME", "ITEM_MISSILE_NAME",
            "ITEM_BEHEMOTH_NAME", "ITEM_CLOVER_NAME", "ITEM_SCOPE_NAME"
        };
        public static readonly List<ItemIndex> tier1ItemList = new List<ItemIndex> { (ItemIndex)0, (ItemIndex)1, (ItemIndex)2 };
        public static readonly List<ItemIndex> tier2ItemList = new List<ItemIndex> { (ItemIndex)3, (ItemIndex)4, (ItemIndex)5 };
        public static readonly List<ItemIndex> tier3ItemList = new List<ItemIndex> { (ItemIndex)6, (ItemIndex)7, (ItemIndex)8 };

        public static ItemDef GetItemDef(ItemIndex index)
        {
            int i = (int)index;
            return i >= 0 && i < tokens.Length ? new ItemDef { nameToken = tokens[i] } : null;
        }
    }

    public static class Language
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            { "ITEM_SYRINGE_NAME", "士兵的注射器" }, { "ITEM_HOOF_NAME", "山羊蹄" }, { "ITEM_CROWBAR_NAME", "撬棍" },
            { "ITEM_FEATHER_NAME", "羽毛" }, { "ITEM_UKULELE_NAME", "尤克里里" }, { "ITEM_MISSILE_NAME", "导弹发射器" },
            { "ITEM_BEHEMOTH_NAME", "巨兽炮" }, { "ITEM_CLOVER_NAME", "五十七叶草" }, { "ITEM_SCOPE_NAME", "狙击镜" }
        };

        public static string GetString(string token) { return strings.TryGetValue(token, out var s) ? s : token; }
    }

    public struct PickupIndex
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public static bool operator ==(PickupIndex a, PickupIndex b) { return a.value == b.value; }
        public static bool operator !=(PickupIndex a, PickupIndex b) { return a.value != b.value; }
        public override bool Equals(object obj) { return obj is PickupIndex p && p.value == value; }
        public override int GetHashCode() { return value; }
    }

    public static class PickupCatalog
    {
        public static PickupIndex FindPickupIndex(ItemIndex item) { return new PickupIndex((int)item); }
    }

    public static class PickupDropletController
    {
        /// <summary>The droplets lying on the ground.</summary>
        public static readonly List<(PickupIndex pickup, Vector3 position)> droplets = new List<(PickupIndex, Vector3)>();

        public static void CreatePickupDroplet(PickupIndex pickup, Vector3 position, Vector3 velocity)
        {
            // Only records the pickup and position; no droplet object is spawned and velocity is
            // ignored, unlike the game.
            droplets.Add((pickup, position));
        }
    }
}
