/*
 * Harmony patches that connect the game's item database, scene, crafting GUI, tooltip and mist
 * code to WisplightUpgrade and WisplightBall. Setup runs after both ObjectDB.Awake and
 * ZNetScene.Awake, because the workbench lookup and prefab registration need ZNetScene.instance.
 * In gem mode each upgrade level is offered as its own craft-tab entry, and DoCrafting rolls a
 * success chance. A failed roll destroys the Wisplight and refunds part of its cost. Otherwise
 * upgrades stay in the upgrade tab and use the game's own crafting. Several patches swallow
 * exceptions so the game's behaviour carries on.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Globalization;

namespace WisplightUpgrades;

[HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class RangeTooltipPatch
{
    // Appends the clearing range for the shown quality: qualityLevel when positive, else the
    // item's own quality. For example, a default range of 10 with RangePerLevel 50 at quality 3
    // gives 10 * (1 + 0.5 * 2) = 20 m.
    private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
    {
        try
        {
            if (!WisplightUpgrade.IsWisplight(item))
            {
                return;
            }

            float range = WisplightUpgrade.RangeForQuality(
                qualityLevel > 0 ? qualityLevel : item.m_quality);
            // DefaultRange returns 0 until the ball prefab's force field has been found, so no
            // line is added before then.
            if (range <= 0f)
            {
                return;
            }

            // Invariant culture keeps a decimal point in every locale; "0.#" shows at most one
            // decimal.
            __result += "\nMist clearing: <color=orange>"
                + range.ToString("0.#", CultureInfo.InvariantCulture) + " m</color>";
        }
        catch
        {
        }
    }
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class RegisterUpgradePatch
{
    /// <summary>
    /// Priority.Last orders this postfix after ObjectDB.Awake postfixes of higher priority.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix()
    {
        WisplightUpgrade.Apply();
        WisplightBall.Apply();
        ZenUICompat.TryPatch();
    }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class SceneSetupPatch
{
    /// <summary>
    /// Repeats setup once the scene exists. Register needs ZNetScene.instance, and in workbench
    /// mode UpgradeStation finds the workbench through ZNetScene.instance, returning null (so no
    /// recipe) when called earlier.
    /// </summary>
    private static void Postfix(ZNetScene __instance)
    {
        WisplightBall.Apply();
        WisplightBall.Register();
        WisplightUpgrade.Apply();
    }
}

[HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
internal static class RequiredTableLevelPatch
{
    private static void Postfix(Recipe __instance, ref int __result)
    {
        if (WisplightUpgrade.IsOwnRecipe(__instance))
        {
            // Max(1, ...) turns a configured 0 or negative level into 1.
            __result = Mathf.Max(1, WisplightUpgradesPlugin.RequiredTableLevel.Value);
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
internal static class UpgradeOnlyAtStationPatch
{
    /// <summary>
    /// Filters before the list entries are built. In gem mode every Wisplight recipe, including the
    /// level recipes, leaves the upgrade tab, so upgrades happen from the craft tab. In workbench
    /// mode only other Wisplight recipes are removed, leaving this mod's single recipe as the
    /// upgrade path.
    /// </summary>
    private static void Prefix(InventoryGui __instance, List<Recipe> recipes)
    {
        // A null Recipe means Apply has not built any recipe yet, so nothing is filtered.
        if (recipes == null || WisplightUpgrade.Recipe == null || !__instance.InUpradeTab())
        {
            return;
        }

        bool keepOwnRecipe = !WisplightUpgradesPlugin.GemMode;
        recipes.RemoveAll(candidate => WisplightUpgrade.IsWisplightRecipe(candidate)
            && (!keepOwnRecipe || !WisplightUpgrade.IsOwnRecipe(candidate)));
    }
}

[HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
internal static class CraftTabUpgradePatch
{
    private static readonly MethodInfo AddRecipeToList =
        AccessTools.Method(typeof(InventoryGui), "AddRecipeToList");

    /// <summary>
    /// Calls with a non-null item pass through, including the reflective call below, so that call
    /// does not re-enter this branch. A level recipe listed with no item is either dropped (outside
    /// gem mode or the craft tab) or re-added bound to a matching Wisplight.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(InventoryGui __instance, Player player, Recipe recipe, ItemDrop.ItemData item)
    {
        if (item != null || !WisplightUpgrade.IsOwnRecipe(recipe))
        {
            return true;
        }

        if (!WisplightUpgradesPlugin.GemMode || player == null || !__instance.InCraftTab())
        {
            return false;
        }

        try
        {
            // A level-n recipe only upgrades a Wisplight of quality n. For example, the level-2
            // recipe picks the first quality-2 Wisplight and checks requirements for quality 3;
            // with no match, no entry is added.
            int level = WisplightUpgrade.LevelOf(recipe);
            ItemDrop.ItemData wisplight = null;
            foreach (ItemDrop.ItemData candidate in player.GetInventory().GetAllItems())
            {
                if (WisplightUpgrade.IsWisplight(candidate)
                    && candidate.m_quality < candidate.m_shared.m_maxQuality
                    && candidate.m_quality == level)
                {
                    wisplight = candidate;
                    break;
                }
            }

            if (wisplight != null)
            {
                bool canCraft = player.NoCostCheat()
                    || player.HaveRequirements(recipe, false, wisplight.m_quality + 1, 1);
                AddRecipeToList.Invoke(__instance, new object[] { player, recipe, wisplight, canCraft });
            }
        }
        catch
        {
        }

        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
internal static class UpgradeAttemptPatch
{
    private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
        AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgradeItem =
        AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
    private static readonly MethodInfo UpdateCraftingPanel =
        AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");

    /// <summary>
    /// Priority.First lets this decide before other DoCrafting prefixes. Returning true runs the
    /// game's own crafting; returning false cancels it.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(InventoryGui __instance, Player player)
    {
        try
        {
            Recipe selected = CraftRecipe(__instance);
            ItemDrop.ItemData target = CraftUpgradeItem(__instance);
            if (selected == null || target == null || player == null || !WisplightUpgrade.IsWisplight(target))
            {
                return true;
            }

            // A Wisplight target can only be upgraded by this mod's recipes; any other recipe
            // selected for it is cancelled.
            if (!WisplightUpgrade.IsOwnRecipe(selected))
            {
                return false;
            }

            if (!WisplightUpgradesPlugin.GemMode)
            {
                return true;
            }

            // At max quality, without resources, or with the item gone, the game's code runs and
            // applies its own checks.
            int attemptedQuality = target.m_quality + 1;
            if (attemptedQuality > target.m_shared.m_maxQuality)
            {
                return true;
            }

            bool freeCraft = player.NoCostCheat();
            if (!freeCraft && !player.HaveRequirements(selected, false, attemptedQuality, 1))
            {
                return true;
            }

            Inventory inventory = player.GetInventory();
            if (!inventory.ContainsItem(target))
            {
                return true;
            }

            // The skill is raised on every gem-mode attempt, before the roll.
            JewelcraftingCompat.RaiseSkill(player);
            // On success the game's own DoCrafting performs the upgrade and consumes the cost. A
            // chance of 0.75 lets about three attempts in four through.
            if (Random.value < WisplightUpgrade.SuccessChance(player, target.m_quality))
            {
                return true;
            }

            // On failure the original is skipped, so the cost is consumed here. The refund is then
            // rolled and the Wisplight unequipped before it is removed.
            if (!freeCraft)
            {
                player.ConsumeResources(
                    selected.m_resources, attemptedQuality, -1, 1);
            }

            Dictionary<string, int> refund = WisplightUpgrade.RollRefund(attemptedQuality);
            if (player.IsItemEquiped(target))
            {
                player.UnequipItem(target, false);
            }

            inventory.RemoveItem(target);
            foreach (KeyValuePair<string, int> pair in refund)
            {
                // Refunds are added by prefab name, the key RollRefund produces.
                inventory.AddItem(
                    pair.Key, pair.Value, 1, 0, 0L, "",
                    new Vector2i(-1, -1), false, true, true);
            }
            player.Message(
                MessageHud.MessageType.Center,
                refund.Count > 0
                    ? "Wisplight upgrade failed and the Wisplight was destroyed. Some materials were recovered."
                    : "Wisplight upgrade failed and the Wisplight was destroyed.");
            // Refreshes the crafting panel after the inventory change; it is skipped if reflection
            // found no method.
            UpdateCraftingPanel?.Invoke(__instance, new object[] { false });
            return false;
        }
        catch
        {
            // Any exception falls back to the game's own crafting.
            return true;
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
internal static class CuttingChancePatch
{
    /// <summary>
    /// In gem mode the selected upgrade of a Wisplight shows its chance of success.
    /// </summary>
    private static void Postfix(InventoryGui __instance, Player player)
    {
        // ItemData is the item the selected entry upgrades; the shown chance uses its current
        // quality, matching the roll in UpgradeAttemptPatch.
        ItemDrop.ItemData item = __instance.m_selectedRecipe.ItemData;
        if (WisplightUpgradesPlugin.GemMode && WisplightUpgrade.IsOwnRecipe(__instance.m_selectedRecipe.Recipe)
            && WisplightUpgrade.IsWisplight(item))
        {
            JewelcraftingCompat.ShowCuttingChance(__instance, WisplightUpgrade.SuccessChance(player, item.m_quality));
        }
    }
}
