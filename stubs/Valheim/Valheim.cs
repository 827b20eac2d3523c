// Stand-in for the game (assembly_valheim), not the game itself: items, recipes, crafting and
// upgrading at a station, equipping, status effects, the Wisplight ball and its mist clearing, and
// the game content the mod needs, made in GameContent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
	public static int GetStableHashCode(this string str)
	{
		// A single running hash over each character, unlike the game's version, which interleaves
		// two running values and combines them, so hashes here differ from the game's for the same
		// string.
		int hash = 5381;
		foreach (char c in str) hash = unchecked(hash * 33 ^ c);
		return hash;
	}
}

public struct Vector2i
{
	public int x;
	public int y;
	public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Localization
{
	public static readonly Localization instance = new Localization();
	private readonly Dictionary<string, string> words = new Dictionary<string, string>();

	public void AddWord(string key, string value) => words[key] = value;

	public string Localize(string text, params string[] args)
	{
		for (int i = 0; i < args.Length; i++) text = text.Replace("$" + (i + 1), args[i]);
		return Regex.Replace(text, @"\$(\w+)", m => words.TryGetValue(m.Groups[1].Value, out string w) ? Localize(w, args) : m.Value);
	}
}

public class MessageHud
{
	public enum MessageType { TopLeft = 1, Center = 2 }

	public static readonly List<string> Shown = new List<string>();

	/// <summary>
	/// Unlike the game's HUD, which shows the message on screen, this stub localizes the text,
	/// keeps it in Shown and writes it to the console.
	/// </summary>
	public static void ShowMessage(MessageType type, string text)
	{
		text = Localization.instance.Localize(text);
		Shown.Add(text);
		Console.WriteLine("[" + type + "] " + text);
	}
}

public class ItemDrop : MonoBehaviour
{
	public ItemData m_itemData = new ItemData();

	public class ItemData
	{
		public enum ItemType { Material, Utility, Helmet }

		public SharedData m_shared = new SharedData();
		public int m_stack = 1;
		public int m_quality = 1;
		public bool m_equipped;
		public Vector2i m_gridPos;
		public GameObject m_dropPrefab;
		public Dictionary<string, string> m_customData = new Dictionary<string, string>();

		public ItemData Clone()
		{
			ItemData copy = (ItemData)MemberwiseClone();
			copy.m_customData = new Dictionary<string, string>(m_customData);
			return copy;
		}

		/// <summary>
		/// Gives only the localized name and a quality line, unlike the game's tooltip, which lists
		/// the item's stats; the crafting, world-level, stack and compact arguments are ignored
		/// here.
		/// </summary>
		public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool compact)
		{
			int quality = qualityLevel > 0 ? qualityLevel : item.m_quality;
			return Localization.instance.Localize(item.m_shared.m_name) + "\nQuality: " + quality + "/" + item.m_shared.m_maxQuality;
		}

		public class SharedData
		{
			public string m_name = "";
			public ItemType m_itemType;
			public int m_maxStackSize = 1;
			public int m_maxQuality = 1;
			public StatusEffect m_equipStatusEffect;
		}
	}
}

public class Piece : MonoBehaviour
{
	public class Requirement
	{
		public ItemDrop m_resItem;
		public int m_amount = 1;
		public int m_amountPerLevel = 1;
		public bool m_recover = true;

		public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
	}
}

public class CraftingStation : MonoBehaviour
{
	public string m_name = "";
	public int m_level = 1;

	public int GetLevel() => m_level;
}

public class Recipe : ScriptableObject
{
	public ItemDrop m_item;
	public int m_amount = 1;
	public bool m_enabled = true;
	public bool m_noCraftOnlyUpgrade;
	public CraftingStation m_craftingStation;
	public int m_minStationLevel = 1;
	public Piece.Requirement[] m_resources = new Piece.Requirement[0];

	/// <summary>One more station level per quality above 1.</summary>
	public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}

public class ObjectDB : MonoBehaviour
{
	public static ObjectDB instance;
	public List<GameObject> m_items = new List<GameObject>();
	public List<Recipe> m_recipes = new List<Recipe>();
	public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

