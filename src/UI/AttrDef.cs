/*
 * Holds one attribute's definition fields, and formats a bonus value as a plus-signed number
 * followed by its unit.
 */
using System.Globalization;

namespace GalbeBex.UI
{
    public class AttrDef
    {
        public string Id, Name, Icon, Desc, Unit;
        public float PerRank;
        public int MaxRank;
        public bool Percent, Fixed;
        public int Realm, Level;
        public float Limit;

        /// <summary>
        /// Percent or fractional values keep up to two decimals, and whole values keep none, so 3
        /// gives "+3" and 2.5 gives "+2.5"; the invariant culture makes the decimal mark a period
        /// everywhere.
        /// </summary>
        public string Format(float v) { return "+" + v.ToString(Percent || v % 1 != 0 ? "0.##" : "0", CultureInfo.InvariantCulture) + Unit; }
    }
}
