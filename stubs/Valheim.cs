// Stand-in for Valheim's game classes (assembly_valheim), which can't be had here.
// Only the members the plug-in calls, each doing the plain thing the game does with them: an item grid,
// equipping, eating, crafting checks against the player's own inventory, chests, smelters and the inventory screen.
// No world, network, effects or rendering stand behind them. Methods that the plug-in patches are kept from inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        /// <summary>
        /// This always gives the first icon; the game picks the icon by the item's variant.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons[0];

        public enum ItemType
        {
            Material,
            Consumable,
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Utility,
            Trinket
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxQuality = 1;
            public Sprite[] m_icons = { new Sprite() };
        }
    }
}

// What Inventory.Save writes and Inventory.Load reads.
public class ZPackage
{
    internal readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private int m_height;

    public Inventory(string name, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public void SetHeight(int height)
    {
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    internal bool Fits(Vector2i pos) => pos.x >= 0 && pos.y >= 0 && pos.x < m_width && pos.y < m_height;

    // The game tells its inventory screen here; nothing listens in the stand-in.
    private void Changed(bool updateGui, bool saveChange)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            var y = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float SlotsUsedPercentage() => (float)m_inventory.Count / (m_width * m_height) * 100f;

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        var count = 0;
        foreach (var item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount > 0 && item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality))
            {
                var take = System.Math.Min(amount, item.m_stack);
                item.m_stack -= take;
                amount -= take;
                if (item.m_stack <= 0)
                {
                    m_inventory.Remove(item);
                }
            }
        }
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        // This always returns true here, even for an item that is not in this inventory; the game
        // returns false then.
        item.m_stack--;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        return true;
    }

    // Stacks on an item of the same name, else takes the first empty cell.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var template = prefab.GetComponent<ItemDrop>().m_itemData;
        var stack = GetItem(template.m_shared.m_name);
        if (stack != null)
        {
            // Stacks grow without limit here, while in the game a stack holds at most its item's
            // maximum stack size.
            stack.m_stack += amount;
            return stack;
        }
        var slot = FindEmptySlot(true);
        if (slot.x < 0)
        {
            return null;
        }
        var item = template.Clone();
        item.m_stack = amount;
        item.m_gridPos = slot;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        Changed(true, true);
        return item;
    }

    public ItemDrop.ItemData GetItem(string name) => m_inventory.Find(item => item.m_shared.m_name == name);

    public bool HaveItem(string name, bool matchWorldLevel = true) => GetItem(name) != null;

    public void Save(ZPackage pkg)
    {
        foreach (var item in m_inventory)
        {
            pkg.m_items.Add(item.Clone());
        }
    }

    // Keeps only the items that fit the grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        foreach (var item in pkg.m_items)
        {
            if (Fits(item.m_gridPos))
            {
                m_inventory.Add(item.Clone());
            }
        }
    }

    // Moves the items of the dead player's inventory that fit this grave's grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        foreach (var item in original.m_inventory.ToArray())
        {
            if (Fits(item.m_gridPos))
            {
                original.m_inventory.Remove(item);
                m_inventory.Add(item);
            }
        }
    }
}

public class Humanoid : MonoBehaviour
{
    protected readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public Inventory GetInventory() => m_inventory;

    // Equipment only; the item of the same type that was worn is unequipped first.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item.m_shared.m_itemType < ItemDrop.ItemData.ItemType.Helmet)
        {
            return false;
        }
        var worn = m_inventory.GetAllItems().Find(other => other != item && other.m_equipped && other.m_shared.m_itemType == item.m_shared.m_itemType);
        if (worn != null)
        {
            UnequipItem(worn, triggerEquipEffects);
        }
        item.m_equipped = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Only the flag is cleared here; the game also empties the matching equipment slot and
        // updates the character's visuals.
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item.m_equipped;

    // Eats a consumable, puts equipment on or off.
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            // Eating always succeeds here, so one is removed on each call; the game refuses food
            // the player cannot eat yet.
            return inventory.RemoveOneItem(item);
        }
        if (IsItemEquiped(item))
        {
            UnequipItem(item);
            return true;
        }
        return EquipItem(item);
    }

    // Drops the items that lie outside the grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems()
    {
        m_inventory.GetAllItems().RemoveAll(item => !m_inventory.Fits(item.m_gridPos));
    }
}

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    private static long s_lastPlayerID;

    public static Player m_localPlayer;

    public readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public CraftingStation m_currentStation;
    private readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    private readonly long m_playerID = ++s_lastPlayerID;

    // Spawned as the local player, with the vanilla 4 rows of 8.
    private void Awake()
    {
        m_localPlayer = this;
        SetInventorySize(4);
    }

    /// <summary>
    /// This is empty in this stub, while the game's Player.Update handles the local player's input
    /// and state every frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    /// <summary>
    /// This is always true here; the game returns false while, for example, chat or a menu has
    /// focus.
    /// </summary>
    private bool TakeInput() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int rows)
    {
        m_inventory.SetHeight(rows);
    }

    public void AddUniqueKeyValue(string key, string value)
    {
        m_customData[key] = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipDeathDropItems()
    {
        foreach (var item in m_inventory.GetAllItems().ToArray())
        {
            if (item.m_equipped)
            {
                UnequipItem(item, false);
            }
        }
    }

    public long GetPlayerID() => m_playerID;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    private int Count(Piece.Requirement requirement) => m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        foreach (var requirement in piece.m_resources)
        {
            var enough = Count(requirement) >= requirement.GetAmount(qualityLevel) * amount;
            if (enough == piece.m_requireOnlyOneIngredient)
            {
                return enough;
            }
        }
        return !piece.m_requireOnlyOneIngredient;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        foreach (var requirement in requirements)
        {
            m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier, itemQuality);
        }
    }

    // CanBuild needs every amount in the inventory, the other modes one of each.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (var requirement in piece.m_resources)
        {
            // The piece's crafting station and DLC are not checked here; the game's
            // HaveRequirements refuses a piece whose station is out of range or whose DLC is
            // missing.
            if (Count(requirement) < (mode == RequirementMode.CanBuild ? requirement.m_amount : 1))
            {
                return false;
            }
        }
        return true;
    }
}

