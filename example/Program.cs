// The host's part and no more: installs the named plug-in assemblies as BepInEx would, wakes the
// game, then plays the local player's actions read one a line from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

// Each command-line argument names an assembly whose plug-ins are created here, so
// Chainloader.PluginInfos is filled before the first command checks it.
Chainloader.Load(args);
Player player = GameContent.Start();
InventoryGui gui = InventoryGui.instance;
FieldInfo ballField = typeof(SE_Demister).GetField("m_ballInstance", BindingFlags.Instance | BindingFlags.NonPublic);

// Returns the first inventory item whose drop prefab has that name; when none matches it throws
// ArgumentException, which the read loop reports.
ItemDrop.ItemData Find(string prefab) =>
	player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == prefab) ?? throw new ArgumentException("no " + prefab + " in the inventory");

// Sums stack sizes per key: stackable items share one key per prefab, while items with a max stack
// of 1 also key on quality. So stacks of 20 and 30 Wood give Wood 50, and quality 2 and quality 3
// copies of one weapon stay apart.
Dictionary<string, int> Snapshot() => player.GetInventory().GetAllItems()
	.GroupBy(i => i.m_dropPrefab.name + (i.m_shared.m_maxStackSize > 1 ? "" : " q" + i.m_quality)).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));

void Tab()
{
	int n = 0;
	// Numbers start at 1 to match select, which subtracts 1 before calling SetRecipe.
	foreach (InventoryGui.RecipeDataPair pair in gui.m_availableRecipes)
	{
		Console.WriteLine($"{++n}. {pair.Recipe.name} -> {pair.Recipe.m_item.name}" + (pair.ItemData != null ? " q" + pair.ItemData.m_quality : "") + (pair.CanCraft ? "" : " (missing requirements)"));
	}
	if (n == 0) Console.WriteLine("(no recipes)");
	if (Chainloader.PluginInfos.ContainsKey("ZenDragon.ZenUI")) ZenUIPanel();
}

void ZenUIPanel()
{
	Console.WriteLine("ZenUI crafting panel:");
	foreach ((Recipe recipe, ItemDrop.ItemData item) in ZenUI.Section.CraftingPanel.Rows) Console.WriteLine($"  {recipe.name} -> {Localization.instance.Localize(item.m_shared.m_name)} q{item.m_quality}");
}

void Socket(string[] w)
{
	ItemDrop.ItemData host = Find(w[1]);
	// The host is excluded, so a gem of the host's own prefab is never the host itself; no match
	// throws InvalidOperationException, which the loop reports.
	ItemDrop.ItemData gem = player.GetInventory().GetAllItems().First(i => i != host && i.m_dropPrefab.name == w[2]);
	Jewelcrafting.Socketable sockets = new Jewelcrafting.Socketable { Item = host };
	Inventory inv = sockets.ReadInventory();
	// The gem leaves the player's equipment and inventory first; the socket inventory reaches the
	// host only through SaveSocketsInventory.
	player.UnequipItem(gem);
	player.GetInventory().RemoveItem(gem);
	inv.AddItem(gem, new Vector2i(-1, -1));
	sockets.SaveSocketsInventory(inv);
	Console.WriteLine($"{w[2]} q{gem.m_quality} set into {w[1]}");
}

void Sockets(string host)
{
	foreach (ItemDrop.ItemData gem in new Jewelcrafting.Socketable { Item = Find(host) }.ReadInventory().GetAllItems())
	{
		Console.WriteLine($"socket {gem.m_gridPos.x}: {gem.m_dropPrefab.name} q{gem.m_quality}");
	}
}

void Effect(string name, float value) =>
	Jewelcrafting.Utils.SetEffect(player, (Jewelcrafting.GemEffects.Effect)Enum.Parse(typeof(Jewelcrafting.GemEffects.Effect), name), value);

