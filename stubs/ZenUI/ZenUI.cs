// Stand-in for the ZenUI mod, not the mod itself: a crafting panel of its own that shows a recipe
// item clone for each recipe the game adds to its crafting list.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace ZenUI
{
	[BepInPlugin("ZenDragon.ZenUI", "ZenUI", "1.0.0")]
	public class ZenUIPlugin : BaseUnityPlugin
	{
		private void Awake()
		{
			Harmony harmony = new Harmony(Info.Metadata.GUID);
			harmony.Patch(AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList"), prefix: new HarmonyMethod(typeof(Section.CraftingPanel), "Clear"));
			harmony.Patch(AccessTools.Method(typeof(InventoryGui), "AddRecipeToList"), postfix: new HarmonyMethod(typeof(Section.CraftingPanel), "InventoryGui_AddRecipeToList"));
		}
	}
}

namespace ZenUI.Section
{
	public static class CraftingPanel
	{
		/// <summary>The panel's rows: each recipe with the item clone shown for it.</summary>
		public static readonly List<(Recipe, ItemDrop.ItemData)> Rows = new List<(Recipe, ItemDrop.ItemData)>();

		private static void Clear() => Rows.Clear();

		private static void InventoryGui_AddRecipeToList(Recipe recipe, ItemDrop.ItemData item) => Rows.Add((recipe, GetRecipeItemClone(recipe)));

		private static ItemDrop.ItemData GetRecipeItemClone(Recipe recipe)
		{
			ItemDrop.ItemData clone = recipe.m_item.m_itemData.Clone();
			clone.m_stack = recipe.m_amount;
			return clone;
		}
	}
}
