/*
 * Adds upgrade levels to the Wisplight. Awake binds the settings and notes whether
 * ConditionalConfigSync and Jewelcrafting are loaded, and code that touches those optional
 * assemblies is only reached once the matching flag is set. ConfigSyncCompat keeps the sync object
 * that later registrations cast back. JewelcraftingCompat hooks socket saving, computes cutting
 * chances and drives the skill through cached reflection. ZenUICompat patches ZenUI's crafting
 * panel later through the Harmony instance stored in Awake. Changes to the level cap, the cost, or
 * Jewelcrafting's wisplight gem toggle each rerun WisplightUpgrade.Apply.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WisplightUpgrades;

/// <summary>
/// Both dependencies are soft, so the plugin loads without them and checks for them in Awake
/// through Chainloader.PluginInfos.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency(JewelcraftingGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class WisplightUpgradesPlugin : BaseUnityPlugin
{
	public const string Guid = "com.drabevex.wisplightupgrades";
	public const string Name = "Wisplight Upgrades";
	public const string Version = "1.0.6";

	internal const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";
	internal const string JewelcraftingGuid = "org.bepinex.plugins.jewelcrafting";
	/// <summary>
	/// Both flags are set in Awake and checked before any call into the optional plugins' types.
	/// </summary>
	internal static bool ConfigSyncAvailable;
	internal static bool JewelcraftingAvailable;

	/// <summary>
	/// The lock switch is bound with Config.Bind rather than BindShared and is registered only as
	/// the locking entry, not as a server-controlled value.
	/// </summary>
	private static ConfigEntry<bool> ConfigLockedEntry;

	internal static ConfigEntry<int> MaxLevel;
	internal static ConfigEntry<string> UpgradeCost;
	internal static ConfigEntry<string> ReferenceGem;
	internal static ConfigEntry<float> FailRefundMin;
	internal static ConfigEntry<float> FailRefundMax;
	internal static ConfigEntry<int> RequiredTableLevel;
	internal static ConfigEntry<float> RangePerLevel;

	/// <summary>
	/// True only when Jewelcrafting is loaded and WisplightIsGem reports the toggle as On or
	/// missing. If reading the toggle throws, gem mode is assumed rather than turned off.
	/// </summary>
	internal static bool GemMode
	{
		get
		{
			if (!JewelcraftingAvailable) return false;
			try
			{
				return JewelcraftingCompat.WisplightIsGem();
			}
			catch
			{
				return true;
			}
		}
	}

	/// <summary>
	/// ConfigSyncAvailable must be set and Initialize must run before the first BindShared, because
	/// AddConfigEntry casts the sync object that Initialize stores.
	/// </summary>
	private void Awake()
	{
		ConfigSyncAvailable = Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);
		if (ConfigSyncAvailable)
		{
			ConfigSyncCompat.Initialize(Guid, Name, Version);
		}

		JewelcraftingAvailable = Chainloader.PluginInfos.ContainsKey(JewelcraftingGuid);

		ConfigLockedEntry = Config.Bind("General", "Lock Configuration", true,
			"If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
		if (ConfigSyncAvailable)
		{
			ConfigSyncCompat.AddLockingConfigEntry(ConfigLockedEntry);
		}

		MaxLevel = BindShared("Upgrades", "MaxLevel", 3,
			new ConfigDescription("How many times a Wisplight can be upgraded. With Jewelcrafting, the first three upgrades match the Simple, Advanced and Perfect gem tiers, and any upgrades past the third use the Perfect chance.",
				new AcceptableValueRange<int>(1, 10)));
		UpgradeCost = BindShared("Upgrades", "UpgradeCost", "Wisp:5,Silver:5,BlackCore:1",
			new ConfigDescription("Materials for the first upgrade, as comma-separated ItemPrefab:Amount pairs. Later upgrades cost more: the second upgrade costs twice these amounts, the third three times, and so on."));
		ReferenceGem = BindShared("Upgrades", "ReferenceGemColor", "Purple",
			new ConfigDescription("Jewelcrafting only. Gem color whose cutting chances the upgrades use, taken from Jewelcrafting's Socket Upgrade Chances settings and adjusted by the Jewelcrafting skill. The first upgrade uses the Simple gem chance, the second the Advanced gem chance and the third the Perfect gem chance. Purple is Spinel. A failed upgrade destroys the Wisplight and gives back a random share of the materials put into it."));
		FailRefundMin = BindShared("Upgrades", "FailRefundMinPercent", 25f,
			new ConfigDescription("Jewelcrafting only. Smallest share, in percent, of each material put into the Wisplight that is given back when an upgrade fails. Counts the Wisplight's own crafting materials, every upgrade it already had, and the failed attempt.",
				new AcceptableValueRange<float>(0f, 100f)));
		FailRefundMax = BindShared("Upgrades", "FailRefundMaxPercent", 75f,
			new ConfigDescription("Jewelcrafting only. Largest share, in percent, of each material given back when an upgrade fails. Each material rolls its own amount between the minimum and this value.",
				new AcceptableValueRange<float>(0f, 100f)));
		RequiredTableLevel = BindShared("Upgrades", "RequiredTableLevel", 1,
			new ConfigDescription("Level of the upgrade station needed for every Wisplight upgrade: the Gemcutters Table with Jewelcrafting, the Workbench without it.",
				new AcceptableValueRange<int>(1, 10)));
		RangePerLevel = BindShared("Mist", "RangeIncreasePerLevel", 25f,
			new ConfigDescription("Percent added to the Wisplight's mist clearing radius for each upgrade level.",
				new AcceptableValueRange<float>(0f, 200f)));

		// Each change to the level cap or the cost reruns WisplightUpgrade.Apply, whatever sets
		// the entry.
		MaxLevel.SettingChanged += delegate { WisplightUpgrade.Apply(); };
		UpgradeCost.SettingChanged += delegate { WisplightUpgrade.Apply(); };

		// The instance is stored in ZenUICompat before PatchAll, because TryPatch does nothing
		// while Harmony is still null.
		Harmony harmony = new Harmony(Guid);
		ZenUICompat.Harmony = harmony;
		harmony.PatchAll();
		// The socket hooks and the toggle watcher name Jewelcrafting types, so they run only when
		// that plugin is present.
		if (JewelcraftingAvailable)
		{
			JewelcraftingCompat.PatchSockets(harmony);
			JewelcraftingCompat.WatchWisplightGem();
		}
	}

	/// <summary>
	/// Binds the entry locally. When ConfigSync is present, it also registers the entry as
	/// server-controlled; otherwise the entry stays a plain local setting.
	/// </summary>
	private ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, ConfigDescription description)
	{
		ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, description);
		if (ConfigSyncAvailable)
		{
			ConfigSyncCompat.AddConfigEntry(entry, true);
		}
		return entry;
	}
}

/// <summary>
/// The sync object is held as object so the field's type does not name the optional assembly; each
/// method casts it back. If a method runs before Initialize, the cast yields null and the call
/// throws NullReferenceException.
/// </summary>
internal static class ConfigSyncCompat
{
	private static object configSync;

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static void Initialize(string guid, string name, string version)
	{
		ConditionalConfigSync.ConfigSync sync = new ConditionalConfigSync.ConfigSync(guid);
		sync.DisplayName = name;
		sync.CurrentVersion = version;
		sync.MinimumRequiredVersion = version;
		sync.ModRequired = true;
		configSync = sync;
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
	{
		((ConditionalConfigSync.ConfigSync)configSync).AddLockingConfigEntry(entry);
	}

	/// <summary>
	/// Only BindShared calls this, always with true; false would map to NoSync.
	/// </summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static void AddConfigEntry<T>(ConfigEntry<T> entry, bool serverControlled)
	{
		((ConditionalConfigSync.ConfigSync)configSync).AddConfigEntry(entry,
			serverControlled ? ConditionalConfigSync.ConfigSyncMode.ServerControlled : ConditionalConfigSync.ConfigSyncMode.NoSync);
	}
}

// Talks to Jewelcrafting's gem API, which only exists while the plugin is installed, so every call
// into it lives in NoInlining methods and is reached only after WisplightUpgradesPlugin.JewelcraftingAvailable
// has been checked.
internal static class JewelcraftingCompat
{
	// The skill is Jewelcrafting's own and is reached by name through its SkillManager extensions.
	private const string SkillName = "Jewelcrafting";

	/// <summary>
	/// Cached results of FindSkillMethods. skillLookupDone keeps a failed lookup from being
	/// repeated: the methods simply stay null.
	/// </summary>
	private static MethodInfo factorMethod;
	private static MethodInfo raiseMethod;
	private static bool skillLookupDone;

	// Jewelcrafting's private flag for its cutting chance display, reached through reflection.
	private static FieldInfo displayGemChanceField;
	/// <summary>
	/// Set on the first ShowCuttingChance call, so the nested type is looked up only once.
	/// </summary>
	private static bool displayLookupDone;

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static bool WisplightIsGem()
	{
		// A missing toggle entry counts as On, so gem mode then follows only from Jewelcrafting
		// being loaded.
		ConfigEntry<Jewelcrafting.Jewelcrafting.Toggle> entry = Jewelcrafting.Jewelcrafting.wisplightGem;
		return entry == null || entry.Value == Jewelcrafting.Jewelcrafting.Toggle.On;
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static void WatchWisplightGem()
	{
		try
		{
			ConfigEntry<Jewelcrafting.Jewelcrafting.Toggle> entry = Jewelcrafting.Jewelcrafting.wisplightGem;
			if (entry != null)
			{
				// The handler is subscribed once, from Awake. Errors are swallowed so that a
				// failed lookup cannot stop plugin startup.
				entry.SettingChanged += delegate { WisplightUpgrade.Apply(); };
			}
		}
		catch
		{
		}
	}

	// Hooks the saving and reading of Jewelcrafting's socket inventory, so the upgrade levels
	// are stored with the saved inventory and restored on the one that is read back.
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static void PatchSockets(Harmony harmony)
	{
		try
		{
			// If either method cannot be found, Patch throws and the catch leaves it unpatched. A
			// failure on the save hook also skips the read hook, because that patch comes after it
			// in the same try.
			MethodInfo save = AccessTools.Method(typeof(Jewelcrafting.Socketable), "SaveSocketsInventory");
			MethodInfo read = AccessTools.Method(typeof(Jewelcrafting.Socketable), "ReadInventory");
			harmony.Patch(save, postfix: new HarmonyMethod(AccessTools.Method(typeof(JewelcraftingCompat), "SaveSocketsPostfix")));
			harmony.Patch(read, postfix: new HarmonyMethod(AccessTools.Method(typeof(JewelcraftingCompat), "ReadSocketsPostfix")));
		}
		catch
		{
		}
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private static void SaveSocketsPostfix(Jewelcrafting.Socketable __instance, Inventory inv)
	{
		try
		{
			// Passes the socketed item and the inventory being saved, so the levels are written
			// together with it.
			SocketLevels.Save(__instance.Item, inv);
		}
		catch
		{
		}
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private static void ReadSocketsPostfix(Jewelcrafting.Socketable __instance, Inventory __result)
	{
		try
		{
			// __result is the inventory that ReadInventory built, so the levels are restored onto
			// what the caller actually receives.
			SocketLevels.Restore(__instance.Item, __result);
		}
		catch
		{
		}
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static void ShowCuttingChance(InventoryGui gui, float chance)
	{
		if (!displayLookupDone)
		{
			displayLookupDone = true;
			// The '+' in the name addresses the nested ChangeDisplay type; if the lookup fails,
			// the field stays null and the layout change is skipped.
			Type display = typeof(Jewelcrafting.Jewelcrafting).Assembly.GetType("Jewelcrafting.GemStones+ChangeDisplay");
			displayGemChanceField = display != null ? AccessTools.Field(display, "displayGemChance") : null;
		}

		// The chance is shown as a rounded percent: 0.734 becomes 73. At 100 or more the line is
		// left empty, which also covers chances raised above 1 by bonuses.
		int percent = Mathf.RoundToInt(chance * 100f);
		string text = percent >= 100 ? "" : Localization.instance.Localize("$jc_gem_cutting_warning", percent.ToString(System.Globalization.CultureInfo.InvariantCulture));
		gui.m_itemCraftType.text = text;
		gui.m_itemCraftType.gameObject.SetActive(true);

		// The chance line wraps, and unless Jewelcrafting's display flag is already set, the recipe
		// description is shrunk and moved up once to make room for it.
		try
		{
			gui.m_itemCraftType.textWrappingMode = TMPro.TextWrappingModes.Normal;
		}
		catch
		{
		}
		try
		{
			// The flag is static and is set right after the resize, so the description is shrunk
			// and moved at most once for as long as it stays true.
			if (displayGemChanceField != null && !(bool)displayGemChanceField.GetValue(null))
			{
				RectTransform recipeDescription = gui.m_recipeDecription.GetComponent<RectTransform>();
				recipeDescription.sizeDelta = new Vector2(recipeDescription.sizeDelta.x, recipeDescription.sizeDelta.y - 30f);
				recipeDescription.anchoredPosition = new Vector2(recipeDescription.anchoredPosition.x, recipeDescription.anchoredPosition.y + 15f);
				displayGemChanceField.SetValue(null, true);
			}
		}
		catch
		{
		}
	}

	// Jewelcrafting's Gemcutters Table, or null while it does not exist.
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static CraftingStation GemcuttersTable()
	{
		// The API returns null while the table does not exist, and that null is passed on.
		GameObject go = Jewelcrafting.API.GetGemcuttersTable();
		return go != null ? go.GetComponent<CraftingStation>() : null;
	}

	// Prefab names of the gems set in an item.
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static List<string> SocketedGemPrefabs(ItemDrop.ItemData item)
	{
		List<string> prefabs = new List<string>();
		List<Jewelcrafting.API.GemInfo> gems = Jewelcrafting.API.GetGems(item);
		if (gems == null)
		{
			return prefabs;
		}

		foreach (Jewelcrafting.API.GemInfo gem in gems)
		{
			// A null gem entry adds a null name, so the list keeps one entry per gem in the order
			// the API returned them.
			prefabs.Add(gem?.gemPrefab);
		}
		return prefabs;
	}

	// Wisplight power the player's gem effects give, read from Jewelcrafting's effect list.
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static float WisplightPower(Player player)
	{
		return Jewelcrafting.Utils.GetEffect(player, Jewelcrafting.GemEffects.Effect.WisplightPower);
	}

	// Chance from Jewelcrafting's upgrade chance table for the named gem, with the skill bonus and
	// the gem effect bonus added. Returns 1 when the gem is not in the table.
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static float CuttingChance(Player player, string gemName, out bool found)
	{
		ConfigEntry<float> chanceEntry;
		// Table values are percents clamped to 0–100: 60 gives 0.6 and 150 gives 1.0. A gem
		// missing from the table gives 1 with found false, and no bonuses are added.
		found = Jewelcrafting.Jewelcrafting.gemUpgradeChances.TryGetValue(gemName, out chanceEntry);
		float chance = found ? Mathf.Clamp(chanceEntry.Value, 0f, 100f) / 100f : 1f;
		if (!found || player == null)
		{
			return chance;
		}

		// Example: a skill factor of 0.5 and an increase setting of 20 give a bonus of 0.1. From
		// 0.6, additive mode yields 0.7 and multiplicative mode yields 0.66. A gem effect of 5
		// then adds 0.05. The sum is not clamped again, so it can exceed 1.
		float skillBonus = SkillFactor(player) * Jewelcrafting.Jewelcrafting.upgradeChanceIncrease.Value / 100f;
		if (Jewelcrafting.Jewelcrafting.additiveSkillBonus.Value == Jewelcrafting.Jewelcrafting.Toggle.On)
		{
			chance += skillBonus;
		}
		else
		{
			chance *= 1f + skillBonus;
		}

		// The gem effect bonus is given in percent points and added on top.
		chance += Jewelcrafting.Utils.GetEffect(player, Jewelcrafting.GemEffects.Effect.GemchangeBonus) / 100f;
		return chance;
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private static void FindSkillMethods()
	{
		// Runs the reflection lookup only once, whether or not it found anything.
		if (skillLookupDone)
		{
			return;
		}
		skillLookupDone = true;

		Type skillExtensions = typeof(Jewelcrafting.Jewelcrafting).Assembly.GetType("SkillManager.SkillExtensions");
		// Exact parameter lists are given, (Character, string) and (Character, string, float), so
		// an overload with another signature is not picked up.
		factorMethod = skillExtensions?.GetMethod("GetSkillFactor", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Character), typeof(string) }, null);
		raiseMethod = skillExtensions?.GetMethod("RaiseSkill", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Character), typeof(string), typeof(float) }, null);
	}

	/// <summary>
	/// Returns 0 when the method was not found or the call throws, which makes the skill bonus in
	/// CuttingChance zero.
	/// </summary>
	private static float SkillFactor(Player player)
	{
		FindSkillMethods();
		if (factorMethod == null) return 0f;
		try
		{
			return (float)factorMethod.Invoke(null, new object[] { player, SkillName });
		}
		catch
		{
			return 0f;
		}
	}

	// Raises the Jewelcrafting skill by one step.
	internal static void RaiseSkill(Player player)
	{
		FindSkillMethods();
		if (raiseMethod == null) return;
		try
		{
			// The 1f is the amount of skill gain passed to Jewelcrafting's RaiseSkill.
			raiseMethod.Invoke(null, new object[] { player, SkillName, 1f });
		}
		catch
		{
		}
	}
}

// ZenUI lists recipes in its own crafting panel: the upgrade recipes are left out there unless an
// item is given, and the recipe item clones it shows get the recipe's upgrade level as quality.
internal static class ZenUICompat
{
	/// <summary>
	/// Set in Awake before PatchAll and reused here so ZenUI patches share the plugin's Harmony id.
	/// </summary>
	internal static Harmony Harmony;
	private static bool attempted;

	/// <summary>
	/// While Harmony is null it returns without marking the attempt, so a later call can still
	/// patch. Once Harmony is set, attempted is marked before the try, so a missing ZenUI or a
	/// failed patch is never retried.
	/// </summary>
	internal static void TryPatch()
	{
		if (attempted || Harmony == null) return;
		attempted = true;
		try
		{
			// TypeByName gives null when ZenUI is not loaded, which ends the attempt quietly.
			Type panel = AccessTools.TypeByName("ZenUI.Section.CraftingPanel");
			if (panel == null) return;
			MethodInfo addRecipe = AccessTools.Method(panel, "InventoryGui_AddRecipeToList");
			if (addRecipe != null)
			{
				Harmony.Patch(addRecipe, prefix: new HarmonyMethod(AccessTools.Method(typeof(ZenUICompat), "AddRecipePrefix")));
			}
			MethodInfo clone = AccessTools.Method(panel, "GetRecipeItemClone");
			if (clone != null)
			{
				Harmony.Patch(clone, postfix: new HarmonyMethod(AccessTools.Method(typeof(ZenUICompat), "ClonePostfix")));
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Returning false skips ZenUI's method, so this plugin's own recipes are left out of the list
	/// when no item is given. Every other recipe, and any call with an item, runs normally.
	/// </summary>
	private static bool AddRecipePrefix(Recipe recipe, ItemDrop.ItemData item)
	{
		return item != null || !WisplightUpgrade.IsOwnRecipe(recipe);
	}

	private static void ClonePostfix(Recipe recipe, ItemDrop.ItemData __result)
	{
		// LevelOf returning 0 leaves the clone's quality unchanged; a positive level overwrites
		// it, so the panel shows the level the recipe upgrades to.
		int level = WisplightUpgrade.LevelOf(recipe);
		if (level > 0 && __result != null)
		{
			__result.m_quality = level;
		}
	}
}