	private void Awake()
	{
		instance = this;
	}

	public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item && item.name == name);
}

public class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance;
	public List<GameObject> m_prefabs = new List<GameObject>();
	private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

	private void Awake()
	{
		instance = this;
		foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
	}

	public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;
}

public class ZDO
{
	private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

	public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out float value) ? value : defaultValue;

	public void Set(int hash, float value) => floats[hash] = value;
}

public class ZNetView : MonoBehaviour
{
	private ZDO m_zdo;

	private void Awake()
	{
		m_zdo = new ZDO();
	}

	public bool IsValid() => m_zdo != null;

	// The ZDO a view makes here is this client's own.
	public bool IsOwner() => IsValid();

	public ZDO GetZDO() => m_zdo;
}

public class Demister : MonoBehaviour
{
	public ParticleSystemForceField m_forceField;
	public float m_disableForcefieldDelay;

	private void OnEnable()
	{
		if (m_disableForcefieldDelay > 0f) Invoke("DisableForcefield", m_disableForcefieldDelay);
	}

	private void DisableForcefield()
	{
		m_forceField.enabled = false;
	}
}

/// <summary>Mist that the active force fields clear; how much is cleared is not modelled.</summary>
public class ParticleMist : MonoBehaviour
{
	private void Update()
	{
	}
}

public class StatusEffect : ScriptableObject
{
	protected Character m_character;

	public virtual void Setup(Character character)
	{
		m_character = character;
	}

	public virtual void UpdateStatusEffect(float dt)
	{
	}

	public virtual void Stop()
	{
	}
}

public class SE_Demister : StatusEffect
{
	public GameObject m_ballPrefab;
	private GameObject m_ballInstance;

	public override void UpdateStatusEffect(float dt)
	{
		base.UpdateStatusEffect(dt);
		if (!m_ballInstance && m_ballPrefab)
		{
			m_ballInstance = Object.Instantiate(m_ballPrefab);
		}
	}

	public override void Stop()
	{
		Object.Destroy(m_ballInstance);
	}
}

public class SEMan
{
	private readonly Character m_character;
	private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

	public SEMan(Character character)
	{
		m_character = character;
	}

	public List<StatusEffect> GetStatusEffects() => m_statusEffects;

	/// <summary>
	/// Adds a new copy on every call, unlike the game, which keeps one effect per name and returns
	/// without adding when an effect of that name is already active.
	/// </summary>
	public void AddStatusEffect(StatusEffect effect)
	{
		StatusEffect copy = Object.Instantiate(effect);
		copy.Setup(m_character);
		m_statusEffects.Add(copy);
	}

	public void RemoveStatusEffect(string name)
	{
		foreach (StatusEffect effect in m_statusEffects.Where(e => e.name == name).ToList())
		{
			effect.Stop();
			m_statusEffects.Remove(effect);
		}
	}

	public void Update(float dt)
	{
		foreach (StatusEffect effect in m_statusEffects.ToList()) effect.UpdateStatusEffect(dt);
	}
}

public class Inventory
{
	private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
	private readonly int m_width;
	private readonly int m_height;

	public Inventory(int width, int height)
	{
		m_width = width;
		m_height = height;
	}

	public int GetWidth() => m_width;
	public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
	public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
	public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
	public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

	public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

	public void RemoveItem(string name, int amount)
	{
		foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
		{
			int taken = Math.Min(amount, item.m_stack);
			item.m_stack -= taken;
			amount -= taken;
			if (item.m_stack <= 0) m_inventory.Remove(item);
		}
	}

	/// <summary>Puts an item in the given slot, or the first free one when x is negative; false when full.</summary>
	public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
	{
		for (int slot = 0; pos.x < 0 && slot < m_width * m_height; slot++)
		{
			if (!m_inventory.Any(i => i.m_gridPos.x + i.m_gridPos.y * m_width == slot)) pos = new Vector2i(slot % m_width, slot / m_width);
		}
		if (pos.x < 0) return false;
		item.m_gridPos = pos;
		m_inventory.Add(item);
		return true;
	}

