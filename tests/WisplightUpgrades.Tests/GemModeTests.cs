/*
 * Drives Wisplight upgrades through Host with Jewelcrafting installed. With its Wisplight gem on,
 * each level's upgrade is a craft-tab recipe at the gemcutter's table. The try's chance comes from
 * Jewelcrafting's upgrade settings. A success raises the Jewelcrafting skill, and a failure
 * destroys the Wisplight and refunds a configured share of what was put in. Other tests check the
 * chance text shown for the selected recipe, how the skill and gem bonuses change it, and how a
 * socketed Wisplight keeps its level and adds to the ball's range.
 */
using System.Linq;
using Jewelcrafting;
using SkillManager;
using UnityEngine;

public class GemModeTests
{
	private const string Jc = Jewelcrafting.Jewelcrafting.GUID;

	/// <summary>
	/// A gem-mode player at a level-1 gemcutter's table, carrying enough Wisp, Silver and BlackCore
	/// for the upgrades these tests try.
	/// </summary>
	private static Player Stocked()
	{
		Player player = Host.Reset(true);
		Host.Give(player, "Wisp", 30);
		Host.Give(player, "Silver", 30);
		Host.Give(player, "BlackCore", 5);
		Host.Stand(player, "op_gemcutters_table", 1);
		return player;
	}

	/// <summary>What the selected first recipe shows as its craft type.</summary>
	private static string Shown()
	{
		Host.Gui.SetRecipe(0);
		return Host.Gui.m_itemCraftType.text;
	}

	[Fact]
	public void EachLevelIsACraftRecipeAtTheGemcuttersTableAndTheToggleSwitchesModes()
	{
		Player player = Stocked();
		Host.Give(player, "Demister", 1, 1);
		Host.Give(player, "Demister", 1, 2);
		Assert.Equal(new[] { ("Recipe_WisplightUpgrade_1", 1), ("Recipe_WisplightUpgrade_2", 2) },
			Host.Tab(false).Select(p => (p.Recipe.name, p.ItemData.m_quality)));
		// In gem mode the upgrade tab stays empty, both at the gemcutter's table and at the
		// workbench.
		Assert.Empty(Host.Tab(true));
		Host.Stand(player, "piece_workbench", 1);
		Assert.Empty(Host.Tab(true));

		Host.Set(Jc, "General", "WisplightGem", "Off");
		// With the gem off, the workbench's upgrade tab lists the plain recipe once for each
		// Wisplight carried, two here.
		Assert.Equal(2, Host.Tab(true).Count(p => p.Recipe.name == "Recipe_WisplightUpgrade"));
	}

	[Fact]
	public void SureTryUpgradesAndRaisesTheSkill()
	{
		Player player = Stocked();
		ItemDrop.ItemData wisplight = Host.Give(player, "Demister", 1);
		Host.Set(Jc, "UpgradeChances", "SimplePurple", "100");
		Host.Craft(Host.Tab(false).Single());
		Assert.Equal(2, wisplight.m_quality);
		// 30 Wisp less the 5 that level 2 costs leaves 25.
		Assert.Equal(25, Host.Count(player, "Wisp"));
		Assert.Equal(0.01f, player.GetSkillFactor("Jewelcrafting"));

		Host.Set(Jc, "UpgradeChances", "AdvancedPurple", "0");
		// With Green as the reference gem, the purple chance of 0 no longer applies, so the try
		// from quality 2 still succeeds.
		Host.Set(Host.Guid, "Upgrades", "ReferenceGemColor", "Green");
		Host.Craft(Host.Tab(false).Single());
		Assert.Equal(3, wisplight.m_quality);
	}

