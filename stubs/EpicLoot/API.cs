// Stands in for EpicLoot.API: the static calls other mods make to read an item's magic (rarity, name, tooltip data).
using System.Globalization;
using System.Linq;
using System.Text;

namespace EpicLoot
{
    public static partial class API
    {
        static readonly string[] RarityNames = { "Magic", "Rare", "Epic", "Legendary" };

        public static bool IsMagicItem(ItemDrop.ItemData item)
        {
            return MagicItem.Get(item) != null;
        }

        public static bool TryGetRarity(ItemDrop.ItemData item, ref int rarity)
        {
            var m = MagicItem.Get(item);
            if (m == null) return false;
            rarity = (int)m.Rarity;
            return true;
        }

        public static string GetItemRarityColor(ItemDrop.ItemData item)
        {
            var m = MagicItem.Get(item);
            return m != null ? MagicItem.RarityColors[(int)m.Rarity] : null;
        }

        public static string GetItemDisplayName(ItemDrop.ItemData item)
        {
            var m = MagicItem.Get(item);
            if (item == null) return null;
            return m != null ? m.DisplayName(item) : item.m_shared.m_name;
        }

        public static string GetRarityDisplayNameByIndex(int index)
        {
            return index >= 0 && index < RarityNames.Length ? RarityNames[index] : null;
        }

        /// <summary>The item's magic as JSON: rarity, effects with their roll range, and hints.</summary>
        public static string GetItemTooltipData(ItemDrop.ItemData item, int qualityLevel, bool crafting, bool showSets)
        {
            var m = MagicItem.Get(item);
            var sb = new StringBuilder("{");
            sb.Append("\"IsMagic\":").Append(m != null ? "true" : "false");
            sb.Append(",\"Kind\":").Append(Str(m != null ? "Magic" : "Mundane"));
            if (m != null)
            {
                sb.Append(",\"RarityName\":").Append(Str(RarityNames[(int)m.Rarity]));
                sb.Append(",\"RarityColor\":").Append(Str(MagicItem.RarityColors[(int)m.Rarity]));
                sb.Append(",\"Effects\":[");
                sb.Append(string.Join(",", m.Effects.Select(e =>
                {
                    var d = m.Def(e);
                    float step = 1f + 0.5f * (int)m.Rarity;
                    string text = m.Describe(e);
                    string detail = d != null ? string.Format(CultureInfo.InvariantCulture, "range {0:0}–{1:0}", d.Min * step, d.Max * step) : "";
                    return "{\"Text\":" + Str(text) + ",\"Detail\":" + Str(detail) + ",\"Marker\":" + Str("Rarity") + "}";
                })));
                sb.Append("]");
            }
            else sb.Append(",\"Effects\":[]");
            sb.Append(",\"Sets\":[]");
            sb.Append(",\"Hints\":[");
            if (m != null) sb.Append("{\"Text\":").Append(Str("Disenchant it at the enchanting table to remove the magic.")).Append("}");
            else if (MagicItem.CanBeMagic(item)) sb.Append("{\"Text\":").Append(Str("Can be enchanted at the enchanting table.")).Append("}");
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>The game's own tooltip for the item, without any magic lines.</summary>
        public static string GetItemTooltipWithoutEpicLoot(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride)
        {
            if (item == null) return "";
            GameHooks.PlainTooltip = true;
            try { return ItemDrop.ItemData.GetTooltip(item, qualityLevel > 0 ? qualityLevel : item.m_quality, crafting, worldLevel >= 0f ? worldLevel : item.m_worldLevel, stackOverride); }
            finally { GameHooks.PlainTooltip = false; }
        }

        static string Str(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c < ' ') sb.Append(' ');
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
