using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Installs the plugin once for the whole test process, as BepInEx would, beside the mods it talks
/// to, and starts the game; each test begins from the default settings and a new player.
/// </summary>
internal static partial class Host
{
	internal const string Guid = "com.drabevex.wisplightupgrades";
	internal static InventoryGui Gui => InventoryGui.instance;

	static Host()
	{
		if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
		Chainloader.Load(Installed);
		GameContent.Start();
	}

	/// <summary>Default settings, Jewelcrafting's Wisplight gem on or off where it is installed, and a new player.</summary>
	internal static Player Reset(bool gemMode = false)
	{
		foreach (PluginInfo info in Chainloader.PluginInfos.Values)
		{
			foreach (BepInEx.Configuration.ConfigEntryBase entry in info.Instance.Config.Entries) entry.BoxedValue = entry.DefaultValue;
		}
		if (Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.jewelcrafting"))
		{
			Set("org.bepinex.plugins.jewelcrafting", "General", "WisplightGem", gemMode ? "On" : "Off");
		}
		MessageHud.Shown.Clear();
		return GameContent.NewPlayer();
	}

	internal static void Set(string guid, string section, string key, string value) =>
		Chainloader.PluginInfos[guid].Instance.Config[section, key].SetSerializedValue(value);

	internal static ItemDrop.ItemData Give(Player player, string prefab, int amount, int quality = 1) =>
		player.GetInventory().AddItem(prefab, amount, quality, 0, 0L, "", new Vector2i(-1, -1), false, true, false);

	internal static int Count(Player player, string prefab) =>
		player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

	internal static void Stand(Player player, string station, int level)
	{
		player.m_currentStation = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(station)).GetComponent<CraftingStation>();
		player.m_currentStation.m_level = level;
	}

	internal static List<InventoryGui.RecipeDataPair> Tab(bool upgrade)
	{
		Gui.SetTab(upgrade);
		return Gui.m_availableRecipes.ToList();
	}

	internal static void Craft(InventoryGui.RecipeDataPair pair)
	{
		Gui.m_selectedRecipe = pair;
		Gui.OnCraftPressed();
	}

	/// <summary>Runs frames and returns the clearing radius of the local player's ball.</summary>
	internal static float Radius(Player player, int frames = 6)
	{
		Frames.Run(frames);
		return Ball(player).m_forceField.endRange;
	}

	internal static Demister Ball(Player player)
	{
		FieldInfo field = typeof(SE_Demister).GetField("m_ballInstance", BindingFlags.Instance | BindingFlags.NonPublic);
		return player.GetSEMan().GetStatusEffects().OfType<SE_Demister>().Select(e => (GameObject)field.GetValue(e)).First().GetComponent<Demister>();
	}

	/// <summary>What the action writes to the console, as the game's log.</summary>
	internal static string Log(Action action)
	{
		TextWriter console = Console.Out;
		StringWriter log = new StringWriter();
		Console.SetOut(log);
		try
		{
			action();
		}
		finally
		{
			Console.SetOut(console);
		}
		return log.ToString();
	}
}
