/*
 * The price of keeping a domain up past its time. Overtime is paid by the second from the owner's
 * cursed energy, at a rate that triples every ten seconds with no cap, until the bar cannot pay.
 * UpkeepFor is read by the text at startup, before any body exists, so it depends on constants only.
 */
using UnityEngine;

namespace GojoSatoruMod.Components
{
    internal static class DomainSustain
    {
        internal const float Growth = 3f;
        internal const float GrowthEvery = 10f;

        // Energy per second of overtime buys what the cast bought: its 0.9 of a standard pool spread
        // over the domain's base length.
        private const float CastShare = 0.9f;

        internal static float UpkeepFor(float seconds)
        {
            return seconds > 0f ? CastShare * CursedEnergyController.StandardMaximum / seconds : 0f;
        }

        // The rate for the second that starts this far into overtime.
        internal static float RateAfter(float seconds, float overtime)
        {
            return UpkeepFor(seconds) * Mathf.Pow(Growth, Mathf.Floor(Mathf.Max(0f, overtime) / GrowthEvery));
        }
    }
}