	[Fact]
	public void FailedTryChargesDestroysAndRefundsAShareOfAllThatWasPutIn()
	{
		Player player = Stocked();
		ItemDrop.ItemData wisplight = Host.Give(player, "Demister", 1, 2);
		player.EquipItem(wisplight);
		Host.Set(Jc, "UpgradeChances", "AdvancedPurple", "0");
		Host.Set(Host.Guid, "Upgrades", "FailRefundMinPercent", "50");
		Host.Set(Host.Guid, "Upgrades", "FailRefundMaxPercent", "50");
		Host.Craft(Host.Tab(false).Single());

		// The failed try removes and unequips the Wisplight, and its ball effect stops. In the
		// counts below, half of the 35 Wisp, 25 Silver and 3 BlackCore put in is 17.5, 12.5 and
		// 1.5, and these are asserted as 18, 12 and 2, with halves rounding to even.
		Assert.False(player.GetInventory().ContainsItem(wisplight));
		Assert.False(wisplight.m_equipped);
		Assert.Empty(player.GetSEMan().GetStatusEffects());
		// Put in: the craft (Wisp 20, Silver 10) and levels 2 and 3 (5 and 10 of each, 1 and 2 BlackCore).
		Assert.Equal((30 - 10 + 18, 30 - 10 + 12, 5 - 2 + 2), (Host.Count(player, "Wisp"), Host.Count(player, "Silver"), Host.Count(player, "BlackCore")));
		Assert.Equal("Wisplight upgrade failed and the Wisplight was destroyed. Some materials were recovered.", MessageHud.Shown.Last());

		Host.Set(Host.Guid, "Upgrades", "FailRefundMinPercent", "0");
		Host.Set(Host.Guid, "Upgrades", "FailRefundMaxPercent", "0");
		Host.Give(player, "Demister", 1, 2);
		Host.Craft(Host.Tab(false).Single());
		Assert.Equal("Wisplight upgrade failed and the Wisplight was destroyed.", MessageHud.Shown.Last());
		// AdvancedPurple is still 0, so this try fails too: 38 Wisp less the level-3 cost of 10
		// leaves 28, with nothing refunded.
		Assert.Equal(28, Host.Count(player, "Wisp"));
	}

	[Fact]
	public void SelectedUpgradeShowsItsChanceOnlyInGemMode()
	{
		Player player = Stocked();
		Host.Give(player, "Demister", 1);
		Host.Tab(false);
		// With the default settings, the try from quality 1 shows an 80% chance as a warning.
		Assert.Equal("Warning: 80% chance of success", Shown());
		Host.Set(Jc, "UpgradeChances", "SimplePurple", "100");
		// A 100% chance shows no warning at all.
		Assert.Equal("", Shown());
		// The description made room once, whichever test showed a chance first: 100 high in the game content.
		Assert.Equal(70f, Host.Gui.m_recipeDecription.GetComponent<RectTransform>().sizeDelta.y);

		Host.Set(Jc, "General", "WisplightGem", "Off");
		Host.Stand(player, "piece_workbench", 1);
		Host.Tab(true);
		// With the gem off, the plain upgrade shows the game's own craft-type text.
		Assert.Equal("Upgrade to quality 2", Shown());
	}

	[Fact]
	public void ChanceAddsOrMultipliesTheSkillBonusAndAddsTheGemBonus()
	{
		Player player = Stocked();
		Host.Give(player, "Demister", 1, 2);
		Host.Set(Jc, "UpgradeChances", "AdvancedPurple", "50");
		player.RaiseSkill("Jewelcrafting", 50f);
		Host.Tab(false);
		// Added, the raised skill's bonus turns the 50% chance into 60%, a bonus of 10 points.
		Assert.Equal("Warning: 60% chance of success", Shown());
		Host.Set(Jc, "Skill", "AdditiveSkillBonus", "Off");
		// Multiplied instead, the same bonus gives 50 × 1.1 = 55%.
		Assert.Equal("Warning: 55% chance of success", Shown());
		Utils.SetEffect(player, GemEffects.Effect.GemchangeBonus, 5f);
		// The gem bonus of 5 is added on top: 55 + 5 = 60%.
		Assert.Equal("Warning: 60% chance of success", Shown());
	}

	[Fact]
	public void SocketedWisplightKeepsItsLevelAndCountsForTheRange()
	{
		Player player = Host.Reset(true);
		ItemDrop.ItemData helmet = Host.Give(player, "HelmetPadded", 1);
		ItemDrop.ItemData gem = Host.Give(player, "Demister", 1, 3);
		// The gem is taken out of the backpack so that it sits only in the helmet's socket
		// inventory.
		player.GetInventory().RemoveItem(gem);
		Socketable sockets = new Socketable { Item = helmet };
		Inventory inv = sockets.ReadInventory();
		inv.AddItem(gem, new Vector2i(1, 0));
		sockets.SaveSocketsInventory(inv);
		Assert.Equal(3, sockets.ReadInventory().GetAllItems().Single().m_quality);

		player.EquipItem(helmet);
		player.EquipItem(Host.Give(player, "Demister", 1));
		// The ball's field starts with an end range of 6 in the game content, so the socketed
		// level-3 gem brings it to 9. The WisplightPower effect of 10 then raises it to 15.
		Assert.Equal(9f, Host.Radius(player));
		Utils.SetEffect(player, GemEffects.Effect.WisplightPower, 10f);
		Assert.Equal(15f, Host.Radius(player));
	}
}
