/*
 * Checks the settings bound at start-up and that a newly spawned player's inventory has been
 * reshaped by the plug-in.
 */
using UnityEngine;
using Xunit;

namespace RalveZo.Tests
{
    public class StartTests : PluginTest
    {
        public StartTests(PluginFixture host) : base(host)
        {
        }

        [Fact]
        public void Start_BindsDefaultSettingsAndPatchesTheNewPlayer()
        {
            Assert.True(CraftFromStorageModule.Enabled.Value);
            Assert.Equal(100, CraftFromStorageModule.SearchRadius.Value);
            Assert.True(CraftFromStorageModule.ShowCombinedAmounts.Value);
            Assert.False(CraftFromStorageModule.FeedProcessingStations.Value);
            Assert.Equal(KeyCode.Z, EquipmentQuickSlotsModule.QuickSlot1Key.Value.MainKey);
            Assert.Equal(KeyCode.V, EquipmentQuickSlotsModule.QuickSlot2Key.Value.MainKey);
            Assert.Equal(KeyCode.B, EquipmentQuickSlotsModule.QuickSlot3Key.Value.MainKey);
            Assert.True(EquipmentQuickSlotsModule.ShowInventoryLabels.Value);
            Assert.True(EquipmentQuickSlotsModule.ShowQuickSlotHud.Value);

            // Four normal rows plus two reserved rows give 6; custom data keeps the normal row
            // count as the string "4".
            Assert.Equal(6, Inventory.GetHeight());
            Assert.Equal("4", Player.m_customData["invrows"]);
        }
    }
}
