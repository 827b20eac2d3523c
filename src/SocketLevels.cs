/*
 * Keeps the qualities of Wisplights socketed in a host item, stored in the host's custom data as
 * comma-separated "slot:level" pairs. Save writes them from a socket inventory. Restore puts them
 * back on the Wisplights in the same slots. HighestLevel turns them into an upgrade count for
 * range calculation. Only levels above 1 are stored, so plain Wisplights leave no entry.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WisplightUpgrades;

internal static class SocketLevels
{
    internal const string Key = "WisplightUpgrades_SocketLevels";

    /// <summary>
    /// Row-major slot number; grid position (1, 2) in a width-4 inventory gives 1 + 2 * 4 = 9.
    /// </summary>
    private static int SlotIndex(ItemDrop.ItemData item, int width)
    {
        return item.m_gridPos.x + item.m_gridPos.y * width;
    }

    internal static Dictionary<int, int> Read(ItemDrop.ItemData host)
    {
        Dictionary<int, int> levels = new();
        if (host == null || host.m_customData == null
            || !host.m_customData.TryGetValue(Key, out string raw))
        {
            return levels;
        }

        // Malformed entries and levels of 1 or less are skipped; a later entry for the same slot
        // overwrites an earlier one.
        foreach (string entry in raw.Split(','))
        {
            string[] parts = entry.Split(':');
            if (parts.Length == 2
                && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level)
                && level > 1)
            {
                levels[slot] = level;
            }
        }

        return levels;
    }

    internal static void Save(ItemDrop.ItemData host, Inventory inventory)
    {
        if (host == null || host.m_customData == null || inventory == null)
        {
            return;
        }

        // Max(1, ...) keeps the slot formula defined when the reported width is 0.
        int width = Mathf.Max(1, inventory.GetWidth());
        List<string> entries = new();
        foreach (ItemDrop.ItemData gem in inventory.GetAllItems())
        {
            if (WisplightUpgrade.IsWisplight(gem) && gem.m_quality > 1)
            {
                entries.Add(SlotIndex(gem, width).ToString(CultureInfo.InvariantCulture) + ":"
                    + gem.m_quality.ToString(CultureInfo.InvariantCulture));
            }
        }

        // With no upgraded Wisplights the key is removed, so stale levels are not restored later.
        if (entries.Count == 0)
        {
            host.m_customData.Remove(Key);
            return;
        }

        host.m_customData[Key] = string.Join(",", entries.ToArray());
    }

    internal static void Restore(ItemDrop.ItemData host, Inventory inventory)
    {
        if (inventory == null)
        {
            return;
        }

        Dictionary<int, int> levels = Read(host);
        if (levels.Count == 0)
        {
            return;
        }

        int width = Mathf.Max(1, inventory.GetWidth());
        // Only Wisplights whose slot has a stored level change; the others keep their quality.
        foreach (ItemDrop.ItemData gem in inventory.GetAllItems())
        {
            if (WisplightUpgrade.IsWisplight(gem)
                && levels.TryGetValue(SlotIndex(gem, width), out int level))
            {
                gem.m_quality = level;
            }
        }
    }

    internal static int HighestLevel(ItemDrop.ItemData host)
    {
        Dictionary<int, int> levels = Read(host);
        if (levels.Count == 0)
        {
            return 0;
        }

        List<string> socketed;
        try
        {
            socketed = JewelcraftingCompat.SocketedGemPrefabs(host);
        }
        catch
        {
            // If the socket list cannot be read, no socket bonus is given.
            return 0;
        }

        int highest = 0;
        // A level counts only if that socket index still holds the Wisplight prefab. For example,
        // "0:3,2:2" with sockets [Demister, other, Demister] yields max(3 - 1, 2 - 1) = 2
        // upgrades.
        foreach (KeyValuePair<int, int> pair in levels)
        {
            if (pair.Key < 0 || pair.Key >= socketed.Count
                || socketed[pair.Key] != WisplightUpgrade.PrefabName)
            {
                continue;
            }

            highest = Mathf.Max(highest, pair.Value - 1);
        }

        return highest;
    }
}