public class Container : MonoBehaviour
{
    public bool m_private;
    public long m_creator;
    private readonly Inventory m_inventory = new Inventory("Chest", 5, 2);

    // A chest's collider stands on the chest object.
    private void Awake()
    {
        gameObject.AddComponent<Collider>();
    }

    public Inventory GetInventory() => m_inventory;

    private bool CheckAccess(long playerID) => !m_private || playerID == m_creator;
}

public class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public readonly List<ItemDrop> m_ores = new List<ItemDrop>();
    public readonly List<string> m_queue = new List<string>();
    public int m_fuel;

    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (var ore in m_ores)
        {
            var item = inventory.GetItem(ore.m_itemData.m_shared.m_name);
            if (item != null)
            {
                return item;
            }
        }
        return null;
    }

    // With no item given, takes one ore from the user's inventory; refuses when there is none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Humanoid user, ItemDrop.ItemData item)
    {
        // There is no limit on queued ore here; the game refuses ore once the smelter's queue is
        // full.
        item = item ?? FindCookableItem(user.GetInventory());
        if (item == null)
        {
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        m_queue.Add(item.m_shared.m_name);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        // Fuel has no cap here, while the game refuses fuel once the smelter is full.
        item = item ?? user.GetInventory().GetItem(m_fuelItem.m_itemData.m_shared.m_name);
        if (item == null)
        {
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        m_fuel++;
        return true;
    }
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public bool m_upgrader;
    public float m_rangeBuild = 20f;

    private void Awake()
    {
        m_allStations.Add(this);
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        return m_allStations.Find(station => station.gameObject.activeSelf && station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild);
    }
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public string m_dlc = "";

    public string FreeBuildKey() => "nobuildcost";

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Recipe
{
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
}

public class ZoneSystem
{
    public static ZoneSystem instance = new ZoneSystem();

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
}

// Stands in for the store's DLC check: no DLC is installed here.
public class DLCMan
{
    public static DLCMan instance = new DLCMan();

    public bool IsDLCInstalled(string name) => false;
}

public static class ZInput
{
    // Clears this frame's key presses.
    private static void ResetButtonStatus()
    {
        // Presses last until this runs, unlike Unity, where GetKeyDown is true only in the frame
        // the key went down.
        Input.Down.Clear();
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake()
    {
        instance = this;
    }
}

// The camera's movement is not rebuilt; the plug-in only runs after its LateUpdate.
public class GameCamera : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
    }
}

public class InventoryGui : MonoBehaviour
{
    private ItemDrop.ItemData m_dragItem;

    // A click on a cell: picks its item up, or puts the carried item down there, swapping with what lies there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        // The grid is ignored, so a carried item only changes position within its own inventory;
        // the game also moves items between the player's and a container's grids.
        if (m_dragItem == null)
        {
            m_dragItem = item;
            return;
        }
        if (item != null)
        {
            item.m_gridPos = m_dragItem.m_gridPos;
        }
        m_dragItem.m_gridPos = pos;
        m_dragItem = null;
    }

    // Writes the needed amount into the element's res_amount text, red while the inventory holds too little.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        var amount = req.GetAmount(quality) * craftMultiplier;
        var text = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        text.text = amount.ToString();
        text.color = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < amount ? Color.red : Color.white;
        return true;
    }
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        UpdateGui();
    }

    // One element a cell, named "x,y", each a button with an amount text.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui()
    {
        // Cells are only created, never filled; the game's UpdateGui also sets each cell's icon
        // and amount from the inventory.
        if (m_elements.Count == m_inventory.GetWidth() * m_inventory.GetHeight())
        {
            return;
        }
        m_elements.Clear();
        for (int y = 0; y < m_inventory.GetHeight(); y++)
        {
            for (int x = 0; x < m_inventory.GetWidth(); x++)
            {
                var button = new GameObject($"{x},{y}", typeof(Button)).GetComponent<Button>();
                button.transform.SetParent(transform, false);
                var amount = new GameObject("amount", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
                amount.transform.SetParent(button.transform, false);
                m_elements.Add(new InventoryElement(new Vector2i(x, y), button, amount));
            }
        }
    }
}

public class InventoryElement
{
    private readonly Button m_button;
    private readonly TMP_Text m_amount;

    public InventoryElement(Vector2i position, Button button, TMP_Text amount)
    {
        Position = position;
        m_button = button;
        m_amount = amount;
    }

    public Vector2i Position { get; }
}
