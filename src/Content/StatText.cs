/*
 * The pieces every skill text is built from: the game's rich-text styles, numbers written one way in
 * every language (the invariant culture, so a German client reads 0.4 and not 0,4), and the rules
 * shared by all jujutsu characters, worded once. The log lines use the same helpers, so a figure reads
 * the same in a tooltip and in the log.
 */
using System.Globalization;
using GojoSatoruMod.Components;

namespace GojoSatoruMod.Content
{
    internal static class StatText
    {
        internal static string Damage(string text) => Style("cIsDamage", text);
        internal static string Utility(string text) => Style("cIsUtility", text);
        internal static string Healing(string text) => Style("cIsHealing", text);
        internal static string Sub(string text) => Style("cStack", text);

        // A coefficient as the game shows it: 4.2 is "420%". Two decimals at most, so 0.3954 reads 39.54%.
        internal static string Percent(float value) => Format(value * 100d, "0.##") + "%";

        internal static string Metres(float value) => Format(value, "0.##") + "m";

        // No unit: the callers write "s" themselves, inside or outside a style.
        internal static string Seconds(float value) => Format(value, "0.##");

        internal static string Number(float value) => Format(value, "0.##");

        // Small factors keep a third decimal: 24 frames at 0.009 make 0.216.
        internal static string Fraction(float value) => Format(value, "0.###");

        internal static string EnergyRule()
        {
            return "Skills with a price are paid in " + Utility("cursed energy") + ": a bar of "
                + Number(CursedEnergyController.StandardMaximum) + " that refills "
                + Number(CursedEnergyController.RegenPerSecond) + " a second. A skill waits until the bar holds "
                + "its whole price, and " + Healing("landed blows pay some back") + ".";
        }

        // DomainBarrierDamage refuses on the server every blow whose attacker and victim stand on
        // opposite sides of a standing domain's edge.
        internal static string WallsRule()
        {
            return Damage("Its walls hold both ways") + ": nothing outside can strike in, and nothing inside can strike out.";
        }

        // Every room bills on its own (each field keeps its own bodies and its own clock), so the rule
        // is stated where it applies and left out elsewhere.
        internal static string PoolingRule(bool applies)
        {
            if (!applies) return string.Empty;
            return "Rooms never pool: a body standing in two is billed by each, and each falls on its own time.";
        }

        internal static string SustainRule(float seconds)
        {
            return Healing("Tap") + " the domain key while the palace stands to keep it past "
                + Seconds(seconds) + "s, for " + Utility(Number(DomainSustain.UpkeepFor(seconds)) + " energy a second")
                + ", " + Damage("×" + Number(DomainSustain.Growth) + " every " + Seconds(DomainSustain.GrowthEvery) + "s")
                + " it runs on. It falls the moment the bar cannot pay; tap again to stop paying.";
        }

        private static string Style(string style, string text) => "<style=" + style + ">" + text + "</style>";

        private static string Format(double value, string format) => value.ToString(format, CultureInfo.InvariantCulture);
    }
}
