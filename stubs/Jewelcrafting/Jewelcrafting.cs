// Stand-in for the Jewelcrafting mod, not the mod itself: its settings, the Gemcutters Table, the
// gems kept in an item's sockets, the gem effects on a player and its skill.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Jewelcrafting
{
	[BepInPlugin(GUID, "Jewelcrafting", "1.0.0")]
	public class Jewelcrafting : BaseUnityPlugin
	{
		public const string GUID = "org.bepinex.plugins.jewelcrafting";

		public enum Toggle { Off = 0, On = 1 }

		public static ConfigEntry<Toggle> wisplightGem;
		public static readonly Dictionary<string, ConfigEntry<float>> gemUpgradeChances = new Dictionary<string, ConfigEntry<float>>();
		public static ConfigEntry<float> upgradeChanceIncrease;
		public static ConfigEntry<Toggle> additiveSkillBonus;
		internal static GameObject gemcuttersTable;

		private void Awake()
		{
			wisplightGem = Config.Bind("General", "WisplightGem", Toggle.On, "If on, the Wisplight can be socketed as a gem.");
			foreach (string color in new[] { "Purple", "Blue", "Red" })
			{
				string token = color.ToLowerInvariant() + "_socket";
				gemUpgradeChances["$jc_" + token] = Config.Bind("UpgradeChances", "Simple" + color, 80f, "Percent chance to upgrade a simple " + color + " gem.");
				gemUpgradeChances["$jc_adv_" + token] = Config.Bind("UpgradeChances", "Advanced" + color, 60f, "Percent chance to upgrade an advanced " + color + " gem.");
				gemUpgradeChances["$jc_perfect_" + token] = Config.Bind("UpgradeChances", "Perfect" + color, 40f, "Percent chance to upgrade a perfect " + color + " gem.");
			}
			upgradeChanceIncrease = Config.Bind("Skill", "UpgradeChanceIncrease", 20f, "Percent added to upgrade chances at skill level 100.");
			additiveSkillBonus = Config.Bind("Skill", "AdditiveSkillBonus", Toggle.On, "If on, the skill bonus is added to the chance; if off, it multiplies it.");
			Localization.instance.AddWord("jc_gem_cutting_warning", "Warning: $1% chance of success");
			CraftingStation table = GameContent.Prefab("op_gemcutters_table").AddComponent<CraftingStation>();
			table.m_name = "$jc_gemcutters_table";
			gemcuttersTable = table.gameObject;
		}
	}

	/// <summary>The gems set in an item, kept in its custom data as one prefab name a socket.</summary>
	public class Socketable
	{
		internal const string Key = Jewelcrafting.GUID + "#sockets";
		internal const int Sockets = 5;
		public ItemDrop.ItemData Item;

		internal static string[] Names(ItemDrop.ItemData item) =>
			item.m_customData.TryGetValue(Key, out string raw) ? raw.Split(',') : new string[Sockets].Select(_ => "").ToArray();

		public void SaveSocketsInventory(Inventory inv)
		{
			string[] names = new string[Sockets].Select(_ => "").ToArray();
			foreach (ItemDrop.ItemData gem in inv.GetAllItems()) names[gem.m_gridPos.x] = gem.m_dropPrefab.name;
			Item.m_customData[Key] = string.Join(",", names);
		}

		public Inventory ReadInventory()
		{
			Inventory inv = new Inventory(Sockets, 1);
			string[] names = Names(Item);
			for (int slot = 0; slot < names.Length; slot++)
			{
				if (names[slot] != "") inv.AddItem(names[slot], 1, 1, 0, 0L, "", new Vector2i(slot, 0), false, false, true);
			}
			return inv;
		}
	}

	public static class API
	{
		public class GemInfo
		{
			public string gemPrefab;
		}

		public static GameObject GetGemcuttersTable() => Jewelcrafting.gemcuttersTable;

		public static List<GemInfo> GetGems(ItemDrop.ItemData item) =>
			Socketable.Names(item).Select(n => n == "" ? null : new GemInfo { gemPrefab = n }).ToList();
	}

	public static class GemEffects
	{
		public enum Effect { WisplightPower, GemchangeBonus }
	}

	public static class Utils
	{
		private static readonly Dictionary<(Player, GemEffects.Effect), float> effects = new Dictionary<(Player, GemEffects.Effect), float>();

		public static float GetEffect(Player player, GemEffects.Effect effect) => effects.TryGetValue((player, effect), out float power) ? power : 0f;

		/// <summary>Sets the power of a gem effect on the player, as its equipped gems would.</summary>
		public static void SetEffect(Player player, GemEffects.Effect effect, float power) => effects[(player, effect)] = power;
	}

	public static class GemStones
	{
		private static class ChangeDisplay
		{
			private static bool displayGemChance;
		}
	}
}

namespace SkillManager
{
	/// <summary>The Jewelcrafting skill level of each character, 0 to 100.</summary>
	public static class SkillExtensions
	{
		private static readonly Dictionary<(Character, string), float> levels = new Dictionary<(Character, string), float>();

		public static float GetSkillFactor(this Character character, string name) =>
			levels.TryGetValue((character, name), out float level) ? level / 100f : 0f;

		public static void RaiseSkill(this Character character, string name, float value = 1f) =>
			levels[(character, name)] = Math.Min(100f, GetSkillFactor(character, name) * 100f + value);
	}
}