	public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool stackAll, bool silent)
	{
		GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
		if (!prefab) return null;
		ItemDrop.ItemData shared = prefab.GetComponent<ItemDrop>().m_itemData;
		ItemDrop.ItemData stackOn = shared.m_shared.m_maxStackSize > 1 ? m_inventory.FirstOrDefault(i => i.m_shared == shared.m_shared && i.m_quality == quality) : null;
		if (stackOn != null)
		{
			stackOn.m_stack += stack;
			return stackOn;
		}
		ItemDrop.ItemData last = null;
		for (int made = 0; made < stack; made += last.m_stack)
		{
			last = shared.Clone();
			last.m_dropPrefab = prefab;
			last.m_quality = quality;
			last.m_stack = shared.m_shared.m_maxStackSize > 1 ? stack : 1;
			if (!AddItem(last, position)) return null;
		}
		return last;
	}
}

public class Character : MonoBehaviour
{
	protected SEMan m_seman;

	protected virtual void Awake()
	{
		m_seman = new SEMan(this);
	}

	private void Update()
	{
		m_seman.Update(Time.deltaTime);
	}

	public SEMan GetSEMan() => m_seman;
}

public class Humanoid : Character
{
	protected Inventory m_inventory = new Inventory(8, 4);
	protected ItemDrop.ItemData m_utilityItem;

	public Inventory GetInventory() => m_inventory;

	public bool IsItemEquiped(ItemDrop.ItemData item) => item.m_equipped;

	public bool EquipItem(ItemDrop.ItemData item)
	{
		if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material) return false;
		foreach (ItemDrop.ItemData other in m_inventory.GetEquippedItems().Where(i => i.m_shared.m_itemType == item.m_shared.m_itemType))
		{
			UnequipItem(other, false);
		}
		item.m_equipped = true;
		if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility) m_utilityItem = item;
		if (item.m_shared.m_equipStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
		return true;
	}

	public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
	{
		if (item == null || !item.m_equipped) return;
		item.m_equipped = false;
		if (m_utilityItem == item) m_utilityItem = null;
		if (item.m_shared.m_equipStatusEffect) m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.name);
	}
}

public class Player : Humanoid
{
	public static Player m_localPlayer;
	public CraftingStation m_currentStation;
	public bool m_noCost;

	protected override void Awake()
	{
		base.Awake();
		m_localPlayer = this;
	}

	public bool NoCostCheat() => m_noCost;

	public CraftingStation GetCurrentCraftingStation() => m_currentStation;

	/// <summary>True when the player stands at the recipe's station at the level the quality needs and carries the materials.</summary>
	public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
	{
		// The discover argument is ignored in this stub; in the game it makes the check use the
		// station levels and materials the player knows, rather than the current station and the
		// inventory.
		CraftingStation station = recipe.m_craftingStation;
		if (station && (!m_currentStation || m_currentStation.m_name != station.m_name
			|| m_currentStation.GetLevel() < recipe.GetRequiredStationLevel(qualityLevel)))
		{
			return false;
		}
		return recipe.m_resources.All(r => r.m_resItem == null
			|| m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);
	}

	public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
	{
		foreach (Piece.Requirement r in requirements.Where(r => r.m_resItem != null))
		{
			m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel) * multiplier);
		}
	}

	public void Message(MessageHud.MessageType type, string msg) => MessageHud.ShowMessage(type, msg);
}

public class InventoryGui : MonoBehaviour
{
	public struct RecipeDataPair
	{
		public Recipe Recipe;
		public ItemDrop.ItemData ItemData;
		public bool CanCraft;
	}

	public static InventoryGui instance;
	public TMP_Text m_itemCraftType;
	public TMP_Text m_recipeDecription;
	public bool m_upgradeTab;
	public readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
	public RecipeDataPair m_selectedRecipe;
	private Recipe m_craftRecipe;
	private ItemDrop.ItemData m_craftUpgradeItem;

	private void Awake()
	{
		instance = this;
	}

