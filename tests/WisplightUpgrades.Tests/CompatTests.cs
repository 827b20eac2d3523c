/*
 * Checks the plugin's ConfigSync registration (its version, its lock entry and which settings the
 * server controls) and that ZenUI's own crafting panel, fed from the game's recipe list, gets one
 * row for a carried Wisplight.
 */
using System.Linq;
using ConditionalConfigSync;

public class CompatTests
{
	[Fact]
	public void SettingsAreServerControlledWithTheLockEntry()
	{
		Host.Reset(false);
		ConfigSync sync = ConfigSync.Registered.Single(s => s.Name == Host.Guid);
		Assert.Equal(("1.0.6", "1.0.6", true), (sync.CurrentVersion, sync.MinimumRequiredVersion, sync.ModRequired));
		Assert.Equal("Lock Configuration", sync.LockingEntry.Key);
		Assert.Equal(new[] { "MaxLevel", "UpgradeCost", "ReferenceGemColor", "FailRefundMinPercent", "FailRefundMaxPercent", "RequiredTableLevel", "RangeIncreasePerLevel" },
			sync.Entries.Where(e => e.Value == ConfigSyncMode.ServerControlled).Select(e => e.Key.Key));
	}

	[Fact]
	public void ZenUIPanelShowsAnUpgradeOnlyWithItsWisplightAtTheRecipesLevel()
	{
		Player player = Host.Reset(true);
		Host.Give(player, "Demister", 1, 2);
		Host.Stand(player, "op_gemcutters_table", 1);
		Host.Tab(false);
		(Recipe recipe, ItemDrop.ItemData item) = Assert.Single(ZenUI.Section.CraftingPanel.Rows);
		// ZenUI's row holds its clone of the recipe's item, so quality 2 is that item's, matching
		// the level-2 Wisplight.
		Assert.Equal(("Recipe_WisplightUpgrade_2", 2), (recipe.name, item.m_quality));
	}
}
