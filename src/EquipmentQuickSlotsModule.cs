/*
 * Turns the two rows below the player's normal inventory into reserved slots: one row of equipment
 * slots (six gear columns plus two coin columns) and one row of three quick slots that are used
 * with configurable keys. The reserved rows' positions come from `_baseRows`, the base row count,
 * which is learned from `SetInventorySize` or the inventory height and then kept. `EnsurePlayer`
 * grows the inventory to hold the extra rows. Harmony patches keep free-slot searches inside the
 * base rows and keep equipped gear in its matching column. A timed pass in `Player.Update` repairs
 * misplaced items, and GUI patches label the slots and block invalid drops.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RalveZo
{
    internal static class EquipmentQuickSlotsModule
    {
        /// <summary>
        /// Number of rows added below the base rows: the equipment row first, then the quick-slot
        /// row.
        /// </summary>
        private const int ExtraRows = 2;
        /// <summary>
        /// Columns 0–5 of the equipment row hold gear by item type, and columns 6 and 7 accept only
        /// coins; columns from 8 on are hidden and refuse clicks.
        /// </summary>
        private const int EquipmentSlotCount = 8;
        private const int QuickSlotCount = 3;
        private const string SlotLabelName = "RalveZo_SlotLabel";

        internal static ConfigEntry<KeyboardShortcut> QuickSlot1Key;
        internal static ConfigEntry<KeyboardShortcut> QuickSlot2Key;
        internal static ConfigEntry<KeyboardShortcut> QuickSlot3Key;
        /// <summary>
        /// Read on every grid refresh, so turning it off hides labels that already exist without
        /// removing them.
        /// </summary>
        internal static ConfigEntry<bool> ShowInventoryLabels;
        internal static ConfigEntry<bool> ShowQuickSlotHud;

        /// <summary>
        /// Base (non-reserved) row count, or -1 until it is known. Once set, it is only overwritten
        /// by the `SetInventorySize` prefix; a player change does not reset it.
        /// </summary>
        private static int _baseRows = -1;
        /// <summary>
        /// Player that the normalize timer belongs to; a different local player restarts the timer
        /// so its first update normalizes at once.
        /// </summary>
        private static Player _trackedPlayer;
        /// <summary>
        /// Unscaled time at which `Player.Update` may run the next normalization pass.
        /// </summary>
        private static float _nextNormalize;
        /// <summary>
        /// Set while the game unequips items on death, so the `UnequipItem` patch leaves their
        /// positions alone.
        /// </summary>
        private static bool _deathUnequip;
        /// <summary>
        /// Set while a GUI drag unequips an item, so the `UnequipItem` patch doesn't relocate an
        /// item that the drop is about to place.
        /// </summary>
        private static bool _uiDragUnequip;
        /// <summary>
        /// Reentrancy guard for `NormalizeReservedSlots`; the equip and unequip calls it makes go
        /// through this file's patches again.
        /// </summary>
        private static bool _normalizing;

        /// <summary>
        /// Rows are zero-based, so with 4 base rows (0–3) the equipment row is row 4 and the quick
        /// row is row 5.
        /// </summary>
        private static int EquipmentRow => _baseRows;

        private static int QuickRow => _baseRows + 1;

        /// <summary>
        /// Height that fits base rows plus both reserved rows, capped at 9; e.g. base 4 gives 6. It
        /// falls back to 6 while the base is unknown.
        /// </summary>
        private static int TargetRows => _baseRows < 1 ? 6 : Mathf.Min(9, _baseRows + ExtraRows);

        /// <summary>
        /// Reflected members are resolved once. Each use checks for null or catches exceptions,
        /// except the element position field in the grid GUI patch.
        /// </summary>
        private static readonly FieldInfo InventoryHeightField = AccessTools.Field(typeof(Inventory), "m_height");
        private static readonly FieldInfo GridInventoryField = AccessTools.Field(typeof(InventoryGrid), "m_inventory");
        private static readonly FieldInfo GridElementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly FieldInfo ElementPositionField = AccessTools.Field(typeof(InventoryElement), "<Position>k__BackingField");
        private static readonly FieldInfo ElementButtonField = AccessTools.Field(typeof(InventoryElement), "m_button");
        private static readonly FieldInfo ElementAmountField = AccessTools.Field(typeof(InventoryElement), "m_amount");
        private static readonly FieldInfo GuiDragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly MethodInfo InventoryChangedMethod = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });
        private static readonly MethodInfo TakeInputMethod = AccessTools.Method(typeof(Player), "TakeInput");
        private static readonly MethodInfo ResetButtonStatusMethod = AccessTools.Method(typeof(ZInput), "ResetButtonStatus");
        private static readonly MethodInfo AddUniqueKeyValueMethod = AccessTools.Method(typeof(Player), "AddUniqueKeyValue", new[] { typeof(string), typeof(string) });

        internal static void Bind(ConfigFile config)
        {
            // All five settings share one config section; the quick-slot defaults are the Z, V and
            // B keys.
            QuickSlot1Key = config.Bind("04 - Equipment & Quick Slots", "QuickSlot1", new KeyboardShortcut(KeyCode.Z), "Taste für Quickslot 1.");
            QuickSlot2Key = config.Bind("04 - Equipment & Quick Slots", "QuickSlot2", new KeyboardShortcut(KeyCode.V), "Taste für Quickslot 2.");
            QuickSlot3Key = config.Bind("04 - Equipment & Quick Slots", "QuickSlot3", new KeyboardShortcut(KeyCode.B), "Taste für Quickslot 3.");
            ShowInventoryLabels = config.Bind("04 - Equipment & Quick Slots", "ShowInventoryLabels", true, "Beschriftet die zusätzlichen Ausrüstungs- und Quickslots.");
            ShowQuickSlotHud = config.Bind("04 - Equipment & Quick Slots", "ShowQuickSlotHud", true, "Zeigt Z/V/B zusätzlich im HUD.");
        }

        /// <summary>
        /// Returns false while there is no local player or the base row count is unknown; otherwise
        /// true for any column of either reserved row.
        /// </summary>
        internal static bool IsReservedSlot(Vector2i pos)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }
            EnsurePlayer(player);
            if (_baseRows < 1)
            {
                return false;
            }
            return pos.y == EquipmentRow || pos.y == QuickRow;
        }

        private static bool IsPlayerInventory(Inventory inventory)
        {
            var player = Player.m_localPlayer;
            // Compares by reference, so only the local player's own inventory object counts;
            // chests and other containers never match.
            return player != null && inventory != null && inventory == player.GetInventory();
        }

        /// <summary>
        /// Must run before reading the row properties. It learns the base row count and grows the
        /// inventory to `TargetRows`; it never shrinks it.
        /// </summary>
        private static void EnsurePlayer(Player player)
        {
            if (player == null)
            {
                return;
            }
            var inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }
            // Only the timer is tied to the player; `_baseRows` carries over.
            if (_trackedPlayer != player)
            {
                _trackedPlayer = player;
                _nextNormalize = 0f;
            }
            if (_baseRows < 1)
            {
                var height = inventory.GetHeight();
                // A height of at least 6 is taken to already include the two extra rows: height 6
                // gives base 4. Smaller heights are used as they are, with a floor of 4, so height
                // 5 gives base 5 and a target of 7.
                if (height >= 6) _baseRows = height - ExtraRows;
                if (height < 6) _baseRows = Mathf.Max(4, height);
            }
            // With more than 7 base rows, both reserved rows would not fit under the cap of 9. The
            // height is then left alone, but `_baseRows` stays set, so the reserved-row checks
            // elsewhere still use rows 8 and 9.
            if (_baseRows > 7)
            {
                RalveZoPlugin.ModLog?.LogError($"Equipment/QuickSlots benötigen zwei freie Inventarreihen. Vanilla-Basis ist bereits {_baseRows} Reihen hoch.");
                return;
            }
            var target = TargetRows;
            if (inventory.GetHeight() < target)
            {
                inventory.SetHeight(target);
            }
        }

        /// <summary>
        /// Returns one more than the highest row holding an item, i.e. the height needed to keep
        /// every item in range. An empty or null inventory gives 0; items in rows 0 and 6 give 7.
        /// </summary>
        private static int OccupiedRows(Inventory inventory)
        {
            var result = 0;
            if (inventory == null)
            {
                return result;
            }
            foreach (var item in inventory.GetAllItems())
            {
                if (item != null)
                {
                    result = Mathf.Max(result, item.m_gridPos.y + 1);
                }
            }
            return result;
        }

        /// <summary>
        /// Raises the inventory's `Changed` event with arguments true and false through reflection.
        /// A missing method or an exception does nothing, so callers must not depend on the
        /// notification.
        /// </summary>
        private static void NotifyChanged(Inventory inventory)
        {
            if (inventory == null || InventoryChangedMethod == null)
            {
                return;
            }
            try { InventoryChangedMethod.Invoke(inventory, new object[] { true, false }); }
            catch { }
        }

        /// <summary>
        /// Scans only base rows, row by row and left to right, so the first free cell nearest the
        /// top left wins. (-1, -1) means the base rows are full or the base is unknown.
        /// </summary>
        private static Vector2i FindNormalFreeSlot(Inventory inventory)
        {
            if (inventory == null || _baseRows < 1)
            {
                return new Vector2i(-1, -1);
            }
            var width = inventory.GetWidth();
            for (int y = 0; y < _baseRows; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (inventory.GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
            return new Vector2i(-1, -1);
        }

        private static bool IsNormalPosition(Vector2i pos)
        {
            return pos.y >= 0 && pos.y < _baseRows;
        }

        private static bool IsCoin(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }
            var name = item.m_shared.m_name;
            // Matches both the localization token and the plain name.
            return name == "$item_coins" || name == "Coins";
        }

        private static bool IsCoinPosition(Vector2i pos)
        {
            // Coins may sit only in columns 6 and 7 of the equipment row.
            return _baseRows >= 1 && pos.y == EquipmentRow && (pos.x == 6 || pos.x == 7);
        }

        /// <summary>
        /// Gives the first coin column (6) for coins and -1 for anything else.
        /// </summary>
        private static int CoinIndex(ItemDrop.ItemData item)
        {
            if (!IsCoin(item))
            {
                return -1;
            }
            return 6;
        }

        /// <summary>
        /// Maps gear to its equipment column by the name of its item type: helmet 0, chest 1, legs
        /// 2, shoulder 3, utility 4, trinket 5. Any other type, including weapons and consumables,
        /// gives -1 and has no slot.
        /// </summary>
        private static int EquipmentIndex(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return -1;
            }
            switch (item.m_shared.m_itemType.ToString())
            {
                case "Helmet": return 0;
                case "Chest": return 1;
                case "Legs": return 2;
                case "Shoulder": return 3;
                case "Utility": return 4;
                case "Trinket": return 5;
                default: return -1;
            }
        }

        private static bool IsEquipmentPosition(Vector2i pos)
        {
            return _baseRows >= 1 && pos.y == EquipmentRow && pos.x >= 0 && pos.x < EquipmentSlotCount;
        }

        private static bool IsQuickPosition(Vector2i pos)
        {
            return _baseRows >= 1 && pos.y == QuickRow && pos.x >= 0 && pos.x < QuickSlotCount;
        }

        /// <summary>
        /// True for the hidden cells: equipment row columns 8 and up, and quick row columns 3 and
        /// up.
        /// </summary>
        private static bool IsUnusedReservedPosition(Vector2i pos)
        {
            if (_baseRows < 1)
            {
                return false;
            }
            if (pos.y == EquipmentRow && pos.x >= EquipmentSlotCount)
            {
                return true;
            }
            if (pos.y == QuickRow && pos.x >= QuickSlotCount)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Coin columns accept only coins. Every other equipment column accepts only gear whose
        /// `EquipmentIndex` equals the column, so a helmet fits (0, row) and nothing fits columns 8
        /// and up.
        /// </summary>
        private static bool ItemFitsEquipmentPosition(ItemDrop.ItemData item, Vector2i pos)
        {
            if (item == null || pos.y != EquipmentRow)
            {
                return false;
            }
            if (IsCoinPosition(pos))
            {
                return IsCoin(item);
            }
            var index = EquipmentIndex(item);
            return index >= 0 && pos.x == index;
        }

        /// <summary>
        /// Only rewrites `m_gridPos`; the caller must call `NotifyChanged`. Returns false and
        /// leaves the item in place when the base rows are full.
        /// </summary>
        private static bool MoveToNormalInventory(Inventory inventory, ItemDrop.ItemData item)
        {
            var slot = FindNormalFreeSlot(inventory);
            if (slot.x < 0 || slot.y < 0)
            {
                return false;
            }
            item.m_gridPos = slot;
            return true;
        }

        /// <summary>
        /// Puts an equipped gear item into its own column. An item already in that column counts as
        /// success. A different occupant is swapped into the item's old cell if that cell is a
        /// base-row cell, or else into the first free base-row cell. The move fails, changing
        /// nothing, if there is no such cell.
        /// </summary>
        private static bool MoveEquippedItemToSlot(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null)
            {
                return false;
            }
            var index = EquipmentIndex(item);
            if (index < 0)
            {
                return false;
            }
            var inventory = player.GetInventory();
            var target = new Vector2i(index, EquipmentRow);
            if (item.m_gridPos.x == target.x && item.m_gridPos.y == target.y)
            {
                return true;
            }
            var occupant = inventory.GetItemAt(target.x, target.y);
            var oldPos = item.m_gridPos;
            if (occupant != null && occupant != item)
            {
                // Relocating the occupant before unequipping it means the `UnequipItem` patch
                // already sees it outside the equipment row and does not move it a second time.
                if (IsNormalPosition(oldPos))
                {
                    occupant.m_gridPos = oldPos;
                }
                else
                {
                    var free = FindNormalFreeSlot(inventory);
                    if (free.x < 0 || free.y < 0) return false;
                    occupant.m_gridPos = free;
                }
                if (player.IsItemEquiped(occupant))
                {
                    player.UnequipItem(occupant, false);
                }
            }
            item.m_gridPos = target;
            NotifyChanged(inventory);
            return true;
        }

        /// <summary>
        /// Repair pass run every 0.25 s from `Player.Update`, in three steps. First it evicts items
        /// that don't belong in the reserved rows. Then it equips gear sitting in its matching
        /// column. Last it pulls every equipped gear item into its column. A change notification is
        /// sent only if an item was moved.
        /// </summary>
        private static void NormalizeReservedSlots(Player player)
        {
            if (player == null || _normalizing)
            {
                return;
            }
            _normalizing = true;
            try
            {
                EnsurePlayer(player);
                var inventory = player.GetInventory();
                // Skips work while the base is unknown or too large for the reserved rows.
                if (inventory == null || _baseRows < 1 || _baseRows > 7)
                {
                    return;
                }
                // Iterates a copy of the item list. `pos` is captured before any move, so each
                // item is judged by where it started.
                var snapshot = new List<ItemDrop.ItemData>(inventory.GetAllItems());
                var changed = false;
                foreach (var item in snapshot)
                {
                    if (item == null) continue;
                    var pos = item.m_gridPos;
                    // Wrong gear, non-gear, or a non-coin in a coin column leaves the equipment
                    // row. Items that can't be moved because the base rows are full stay where
                    // they are.
                    if (pos.y == EquipmentRow && !ItemFitsEquipmentPosition(item, pos))
                    {
                        if (MoveToNormalInventory(inventory, item)) changed = true;
                    }
                    if (pos.y == QuickRow && pos.x >= QuickSlotCount)
                    {
                        if (MoveToNormalInventory(inventory, item)) changed = true;
                    }
                    // Rows past the quick row are outside the layout; loaded items can land there
                    // because of the height raise in `InventoryLoadPatch`.
                    if (pos.y > QuickRow)
                    {
                        if (MoveToNormalInventory(inventory, item)) changed = true;
                    }
                }
                for (int x = 0; x < EquipmentSlotCount; x++)
                {
                    var item = inventory.GetItemAt(x, EquipmentRow);
                    // Coin columns 6 and 7 are never equipped.
                    if (x >= 6)
                    {
                        continue;
                    }
                    if (item == null) continue;
                    // Because `_normalizing` is set, this `EquipItem` call reaches
                    // `EquipItemPatch` and `MoveEquippedItemToSlot`. The `UnequipItem` patch stays
                    // passive for anything unequipped as a result.
                    if (ItemFitsEquipmentPosition(item, item.m_gridPos) && !player.IsItemEquiped(item))
                    {
                        player.EquipItem(item, false);
                    }
                }
                // Gear equipped in other ways (from a base row, say) is pulled into its column.
                // `MoveEquippedItemToSlot` sends its own notification when it moves an item.
                foreach (var item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                {
                    if (item == null) continue;
                    if (!player.IsItemEquiped(item)) continue;
                    var idx = EquipmentIndex(item);
                    if (idx < 0) continue;
                    var target = new Vector2i(idx, EquipmentRow);
                    if (item.m_gridPos.x != target.x || item.m_gridPos.y != target.y)
                    {
                        if (MoveEquippedItemToSlot(player, item)) changed = true;
                    }
                }
                if (changed)
                {
                    NotifyChanged(inventory);
                }
            }
            finally
            {
                _normalizing = false;
            }
        }

        /// <summary>
        /// Defaults to allowing input when the reflected `TakeInput` is missing, throws, or doesn't
        /// return a bool.
        /// </summary>
        private static bool CanTakeInput(Player player)
        {
            if (player == null)
            {
                return false;
            }
            if (TakeInputMethod == null)
            {
                return true;
            }
            try
            {
                var value = TakeInputMethod.Invoke(player, null);
                return value is bool flag ? flag : true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Clears `ZInput`'s tracked button state after a quick-slot key is handled. A missing
        /// method or an exception is ignored.
        /// </summary>
        private static void ConsumeVanillaButtonState()
        {
            if (ResetButtonStatusMethod == null)
            {
                return;
            }
            try { ResetButtonStatusMethod.Invoke(null, null); }
            catch { }
        }

        /// <summary>
        /// Quick slot index n is column n of the quick row. An empty slot does nothing.
        /// </summary>
        private static void UseQuickSlot(Player player, int index)
        {
            if (player == null || index < 0 || index >= QuickSlotCount)
            {
                return;
            }
            EnsurePlayer(player);
            var inventory = player.GetInventory();
            var item = inventory.GetItemAt(index, QuickRow);
            if (item != null)
            {
                player.UseItem(inventory, item, false);
            }
        }

        /// <summary>
        /// Equipment columns get fixed names and quick columns the main key of their shortcut; any
        /// other cell gets an empty string.
        /// </summary>
        private static string GetSlotLabel(Vector2i pos)
        {
            if (pos.y == EquipmentRow)
            {
                switch (pos.x)
                {
                    case 0: return "Head";
                    case 1: return "Chest";
                    case 2: return "Legs";
                    case 3: return "Cape";
                    case 4: return "Utility";
                    case 5: return "Trinket";
                    case 6: return "Coin Pouch 1";
                    case 7: return "Coin Pouch 2";
                }
            }
            if (pos.y == QuickRow)
            {
                if (pos.x == 0) return QuickSlot1Key.Value.MainKey.ToString();
                if (pos.x == 1) return QuickSlot2Key.Value.MainKey.ToString();
                if (pos.x == 2) return QuickSlot3Key.Value.MainKey.ToString();
            }
            return "";
        }

        /// <summary>
        /// Finds or creates a stretched TextMeshPro child named `SlotLabelName` on the slot button,
        /// so repeated grid refreshes reuse one label per button.
        /// </summary>
        private static void EnsureSlotLabel(InventoryElement element, Button button, string text)
        {
            var existing = button.transform.Find(SlotLabelName);
            TextMeshProUGUI label = null;
            if (existing != null)
            {
                label = existing.GetComponent<TextMeshProUGUI>();
            }
            if (label == null)
            {
                var go = new GameObject(SlotLabelName, typeof(RectTransform), typeof(TextMeshProUGUI));
                go.transform.SetParent(button.transform, false);
                var rect = go.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                // Insets the label 2 px from each side and 1 px from top and bottom.
                rect.offsetMin = new Vector2(2, 1);
                rect.offsetMax = new Vector2(-2, -1);
                label = go.GetComponent<TextMeshProUGUI>();
                var source = ElementAmountField?.GetValue(element) as TMP_Text;
                if (source != null)
                {
                    label.font = source.font;
                    // Borrows the font of the element's amount text at 55% of its size, never
                    // below 8; e.g. 18 gives 9.9.
                    label.fontSize = Mathf.Max(8f, source.fontSize * 0.55f);
                }
                label.alignment = TextAlignmentOptions.Bottom;
                // Keeps the label from catching pointer events meant for the button.
                label.raycastTarget = false;
            }
            label.enabled = ShowInventoryLabels != null && ShowInventoryLabels.Value;
            label.text = text;
        }

        /// <summary>
        /// Draws the three quick slots with immediate-mode GUI, so it must run during Unity's GUI
        /// pass, where `GUI.Box` and `GUI.Label` are valid.
        /// </summary>
        internal static void DrawHud()
        {
            if (ShowQuickSlotHud == null || !ShowQuickSlotHud.Value)
            {
                return;
            }
            var player = Player.m_localPlayer;
            if (player == null || Hud.instance == null)
            {
                return;
            }
            EnsurePlayer(player);
            var inventory = player.GetInventory();
            if (inventory == null || _baseRows < 1)
            {
                return;
            }
            const float size = 50f;
            const float gap = 5f;
            // Row width is 3 × 50 + 2 × 5 = 160, so on a 1920-pixel screen the boxes start at x =
            // 880, 935 and 990, and they sit 145 pixels above the bottom edge.
            var total = size * QuickSlotCount + gap * (QuickSlotCount - 1);
            var left = (Screen.width - total) / 2f;
            var top = Screen.height - 145f;
            for (int i = 0; i < QuickSlotCount; i++)
            {
                var rect = new Rect(left + i * (size + gap), top, size, size);
                GUI.Box(rect, "");
                var item = inventory.GetItemAt(i, QuickRow);
                if (item != null)
                {
                    var icon = item.GetIcon();
                    if (icon != null && icon.texture != null)
                    {
                        var src = icon.textureRect;
                        var texture = icon.texture;
                        // Converts the sprite's pixel rectangle into 0–1 texture coordinates, so a
                        // sprite packed in an atlas draws only its own region. A 64×64 sprite at
                        // (128, 0) in a 512×512 texture gives (0.25, 0, 0.125, 0.125).
                        var uv = new Rect(src.x / texture.width, src.y / texture.height, src.width / texture.width, src.height / texture.height);
                        GUI.DrawTextureWithTexCoords(new Rect(rect.x + 4, rect.y + 4, rect.width - 8, rect.height - 8), texture, uv);
                    }
                    // The stack count goes in the lower right of the box, and only for stacks
                    // above 1.
                    if (item.m_stack > 1)
                    {
                        GUI.Label(new Rect(rect.x + 27, rect.y + 28, 20, 18), item.m_stack.ToString());
                    }
                }
                var label = "";
                if (i == 0) label = QuickSlot1Key.Value.MainKey.ToString();
                if (i == 1) label = QuickSlot2Key.Value.MainKey.ToString();
                if (i == 2) label = QuickSlot3Key.Value.MainKey.ToString();
                GUI.Label(new Rect(rect.x + 3, rect.y + 2, 30, 18), label);
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdatePatch
        {
            /// <summary>
            /// Runs before each `Player.Update` of the local player. It normalizes at most every
            /// 0.25 s of unscaled time, which keeps running when the time scale is zero. Then it
            /// handles at most one quick-slot key per frame, in the order 1, 2, 3.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }
                EnsurePlayer(__instance);
                if (Time.unscaledTime >= _nextNormalize)
                {
                    _nextNormalize = Time.unscaledTime + 0.25f;
                    NormalizeReservedSlots(__instance);
                }
                // Quick-slot keys are ignored whenever the player can't take input, as reported by
                // `CanTakeInput`.
                if (!CanTakeInput(__instance))
                {
                    return;
                }
                if (QuickSlot1Key.Value.IsDown()) { UseQuickSlot(__instance, 0); ConsumeVanillaButtonState(); return; }
                if (QuickSlot2Key.Value.IsDown()) { UseQuickSlot(__instance, 1); ConsumeVanillaButtonState(); return; }
                if (QuickSlot3Key.Value.IsDown()) { UseQuickSlot(__instance, 2); ConsumeVanillaButtonState(); return; }
            }
        }

        [HarmonyPatch(typeof(Player), "SetInventorySize")]
        private static class SetInventorySizePatch
        {
            /// <summary>
            /// Records the requested row count as the base and enlarges the request by the two
            /// reserved rows when the base is 7 or less; e.g. 4 becomes 6. It also runs while no
            /// local player exists yet.
            /// </summary>
            private static void Prefix(Player __instance, ref int rows)
            {
                if (__instance == null)
                {
                    return;
                }
                if (Player.m_localPlayer != null && __instance != Player.m_localPlayer)
                {
                    return;
                }
                _baseRows = rows;
                if (_baseRows <= 7)
                {
                    rows = Mathf.Min(9, _baseRows + ExtraRows);
                }
            }

            private static void Postfix(Player __instance)
            {
                if (__instance == null || _baseRows < 1)
                {
                    return;
                }
                if (Player.m_localPlayer != null && __instance != Player.m_localPlayer)
                {
                    return;
                }
                if (AddUniqueKeyValueMethod == null)
                {
                    return;
                }
                // Stores the base row count on the player as the unique key "invrows". A missing
                // method or an exception is ignored.
                try { AddUniqueKeyValueMethod.Invoke(__instance, new object[] { "invrows", _baseRows.ToString() }); }
                catch { }
            }
        }

        [HarmonyPatch]
        private static class InventoryLoadPatch
        {
            /// <summary>
            /// Patches whichever of the two `Load` overloads exist.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                var one = AccessTools.Method(typeof(Inventory), "Load", new[] { typeof(ZPackage) });
                var two = AccessTools.Method(typeof(Inventory), "Load", new[] { typeof(ZPackage), typeof(bool) });
                if (one != null) yield return one;
                if (two != null) yield return two;
            }

            /// <summary>
            /// For the duration of `Load`, raises the height by 16 rows straight through the field,
            /// giving room for items whose saved row is beyond the current height. `__state` keeps
            /// the original height; -1 tells the postfix to do nothing.
            /// </summary>
            private static void Prefix(Inventory __instance, out int __state)
            {
                __state = -1;
                if (__instance == null || InventoryHeightField == null)
                {
                    return;
                }
                __state = __instance.GetHeight();
                InventoryHeightField.SetValue(__instance, __state + 16);
            }

            private static void Postfix(Inventory __instance, int __state)
            {
                if (__instance == null || __state < 0 || InventoryHeightField == null)
                {
                    return;
                }
                // Sets the final height to the larger of the original height and the rows actually
                // used. With height 4 and an item loaded in row 5, it becomes max(4, 6) = 6.
                var occupied = OccupiedRows(__instance);
                var desired = Mathf.Max(__state, occupied);
                InventoryHeightField.SetValue(__instance, desired);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
        private static class DropInvalidItemsPatch
        {
            /// <summary>
            /// Before the game's invalid-item check runs, the local player's inventory grows to
            /// cover both reserved rows and every occupied row. With a target of 6 and an item in
            /// row 7, the height becomes 8.
            /// </summary>
            private static void Prefix(Humanoid __instance)
            {
                var player = __instance as Player;
                if (player == null || player != Player.m_localPlayer)
                {
                    return;
                }
                EnsurePlayer(player);
                var inventory = player.GetInventory();
                var desired = Mathf.Max(TargetRows, OccupiedRows(inventory));
                if (inventory.GetHeight() < desired)
                {
                    inventory.SetHeight(desired);
                }
            }
        }

        [HarmonyPatch(typeof(Inventory), "MoveInventoryToGrave")]
        private static class MoveInventoryToGravePatch
        {
            /// <summary>
            /// Grows the grave inventory to at least the source's height or occupied row count, so
            /// items in reserved rows have a matching cell there.
            /// </summary>
            private static void Prefix(Inventory __instance, Inventory original)
            {
                if (__instance == null || original == null)
                {
                    return;
                }
                var desired = Mathf.Max(original.GetHeight(), OccupiedRows(original));
                if (__instance.GetHeight() < desired)
                {
                    __instance.SetHeight(desired);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UnequipDeathDropItems")]
        private static class DeathUnequipPatch
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    _deathUnequip = true;
                }
            }

            /// <summary>
            /// Clears the flag even when the patched method throws, and passes the exception on
            /// unchanged.
            /// </summary>
            private static Exception Finalizer(Exception __exception)
            {
                _deathUnequip = false;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
        private static class FindEmptySlotPatch
        {
            /// <summary>
            /// For the local player's inventory, replaces the game's search and looks only at base
            /// rows, so new items never land in reserved cells. `topFirst` scans from row 0 down,
            /// otherwise from the last base row up; columns always run left to right. Full base
            /// rows give (-1, -1).
            /// </summary>
            private static bool Prefix(Inventory __instance, bool topFirst, ref Vector2i __result)
            {
                if (!IsPlayerInventory(__instance))
                {
                    return true;
                }
                EnsurePlayer(Player.m_localPlayer);
                var width = __instance.GetWidth();
                if (topFirst)
                {
                    for (int y = 0; y < _baseRows; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            if (__instance.GetItemAt(x, y) == null)
                            {
                                __result = new Vector2i(x, y);
                                return false;
                            }
                        }
                    }
                }
                if (!topFirst)
                {
                    for (int y = _baseRows - 1; y >= 0; y--)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            if (__instance.GetItemAt(x, y) == null)
                            {
                                __result = new Vector2i(x, y);
                                return false;
                            }
                        }
                    }
                }
                __result = new Vector2i(-1, -1);
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
        private static class GetEmptySlotsPatch
        {
            /// <summary>
            /// Counts free cells in base rows only, so reserved cells never count as space.
            /// </summary>
            private static bool Prefix(Inventory __instance, ref int __result)
            {
                if (!IsPlayerInventory(__instance))
                {
                    return true;
                }
                EnsurePlayer(Player.m_localPlayer);
                var empty = 0;
                for (int y = 0; y < _baseRows; y++)
                {
                    for (int x = 0; x < __instance.GetWidth(); x++)
                    {
                        if (__instance.GetItemAt(x, y) == null)
                        {
                            empty++;
                        }
                    }
                }
                __result = empty;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
        private static class HaveEmptySlotPatch
        {
            /// <summary>
            /// True as soon as one base-row cell is free; reserved cells are ignored.
            /// </summary>
            private static bool Prefix(Inventory __instance, ref bool __result)
            {
                if (!IsPlayerInventory(__instance))
                {
                    return true;
                }
                EnsurePlayer(Player.m_localPlayer);
                __result = false;
                for (int y = 0; y < _baseRows; y++)
                {
                    for (int x = 0; x < __instance.GetWidth(); x++)
                    {
                        if (__instance.GetItemAt(x, y) == null)
                        {
                            __result = true;
                            return false;
                        }
                    }
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "SlotsUsedPercentage")]
        private static class SlotsUsedPatch
        {
            private static bool Prefix(Inventory __instance, ref float __result)
            {
                if (!IsPlayerInventory(__instance))
                {
                    return true;
                }
                EnsurePlayer(Player.m_localPlayer);
                // Fill level of base rows only. With width 8 and 4 base rows, 8 used cells give 8
                // / 32 × 100 = 25. A total of zero, as with an unknown base, gives 0.
                var total = __instance.GetWidth() * _baseRows;
                var used = 0;
                for (int y = 0; y < _baseRows; y++)
                {
                    for (int x = 0; x < __instance.GetWidth(); x++)
                    {
                        if (__instance.GetItemAt(x, y) != null)
                        {
                            used++;
                        }
                    }
                }
                __result = total > 0 ? (float)used / total * 100f : 0f;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class EquipItemPatch
        {
            /// <summary>
            /// After a successful equip by the local player, gear with a column is moved into it,
            /// displacing whatever sits there as described at `MoveEquippedItemToSlot`.
            /// </summary>
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                if (!__result || item == null)
                {
                    return;
                }
                var player = __instance as Player;
                if (player == null || player != Player.m_localPlayer)
                {
                    return;
                }
                EnsurePlayer(player);
                if (EquipmentIndex(item) < 0)
                {
                    return;
                }
                MoveEquippedItemToSlot(player, item);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static class UnequipItemPatch
        {
            /// <summary>
            /// Before the game unequips gear that sits in columns 0–5 of the equipment row, the
            /// item is moved to the first free base-row cell. It always returns true, so the
            /// unequip itself still runs. When the base rows are full, it logs a warning and the
            /// item stays in its slot. The death, drag and normalize flags skip the move.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                var player = __instance as Player;
                if (player == null || player != Player.m_localPlayer || item == null || _deathUnequip || _uiDragUnequip || _normalizing)
                {
                    return true;
                }
                EnsurePlayer(player);
                if (!IsEquipmentPosition(item.m_gridPos) || IsCoinPosition(item.m_gridPos))
                {
                    return true;
                }
                var slot = FindNormalFreeSlot(player.GetInventory());
                if (slot.x < 0 || slot.y < 0)
                {
                    RalveZoPlugin.ModLog?.LogWarning("Ausrüstung konnte nicht abgelegt werden: normales Inventar ist voll.");
                    return true;
                }
                item.m_gridPos = slot;
                NotifyChanged(player.GetInventory());
                return true;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        private static class SelectedItemPatch
        {
            /// <summary>
            /// Filters clicks on the local player's grid. Hidden cells and equipment cells that
            /// refuse the dragged item block the game's handler. Clicking an empty equipment cell
            /// with nothing dragged is blocked too. Dragging non-coin gear out of the equipment row
            /// unequips it first, with `_uiDragUnequip` set so the drop decides where it ends up.
            /// </summary>
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
            {
                var player = Player.m_localPlayer;
                if (player == null || grid == null)
                {
                    return true;
                }
                EnsurePlayer(player);
                var inv = GridInventoryField?.GetValue(grid) as Inventory;
                if (inv != player.GetInventory())
                {
                    return true;
                }
                if (IsUnusedReservedPosition(pos))
                {
                    return false;
                }
                var drag = GuiDragItemField?.GetValue(__instance) as ItemDrop.ItemData;
                if (IsEquipmentPosition(pos))
                {
                    if (drag != null && !ItemFitsEquipmentPosition(drag, pos))
                    {
                        return false;
                    }
                    if (drag == null && item == null)
                    {
                        return false;
                    }
                }
                if (drag != null && IsEquipmentPosition(drag.m_gridPos) && !IsEquipmentPosition(pos) && !IsCoinPosition(drag.m_gridPos))
                {
                    _uiDragUnequip = true;
                    try
                    {
                        player.UnequipItem(drag, true);
                    }
                    finally
                    {
                        _uiDragUnequip = false;
                    }
                }
                return true;
            }

            /// <summary>
            /// After a click lands on a gear column, a fitting item that isn't equipped yet is
            /// equipped; coin columns are skipped.
            /// </summary>
            private static void Postfix(InventoryGrid grid, Vector2i pos)
            {
                var player = Player.m_localPlayer;
                if (player == null || grid == null)
                {
                    return;
                }
                var inv = GridInventoryField?.GetValue(grid) as Inventory;
                if (inv != player.GetInventory() || !IsEquipmentPosition(pos))
                {
                    return;
                }
                var item = inv.GetItemAt(pos.x, pos.y);
                if (item != null && ItemFitsEquipmentPosition(item, pos) && !IsCoinPosition(pos) && !player.IsItemEquiped(item))
                {
                    player.EquipItem(item, true);
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static class InventoryGridGuiPatch
        {
            /// <summary>
            /// After each redraw of the player's grid, it shows the used reserved cells with their
            /// labels and deactivates the hidden cells in the reserved rows. Base-row elements are
            /// left untouched.
            /// </summary>
            private static void Postfix(InventoryGrid __instance)
            {
                var player = Player.m_localPlayer;
                if (player == null || __instance == null)
                {
                    return;
                }
                EnsurePlayer(player);
                var inv = GridInventoryField?.GetValue(__instance) as Inventory;
                if (inv != player.GetInventory())
                {
                    return;
                }
                var elements = GridElementsField?.GetValue(__instance) as List<InventoryElement>;
                if (elements == null)
                {
                    return;
                }
                foreach (var element in elements)
                {
                    if (element == null)
                    {
                        continue;
                    }
                    // Reads the element's `Position` value through its backing field.
                    var pos = (Vector2i)ElementPositionField.GetValue(element);
                    if (pos.y != EquipmentRow && pos.y != QuickRow)
                    {
                        continue;
                    }
                    var button = ElementButtonField?.GetValue(element) as Button;
                    if (button == null)
                    {
                        continue;
                    }
                    var used = IsEquipmentPosition(pos) || IsQuickPosition(pos);
                    button.gameObject.SetActive(used);
                    if (used)
                    {
                        var text = GetSlotLabel(pos);
                        EnsureSlotLabel(element, button, text);
                    }
                }
            }
        }
    }
}
