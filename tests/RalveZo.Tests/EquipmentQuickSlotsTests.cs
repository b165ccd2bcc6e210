/*
 * Checks the two reserved rows added below the player's four normal rows. Row 4 holds equipped
 * armour and the coin cells; row 5 holds three quick slots bound to Z, V and B. Tests put items
 * straight into cells with Give, run a player frame by sending Update, and then check positions,
 * equipped flags, captured console output, grid labels and the HUD calls recorded in GUI.Drawn.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace RalveZo.Tests
{
    public class EquipmentQuickSlotsTests : PluginTest
    {
        public EquipmentQuickSlotsTests(PluginFixture host) : base(host)
        {
        }

        /// <summary>
        /// Reserved-row tidying and quick-slot keys only take effect once this frame has run.
        /// </summary>
        private void PlayerFrame() => Player.gameObject.SendMessage("Update");

        /// <summary>
        /// The grid's cell children are named "x,y", which the label test looks up.
        /// </summary>
        private InventoryGrid OpenGrid()
        {
            var grid = new GameObject("Grid", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
            grid.UpdateInventory(Inventory);
            return grid;
        }

        /// <summary>
        /// Console.Out is restored in finally, so a throwing action does not leave later output
        /// redirected.
        /// </summary>
        private static string CaptureLog(Action action)
        {
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>
        /// An equipped helmet and meat in quick slot (0,5) are saved and loaded into an 8×4
        /// inventory, which comes back 6 high with both items. After the height is cut back to 4,
        /// DropInvalidItems still keeps both. On death the helmet is unequipped and stays at (0,4),
        /// and both items move into the grave.
        /// </summary>
        [Fact]
        public void ExtraRows_SurviveLoadDropCheckAndDeath()
        {
            var helmet = Give(Prefab("Helmet", ItemType.Helmet), 1, 0, 0);
            Player.EquipItem(helmet, false);
            var meat = Give(Prefab("Meat", ItemType.Consumable), 3, 0, 5);
            var saved = new ZPackage();
            Inventory.Save(saved);
            var loaded = new Inventory("Loaded", 8, 4);
            loaded.Load(saved);
            Assert.Equal(6, loaded.GetHeight());
            Assert.Equal(2, loaded.GetAllItems().Count);

            Inventory.SetHeight(4);
            Player.DropInvalidItems();
            Assert.Equal(2, Inventory.GetAllItems().Count);

            Player.UnequipDeathDropItems();
            Assert.False(helmet.m_equipped);
            Assert.Equal(new Vector2i(0, 4), At(helmet));
            var grave = new Inventory("Grave", 8, 4);
            grave.MoveInventoryToGrave(Inventory);
            Assert.Contains(helmet, grave.GetAllItems());
            Assert.Contains(meat, grave.GetAllItems());
        }

        /// <summary>
        /// Wood holds (0,0), so unequipping sends the helmet from its cell (0,4) to the first free
        /// normal cell, (1,0), not back to (3,2).
        /// </summary>
        [Fact]
        public void Equipping_MovesArmourToItsCell_UnequippingToTheFirstFreeCell()
        {
            Give(Prefab("Wood"), 1, 0, 0);
            var helmet = Give(Prefab("Helmet", ItemType.Helmet), 1, 3, 2);

            Player.UseItem(Inventory, helmet, true);
            Assert.True(helmet.m_equipped);
            Assert.Equal(new Vector2i(0, 4), At(helmet));

            Player.UseItem(Inventory, helmet, true);
            Assert.False(helmet.m_equipped);
            Assert.Equal(new Vector2i(1, 0), At(helmet));
        }

        /// <summary>
        /// Equipping the tunic moves it to the chest cell (1,4), and the stick there swaps into the
        /// tunic's old cell (2,2). With all 32 normal cells full, unequipping leaves the tunic
        /// where it is and logs the exact message matched.
        /// </summary>
        [Fact]
        public void EquipmentRow_SwapsTheOccupant_AndUnequipsInPlaceWhenFull()
        {
            var stick = Give(Prefab("Stick"), 1, 1, 4);
            var chest = Give(Prefab("Tunic", ItemType.Chest), 1, 2, 2);
            Player.EquipItem(chest, false);
            Assert.Equal(new Vector2i(1, 4), At(chest));
            Assert.Equal(new Vector2i(2, 2), At(stick));

            Inventory.GetAllItems().Remove(stick);
            FillNormalRows();
            var log = CaptureLog(() => Player.UnequipItem(chest, false));
            Assert.False(chest.m_equipped);
            Assert.Equal(new Vector2i(1, 4), At(chest));
            Assert.Contains("Ausrüstung konnte nicht abgelegt werden: normales Inventar ist voll.", log);
        }

        /// <summary>
        /// Stone and stick don't belong in reserved cells, so they move to the first free normal
        /// cells in order. Coins stay on the coin cell (6,4), and a helmet lying on the head cell
        /// is equipped.
        /// </summary>
        [Fact]
        public void PlayerUpdate_KeepsTheReservedRowsInOrder()
        {
            var stone = Give(Prefab("Stone"), 1, 2, 4);
            var stick = Give(Prefab("Stick"), 1, 4, 5);
            var coins = Give(Prefab("Coins"), 50, 6, 4);
            var helmet = Give(Prefab("Helmet", ItemType.Helmet), 1, 0, 4);

            PlayerFrame();

            Assert.Equal(new Vector2i(0, 0), At(stone));
            Assert.Equal(new Vector2i(1, 0), At(stick));
            Assert.Equal(new Vector2i(6, 4), At(coins));
            Assert.True(helmet.m_equipped);
        }

        /// <summary>
        /// Z is quick slot 1 at (0,5): one meat is eaten, 3 → 2, and the press is consumed, so
        /// GetKeyDown no longer reports it.
        /// </summary>
        [Fact]
        public void QuickSlotKey_UsesItsItemAndIsConsumed()
        {
            var meat = Give(Prefab("Meat", ItemType.Consumable), 3, 0, 5);

            Input.PressKey(KeyCode.Z);
            PlayerFrame();

            Assert.Equal(2, meat.m_stack);
            Assert.False(Input.GetKeyDown(KeyCode.Z));
        }

        /// <summary>
        /// V uses slot (1,5) and equips the cape. B on the empty slot (2,5) changes nothing: there
        /// is still one item and the cape stays equipped.
        /// </summary>
        [Fact]
        public void QuickSlotKeys_EquipEquipment_AndAnEmptySlotDoesNothing()
        {
            var cape = Give(Prefab("Cape", ItemType.Shoulder), 1, 1, 5);

            Input.PressKey(KeyCode.V);
            PlayerFrame();
            Assert.True(cape.m_equipped);

            Input.PressKey(KeyCode.B);
            PlayerFrame();
            Assert.Single(Inventory.GetAllItems());
            Assert.True(cape.m_equipped);
        }

        /// <summary>
        /// AddItem returns null with all 32 normal cells full, even though rows 4 and 5 are empty.
        /// </summary>
        [Fact]
        public void Pickup_NeverLandsInTheReservedRows()
        {
            FillNormalRows();

            Assert.Null(Inventory.AddItem(Prefab("Flint"), 1));
            Assert.Equal(32, Inventory.GetAllItems().Count);
        }

        /// <summary>
        /// With a stone at (7,3) and a cape in row 4, FindEmptySlot(true) returns (0,0) and
        /// FindEmptySlot(false) returns (0,3). The counts cover only the 32 normal cells: 31 free,
        /// 1/32 used. An empty chest keeps its own size and reports (0,1) and 10 free cells.
        /// </summary>
        [Fact]
        public void SlotQueries_CountOnlyTheNormalRows_OfThePlayerInventoryAlone()
        {
            Give(Prefab("Stone"), 1, 7, 3);
            Give(Prefab("Cape", ItemType.Shoulder), 1, 3, 4);
            Assert.Equal(new Vector2i(0, 0), Inventory.FindEmptySlot(true));
            Assert.Equal(new Vector2i(0, 3), Inventory.FindEmptySlot(false));
            Assert.Equal(31, Inventory.GetEmptySlots());
            Assert.Equal(100f / 32, Inventory.SlotsUsedPercentage(), 3);

            FillNormalRows();
            Assert.Equal(new Vector2i(-1, -1), Inventory.FindEmptySlot(false));
            Assert.False(Inventory.HaveEmptySlot());

            var chest = Chest(1f).GetInventory();
            Assert.Equal(new Vector2i(0, 1), chest.FindEmptySlot(false));
            Assert.Equal(10, chest.GetEmptySlots());
        }

        /// <summary>
        /// The first click picks the helmet up; the second drops it on the empty head cell (0,4),
        /// which also equips it.
        /// </summary>
        [Fact]
        public void Click_PutsFittingEquipmentOnItsCellAndEquipsIt()
        {
            var gui = new GameObject("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
            var grid = OpenGrid();
            var helmet = Give(Prefab("Helmet", ItemType.Helmet), 1, 2, 1);

            gui.OnSelectedItem(grid, helmet, At(helmet));
            gui.OnSelectedItem(grid, null, new Vector2i(0, 4));

            Assert.Equal(new Vector2i(0, 4), At(helmet));
            Assert.True(helmet.m_equipped);
        }

        /// <summary>
        /// The stone is refused on the unused cell (3,5) and on the armour cell (2,4), so it stays
        /// at (0,0). The equipped helmet, which sits at (0,4), dropped on normal cell (5,2) lands
        /// there and is unequipped.
        /// </summary>
        [Fact]
        public void Click_RefusesUnusedAndUnfittingCells_AndUnequipsWhatLeavesTheRow()
        {
            var gui = new GameObject("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
            var grid = OpenGrid();
            var stone = Give(Prefab("Stone"), 1, 0, 0);
            var helmet = Give(Prefab("Helmet", ItemType.Helmet), 1, 1, 0);
            Player.EquipItem(helmet, false);

            gui.OnSelectedItem(grid, stone, At(stone));
            gui.OnSelectedItem(grid, null, new Vector2i(3, 5));
            gui.OnSelectedItem(grid, null, new Vector2i(2, 4));
            Assert.Equal(new Vector2i(0, 0), At(stone));
            gui.OnSelectedItem(grid, null, new Vector2i(2, 1));

            gui.OnSelectedItem(grid, helmet, At(helmet));
            gui.OnSelectedItem(grid, null, new Vector2i(5, 2));
            Assert.Equal(new Vector2i(5, 2), At(helmet));
            Assert.False(helmet.m_equipped);
        }

        /// <summary>
        /// Each used reserved cell gets a child label. The unused cell (3,5) is hidden while (2,5)
        /// stays active, and a normal cell such as (0,3) gets no label. Switching labels off and
        /// refreshing disables the text but keeps the label object.
        /// </summary>
        [Fact]
        public void InventoryGrid_LabelsUsedReservedCellsAndHidesUnusedOnes()
        {
            var grid = OpenGrid();

            string Label(string cell) => grid.transform.Find(cell).Find("RalveZo_SlotLabel")?.GetComponent<TextMeshProUGUI>().text;
            var labels = new[] { "0,4", "1,4", "2,4", "3,4", "4,4", "5,4", "6,4", "7,4", "0,5", "1,5", "2,5" }.Select(Label);
            Assert.Equal(new[] { "Head", "Chest", "Legs", "Cape", "Utility", "Trinket", "Coin Pouch 1", "Coin Pouch 2", "Z", "V", "B" }, labels);
            Assert.False(grid.transform.Find("3,5").gameObject.activeSelf);
            Assert.True(grid.transform.Find("2,5").gameObject.activeSelf);
            Assert.Null(Label("0,3"));

            Set(EquipmentQuickSlotsModule.ShowInventoryLabels, false);
            grid.UpdateGui();
            Assert.False(grid.transform.Find("0,4").Find("RalveZo_SlotLabel").GetComponent<TextMeshProUGUI>().enabled);
        }

        /// <summary>
        /// 4 meat in slot 1 give three boxes, one icon and a count label '4'. The key captions are
        /// the labels 30 wide and 18 high. With the HUD setting off, OnGUI draws nothing.
        /// </summary>
        [Fact]
        public void Hud_DrawsThreeQuickSlotBoxes_AndNothingWhenOff()
        {
            Give(Prefab("Meat", ItemType.Consumable), 4, 0, 5);
            GUI.Drawn.Clear();
            Host.Manager.SendMessage("OnGUI");

            Assert.Equal(3, GUI.Drawn.Count(line => line.StartsWith("Box")));
            Assert.Single(GUI.Drawn, line => line.StartsWith("Texture (884, 939"));
            Assert.Contains("Label (907, 963, 20, 18) '4'", GUI.Drawn);
            Assert.Equal(new[] { "'Z'", "'V'", "'B'" }, GUI.Drawn.Where(line => line.Contains(", 30, 18)")).Select(line => line.Split(' ').Last()));

            Set(EquipmentQuickSlotsModule.ShowQuickSlotHud, false);
            GUI.Drawn.Clear();
            Host.Manager.SendMessage("OnGUI");
            Assert.Empty(GUI.Drawn);
        }
    }
}
