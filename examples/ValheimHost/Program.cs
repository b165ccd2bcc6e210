// Does the host's part, as BepInEx inside Valheim would: loads the plug-in, spawns the game objects and runs a few frames.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

// BepInEx: finds the plug-in class in the mod's assembly and adds it to a GameObject, which runs its Awake.
var pluginType = Assembly.Load("RalveZo").GetTypes().First(type => type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null);
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent(pluginType);

// The game: HUD, camera, the local player (4 rows of 8) and a chest with wood near the player.
new GameObject("Hud", typeof(Hud));
var camera = new GameObject("GameCamera", typeof(GameCamera));
var player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
var chest = new GameObject("Chest", typeof(Container)).GetComponent<Container>();
chest.transform.position = new Vector3(5f, 0f, 0f);
var wood = Prefab("Wood", ItemType.Material);
chest.GetInventory().AddItem(wood, 10);
var inventory = player.GetInventory();
inventory.AddItem(wood, 3);
var helmet = inventory.AddItem(Prefab("Helmet", ItemType.Helmet), 1);
inventory.AddItem(Prefab("Meat", ItemType.Consumable), 5).m_gridPos = new Vector2i(0, 5);
Frame("Spawned, food in quick slot 1");

player.UseItem(inventory, helmet, true);
Frame("Helmet equipped");

Input.PressKey(KeyCode.Z);
Frame("Z pressed");

var recipe = new Recipe { m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 5 } } };
if (player.HaveRequirementItems(recipe, false, 1, 1))
{
    player.ConsumeResources(recipe.m_resources, 1, -1, 1);
}
Frame("Crafted a recipe of 5 wood");
Console.WriteLine("HUD:");
GUI.Drawn.ForEach(line => Console.WriteLine("  " + line));

GameObject Prefab(string name, ItemType type)
{
    var prefab = new GameObject(name, typeof(ItemDrop));
    prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
    prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = type;
    return prefab;
}

// One frame: player Update, camera LateUpdate, plug-in OnGUI; then the player's grid.
void Frame(string step)
{
    player.gameObject.SendMessage("Update");
    camera.SendMessage("LateUpdate");
    GUI.Drawn.Clear();
    manager.SendMessage("OnGUI");
    Console.WriteLine($"== {step}: chest holds {chest.GetInventory().CountItems("Wood")} wood");
    for (int y = 0; y < inventory.GetHeight(); y++)
    {
        var cells = Enumerable.Range(0, inventory.GetWidth()).Select(x => inventory.GetItemAt(x, y)).Select(item => item == null ? "." : $"{item.m_shared.m_name} x{item.m_stack}");
        Console.WriteLine($"  y={y}: " + string.Join(" | ", cells.Select(cell => cell.PadRight(9))));
    }
}
