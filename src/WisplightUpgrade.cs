/*
 * Builds and tracks the Wisplight upgrade recipes and derives the upgrade rules: max quality,
 * success chance, failure refund and clearing range. Apply raises the Demister item's max quality
 * to 1 + MaxLevel. It then installs either one upgrade-only workbench recipe or, in gem mode, one
 * recipe per level at the table from JewelcraftingCompat. Recipe objects are reused across
 * repeated calls. IsWisplight, IsOwnRecipe and LevelOf read the cached demister and recipe tables
 * that Apply fills, so they return false or 0 until it has run. The clearing range is the ball's
 * default range increased by RangePerLevel percent per upgrade level.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WisplightUpgrades;

internal static class WisplightUpgrade
{
    internal const string PrefabName = "Demister";
    private const string WorkbenchPrefab = "piece_workbench";

    /// <summary>
    /// The active recipe: the workbench recipe, or the level-1 recipe in gem mode. RollRefund
    /// scales its requirements per level.
    /// </summary>
    private static Recipe recipe;
    private static Recipe workbenchRecipe;
    /// <summary>
    /// Level recipes by index, where index 0 is level 1. Entries beyond MaxLevel stay here for
    /// reuse but are removed from the database.
    /// </summary>
    private static readonly List<Recipe> levelRecipes = new();
    /// <summary>
    /// Maps each active level recipe to the quality it upgrades from; Apply clears and rebuilds it.
    /// </summary>
    private static readonly Dictionary<Recipe, int> recipeLevels = new();
    private static ItemDrop demister;
    /// <summary>
    /// Cached default clearing range; -1 until it has been read.
    /// </summary>
    private static float defaultRange = -1f;

    internal static Recipe Recipe => recipe;

    internal static bool IsOwnRecipe(Recipe candidate)
    {
        return candidate != null
            && (candidate == recipe || recipeLevels.ContainsKey(candidate));
    }

    internal static int LevelOf(Recipe candidate)
    {
        return candidate != null && recipeLevels.TryGetValue(candidate, out int level) ? level : 0;
    }

    internal static bool IsWisplight(ItemDrop.ItemData item)
    {
        // Items match by shared name token, so anything sharing the Demister's token counts.
        return item?.m_shared != null && demister != null
            && item.m_shared.m_name == demister.m_itemData.m_shared.m_name;
    }

    internal static bool IsWisplightRecipe(Recipe candidate)
    {
        return candidate != null
            && candidate.m_item != null
            && demister != null
            && candidate.m_item.m_itemData.m_shared.m_name == demister.m_itemData.m_shared.m_name;
    }

    private static CraftingStation UpgradeStation()
    {
        if (WisplightUpgradesPlugin.GemMode)
        {
            return JewelcraftingCompat.GemcuttersTable();
        }

        if (ZNetScene.instance == null)
        {
            return null;
        }

        GameObject prefab = ZNetScene.instance.GetPrefab(WorkbenchPrefab);
        return prefab != null ? prefab.GetComponent<CraftingStation>() : null;
    }

    internal static void Apply()
    {
        try
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return;
            }

            GameObject prefab = db.GetItemPrefab(PrefabName);
            demister = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (demister == null)
            {
                return;
            }

            // Quality 1 is the base item, so MaxLevel 3 gives a max quality of 4.
            demister.m_itemData.m_shared.m_maxQuality =
                1 + WisplightUpgradesPlugin.MaxLevel.Value;

            CraftingStation station = UpgradeStation();
            if (station == null)
            {
                return;
            }

            Piece.Requirement[] requirements = BuildRequirements(db);
            // Cleared before either branch, so in workbench mode no level recipe counts as this
            // mod's own.
            recipeLevels.Clear();

            if (!WisplightUpgradesPlugin.GemMode)
            {
                // Switching to workbench mode takes the level recipes out of the database but
                // keeps them for reuse.
                foreach (Recipe level in levelRecipes)
                {
                    if (level != null)
                    {
                        db.m_recipes.Remove(level);
                    }
                }

                if (workbenchRecipe == null)
                {
                    workbenchRecipe = CreateRecipe("Recipe_WisplightUpgrade");
                }

                Configure(workbenchRecipe, station, requirements, true);
                if (!db.m_recipes.Contains(workbenchRecipe))
                {
                    db.m_recipes.Add(workbenchRecipe);
                }

                recipe = workbenchRecipe;
                return;
            }

            if (workbenchRecipe != null)
            {
                db.m_recipes.Remove(workbenchRecipe);
            }

            int count = WisplightUpgradesPlugin.MaxLevel.Value;
            // Loops to the larger of MaxLevel and the list size so that surplus recipes are
            // removed. For example, lowering MaxLevel from 3 to 2 removes
            // Recipe_WisplightUpgrade_3 from the database but keeps it listed.
            for (int level = 0; level < Mathf.Max(count, levelRecipes.Count); level++)
            {
                if (level >= levelRecipes.Count)
                {
                    levelRecipes.Add(null);
                }

                if (level >= count)
                {
                    if (levelRecipes[level] != null)
                    {
                        db.m_recipes.Remove(levelRecipes[level]);
                    }

                    continue;
                }

                if (levelRecipes[level] == null)
                {
                    levelRecipes[level] = CreateRecipe(
                        "Recipe_WisplightUpgrade_" + (level + 1).ToString(CultureInfo.InvariantCulture));
                }

                Recipe target = levelRecipes[level];
                Configure(target, station, requirements, false);
                recipeLevels[target] = level + 1;
                if (!db.m_recipes.Contains(target))
                {
                    db.m_recipes.Add(target);
                }
            }

            // With MaxLevel 0 there is no recipe, and IsOwnRecipe matches nothing.
            recipe = count > 0 ? levelRecipes[0] : null;
        }
        catch
        {
        }
    }

    private static Recipe CreateRecipe(string name)
    {
        Recipe created = ScriptableObject.CreateInstance<Recipe>();
        created.name = name;
        return created;
    }

    private static void Configure(
        Recipe target,
        CraftingStation station,
        Piece.Requirement[] requirements,
        bool upgradeTabOnly)
    {
        target.m_item = demister;
        target.m_amount = 1;
        target.m_enabled = true;
        target.m_noCraftOnlyUpgrade = upgradeTabOnly;
        target.m_craftingStation = station;
        target.m_minStationLevel = 1;
        target.m_resources = requirements;
    }

    /// <summary>
    /// Parses UpgradeCost as comma-separated "PrefabName:amount" pairs. Entries with a bad format,
    /// a non-positive amount or an unknown prefab are dropped, so "Resin:10,Wood:x,Stone:0" yields
    /// only Resin 10. Each amount is also used as the per-level amount.
    /// </summary>
    private static Piece.Requirement[] BuildRequirements(ObjectDB db)
    {
        List<Piece.Requirement> requirements = new();
        foreach (string pair in (WisplightUpgradesPlugin.UpgradeCost.Value ?? "")
            .Split(','))
        {
            string entry = pair.Trim();
            if (entry.Length == 0)
            {
                continue;
            }

            string[] parts = entry.Split(':');
            if (parts.Length != 2 || !int.TryParse(
                    parts[1].Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int amount) || amount <= 0)
            {
                continue;
            }

            string name = parts[0].Trim();
            GameObject item = db.GetItemPrefab(name);
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }

            requirements.Add(new Piece.Requirement
            {
                m_resItem = drop,
                m_amount = amount,
                m_amountPerLevel = amount,
                m_recover = false
            });
        }

        return requirements.ToArray();
    }

    private static void AddInvested(Dictionary<string, int> invested, Piece.Requirement requirement, int amount)
    {
        if (requirement == null || requirement.m_resItem == null || amount <= 0)
        {
            return;
        }

        // Keyed by prefab object name so that Inventory.AddItem can recreate the items.
        string name = requirement.m_resItem.gameObject.name;
        invested.TryGetValue(name, out int current);
        invested[name] = current + amount;
    }

    /// <summary>
    /// Sums what a Wisplight of attemptedQuality has cost: the resources of the first other
    /// Wisplight recipe, plus this mod's recipe amount for each level from 2 to attemptedQuality.
    /// Each total is then scaled by a random fraction drawn per item.
    /// </summary>
    internal static Dictionary<string, int> RollRefund(int attemptedQuality)
    {
        Dictionary<string, int> invested = new();
        ObjectDB db = ObjectDB.instance;
        if (db != null)
        {
            foreach (Recipe candidate in db.m_recipes)
            {
                if (IsOwnRecipe(candidate) || !IsWisplightRecipe(candidate) || candidate.m_resources == null)
                {
                    continue;
                }

                foreach (Piece.Requirement requirement in candidate.m_resources)
                {
                    AddInvested(invested, requirement, requirement?.m_amount ?? 0);
                }

                break;
            }
        }

        if (recipe != null && recipe.m_resources != null)
        {
            for (int level = 2; level <= attemptedQuality; level++)
            {
                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    AddInvested(invested, requirement, requirement?.GetAmount(level) ?? 0);
                }
            }
        }

        // The settings are ordered, so swapped values still work. For example, 50 and 25 give a
        // fraction of 0.25 to 0.5, so 20 invested Resin refunds 5 to 10.
        float min = Mathf.Min(WisplightUpgradesPlugin.FailRefundMin.Value, WisplightUpgradesPlugin.FailRefundMax.Value) / 100f;
        float max = Mathf.Max(WisplightUpgradesPlugin.FailRefundMin.Value, WisplightUpgradesPlugin.FailRefundMax.Value) / 100f;
        Dictionary<string, int> refund = new();
        foreach (KeyValuePair<string, int> pair in invested)
        {
            // Amounts that round to 0 are dropped; an empty refund changes the failure message.
            int amount = Mathf.RoundToInt(pair.Value * UnityEngine.Random.Range(min, max));
            if (amount > 0)
            {
                refund[pair.Key] = amount;
            }
        }

        return refund;
    }

    /// <summary>
    /// Builds a JewelcraftingCompat gem token of the configured tier: an upgrade of 1 or less uses
    /// the plain gem, 2 the advanced gem, and 3 or more the perfect gem. For example, "Blue" with
    /// upgrade 2 gives "$jc_adv_blue_socket".
    /// </summary>
    private static string ReferenceGemName(int upgrade)
    {
        string tier = (WisplightUpgradesPlugin.ReferenceGem.Value ?? "").Trim().ToLowerInvariant();
        if (upgrade <= 1)
        {
            return "$jc_" + tier + "_socket";
        }

        return upgrade == 2 ? "$jc_adv_" + tier + "_socket" : "$jc_perfect_" + tier + "_socket";
    }

    /// <summary>
    /// Outside gem mode, or if JewelcraftingCompat throws, the chance is 1; otherwise it is clamped
    /// to 0..1.
    /// </summary>
    internal static float SuccessChance(Player player, int upgrade)
    {
        if (!WisplightUpgradesPlugin.GemMode)
        {
            return 1f;
        }

        string token = ReferenceGemName(upgrade);
        try
        {
            return Mathf.Clamp01(JewelcraftingCompat.CuttingChance(player, token, out _));
        }
        catch
        {
            return 1f;
        }
    }

    /// <summary>
    /// Highest upgrade count among equipped items: a Wisplight of quality q gives q - 1, and in gem
    /// mode any equipped item also contributes its socketed Wisplight levels.
    /// </summary>
    internal static int EquippedLevel(Player player)
    {
        int level = 0;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (!item.m_equipped)
            {
                continue;
            }

            if (IsWisplight(item))
            {
                level = Mathf.Max(level, item.m_quality - 1);
            }

            if (WisplightUpgradesPlugin.GemMode)
            {
                level = Mathf.Max(level, SocketLevels.HighestLevel(item));
            }
        }

        return level;
    }

    internal static float DefaultRange()
    {
        // Only a positive range is cached, so a missing ball or field is retried on the next call.
        if (defaultRange > 0f)
        {
            return defaultRange;
        }

        SE_Demister effect = demister != null
            ? demister.m_itemData.m_shared.m_equipStatusEffect as SE_Demister
            : null;
        GameObject ball = effect != null ? effect.m_ballPrefab : null;
        if (ball == null)
        {
            return 0f;
        }

        // Same lookup as WisplightRange.Awake: the Demister component's force field first, else
        // any force field in the ball.
        Demister demisterComponent = ball.GetComponentInChildren<Demister>(true);
        ParticleSystemForceField field = demisterComponent != null
            ? demisterComponent.GetComponent<ParticleSystemForceField>()
            : null;
        if (field == null)
        {
            field = ball.GetComponentInChildren<ParticleSystemForceField>(true);
        }

        if (field != null)
        {
            defaultRange = field.endRange;
        }

        return defaultRange;
    }

    /// <summary>
    /// Range at the default base for a given quality; the tooltip uses it.
    /// </summary>
    internal static float RangeForQuality(int quality)
    {
        return DefaultRange()
            * (1f + WisplightUpgradesPlugin.RangePerLevel.Value / 100f * Mathf.Max(0, quality - 1));
    }

    /// <summary>
    /// In gem mode a positive WisplightPower replaces the base range, and errors keep the default.
    /// The result then grows by RangePerLevel percent per equipped level.
    /// </summary>
    internal static float RangeFor(Player player, float defaultRange)
    {
        float baseRange = defaultRange;
        if (WisplightUpgradesPlugin.GemMode)
        {
            try
            {
                float jcPower = JewelcraftingCompat.WisplightPower(player);
                if (jcPower > 0f)
                {
                    baseRange = jcPower;
                }
            }
            catch
            {
            }
        }

        return baseRange * (1f + WisplightUpgradesPlugin.RangePerLevel.Value / 100f * EquippedLevel(player));
    }
}