	public bool InCraftTab() => !m_upgradeTab;
	public bool InUpradeTab() => m_upgradeTab;

	public void SetTab(bool upgrade)
	{
		m_upgradeTab = upgrade;
		UpdateCraftingPanel();
	}

	/// <summary>Lists the recipes of the station the player stands at.</summary>
	private void UpdateCraftingPanel(bool focusView = false)
	{
		CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
		UpdateRecipeList(ObjectDB.instance.m_recipes.Where(r => r && r.m_enabled && r.m_item
			&& (!r.m_craftingStation || (station && r.m_craftingStation.m_name == station.m_name))).ToList());
		m_selectedRecipe = default;
	}

	private void UpdateRecipeList(List<Recipe> recipes)
	{
		Player player = Player.m_localPlayer;
		m_availableRecipes.Clear();
		foreach (Recipe recipe in recipes)
		{
			if (InCraftTab())
			{
				if (!recipe.m_noCraftOnlyUpgrade) AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
				continue;
			}
			foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(i => i.m_shared == recipe.m_item.m_itemData.m_shared && i.m_quality < i.m_shared.m_maxQuality))
			{
				AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1));
			}
		}
	}

	private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
	{
		m_availableRecipes.Add(new RecipeDataPair { Recipe = recipe, ItemData = item, CanCraft = canCraft });
	}

	public void SetRecipe(int index)
	{
		m_selectedRecipe = m_availableRecipes[index];
		UpdateRecipe(Player.m_localPlayer, 0f);
	}

	private void UpdateRecipe(Player player, float dt)
	{
		ItemDrop.ItemData item = m_selectedRecipe.ItemData;
		m_itemCraftType.text = item == null ? "" : Localization.instance.Localize("$inventory_upgrade", item.m_quality + 1 + "");
		m_itemCraftType.gameObject.SetActive(item != null);
	}

	public void OnCraftPressed()
	{
		m_craftRecipe = m_selectedRecipe.Recipe;
		m_craftUpgradeItem = m_selectedRecipe.ItemData;
		DoCrafting(Player.m_localPlayer);
	}

	/// <summary>The game's plain craft or upgrade of the pressed recipe, charging its materials.</summary>
	private void DoCrafting(Player player)
	{
		Recipe recipe = m_craftRecipe;
		ItemDrop.ItemData upgrade = m_craftUpgradeItem;
		m_craftRecipe = null;
		m_craftUpgradeItem = null;
		if (recipe == null) return;
		int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
		if ((upgrade != null && (quality > upgrade.m_shared.m_maxQuality || !player.GetInventory().ContainsItem(upgrade)))
			|| (!player.NoCostCheat() && !player.HaveRequirements(recipe, false, quality)))
		{
			player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
			return;
		}
		if (upgrade != null)
		{
			upgrade.m_quality = quality;
		}
		else if (player.GetInventory().AddItem(recipe.m_item.name, recipe.m_amount, 1, 0, 0L, "", new Vector2i(-1, -1), false, true, false) == null)
		{
			return;
		}
		if (!player.NoCostCheat()) player.ConsumeResources(recipe.m_resources, quality);
		player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_crafted", recipe.m_item.m_itemData.m_shared.m_name, quality + ""));
		UpdateCraftingPanel();
	}
}

/// <summary>The game content the jobs need, made in one place for the host, the example and the tests.</summary>
public static class GameContent
{
	/// <summary>Prefabs the scene knows; a mod may add its own before Start.</summary>
	public static readonly List<GameObject> Prefabs = new List<GameObject>();
	private static GameObject holder;

	/// <summary>An empty prefab under an inactive holder, so its scripts do not run until it is instantiated.</summary>
	public static GameObject Prefab(string name)
	{
		if (!holder)
		{
			holder = new GameObject("Prefabs");
			holder.SetActive(false);
		}
		GameObject prefab = new GameObject(name);
		prefab.transform.SetParent(holder.transform);
		Prefabs.Add(prefab);
		return prefab;
	}

