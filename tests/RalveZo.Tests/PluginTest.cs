/*
 * Test base shared by all plug-in tests. One fixture starts the plug-in, camera and HUD for the
 * whole collection, and each test instance spawns a new player and takes its inventory. Set
 * records each setting it changes, and Dispose runs those restores. The helpers put items directly
 * into cells and place chests relative to the current player.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace RalveZo.Tests
{
    // Starts the plug-in once for the whole run, as BepInEx does: Harmony patches are process-wide.
    public sealed class PluginFixture
    {
        /// <summary>
        /// Adding the plug-in component runs its Awake, which binds the config and applies the
        /// patches once for all tests.
        /// </summary>
        public readonly GameObject Manager = new GameObject("BepInEx_Manager", typeof(RalveZoPlugin));
        public readonly GameObject Camera = new GameObject("GameCamera", typeof(GameCamera));
        public readonly Hud Hud = new GameObject("Hud", typeof(Hud)).GetComponent<Hud>();
    }

    /// <summary>
    /// xUnit creates the fixture once for every class marked [Collection("Plugin")] and does not
    /// run those classes in parallel.
    /// </summary>
    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }

    // Each test gets a newly spawned local player, far from the chests of the other tests.
    [Collection("Plugin")]
    public abstract class PluginTest : IDisposable
    {
        /// <summary>
        /// Each new player stands 10000 units further along x, far outside even the 500 search
        /// radius, so chests from other tests are never in reach.
        /// </summary>
        private static int s_spawned;
        private readonly List<Action> _restore = new List<Action>();
        protected readonly PluginFixture Host;
        protected readonly Player Player;
        protected readonly Inventory Inventory;

        protected PluginTest(PluginFixture host)
        {
            Host = host;
            Player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
            Player.transform.position = new Vector3(++s_spawned * 10000f, 0f, 0f);
            Inventory = Player.GetInventory();
        }

        public void Dispose()
        {
            _restore.ForEach(restore => restore());
        }

        /// <summary>
        /// Stores the old value before changing it, so Dispose can put it back.
        /// </summary>
        protected void Set<T>(ConfigEntry<T> entry, T value)
        {
            var old = entry.Value;
            _restore.Add(() => entry.Value = old);
            entry.Value = value;
        }

        protected static GameObject Prefab(string name, ItemType type = ItemType.Material)
        {
            var prefab = new GameObject(name, typeof(ItemDrop));
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = type;
            return prefab;
        }

        // Lays a stack of the prefab's item into a cell, as a loaded save or the inventory screen would.
        protected ItemDrop.ItemData Give(GameObject prefab, int amount, int x, int y)
        {
            // Clones the item data so each stack is its own object. Adding to the live list
            // bypasses AddItem, so an item can be put in any cell, reserved ones included.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            item.m_gridPos = new Vector2i(x, y);
            item.m_dropPrefab = prefab;
            Inventory.GetAllItems().Add(item);
            return item;
        }

        /// <summary>
        /// i % 8 and i / 8 cover columns 0–7 of rows 0–3; for example, i = 13 lands at (5,1).
        /// </summary>
        protected void FillNormalRows()
        {
            var stone = Prefab("Stone");
            for (int i = 0; i < 32; i++)
            {
                Give(stone, 1, i % 8, i / 8);
            }
        }

        /// <summary>
        /// The amount goes into the chest through the chest's own AddItem.
        /// </summary>
        protected Container Chest(float distance, GameObject prefab = null, int amount = 0)
        {
            var chest = new GameObject("Chest", typeof(Container)).GetComponent<Container>();
            chest.transform.position = new Vector3(Player.transform.position.x + distance, 0f, 0f);
            if (prefab != null)
            {
                chest.GetInventory().AddItem(prefab, amount);
            }
            return chest;
        }

        protected static Vector2i At(ItemDrop.ItemData item) => item.m_gridPos;
    }
}
