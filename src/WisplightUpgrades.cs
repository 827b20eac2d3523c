/*
 * Lets the Wisplight (the "Demister" item) be upgraded up to quality 4, and widens the area it
 * clears as its level rises. Apply runs after ObjectDB and ZNetScene wake. It finds each Demister
 * recipe, raises the item's max quality and records a per-level material schedule for each
 * requirement it touches. The GetAmount patch reads those schedules and scales them by the cost
 * setting. Every frame Plugin.Update calls TickRange, which at most twice a second reads the
 * equipped Wisplight's quality and rescales the live force field from its remembered normal
 * radius.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;

namespace WisplightUpgrades
{
    /// <summary>
    /// Clients must run the mod, and the major and minor versions must match between peers.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.wisplightupgrades";
        public const string PluginName = "WisplightUpgrades";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Percent values; RangeMultiplier divides by 100, so 250 gives a 2.5x radius.
        /// </summary>
        internal static ConfigEntry<int> RangeLevel2;
        internal static ConfigEntry<int> RangeLevel3;
        internal static ConfigEntry<int> RangeLevel4;
        /// <summary>
        /// Read at each GetAmount call, so a change takes effect on the next cost lookup.
        /// </summary>
        internal static ConfigEntry<int> CostPercent;
        internal static ConfigEntry<bool> RequireStationLevel;
        /// <summary>
        /// Set in Awake so the static Upgrades class can log through this plugin's logger.
        /// </summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            // One attribute instance marks every entry below as editable only by admins.
            var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
            RangeLevel2 = Config.Bind("Range", "Level2Range", 200,
                new ConfigDescription("Size of the cleared area at level 2, in percent of the normal Wisplight. (Level 1 is 100.)",
                    new AcceptableValueRange<int>(100, 1000), adminOnly));
            RangeLevel3 = Config.Bind("Range", "Level3Range", 300,
                new ConfigDescription("Size of the cleared area at level 3, in percent of the normal Wisplight.",
                    new AcceptableValueRange<int>(100, 1000), adminOnly));
            RangeLevel4 = Config.Bind("Range", "Level4Range", 400,
                new ConfigDescription("Size of the cleared area at level 4, in percent of the normal Wisplight.",
                    new AcceptableValueRange<int>(100, 1000), adminOnly));
            CostPercent = Config.Bind("Upgrades", "UpgradeCostPercent", 100,
                new ConfigDescription("Scales how many materials each upgrade costs. 100 = the default amounts.",
                    new AcceptableValueRange<int>(10, 500), adminOnly));
            RequireStationLevel = Config.Bind("Upgrades", "RequireStationUpgrades", false,
                new ConfigDescription("Off (default): upgrades only need the crafting station the Wisplight is made at. On: each upgrade level also needs the station to have one more upgrade (the game's usual rule).", null, adminOnly));
            // Runs after the config entries are bound, because the patches read them as soon as
            // they fire.
            new Harmony(PluginGUID).PatchAll();
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded");
        }

        private void Update()
        {
            // Called every frame; TickRange throttles itself.
            Upgrades.TickRange();
        }
    }

    internal static class Upgrades
    {
        /// <summary>
        /// Matched against the recipe's prefab name, while ItemSharedName is matched against the
        /// equipped item's shared name.
        /// </summary>
        private const string ItemPrefab = "Demister";
        private const string ItemSharedName = "$item_demister";
        /// <summary>
        /// Also sets the length of each schedule array, one slot per quality level.
        /// </summary>
        private const int MaxLevel = 4;

        /// <summary>
        /// Names are alternative prefab names tried in order. PerLevel is indexed by quality minus
        /// one, and its slot 0 is ignored: level 1 keeps the recipe's own crafting amount. Wisp at
        /// level 3, for example, costs 10 before scaling.
        /// </summary>
        private class Cost
        {
            public string[] Names;
            public int[] PerLevel;

            public Cost(int[] perLevel, params string[] names)
            {
                PerLevel = perLevel;
                Names = names;
            }
        }

        private static readonly Cost[] Costs =
        {
            new Cost(new[] { 0, 5, 10, 15 }, "Wisp"),
            new Cost(new[] { 0, 2, 4, 8 }, "ScaleHide"),
            new Cost(new[] { 0, 0, 2, 4 }, "Carapace"),
            new Cost(new[] { 0, 0, 0, 4 }, "YggdrasilWood")
        };

        /// <summary>
        /// Maps each requirement object Apply touched to its amounts by level; only requirements
        /// found here have GetAmount overridden.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, int[]> Schedules = new Dictionary<Piece.Requirement, int[]>();
        /// <summary>
        /// Stops a recipe from being processed twice when both Awake patches call Apply, and marks
        /// the recipes that the station-level patch relaxes.
        /// </summary>
        private static readonly HashSet<Recipe> Recipes = new HashSet<Recipe>();
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        private static readonly AccessTools.FieldRef<SE_Demister, GameObject> BallField =
            AccessTools.FieldRefAccess<SE_Demister, GameObject>("m_ballInstance");
        /// <summary>
        /// Holds the first endRange seen for each demister, so that rescaling every tick multiplies
        /// the normal radius and never compounds.
        /// </summary>
        private static readonly Dictionary<Demister, float> NormalRange = new Dictionary<Demister, float>();
        /// <summary>
        /// Starts at -1 so the first tick always logs.
        /// </summary>
        private static int _loggedLevel = -1;
        private static float _nextTick;

        internal static void Apply()
        {
            ObjectDB db = ObjectDB.instance;
            // Returns before any recipe is added to Recipes, so a later call can still process it.
            if (db == null || db.m_items.Count == 0)
            {
                return;
            }
            foreach (Recipe recipe in db.m_recipes)
            {
                if (recipe == null || recipe.m_item == null || recipe.m_item.name != ItemPrefab || Recipes.Contains(recipe))
                {
                    continue;
                }
                Recipes.Add(recipe);
                recipe.m_item.m_itemData.m_shared.m_maxQuality = MaxLevel;
                // Copied into a list so that missing materials can be appended.
                List<Piece.Requirement> list = new List<Piece.Requirement>(recipe.m_resources);
                foreach (Cost cost in Costs)
                {
                    ItemDrop item = null;
                    // The first name that resolves to an ItemDrop prefab is used.
                    foreach (string name in cost.Names)
                    {
                        GameObject itemPrefab = db.GetItemPrefab(name);
                        item = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
                        if (item != null)
                        {
                            break;
                        }
                    }
                    // A missing material is skipped alone; the other costs are still applied.
                    if (item == null)
                    {
                        Plugin.Log.LogWarning($"Material not found, skipped: {cost.Names[0]}");
                        continue;
                    }
                    int[] amounts = new int[MaxLevel];
                    // Matched by prefab name; an existing requirement keeps its crafting amount in
                    // slot 0.
                    Piece.Requirement req = list.Find(r => r.m_resItem != null && r.m_resItem.name == item.name);
                    if (req == null)
                    {
                        // A new requirement costs 0 at level 1, so crafting the base item does not
                        // change.
                        req = new Piece.Requirement { m_resItem = item, m_amount = 0, m_recover = true };
                        list.Add(req);
                    }
                    else
                    {
                        amounts[0] = req.m_amount;
                    }
                    for (int level = 1; level < MaxLevel; level++)
                    {
                        amounts[level] = cost.PerLevel[level];
                    }
                    req.m_amountPerLevel = 1;
                    Schedules[req] = amounts;
                }
                // Written back so the recipe carries any requirements that were added.
                recipe.m_resources = list.ToArray();
                Plugin.Log.LogInfo($"Wisplight can now be upgraded to level {MaxLevel}");
            }
        }

        private static GameObject BallInstance(StatusEffect effect)
        {
            return BallField((SE_Demister)effect);
        }

        private static float RangeMultiplier(int level)
        {
            // Level 0 (nothing equipped) and level 1 both keep the normal radius.
            switch (level)
            {
                case 2: return Plugin.RangeLevel2.Value / 100f;
                case 3: return Plugin.RangeLevel3.Value / 100f;
                case 4: return Plugin.RangeLevel4.Value / 100f;
                default: return 1f;
            }
        }

        internal static void TickRange()
        {
            // Uses unscaled time so the half-second throttle keeps running when the time scale is
            // zero.
            if (Time.unscaledTime < _nextTick)
            {
                return;
            }
            _nextTick = Time.unscaledTime + 0.5f;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            ItemDrop.ItemData wisplight = null;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                if (item.m_shared.m_name == ItemSharedName)
                {
                    wisplight = item;
                    break;
                }
            }
            // With no Wisplight equipped the level is 0, so any active demister drops back to its
            // normal radius.
            int level = wisplight != null ? wisplight.m_quality : 0;
            float multiplier = RangeMultiplier(level);
            foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
            {
                if (!(effect is SE_Demister))
                {
                    continue;
                }
                GameObject ball = BallInstance(effect);
                // The ball can be missing or destroyed, and Unity's null check then skips it.
                Demister demister = ball ? ball.GetComponentInChildren<Demister>() : null;
                if (demister == null || demister.m_forceField == null)
                {
                    continue;
                }
                float normalEnd;
                if (!NormalRange.TryGetValue(demister, out normalEnd))
                {
                    NormalRange[demister] = normalEnd = demister.m_forceField.endRange;
                    Plugin.Log.LogInfo($"Wisplight normal clearing radius: {normalEnd} m");
                }
                // With a normal radius of 20 m and Level3Range 300, level 3 sets endRange to 60 m.
                demister.m_forceField.endRange = normalEnd * multiplier;
                // _loggedLevel is shared by all demisters, so the log appears only when the level
                // changes.
                if (level != _loggedLevel)
                {
                    _loggedLevel = level;
                    Plugin.Log.LogInfo($"Wisplight level {level}: x{multiplier} -> clearing radius {demister.m_forceField.endRange} m (start {demister.m_forceField.startRange}, scale {demister.transform.lossyScale}, item {(wisplight != null ? wisplight.m_shared.m_name : "none")})");
                }
            }
            // Destroyed Unity objects compare equal to null, so the pruning removes their entries
            // once more than 20 have built up. Keys are collected first, because removing them
            // while enumerating the dictionary would throw.
            if (NormalRange.Count > 20)
            {
                var stale = new List<Demister>();
                foreach (Demister key in NormalRange.Keys)
                {
                    if (key == null)
                    {
                        stale.Add(key);
                    }
                }
                foreach (Demister key in stale)
                {
                    NormalRange.Remove(key);
                }
            }
        }

        /// <summary>
        /// Either Awake may be the one that finds the data loaded; the Recipes set makes the other
        /// call skip recipes already done.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake_Patch
        {
            private static void Postfix()
            {
                Upgrades.Apply();
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_Patch
        {
            private static void Postfix()
            {
                Upgrades.Apply();
            }
        }

        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        private static class Requirement_GetAmount_Patch
        {
            /// <summary>
            /// Level 1 returns slot 0 unscaled. Out-of-range levels are clamped: 0 reads slot 0 and
            /// 5 reads slot 3. Wisp at level 3 with CostPercent 150 gives 10 × 1.5 = 15. ScaleHide
            /// at level 2 with CostPercent 10 rounds 0.2 to 0, which Max raises to 1, so a nonzero
            /// cost never drops to zero.
            /// </summary>
            private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                int[] amounts;
                if (!Schedules.TryGetValue(__instance, out amounts))
                {
                    return;
                }
                int amount = amounts[Mathf.Clamp(qualityLevel - 1, 0, amounts.Length - 1)];
                if (qualityLevel > 1 && amount > 0)
                {
                    amount = Mathf.Max(1, Mathf.RoundToInt(amount * Plugin.CostPercent.Value / 100f));
                }
                __result = amount;
            }
        }

        [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
        private static class Recipe_GetRequiredStationLevel_Patch
        {
            /// <summary>
            /// With the setting off, every quality level of these recipes needs only the recipe's
            /// minimum station level, at least 1. With it on, the game's own result is left as it
            /// is.
            /// </summary>
            private static void Postfix(Recipe __instance, ref int __result)
            {
                if (!Plugin.RequireStationLevel.Value && Recipes.Contains(__instance))
                {
                    __result = Mathf.Max(1, __instance.m_minStationLevel);
                }
            }
        }
    }
}
