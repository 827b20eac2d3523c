/*
 * Tests for the 101 variant of the plugin, loaded next to Jotunn, each starting from Host.Reset().
 * They check the config file it writes, the cost schedule it puts on the game's Recipe_Demister,
 * how it skips a material that is missing from an ObjectDB, upgrading to quality 4 with and
 * without a station-level rule, and how the equipped level scales the ball's radius. All setting
 * changes go through Host.Set under this plugin's GUID.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

internal static partial class Host
{
	/// <summary>
	/// Two mod names make up this test project's installed set.
	/// </summary>
	private static readonly string[] Installed = { "WisplightUpgrades101", "Jotunn" };
}

public class Plugin101Tests
{
	/// <summary>
	/// The GUID names both the .cfg file and the section owner for Host.Set.
	/// </summary>
	private const string Guid = "com.wisplightupgrades";

	private static Piece.Requirement[] Costs() => ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_Demister").m_resources;

	/// <summary>
	/// Single throws if the material is not on the recipe.
	/// </summary>
	private static int Cost(string material, int quality) => Costs().Single(r => r.m_resItem.name == material).GetAmount(quality);

	[Fact]
	public void LoadsWithJotunnBindingItsSettings()
	{
		Host.Reset();
		string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Guid + ".cfg"));
		foreach (string line in new[] { "[Range]", "Level2Range = 200", "Level4Range = 400", "[Upgrades]", "UpgradeCostPercent = 100", "RequireStationUpgrades = false" })
		{
			Assert.Contains(line, cfg);
		}
		Assert.Equal(4, ObjectDB.instance.GetItemPrefab("Demister").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality);
	}

	[Fact]
	public void CostScheduleKeepsTheCraftAndScalesOnlyUpgrades()
	{
		Host.Reset();
		Assert.Equal(new[] { "Wisp", "Silver", "ScaleHide", "Carapace", "YggdrasilWood" }, Costs().Select(r => r.m_resItem.name));
		// The base craft at quality 1 keeps the game's amounts of 20 Wisp and 10 Silver.
		Assert.Equal((20, 10), (Cost("Wisp", 1), Cost("Silver", 1)));
		Assert.Equal((5, 2, 0), (Cost("Wisp", 2), Cost("ScaleHide", 2), Cost("Carapace", 2)));
		Assert.Equal((15, 8, 4, 4), (Cost("Wisp", 4), Cost("ScaleHide", 4), Cost("Carapace", 4), Cost("YggdrasilWood", 9)));
		Host.Set(Guid, "Upgrades", "UpgradeCostPercent", "200");
		// At 200% only upgrade costs change: Wisp at quality 2 goes from 5 to 10 and ScaleHide
		// from 2 to 4, while Carapace stays at 0.
		Assert.Equal((20, 10, 4, 0), (Cost("Wisp", 1), Cost("Wisp", 2), Cost("ScaleHide", 2), Cost("Carapace", 2)));
		Host.Set(Guid, "Upgrades", "UpgradeCostPercent", "10");
		// At 10%, 0.5 Wisp and 0.2 ScaleHide both come out as 1.
		Assert.Equal((1, 1), (Cost("ScaleHide", 2), Cost("Wisp", 2)));
	}

	[Fact]
	public void MissingMaterialIsSkippedWithAWarning()
	{
		Host.Reset();
		ObjectDB game = ObjectDB.instance;
		Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
		recipe.m_item = game.GetItemPrefab("Demister").GetComponent<ItemDrop>();
		GameObject holder = new GameObject("ObjectDB");
		// The holder is inactive so the ObjectDB's Awake waits until its items and recipe are set.
		holder.SetActive(false);
		ObjectDB db = holder.AddComponent<ObjectDB>();
		db.m_items = game.m_items.Where(i => i.name != "Carapace").ToList();
		db.m_recipes.Add(recipe);
		string log = Host.Log(() => holder.SetActive(true));
		// Turning the holder on made the new db the instance, so the game's db is put back.
		ObjectDB.instance = game;
		Assert.Contains("Material not found, skipped: Carapace", log);
		Assert.Equal(new[] { "Wisp", "ScaleHide", "YggdrasilWood" }, recipe.m_resources.Select(r => r.m_resItem.name));
	}

	[Fact]
	public void UpgradesToFourAtTheStationLevelTheSettingAsks()
	{
		Player player = Host.Reset();
		ItemDrop.ItemData wisplight = Host.Give(player, "Demister", 1);
		foreach (string material in new[] { "Wisp", "Silver", "ScaleHide", "Carapace", "YggdrasilWood" }) Host.Give(player, material, 100);
		Host.Stand(player, "piece_workbench", 1);
		// Three crafts at a level-1 workbench take the wisplight from quality 1 to 4, and nothing
		// more is offered once it is there.
		for (int quality = 2; quality <= 4; quality++)
		{
			Host.Craft(Host.Tab(true).Single(p => p.Recipe.name == "Recipe_Demister"));
			Assert.Equal(quality, wisplight.m_quality);
		}
		Assert.Empty(Host.Tab(true));

		wisplight = Host.Give(player, "Demister", 1, 2);
		Host.Set(Guid, "Upgrades", "RequireStationUpgrades", "true");
		// With RequireStationUpgrades on, going from quality 2 to 3 needs a level-3 workbench.
		Assert.False(Host.Tab(true).Single().CanCraft);
		Host.Stand(player, "piece_workbench", 3);
		Host.Craft(Host.Tab(true).Single());
		Assert.Equal(3, wisplight.m_quality);
	}

	[Fact]
	public void EquippedLevelScalesTheBallsRadiusWithoutCompounding()
	{
		Player player = Host.Reset();
		ItemDrop.ItemData wisplight = Host.Give(player, "Demister", 1, 2);
		player.EquipItem(wisplight);
		Assert.Equal(12f, Host.Radius(player));
		// Reading the radius again still gives 12, so the scale is not applied a second time.
		Assert.Equal(12f, Host.Radius(player));
		Host.Set(Guid, "Range", "Level2Range", "150");
		// At 150% the 6 m base gives 9 m at quality 2, and a quality-1 wisplight gives 6 m.
		Assert.Equal(9f, Host.Radius(player));

		player.UnequipItem(wisplight);
		player.EquipItem(Host.Give(player, "Demister", 1));
		Assert.Equal(6f, Host.Radius(player));
	}
}