	private static ItemDrop Item(string prefab, string name, ItemDrop.ItemData.ItemType type, int maxStack)
	{
		ItemDrop drop = Prefab(prefab).AddComponent<ItemDrop>();
		drop.m_itemData.m_shared.m_name = name;
		drop.m_itemData.m_shared.m_itemType = type;
		drop.m_itemData.m_shared.m_maxStackSize = maxStack;
		drop.m_itemData.m_dropPrefab = drop.gameObject;
		Localization.instance.AddWord(name.Substring(1), prefab);
		return drop;
	}

	private static Piece.Requirement Cost(ItemDrop item, int amount, int perLevel) =>
		new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = perLevel };

	/// <summary>Makes the content, wakes ObjectDB and ZNetScene, and spawns the local player, the crafting screen and a mist.</summary>
	public static Player Start()
	{
		Localization.instance.AddWord("inventory_upgrade", "Upgrade to quality $1");
		Localization.instance.AddWord("msg_missingrequirement", "Missing requirements");
		Localization.instance.AddWord("msg_crafted", "Crafted $1, quality $2");
		ItemDrop wisp = Item("Wisp", "$item_wisp", ItemDrop.ItemData.ItemType.Material, 100);
		ItemDrop silver = Item("Silver", "$item_silver", ItemDrop.ItemData.ItemType.Material, 100);
		foreach (string material in new[] { "BlackCore", "ScaleHide", "Carapace", "YggdrasilWood" })
		{
			Item(material, "$item_" + material.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, 100);
		}
		Item("HelmetPadded", "$item_helmetpadded", ItemDrop.ItemData.ItemType.Helmet, 1);

		GameObject ball = Prefab("demister_ball");
		ball.AddComponent<ZNetView>();
		ParticleSystemForceField field = ball.AddComponent<ParticleSystemForceField>();
		field.startRange = 1f;
		field.endRange = 6f;
		Demister demister = ball.AddComponent<Demister>();
		demister.m_forceField = field;
		demister.m_disableForcefieldDelay = 5f;
		SE_Demister effect = ScriptableObject.CreateInstance<SE_Demister>();
		effect.name = "Demister";
		effect.m_ballPrefab = ball;
		ItemDrop wisplight = Item("Demister", "$item_demister", ItemDrop.ItemData.ItemType.Utility, 1);
		wisplight.m_itemData.m_shared.m_equipStatusEffect = effect;

		CraftingStation workbench = Prefab("piece_workbench").AddComponent<CraftingStation>();
		workbench.m_name = "$piece_workbench";
		Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
		recipe.name = "Recipe_Demister";
		recipe.m_item = wisplight;
		recipe.m_craftingStation = workbench;
		recipe.m_resources = new[] { Cost(wisp, 20, 10), Cost(silver, 10, 5) };

		GameObject main = new GameObject("_GameMain");
		main.SetActive(false);
		ObjectDB db = main.AddComponent<ObjectDB>();
		db.m_items = Prefabs.Where(p => p.GetComponent<ItemDrop>()).ToList();
		db.m_recipes.Add(recipe);
		db.m_StatusEffects.Add(effect);
		main.AddComponent<ZNetScene>().m_prefabs.AddRange(Prefabs);
		InventoryGui gui = main.AddComponent<InventoryGui>();
		gui.m_itemCraftType = new GameObject("CraftType").AddComponent<TMP_Text>();
		gui.m_recipeDecription = new GameObject("RecipeDescription").AddComponent<TMP_Text>();
		gui.m_recipeDecription.gameObject.AddComponent<RectTransform>().sizeDelta = new Vector2(300f, 100f);
		main.SetActive(true);
		new GameObject("Mist").AddComponent<ParticleMist>();
		return NewPlayer();
	}

	/// <summary>Replaces the local player with a new one with an empty inventory.</summary>
	public static Player NewPlayer()
	{
		Player old = Player.m_localPlayer;
		if (old)
		{
			foreach (ItemDrop.ItemData item in old.GetInventory().GetEquippedItems()) old.UnequipItem(item);
			Object.Destroy(old.gameObject);
		}
		return new GameObject("Player").AddComponent<Player>();
	}
}
