/*
 * Adds a temporary barrier through HealthComponent.AddBarrier, ignoring null bodies, missing
 * health components and amounts of zero or less.
 */
using RoR2;
using UnityEngine;

namespace HextechAugments
{
    public static class HexTemp
    {
        /// <summary>临时护盾：用 HealthComponent.AddBarrier。</summary>
        public static void Add(CharacterBody body, float amount)
        {
            if (body == null || amount <= 0f) return;
            HealthComponent hc = body.healthComponent;
            if (hc == null) return;
            hc.AddBarrier(amount);
        }
    }
}
