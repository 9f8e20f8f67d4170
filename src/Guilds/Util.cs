/*
 * Converts between the game's inventory items and the guild vault's plain ItemRecord form, and
 * adds small display and time helpers. Item facts come from the ObjectDB prefab's shared data,
 * looked up by prefab name. When the database or the prefab is missing, these lookups return null
 * or a fallback. ToRecord and FromRecord copy the same per-item fields in opposite directions.
 * TakeItemForVault and GiveToLocalPlayer use them to move stacks out of and into the local
 * player's inventory. Coins are matched by their shared name, which is cached after the first
 * successful lookup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GalbeBex.Guilds;

public static class Util
{
    /// <summary>
    /// Stays null until the Coins prefab is found, so the lookup is retried on every use until
    /// then.
    /// </summary>
    private static string? _coinToken;

    public static GameObject? ItemPrefab(string prefab)
    {
        if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab)) return null;
        return ObjectDB.instance.GetItemPrefab(prefab);
    }

    public static ItemDrop.ItemData.SharedData? Shared(string prefab)
    {
        var go = ItemPrefab(prefab);
        if (go == null) return null;
        var drop = go.GetComponent<ItemDrop>();
        return drop != null ? drop.m_itemData.m_shared : null;
    }

    public static bool ItemExists(string prefab) => Shared(prefab) != null;

    public static int MaxStack(string prefab)
    {
        var s = Shared(prefab);
        // The result is at least 1, so callers that split amounts by stack size never step by
        // zero; unknown prefabs count as 1.
        return s != null ? Math.Max(1, s.m_maxStackSize) : 1;
    }

    public static string ItemDisplayName(string prefab)
    {
        var s = Shared(prefab);
        // An unknown item shows its prefab name.
        if (s == null) return prefab;
        return Localization.instance != null ? Localization.instance.Localize(s.m_name) : s.m_name;
    }

    public static Sprite? Icon(string prefab)
    {
        var s = Shared(prefab);
        if (s == null || s.m_icons == null || s.m_icons.Length == 0) return null;
        return s.m_icons[0];
    }

    public static Sprite? Icon(ItemRecord r)
    {
        var s = Shared(r.Prefab);
        if (s == null || s.m_icons == null || s.m_icons.Length == 0) return null;
        // The variant is clamped into the icon array. For example, variant 5 with 3 icons shows
        // icon 2, and a negative variant shows icon 0.
        return s.m_icons[Mathf.Clamp(r.Variant, 0, s.m_icons.Length - 1)];
    }

    public static string CreatureName(string token)
    {
        return Localization.instance != null ? Localization.instance.Localize(token) : token;
    }

    public static bool IsGear(string prefab)
    {
        // Unknown prefabs are not gear; among known items, only the equipment, ammo, tool, torch
        // and trinket types listed below count.
        var s = Shared(prefab);
        if (s == null) return false;
        switch (s.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
            case ItemDrop.ItemData.ItemType.Trinket:
                return true;
            default:
                return false;
        }
    }

    public static ItemRecord ToRecord(ItemDrop.ItemData item, int amount)
    {
        // The stack is the requested amount, not the item's own stack. An item without a drop
        // prefab gets an empty prefab name, which ItemPrefab turns into null.
        var r = new ItemRecord
        {
            Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "",
            Stack = amount,
            Quality = item.m_quality,
            Variant = item.m_variant,
            Durability = item.m_durability,
            CrafterId = item.m_crafterID,
            CrafterName = item.m_crafterName ?? "",
            WorldLevel = item.m_worldLevel,
        };
        // Custom data is copied entry by entry, so the record does not share the item's
        // dictionary.
        if (item.m_customData != null)
            foreach (var kv in item.m_customData) r.Custom[kv.Key] = kv.Value;
        return r;
    }

    public static ItemDrop.ItemData? FromRecord(ItemRecord r)
    {
        var prefab = ItemPrefab(r.Prefab);
        if (prefab == null) return null;
        // Starting from a clone of the prefab's data takes shared fields from the current prefab
        // and only per-item state from the record.
        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = r.Stack;
        data.m_quality = r.Quality;
        data.m_variant = r.Variant;
        data.m_durability = r.Durability;
        data.m_crafterID = r.CrafterId;
        data.m_crafterName = r.CrafterName;
        data.m_worldLevel = r.WorldLevel;
        // A new dictionary keeps the item separate from the record. Equipped is cleared because
        // the item is new to the inventory.
        data.m_customData = new Dictionary<string, string>(r.Custom);
        data.m_equipped = false;
        return data;
    }

    /// <summary>Removes up to `amount` of the given inventory stack and returns it as a record. Null if refused.</summary>
    public static ItemRecord? TakeItemForVault(ItemDrop.ItemData item, int amount)
    {
        var p = Player.m_localPlayer;
        if (p == null || item == null) return null;
        if (item.m_equipped)
        {
            Notify.Show(MsgKind.Error, "Unequip the item first.");
            return null;
        }
        if (item.m_dropPrefab == null)
        {
            Notify.Show(MsgKind.Error, "This item cannot be stored.");
            return null;
        }
        if (GuildClient.Rules.Blocked.Contains(item.m_dropPrefab.name))
        {
            Notify.Show(MsgKind.Error, "That item cannot be stored in the guild vault.");
            return null;
        }
        // The amount is clamped to 1..stack. For example, asking 50 from a stack of 20 takes 20,
        // and asking 0 takes 1.
        amount = Mathf.Clamp(amount, 1, item.m_stack);
        // The record is built from the item's current state, but it is returned only if the
        // removal below succeeds.
        var record = ToRecord(item, amount);

        var inv = p.GetInventory();
        // Refuses an item reference that is no longer in the inventory.
        if (!inv.ContainsItem(item)) return null;
        if (!inv.RemoveItem(item, amount)) return null;
        return record;
    }

    // Coins are counted and removed by their shared name through the regular inventory API.
    private static string? CoinToken
    {
        get
        {
            if (_coinToken == null)
            {
                var s = Shared("Coins");
                if (s != null) _coinToken = s.m_name;
            }
            return _coinToken;
        }
    }

    public static int CountCoins()
    {
        var p = Player.m_localPlayer;
        if (p == null || CoinToken == null) return 0;
        return p.GetInventory().CountItems(CoinToken, -1, false);
    }

    public static bool TakeCoins(long amount)
    {
        // Zero or negative amounts succeed without touching the inventory.
        if (amount <= 0) return true;
        var p = Player.m_localPlayer;
        if (p == null || CoinToken == null) return false;
        var inv = p.GetInventory();
        // The total is checked first, so coins are removed only when the whole amount is present.
        if (inv.CountItems(CoinToken, -1, false) < amount) return false;
        inv.RemoveItem(CoinToken, (int)amount, -1, false);
        return true;
    }

    /// <summary>Puts received items and coins in the local inventory; whatever does not fit is dropped.</summary>
    public static void GiveToLocalPlayer(List<ItemRecord> items, long coins)
    {
        var p = Player.m_localPlayer;
        if (p == null)
        {
            Plugin.Log.LogWarning($"Received guild items with no local player; {items.Count} stacks and {coins} coins lost.");
            return;
        }
        var inv = p.GetInventory();
        bool dropped = false;
        foreach (var r in items)
        {
            var it = FromRecord(r);
            // Unknown prefabs are logged and skipped; the other records are still delivered.
            if (it == null)
            {
                Plugin.Log.LogWarning($"Unknown item {r.Prefab} from the guild vault.");
                continue;
            }
            // Whatever AddItem refuses is dropped in front of the player.
            if (!inv.AddItem(it)) { Drop(p, it); dropped = true; }
        }
        if (coins > 0)
        {
            // Coins are split into stacks of at most the max size. For example, 2500 coins with a
            // max of 999 become 999, 999 and 502.
            int stack = MaxStack("Coins");
            long left = coins;
            while (left > 0)
            {
                int now = (int)Math.Min(left, stack);
                var c = FromRecord(new ItemRecord { Prefab = "Coins", Stack = now });
                // If Coins can't be created, the loop stops and the rest of the coins are not
                // given.
                if (c == null) break;
                if (!inv.AddItem(c)) { Drop(p, c); dropped = true; }
                left -= now;
            }
        }
        // One notice is shown, however many stacks were dropped.
        if (dropped)
            Notify.Show(MsgKind.Center, "Your inventory is full; some items were dropped at your feet.");
    }

    private static void Drop(Player p, ItemDrop.ItemData it)
    {
        // The drop point is 0.8 m ahead of the player and 1 m up.
        var pos = p.transform.position + p.transform.forward * 0.8f + Vector3.up;
        ItemDrop.DropItem(it, it.m_stack, pos, Quaternion.identity);
    }

    public static bool PeerIsAdmin(ZNetPeer peer)
    {
        // Any exception while resolving the host name counts as not admin.
        try { return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName()); }
        catch { return false; }
    }

    public static string Ago(long ticks)
    {
        if (ticks <= 0) return "never";
        // Ticks are compared with the current UTC time, and each unit is truncated. For example,
        // 90 minutes ago shows "1 h ago".
        var s = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - ticks);
        if (s.TotalMinutes < 1) return "just now";
        if (s.TotalHours < 1) return ((int)s.TotalMinutes) + " min ago";
        if (s.TotalDays < 1) return ((int)s.TotalHours) + " h ago";
        return ((int)s.TotalDays) + " d ago";
    }

    public static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

    /// <summary>
    /// Packs the channels as 0xRRGGBB and drops alpha. For example, red (1, 0, 0) gives 0xFF0000,
    /// which is 16711680.
    /// </summary>
    public static int ColorToRgb(Color c) => (Mathf.RoundToInt(c.r * 255) << 16) | (Mathf.RoundToInt(c.g * 255) << 8) | Mathf.RoundToInt(c.b * 255);

    /// <summary>
    /// Angle brackets are removed rather than escaped, and null becomes an empty string.
    /// </summary>
    public static string Esc(string s) => (s ?? "").Replace("<", "").Replace(">", "");
}