void Run(string[] w)
{
	switch (w[0])
	{
		case "give":
			if (player.GetInventory().AddItem(w[1], int.Parse(w[2]), 1, 0, 0L, "", new Vector2i(-1, -1), false, true, false) == null) throw new ArgumentException("no item " + w[1]);
			break;
		case "inventory":
			foreach (ItemDrop.ItemData i in player.GetInventory().GetAllItems())
			{
				Console.WriteLine($"{i.m_dropPrefab.name} x{i.m_stack} quality {i.m_quality}/{i.m_shared.m_maxQuality}" + (i.m_equipped ? " (equipped)" : ""));
			}
			break;
		case "equip":
			if (!player.EquipItem(Find(w[1]))) throw new ArgumentException(w[1] + " cannot be equipped");
			break;
		case "unequip":
			player.UnequipItem(Find(w[1]));
			break;
		case "station":
			GameObject prefab = ZNetScene.instance.GetPrefab(w[1]) ?? throw new ArgumentException("no station " + w[1]);
			player.m_currentStation = Object.Instantiate(prefab).GetComponent<CraftingStation>() ?? throw new ArgumentException(w[1] + " is no station");
			player.m_currentStation.m_level = int.Parse(w[2]);
			break;
		case "tab":
			// upgrade gives true and craft gives false; any other word throws before SetTab runs.
			gui.SetTab(w[1] == "upgrade" ? true : w[1] == "craft" ? false : throw new ArgumentException("tab craft or tab upgrade"));
			Tab();
			break;
		case "select":
			gui.SetRecipe(int.Parse(w[1]) - 1);
			InventoryGui.RecipeDataPair selected = gui.m_selectedRecipe;
			// An upgrade produces one quality above the item being upgraded, so a quality 2 item
			// is priced at 3; a new item is quality 1.
			int quality = selected.ItemData != null ? selected.ItemData.m_quality + 1 : 1;
			Console.WriteLine($"{selected.Recipe.name}" + (gui.m_itemCraftType.gameObject.activeSelf && gui.m_itemCraftType.text != "" ? ": " + gui.m_itemCraftType.text : ""));
			Console.WriteLine("costs: " + string.Join(", ", selected.Recipe.m_resources.Select(r => r.m_resItem.name + " " + r.GetAmount(quality))));
			Console.WriteLine(player.HaveRequirements(selected.Recipe, false, quality) ? "can craft" : "cannot craft");
			break;
		case "craft":
			if (gui.m_selectedRecipe.Recipe == null) throw new ArgumentException("select a recipe first");
			// Compares the snapshots over the union of their keys, so an item used up or newly
			// made still shows; the +0;-0 format prints the sign, as in Wood -10.
			Dictionary<string, int> before = Snapshot();
			gui.OnCraftPressed();
			Dictionary<string, int> after = Snapshot();
			foreach (string key in before.Keys.Union(after.Keys))
			{
				int change = after.GetValueOrDefault(key) - before.GetValueOrDefault(key);
				if (change != 0) Console.WriteLine($"{key} {change:+0;-0}");
			}
			break;
		case "frames":
			Frames.Run(int.Parse(w[1]));
			// Takes the first SE_Demister effect whose private ball is still alive; Where(b => b)
			// uses Unity's bool conversion to drop null and destroyed balls.
			Demister ball = player.GetSEMan().GetStatusEffects().OfType<SE_Demister>()
				.Select(e => ballField.GetValue(e) as GameObject).Where(b => b).Select(b => b.GetComponentInChildren<Demister>()).FirstOrDefault();
			Console.WriteLine(ball ? $"Clearing radius: {ball.m_forceField.endRange.ToString("0.##", CultureInfo.InvariantCulture)} m" + (ball.m_forceField.enabled ? "" : " (field off)") : "No Wisplight ball");
			break;
		case "tooltip":
			Console.WriteLine(ItemDrop.ItemData.GetTooltip(Find(w[1]), 0, false, 1f, -1, false));
			break;
		case "set":
			// w[1] is a plug-in GUID and w[2], w[3] are a section and key; an unknown GUID throws
			// KeyNotFoundException, and the value is all remaining words joined by single spaces.
			BepInEx.Configuration.ConfigEntryBase entry = Chainloader.PluginInfos[w[1]].Instance.Config[w[2], w[3]] ?? throw new ArgumentException("no setting " + w[2] + " " + w[3]);
			entry.SetSerializedValue(string.Join(" ", w.Skip(4)));
			Console.WriteLine($"{w[2]}.{w[3]} = {entry.GetSerializedValue()}");
			break;
		// Cases are tried in order, so while Jewelcrafting is not loaded these three commands stop
		// here before reaching its types.
		case "socket" or "sockets" or "effect" when !Chainloader.PluginInfos.ContainsKey(Jewelcrafting.Jewelcrafting.GUID):
			throw new ArgumentException("Jewelcrafting is not installed");
		case "socket":
			Socket(w);
			break;
		case "sockets":
			Sockets(w[1]);
			break;
		case "effect":
			Effect(w[1], float.Parse(w[2], CultureInfo.InvariantCulture));
			break;
		default:
			throw new ArgumentException("unknown command " + w[0]);
	}
}

// Runs until ReadLine returns null at the end of standard input.
for (string line; (line = Console.ReadLine()) != null;)
{
	string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	if (words.Length == 0) continue;
	// Only these exception types, which malformed commands raise, become a message; any other ends
	// the program.
	try
	{
		Run(words);
	}
	catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException || e is InvalidOperationException || e is OverflowException)
	{
		Console.WriteLine("Cannot do \"" + line.Trim() + "\": " + e.Message);
	}
}
