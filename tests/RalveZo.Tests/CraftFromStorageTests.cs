/*
 * Checks crafting, building, paying and smelter feeding against the player's pack plus nearby
 * chests. Each test builds its own chests and stations at x offsets from its player, calls the
 * game's own methods directly (HaveRequirementItems, ConsumeResources, HaveRequirements,
 * SetupRequirement, OnAddOre, OnAddFuel) and asserts item counts in the pack and in the chests.
 * Settings changed with Set are put back after the test.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace RalveZo.Tests
{
    public class CraftFromStorageTests : PluginTest
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own wood prefab.
        /// </summary>
        private readonly GameObject _wood = Prefab("Wood");

        public CraftFromStorageTests(PluginFixture host) : base(host)
        {
        }

        /// <summary>
        /// One requirement of the given amount; with no prefab it asks for wood. upgrader sets
        /// m_upgraderResource, which the station test switches on for the stone.
        /// </summary>
        private Piece.Requirement Needs(int amount, GameObject prefab = null, bool upgrader = false)
        {
            return new Piece.Requirement { m_resItem = (prefab ?? _wood).GetComponent<ItemDrop>(), m_amount = amount, m_upgraderResource = upgrader };
        }

        /// <summary>
        /// The false second argument is the discover flag; the station test shows that passing true
        /// ignores chest contents.
        /// </summary>
        private bool CanCraft(params Piece.Requirement[] resources) => Player.HaveRequirementItems(new Recipe { m_resources = resources }, false, 1, 1);

        /// <summary>
        /// upgrader sets m_upgrader, which the station test uses to decide whether upgrade-only
        /// ingredients still count.
        /// </summary>
        private CraftingStation Station(string name, float distance, bool upgrader = false)
        {
            var station = new GameObject(name, typeof(CraftingStation)).GetComponent<CraftingStation>();
            station.m_name = name;
            station.m_upgrader = upgrader;
            station.transform.position = new Vector3(Player.transform.position.x + distance, 0f, 0f);
            return station;
        }

        /// <summary>
        /// Accepts exactly one kind of ore and burns the given fuel.
        /// </summary>
        private static Smelter SmelterFor(GameObject ore, GameObject fuel)
        {
            var smelter = new GameObject("Smelter", typeof(Smelter)).GetComponent<Smelter>();
            smelter.m_ores.Add(ore.GetComponent<ItemDrop>());
            smelter.m_fuelItem = fuel.GetComponent<ItemDrop>();
            return smelter;
        }

        /// <summary>
        /// The chest at 99 lies inside the default radius of 100 and the one at 101 lies outside.
        /// The child collider on the near chest must not make it appear a second time.
        /// </summary>
        [Fact]
        public void NearbyContainers_GiveEachChestInRangeOnce()
        {
            var near = Chest(99f);
            new GameObject("Lid", typeof(Collider)).transform.SetParent(near.transform, false);
            near.transform.Find("Lid").position = near.transform.position;
            Chest(101f);

            Assert.Equal(new[] { near }, CraftFromStorageModule.GetNearbyContainers(Player.transform.position));
        }

        /// <summary>
        /// A private chest counts only for its creator, so the foreign one at 20 is left out. A
        /// radius of 1000 reads back as 500, so the value is held at 500 and the chest at 300 comes
        /// into range. With Enabled off, no chest is returned at all.
        /// </summary>
        [Fact]
        public void NearbyContainers_FollowAccessRadiusAndSwitch()
        {
            var own = Chest(10f);
            own.m_private = true;
            own.m_creator = Player.GetPlayerID();
            var foreign = Chest(20f);
            foreign.m_private = true;
            foreign.m_creator = -1;
            var far = Chest(300f);
            Assert.Equal(new[] { own }, CraftFromStorageModule.GetNearbyContainers(Player.transform.position));

            Set(CraftFromStorageModule.SearchRadius, 1000);
            Assert.Equal(500, CraftFromStorageModule.SearchRadius.Value);
            Assert.Equal(new[] { own, far }, CraftFromStorageModule.GetNearbyContainers(Player.transform.position));

            Set(CraftFromStorageModule.Enabled, false);
            Assert.Empty(CraftFromStorageModule.GetNearbyContainers(Player.transform.position));
        }

        /// <summary>
        /// 3 wood in the pack plus 2 in a chest meet a need of 5. Removing one wood from the chest
        /// leaves 4, and the check fails.
        /// </summary>
        [Fact]
        public void Crafting_CountsInventoryAndChestsTogether()
        {
            Give(_wood, 3, 0, 0);
            var chest = Chest(5f, _wood, 2);
            Assert.True(CanCraft(Needs(5)));

            chest.GetInventory().RemoveItem("Wood", 1);
            Assert.False(CanCraft(Needs(5)));
        }

        /// <summary>
        /// The 9 stone are upgrade-only. With no station, or at a workbench without m_upgrader,
        /// they are ignored. At the forge they must be met, and a need of 0 passes. With
        /// m_requireOnlyOneIngredient, one met resource is enough: 1 wood passes, but 2 wood with
        /// only 1 available fails. With discover true, the wood in the chest does not count.
        /// </summary>
        [Fact]
        public void Crafting_FollowsStationOnlyOneIngredientDiscoverAndSwitch()
        {
            var stone = Prefab("Stone");
            Chest(5f, _wood, 1);
            var upgradeOnly = Needs(9, stone, true);
            Assert.True(CanCraft(Needs(1), upgradeOnly));

            Player.m_currentStation = Station("forge", 1f, true);
            Assert.False(CanCraft(Needs(1), upgradeOnly));
            Assert.True(CanCraft(Needs(1), Needs(0, stone, true)));

            Player.m_currentStation = Station("workbench", 1f);
            Assert.True(CanCraft(Needs(1), upgradeOnly));
            Assert.True(Player.HaveRequirementItems(new Recipe { m_resources = new[] { Needs(5, stone), Needs(1) }, m_requireOnlyOneIngredient = true }, false, 1, 1));
            Assert.False(Player.HaveRequirementItems(new Recipe { m_resources = new[] { Needs(5, stone), Needs(2) }, m_requireOnlyOneIngredient = true }, false, 1, 1));

            Assert.False(Player.HaveRequirementItems(new Recipe { m_resources = new[] { Needs(1) } }, true, 1, 1));
            Set(CraftFromStorageModule.Enabled, false);
            Assert.False(CanCraft(Needs(1)));
        }

        /// <summary>
        /// The need is 6, with 3 in the pack and 1 + 4 in the chests. The pack is emptied first,
        /// then 3 more come out of the chests, leaving 2 between them; which chest pays is not
        /// fixed here.
        /// </summary>
        [Fact]
        public void Paying_TakesFromInventoryFirstThenChests_NeverMore()
        {
            Give(_wood, 3, 0, 0);
            var first = Chest(5f, _wood, 1);
            var second = Chest(6f, _wood, 4);

            Player.ConsumeResources(new[] { Needs(6) }, 1, -1, 1);

            Assert.Equal(0, Inventory.CountItems("Wood"));
            Assert.Equal(2, first.GetInventory().CountItems("Wood") + second.GetInventory().CountItems("Wood"));
        }

        /// <summary>
        /// 1 wood in the pack plus 3 in a chest cover a piece needing 4.
        /// </summary>
        [Fact]
        public void Building_CountsInventoryAndChests()
        {
            var piece = new Piece { m_resources = new[] { Needs(4) } };
            Give(_wood, 1, 0, 0);
            Chest(5f, _wood, 3);

            Assert.True(Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        }

        /// <summary>
        /// With only 1 of 4 wood reachable, CanBuild and IsKnown fail but CanAlmostBuild passes.
        /// The piece's free-build global key lifts the resource check; it is removed again so later
        /// tests don't inherit it. The bench needs its workbench: the workbench must be known for
        /// CanAlmostBuild and in reach for CanBuild, and at 30 units it is not. A piece with m_dlc
        /// set is refused.
        /// </summary>
        [Fact]
        public void Building_FollowsFreeBuildStationDlcAndModes()
        {
            var piece = new Piece { m_resources = new[] { Needs(4) } };
            Chest(5f, _wood, 1);
            Assert.False(Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            Assert.True(Player.HaveRequirements(piece, Player.RequirementMode.CanAlmostBuild));
            Assert.False(Player.HaveRequirements(piece, Player.RequirementMode.IsKnown));

            ZoneSystem.instance.SetGlobalKey(piece.FreeBuildKey());
            Assert.True(Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
            ZoneSystem.instance.RemoveGlobalKey(piece.FreeBuildKey());

            var bench = new Piece { m_craftingStation = Station("$piece_workbench", 30f), m_resources = new[] { Needs(1) } };
            Assert.False(Player.HaveRequirements(bench, Player.RequirementMode.CanBuild));
            Assert.False(Player.HaveRequirements(bench, Player.RequirementMode.CanAlmostBuild));
            // Traverse reaches the private m_knownStations dictionary and enters the workbench
            // name with the value 1.
            Traverse.Create(Player).Field<Dictionary<string, int>>("m_knownStations").Value["$piece_workbench"] = 1;
            Assert.True(Player.HaveRequirements(bench, Player.RequirementMode.CanAlmostBuild));
            bench.m_craftingStation.transform.position = Player.transform.position;
            Assert.True(Player.HaveRequirements(bench, Player.RequirementMode.CanBuild));

            Assert.False(Player.HaveRequirements(new Piece { m_dlc = "beta" }, Player.RequirementMode.CanBuild));
        }

        /// <summary>
        /// SetupRequirement writes into the child named res_amount. With 3 wood in the pack and 4
        /// in a chest, it shows needed over available, "5/7", in white. With combined amounts off,
        /// it shows only "5", in red.
        /// </summary>
        [Fact]
        public void RequirementAmount_ShowsNeededOverAvailableWithChests()
        {
            var root = new GameObject("Requirement").transform;
            var amount = new GameObject("res_amount", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            amount.transform.SetParent(root, false);
            Give(_wood, 3, 0, 0);
            Chest(5f, _wood, 4);

            InventoryGui.SetupRequirement(root, Needs(5), Player, true, 1, 1);
            Assert.Equal("5/7", amount.text);
            Assert.Equal(Color.white, amount.color);

            Set(CraftFromStorageModule.ShowCombinedAmounts, false);
            InventoryGui.SetupRequirement(root, Needs(5), Player, true, 1, 1);
            Assert.Equal("5", amount.text);
            Assert.Equal(Color.red, amount.color);
        }

        /// <summary>
        /// With feeding on and an empty pack, each call takes exactly one unit from the chest. The
        /// queue gets one ore and the fuel becomes 1. The chest keeps 2 ore and 1 coal, and nothing
        /// passes through the player's inventory.
        /// </summary>
        [Fact]
        public void Smelter_IsFedOneOreAndOneFuelFromAChest()
        {
            Set(CraftFromStorageModule.FeedProcessingStations, true);
            var ore = Prefab("CopperOre");
            var coal = Prefab("Coal");
            var smelter = SmelterFor(ore, coal);
            var chest = Chest(5f, ore, 3);
            chest.GetInventory().AddItem(coal, 2);

            Assert.True(smelter.OnAddOre(Player, null));
            Assert.True(smelter.OnAddFuel(Player, null));

            Assert.Equal(new[] { "CopperOre" }, smelter.m_queue);
            Assert.Equal(1, smelter.m_fuel);
            Assert.Equal(2, chest.GetInventory().CountItems("CopperOre"));
            Assert.Equal(1, chest.GetInventory().CountItems("Coal"));
            Assert.Empty(Inventory.GetAllItems());
        }

        /// <summary>
        /// Feeding is off by default, so the first call fails. With feeding on but all 32 normal
        /// cells full, neither call touches the chest. Once the pack holds its own ore, that ore is
        /// used and the chest still has 3.
        /// </summary>
        [Fact]
        public void Smelter_TakesFromTheChestOnlyWhenSwitchedOnAndThePlayerCarriesNoneButHasRoom()
        {
            var ore = Prefab("CopperOre");
            var coal = Prefab("Coal");
            var smelter = SmelterFor(ore, coal);
            var chest = Chest(5f, ore, 3);
            chest.GetInventory().AddItem(coal, 2);
            Assert.False(smelter.OnAddOre(Player, null));

            Set(CraftFromStorageModule.FeedProcessingStations, true);
            FillNormalRows();
            Assert.False(smelter.OnAddOre(Player, null));
            Assert.False(smelter.OnAddFuel(Player, null));
            Assert.Equal(3, chest.GetInventory().CountItems("CopperOre"));
            Assert.Equal(2, chest.GetInventory().CountItems("Coal"));

            // Give adds to this same list, so clearing it empties the pack.
            Inventory.GetAllItems().Clear();
            Give(ore, 1, 0, 0);
            Assert.True(smelter.OnAddOre(Player, null));
            Assert.Equal(3, chest.GetInventory().CountItems("CopperOre"));
        }
    }
}
