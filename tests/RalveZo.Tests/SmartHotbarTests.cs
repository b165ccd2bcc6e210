/*
 * Checks hotbar refilling. Each test lets one camera LateUpdate record row 0, then changes the
 * inventory and runs a second LateUpdate to trigger the refill.
 */
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace RalveZo.Tests
{
    public class SmartHotbarTests : PluginTest
    {
        public SmartHotbarTests(PluginFixture host) : base(host)
        {
        }

        private void CameraFrame() => Host.Camera.SendMessage("LateUpdate");

        /// <summary>
        /// The single meat at (2,0) is eaten, so the 6-stack from (4,2) moves into the emptied
        /// cell.
        /// </summary>
        [Fact]
        public void EatenHotbarStack_IsRefilledFromTheNormalRows()
        {
            var meat = Prefab("Meat", ItemType.Consumable);
            var first = Give(meat, 1, 2, 0);
            var second = Give(meat, 6, 4, 2);
            CameraFrame();

            Player.UseItem(Inventory, first, false);
            CameraFrame();

            Assert.Same(second, Inventory.GetItemAt(2, 0));
        }

        /// <summary>
        /// The resin moved out of (1,0) by hand is still in the inventory, so its cell is not
        /// refilled. The eaten berries at (3,0) have matching stacks only in quick slot (1,5) and
        /// hotbar cell (7,0), and neither is taken.
        /// </summary>
        [Fact]
        public void MovedStacksAndReservedOrHotbarCells_AreNotTaken()
        {
            var resin = Prefab("Resin");
            var moved = Give(resin, 1, 1, 0);
            var spare = Give(resin, 1, 3, 2);
            var berries = Prefab("Berries", ItemType.Consumable);
            var eaten = Give(berries, 1, 3, 0);
            var inQuickRow = Give(berries, 1, 1, 5);
            var inHotbar = Give(berries, 1, 7, 0);
            CameraFrame();

            moved.m_gridPos = new Vector2i(5, 1);
            Player.UseItem(Inventory, eaten, false);
            CameraFrame();

            Assert.Null(Inventory.GetItemAt(1, 0));
            Assert.Null(Inventory.GetItemAt(3, 0));
            Assert.Equal(new Vector2i(3, 2), At(spare));
            Assert.Equal(new Vector2i(1, 5), At(inQuickRow));
            Assert.Equal(new Vector2i(7, 0), At(inHotbar));
        }
    }
}
