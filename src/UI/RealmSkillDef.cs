/*
 * Holds one realm skill's definition and formats a bonus value for display, with an explicit plus
 * sign, invariant-culture digits and its unit.
 */
using System.Globalization;

namespace GalbeBex.UI
{
    public class RealmSkillDef
    {
        public string Id, Name, Icon, Unit, TrainsBy, Desc;
        public float PerLevel;     // flat bonus per level
        public int Level;          // level gate
        public float Limit;

        public string Format(float v)
        {
            return (v >= 0f ? "+" : "") + v.ToString("0.##", CultureInfo.InvariantCulture) + Unit;
        }
    }
}
