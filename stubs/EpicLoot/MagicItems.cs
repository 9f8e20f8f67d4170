// Stands in for Epic Loot's magic item data: a rarity and rolled effects, kept in the item's custom data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EpicLoot
{
    public enum ItemRarity { Magic = 0, Rare = 1, Epic = 2, Legendary = 3 }

    /// <summary>One kind of magic effect: what it says, which items can carry it and its value range per rarity step.</summary>
    public partial class MagicEffectDef
    {
        public string Type, Adjective, Text;
        public float Min, Max;
        public Func<ItemDrop.ItemData, bool> Allowed;

        public string Describe(float value) { return string.Format(CultureInfo.InvariantCulture, Text, value); }
    }

    public partial class MagicEffect
    {
        public string Type;
        public float Value;
    }

    /// <summary>The magic on one item. Stored in ItemData.m_customData under <see cref="DataKey"/> as
    /// "rarity|Type=value;Type=value".</summary>
    public partial class MagicItem
    {
        public const string DataKey = "randyknapp.mods.epicloot#MagicItem";

        public ItemRarity Rarity;
        public List<MagicEffect> Effects = new List<MagicEffect>();

        static bool Weapon(ItemDrop.ItemData it)
        {
            var t = it.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow
                || t == ItemDrop.ItemData.ItemType.Torch || t == ItemDrop.ItemData.ItemType.Tool;
        }

        static bool Armor(ItemDrop.ItemData it)
        {
            var t = it.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest
                || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder
                || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Utility;
        }

        /// <summary>
        /// This effect list is fixed at eight entries, each with a single value range. Epic Loot
        /// instead reads its magic effect definitions from its magiceffects.json file, which holds
        /// many more effects, each with value ranges per rarity.
        /// </summary>
        public static readonly List<MagicEffectDef> Defs = new List<MagicEffectDef>
        {
            new MagicEffectDef { Type = "ModifyDamage", Adjective = "Sharp", Text = "+{0:0}% damage", Min = 4, Max = 8, Allowed = Weapon },
            new MagicEffectDef { Type = "AddFireDamage", Adjective = "Burning", Text = "+{0:0} fire damage", Min = 3, Max = 6, Allowed = Weapon },
            new MagicEffectDef { Type = "ModifyAttackStaminaUse", Adjective = "Light", Text = "-{0:0}% attack stamina use", Min = 4, Max = 8, Allowed = Weapon },
            new MagicEffectDef { Type = "ModifyArmor", Adjective = "Sturdy", Text = "+{0:0}% armor", Min = 4, Max = 8, Allowed = Armor },
            new MagicEffectDef { Type = "ModifyMovementSpeed", Adjective = "Swift", Text = "+{0:0}% movement speed", Min = 2, Max = 4, Allowed = Armor },
            new MagicEffectDef { Type = "AddHealth", Adjective = "Hale", Text = "+{0:0} health", Min = 5, Max = 10, Allowed = it => true },
            new MagicEffectDef { Type = "AddStamina", Adjective = "Tireless", Text = "+{0:0} stamina", Min = 5, Max = 10, Allowed = it => true },
            new MagicEffectDef { Type = "ModifyDurability", Adjective = "Enduring", Text = "+{0:0}% durability", Min = 10, Max = 20, Allowed = it => it.m_shared.m_useDurability },
        };

        public static readonly string[] RarityColors = { "#4aa8ff", "#f2e35e", "#c07bff", "#ff9a3c" };

        public static bool CanBeMagic(ItemDrop.ItemData it)
        {
            return it != null && it.m_shared != null && (Weapon(it) || Armor(it));
        }

        public static MagicItem Get(ItemDrop.ItemData it)
        {
            string s;
            if (it == null || it.m_customData == null || !it.m_customData.TryGetValue(DataKey, out s) || string.IsNullOrEmpty(s)) return null;
            var parts = s.Split('|');
            int r;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out r) || r < 0 || r > 3) return null;
            var m = new MagicItem { Rarity = (ItemRarity)r };
            if (parts.Length > 1)
                foreach (var e in parts[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = e.IndexOf('=');
                    float v;
                    if (eq > 0 && float.TryParse(e.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        m.Effects.Add(new MagicEffect { Type = e.Substring(0, eq), Value = v });
                }
            return m;
        }

        public void Save(ItemDrop.ItemData it)
        {
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            it.m_customData[DataKey] = ((int)Rarity).ToString(CultureInfo.InvariantCulture) + "|"
                + string.Join(";", Effects.Select(e => e.Type + "=" + e.Value.ToString("0.##", CultureInfo.InvariantCulture)));
        }

        public static void Remove(ItemDrop.ItemData it)
        {
            if (it != null && it.m_customData != null) it.m_customData.Remove(DataKey);
        }

        /// <summary>Rolls 1 + rarity effects that fit the item, stronger with rarity, and stores them on the item.</summary>
        public static MagicItem Enchant(ItemDrop.ItemData it, ItemRarity rarity, Random rng)
        {
            var m = new MagicItem { Rarity = rarity };
            var pool = Defs.Where(d => d.Allowed(it)).ToList();
            int count = Math.Min(pool.Count, 1 + (int)rarity);
            for (int i = 0; i < count; i++)
            {
                var d = pool[rng.Next(pool.Count)];
                pool.Remove(d);
                float step = 1f + 0.5f * (int)rarity;
                float v = (d.Min + (float)rng.NextDouble() * (d.Max - d.Min)) * step;
                m.Effects.Add(new MagicEffect { Type = d.Type, Value = (float)Math.Round(v) });
            }
            m.Save(it);
            return m;
        }

        /// <summary>
        /// The stub hard-codes these weights. Epic Loot takes rarity chances from the loot tables
        /// in its loottables.json, which set them per source and level.
        /// </summary>
        public static ItemRarity RollRarity(Random rng, ItemRarity least)
        {
            // Weights 60/25/11/4 for Magic/Rare/Epic/Legendary, limited from below.
            int roll = rng.Next(100);
            var r = roll < 60 ? ItemRarity.Magic : roll < 85 ? ItemRarity.Rare : roll < 96 ? ItemRarity.Epic : ItemRarity.Legendary;
            return r < least ? least : r;
        }

        public MagicEffectDef Def(MagicEffect e) { return Defs.FirstOrDefault(d => d.Type == e.Type); }

        /// <summary>The effect's line, e.g. "+5% damage"; its type and value where no definition names it.</summary>
        public string Describe(MagicEffect e)
        {
            var d = Def(e);
            return d != null ? d.Describe(e.Value) : e.Type + " " + e.Value.ToString(CultureInfo.InvariantCulture);
        }

        public string DisplayName(ItemDrop.ItemData it)
        {
            var first = Effects.Count > 0 ? Def(Effects[0]) : null;
            return (first != null ? first.Adjective + " " : "") + it.m_shared.m_name;
        }
    }
}
