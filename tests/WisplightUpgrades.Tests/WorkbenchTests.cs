/*
 * Tests for the Wisplight upgrade plugin, driven through the Host helper, which resets the game,
 * hands out items, stands the player at a workbench, crafts and reads back the results. Each test
 * starts from Host.Reset(false) and then checks one part of the plugin: the config file it binds,
 * its own upgrade recipe and what that recipe charges, the recipe rebuild after a setting changes,
 * the mist-clearing radius, how that radius travels through the ball's ZDO, and the cloned ball
 * prefab that the demister effects use.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

public class WorkbenchTests
{
	[Fact]
	public void LoadBindsTheSettingsFileAndPatchesTheGame()
	{
		Host.Reset(false);
		string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Host.Guid + ".cfg"));
		foreach (string line in new[] { "[General]", "Lock Configuration = true", "[Upgrades]", "MaxLevel = 3", "UpgradeCost = Wisp:5,Silver:5,BlackCore:1", "[Mist]", "RangeIncreasePerLevel = 25" })
		{
			Assert.Contains(line, cfg);
		}
		// MaxLevel counts upgrades above quality 1, so MaxLevel 3 gives a max quality of 4.
		Assert.Equal(4, ObjectDB.instance.GetItemPrefab("Demister").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality);
	}

	[Fact]
	public void UpgradeAtTheWorkbenchRaisesQualityAndChargesTheLevelsCost()
	{
		Player player = Host.Reset(false);
		ItemDrop.ItemData wisplight = Host.Give(player, "Demister", 1, 2);
		Host.Give(player, "Wisp", 30);
		Host.Give(player, "Silver", 30);
		Host.Give(player, "BlackCore", 5);
		Host.Stand(player, "piece_workbench", 1);

		// Only the Tab(true) list carries the plugin's upgrade recipe, and it holds exactly one
		// entry.
		Assert.DoesNotContain(Host.Tab(false), p => p.Recipe.name.StartsWith("Recipe_WisplightUpgrade"));
		InventoryGui.RecipeDataPair upgrade = Assert.Single(Host.Tab(true));
		Assert.Equal("Recipe_WisplightUpgrade", upgrade.Recipe.name);
		Assert.True(upgrade.CanCraft);
		Host.Craft(upgrade);

		Assert.Equal(3, wisplight.m_quality);
		// Going from quality 2 to 3 costs twice the per-level amounts: Wisp 5×2 takes 30 down to
		// 20, and BlackCore 1×2 takes 5 down to 3.
		Assert.Equal((20, 20, 3), (Host.Count(player, "Wisp"), Host.Count(player, "Silver"), Host.Count(player, "BlackCore")));
	}

	[Fact]
	public void UpgradeIsRefusedWithoutMaterialsTableLevelOrOwnRecipe()
	{
		Player player = Host.Reset(false);
		ItemDrop.ItemData wisplight = Host.Give(player, "Demister", 1);
		Host.Give(player, "Wisp", 4);
		Host.Stand(player, "piece_workbench", 1);
		Host.Craft(Host.Tab(true).Single());
		Assert.Equal(1, wisplight.m_quality);
		// Four Wisp is short of the 5 needed for quality 2, so the craft is refused and quality
		// stays at 1.
		Assert.Equal("Missing requirements", MessageHud.Shown.Last());

		Host.Give(player, "Wisp", 50);
		Host.Give(player, "Silver", 50);
		Host.Give(player, "BlackCore", 5);
		Host.Set(Host.Guid, "Upgrades", "RequiredTableLevel", "2");
		// With RequiredTableLevel at 2, a level-1 workbench blocks the craft even when every
		// material is there.
		Assert.False(Host.Tab(true).Single().CanCraft);
		Host.Stand(player, "piece_workbench", 2);
		Assert.True(Host.Tab(true).Single().CanCraft);

		Recipe game = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_Demister");
		// The game's own Recipe_Demister used on the wisplight neither raises its quality nor
		// takes any Silver.
		Host.Craft(new InventoryGui.RecipeDataPair { Recipe = game, ItemData = wisplight });
		Assert.Equal(1, wisplight.m_quality);
		Assert.Equal(50, Host.Count(player, "Silver"));
	}

	[Fact]
	public void ChangedSettingsRebuildTheRecipesAtOnce()
	{
		Player player = Host.Reset(false);
		Host.Give(player, "Demister", 1, 2);
		Host.Stand(player, "piece_workbench", 1);

		// Unknown items, amounts that do not parse, zero amounts and entries without a colon are
		// dropped, and spaces are trimmed.
		Host.Set(Host.Guid, "Upgrades", "UpgradeCost", "Wisp:2, Bogus:3, Silver:x, BlackCore:0, Silver, Carapace:1");
		Piece.Requirement[] costs = Host.Tab(true).Single().Recipe.m_resources;
		// At quality 3 each amount doubles: Wisp 2 becomes 4 and Carapace 1 becomes 2.
		Assert.Equal(new[] { ("Wisp", 4), ("Carapace", 2) }, costs.Select(r => (r.m_resItem.name, r.GetAmount(3))));

		Host.Set(Host.Guid, "Upgrades", "MaxLevel", "1");
		// A quality-2 wisplight is already at the cap when MaxLevel is 1, so no upgrade is
		// offered; MaxLevel 2 offers it again.
		Assert.Empty(Host.Tab(true));
		Host.Set(Host.Guid, "Upgrades", "MaxLevel", "2");
		Assert.Single(Host.Tab(true));
	}

	[Fact]
	public void EquippedWisplightClearsFartherAndTheTooltipSaysHowFar()
	{
		Player player = Host.Reset(false);
		ItemDrop.ItemData wisplight = Host.Give(player, "Demister", 1, 3);
		player.EquipItem(wisplight);
		// The numbers fit a 6 m base times 1 + percent × (quality − 1): at 25% and quality 3 that
		// is 6 × 1.5 = 9.
		Assert.Equal(9f, Host.Radius(player));
		Assert.EndsWith("\nMist clearing: <color=orange>9 m</color>", ItemDrop.ItemData.GetTooltip(wisplight, 0, false, 1f, -1, false));
		// The tooltip follows the quality it is given: quality 2 gives 6 × 1.25 = 7.5 m.
		Assert.EndsWith("7.5 m</color>", ItemDrop.ItemData.GetTooltip(wisplight, 2, true, 1f, -1, false));

		Host.Set(Host.Guid, "Mist", "RangeIncreasePerLevel", "50");
		Assert.Equal(12f, Host.Radius(player));
	}

	[Fact]
	public void RangeIsSyncedThroughTheZdoKeptAgainstOthersAndWakesTheField()
	{
		Player player = Host.Reset(false);
		player.EquipItem(Host.Give(player, "Demister", 1, 2));
		Assert.Equal(7.5f, Host.Radius(player));
		Demister ball = Host.Ball(player);
		// The range is stored on the ball's ZDO under the stable hash of this name.
		int key = "WisplightUpgrades_Range".GetStableHashCode();
		Assert.Equal(7.5f, ball.GetComponent<ZNetView>().GetZDO().GetFloat(key));

		string log = Host.Log(() =>
		{
			for (int i = 0; i < 2; i++)
			{
				ball.m_forceField.endRange = 3f;
				// Each outside change to endRange is reverted to the plugin's value of 7.5.
				Assert.Equal(7.5f, Host.Radius(player, 1));
			}
		});
		// The warning is logged once, though the range was changed twice.
		Assert.Single(log.Split('\n'), l => l.Contains("Another mod changed the Wisplight clearing range to 3.0"));

		Frames.Run(210);
		// After 210 frames the force field is switched off.
		Assert.False(ball.m_forceField.enabled);
		Host.Set(Host.Guid, "Mist", "RangeIncreasePerLevel", "100");
		Assert.Equal(12f, Host.Radius(player));
		// A settings change switches the field back on, here with 6 × 2 = 12 m.
		Assert.True(ball.m_forceField.enabled);

		GameObject other = Object.Instantiate(ZNetScene.instance.GetPrefab("demister_ball_wisplight"));
		other.GetComponent<ZNetView>().GetZDO().Set(key, 11f);
		Frames.Run(1);
		// A ball spawned separately takes its radius from its own ZDO value and not from the local
		// player's gear.
		Assert.Equal(11f, other.GetComponent<ParticleSystemForceField>().endRange);
		Object.Destroy(other);
	}

	[Fact]
	public void BallCloneIsRegisteredAndEveryDemisterEffectPointsAtIt()
	{
		Host.Reset(false);
		GameObject clone = ZNetScene.instance.GetPrefab("demister_ball_wisplight");
		Assert.NotNull(clone);
		Assert.Contains(clone, ZNetScene.instance.m_prefabs);
		// Every SE_Demister effect points at the same cloned ball prefab that is registered in
		// ZNetScene.
		Assert.All(ObjectDB.instance.m_StatusEffects.OfType<SE_Demister>(), e => Assert.Same(clone, e.m_ballPrefab));
	}
}
