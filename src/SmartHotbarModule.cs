/*
 * Refills emptied hotbar cells. Each LateUpdate call compares the local player's top row with the
 * item remembered per column from the previous call. When a cell is now empty and its remembered
 * item has left the inventory, a stack of the same name from outside the hotbar and reserved cells
 * is moved into that cell. The memory is cleared whenever the local player object changes, so one
 * player's items are never matched against another's.
 */
using System.Collections.Generic;

namespace RalveZo
{
    internal static class SmartHotbarModule
    {
        private const int HotbarRow = 0;

        private static readonly Dictionary<int, ItemDrop.ItemData> _lastItems = new Dictionary<int, ItemDrop.ItemData>();
        private static Player _trackedPlayer;

        internal static void LateUpdate()
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            var inventory = player.GetInventory();
            if (_trackedPlayer != player)
            {
                _trackedPlayer = player;
                _lastItems.Clear();
            }
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                var item = inventory.GetItemAt(x, HotbarRow);
                // A remembered item still in the inventory was moved, not used up, so its cell
                // stays empty; for example, a stack dragged from (1,0) to (5,1) is not replaced.
                if (item == null && _lastItems.TryGetValue(x, out var last) && !inventory.GetAllItems().Contains(last))
                {
                    item = FindRefill(inventory, last.m_shared.m_name);
                    if (item != null)
                    {
                        item.m_gridPos = new Vector2i(x, HotbarRow);
                    }
                }
                if (item != null)
                {
                    _lastItems[x] = item;
                }
                else
                {
                    _lastItems.Remove(x);
                }
            }
        }

        private static ItemDrop.ItemData FindRefill(Inventory inventory, string name)
        {
            foreach (var item in inventory.GetAllItems())
            {
                if (item.m_shared.m_name == name && item.m_gridPos.y != HotbarRow && !EquipmentQuickSlotsModule.IsReservedSlot(item.m_gridPos))
                {
                    return item;
                }
            }
            return null;
        }
    }
}
