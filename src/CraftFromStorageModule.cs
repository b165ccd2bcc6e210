/*
 * Lets crafting, upgrading, building and filling smelters use materials from containers near the
 * player as well as the player's own inventory. GetNearbyContainers finds the containers the local
 * player may open inside a configurable physics sphere, and CountAvailable adds their counts to
 * the player's inventory count. Harmony prefixes replace the game's requirement checks and
 * resource consumption with versions based on that combined count. Consumption takes from the
 * player first and then from containers. A postfix rewrites the amount text in requirement rows,
 * and two smelter prefixes move one item from a container into the player's inventory before the
 * game's own add-ore or add-fuel logic runs. The config entries are null until Bind has run, and
 * until then every patch defers to the original game method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RalveZo
{
    internal static class CraftFromStorageModule
    {
        /// <summary>
        /// Master switch checked by GetNearbyContainers and by each patch; a null or false value
        /// makes them return early or run the original game method.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Used directly as the Physics.OverlapSphere radius in meters; the AcceptableValueRange
        /// restricts it to 1 through 500.
        /// </summary>
        internal static ConfigEntry<int> SearchRadius;
        internal static ConfigEntry<bool> ShowCombinedAmounts;
        internal static ConfigEntry<bool> FeedProcessingStations;

        /// <summary>
        /// Reflection handles resolved once when the class loads. Each use checks for null, and if
        /// CheckAccess is not found, CanAccess treats every container as accessible.
        /// </summary>
        private static readonly MethodInfo ContainerCheckAccess =
            AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });

        private static readonly MethodInfo GetCurrentCraftingStation =
            AccessTools.Method(typeof(Player), "GetCurrentCraftingStation");

        /// <summary>
        /// Read as a Dictionary&lt;string, int&gt; keyed by station name, and only consulted for
        /// the CanAlmostBuild requirement mode.
        /// </summary>
        private static readonly FieldInfo KnownStationsField =
            AccessTools.Field(typeof(Player), "m_knownStations");

        /// <summary>
        /// Invoked with arbitrary inventories, including container inventories, to ask which item
        /// in that inventory this smelter would accept.
        /// </summary>
        private static readonly MethodInfo FindCookableItem =
            AccessTools.Method(typeof(Smelter), "FindCookableItem", new[] { typeof(Inventory) });

        private static readonly FieldInfo SmelterFuelItem =
            AccessTools.Field(typeof(Smelter), "m_fuelItem");

        /// <summary>
        /// Creates the four entries in the "03 - Craft From Storage" section; it must run before
        /// the patches and GetNearbyContainers do anything.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("03 - Craft From Storage", "Enabled", true,
                "Erlaubt Craften, Upgraden und Bauen mit Materialien aus nahen Kisten.");

            SearchRadius = config.Bind("03 - Craft From Storage", "SearchRadiusMeters", 100,
                new ConfigDescription(
                    "Reichweite in Metern für Craften, Upgraden und Bauen aus Kisten. Einstellbar von 1 bis 500 Meter.",
                    new AcceptableValueRange<int>(1, 500)));

            ShowCombinedAmounts = config.Bind("03 - Craft From Storage", "ShowCombinedAmounts", true,
                "Zeigt Inventar + Kisten gemeinsam als verfügbare Materialmenge an.");

            FeedProcessingStations = config.Bind("03 - Craft From Storage", "FeedProcessingStations", false,
                "Erlaubt beim manuellen Befüllen von Öfen/Meilern Material aus Kisten. Bei serverseitigem AutoProcess besser AUS lassen.");
        }

        /// <summary>
        /// Returns each accessible container within SearchRadius of position exactly once, in the
        /// order its colliders were returned; the list is empty when the feature is disabled or the
        /// physics query fails.
        /// </summary>
        internal static List<Container> GetNearbyContainers(Vector3 position)
        {
            List<Container> result = new List<Container>();

            if (Enabled == null || !Enabled.Value)
            {
                return result;
            }

            Collider[] colliders;
            try
            {
                colliders = Physics.OverlapSphere(position, SearchRadius.Value);
            }
            catch
            {
                // An exception from the physics query is treated as finding nothing rather than
                // being passed on to the patched game method.
                return result;
            }

            if (colliders == null)
            {
                return result;
            }

            foreach (Collider collider in colliders)
            {
                if (collider == null)
                {
                    continue;
                }

                // GetComponentInParent maps a collider on a child object to the Container on an
                // ancestor, so one chest with several colliders yields the same component each
                // time.
                Container container = collider.GetComponentInParent<Container>();
                // The Contains check drops the repeated hits produced by such multi-collider
                // containers.
                if (container == null || result.Contains(container))
                {
                    continue;
                }

                Inventory inv;
                try { inv = container.GetInventory(); }
                catch { continue; }

                // Containers with no inventory or failing the access check are left out, so later
                // steps can count and take only from the remaining ones.
                if (inv == null || !CanAccess(container))
                {
                    continue;
                }

                result.Add(container);
            }

            return result;
        }

        /// <summary>
        /// Access is checked for the local player, whoever is passed elsewhere. It returns true
        /// when there is no local player or CheckAccess was not found, and false when the
        /// reflective call throws.
        /// </summary>
        private static bool CanAccess(Container container)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ContainerCheckAccess == null)
            {
                return true;
            }

            try
            {
                return (bool)ContainerCheckAccess.Invoke(container, new object[] { player.GetPlayerID() });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sums the player's inventory count and every nearby container's count for the same name
        /// and quality; for example, 3 carried plus chests holding 5 and 2 gives 10. Each call runs
        /// a fresh physics query.
        /// </summary>
        internal static int CountAvailable(Player player, string itemName, int quality = -1)
        {
            if (player == null || string.IsNullOrEmpty(itemName))
            {
                return 0;
            }

            int count = player.GetInventory().CountItems(itemName, quality, true);

            List<Container> containers = GetNearbyContainers(player.transform.position);
            foreach (Container container in containers)
            {
                Inventory inv = container.GetInventory();
                if (inv != null)
                {
                    count += inv.CountItems(itemName, quality, true);
                }
            }

            return count;
        }

        /// <summary>
        /// Returns null when the method is missing or throws, which RequirementMatchesStation then
        /// treats as standing at no station.
        /// </summary>
        private static CraftingStation GetStation(Player player)
        {
            if (player == null || GetCurrentCraftingStation == null)
            {
                return null;
            }

            try
            {
                return GetCurrentCraftingStation.Invoke(player, null) as CraftingStation;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decides which requirements this module counts and consumes. At a station, a requirement
        /// applies only when its m_upgraderResource flag equals the station's m_upgrader flag, so a
        /// normal station skips upgrader resources.
        /// </summary>
        private static bool RequirementMatchesStation(Piece.Requirement requirement, CraftingStation station)
        {
            if (requirement == null)
            {
                return false;
            }

            // Wichtig: Außerhalb einer Werkbank dürfen Upgrade-Ressourcen NICHT
            // als normale Vorräte gezählt/verbraucht werden.
            if (station != null)
            {
                return station.m_upgrader == requirement.m_upgraderResource;
            }

            return !requirement.m_upgraderResource;
        }

        [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        private static class HaveRequirementItemsPatch
        {
            /// <summary>
            /// Returning false skips the game's own check and uses __result instead; discovery
            /// checks, a disabled feature or a null recipe fall through to the original.
            /// </summary>
            private static bool Prefix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
            {
                if (Enabled == null || !Enabled.Value || discover || piece == null)
                {
                    return true;
                }

                CraftingStation station = GetStation(__instance);
                Piece.Requirement[] resources = piece.m_resources;
                if (resources == null)
                {
                    return true;
                }

                foreach (Piece.Requirement requirement in resources)
                {
                    if (requirement == null || requirement.m_resItem == null || !RequirementMatchesStation(requirement, station))
                    {
                        continue;
                    }

                    // Scales the per-quality amount by the number of crafts, for example 4 per
                    // craft times 3 crafts gives 12.
                    int required = requirement.GetAmount(qualityLevel) * amount;
                    if (required <= 0)
                    {
                        continue;
                    }

                    string itemName = requirement.m_resItem.m_itemData.m_shared.m_name;
                    int maxQuality = Mathf.Max(1, requirement.m_resItem.m_itemData.m_shared.m_maxQuality);
                    int available = 0;

                    // available becomes the highest count at any single quality level, not the sum
                    // across levels; 6 at quality 1 and 4 at quality 2 gives 6. Each level
                    // triggers its own container search.
                    for (int q = 1; q <= maxQuality; q++)
                    {
                        int count = CountAvailable(__instance, itemName, q);
                        if (count > available)
                        {
                            available = count;
                        }
                    }

                    // With requireOnlyOneIngredient the first satisfied requirement succeeds at
                    // once; otherwise the first shortfall fails at once.
                    if (piece.m_requireOnlyOneIngredient)
                    {
                        if (available >= required)
                        {
                            __result = true;
                            return false;
                        }
                    }
                    else if (available < required)
                    {
                        __result = false;
                        return false;
                    }
                }

                // Reaching here means no requirement fell short: all-ingredient recipes pass,
                // while only-one recipes fail because none was satisfied. If every requirement was
                // skipped, the same outcome applies.
                __result = !piece.m_requireOnlyOneIngredient;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        private static class ConsumeResourcesPatch
        {
            /// <summary>
            /// When enabled it always returns false, so the game's own removal never runs and this
            /// method must remove everything itself.
            /// </summary>
            private static bool Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
            {
                if (Enabled == null || !Enabled.Value || requirements == null)
                {
                    return true;
                }

                CraftingStation station = GetStation(__instance);
                // The container list is gathered once and reused for every requirement in this
                // call.
                List<Container> containers = GetNearbyContainers(__instance.transform.position);

                foreach (Piece.Requirement requirement in requirements)
                {
                    if (requirement == null || requirement.m_resItem == null || !RequirementMatchesStation(requirement, station))
                    {
                        continue;
                    }

                    int needed = requirement.GetAmount(qualityLevel) * multiplier;
                    if (needed <= 0)
                    {
                        continue;
                    }

                    string itemName = requirement.m_resItem.m_itemData.m_shared.m_name;

                    // Drains the player's inventory first, then containers in list order; needing
                    // 10 with 4 carried takes 4, then 3 from a chest holding 3, then 3 from a
                    // chest holding 5.
                    Inventory playerInv = __instance.GetInventory();
                    int haveInPlayer = playerInv.CountItems(itemName);
                    int takeFromPlayer = Math.Min(needed, haveInPlayer);
                    if (takeFromPlayer > 0)
                    {
                        playerInv.RemoveItem(itemName, takeFromPlayer, itemQuality);
                        needed -= takeFromPlayer;
                    }

                    foreach (Container container in containers)
                    {
                        if (needed <= 0)
                        {
                            break;
                        }

                        Inventory inv = container.GetInventory();
                        if (inv == null)
                        {
                            continue;
                        }

                        int have = inv.CountItems(itemName);
                        int take = Math.Min(needed, have);
                        if (take <= 0)
                        {
                            continue;
                        }

                        inv.RemoveItem(itemName, take, itemQuality);
                        needed -= take;
                    }
                }

                // Whatever is still needed after the player and all listed containers are
                // exhausted is not taken from anywhere.
                return false;
            }
        }

        /// <summary>
        /// The Type array selects the HaveRequirements overload taking a Piece and a
        /// RequirementMode.
        /// </summary>
        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class HaveBuildRequirementsPatch
        {
            private static bool Prefix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                if (Enabled == null || !Enabled.Value || piece == null)
                {
                    return true;
                }

                // IsKnown queries are left to the original method.
                if (mode == Player.RequirementMode.IsKnown)
                {
                    return true;
                }

                // When the piece's free-build global key is set, the result is true without
                // checking stations, DLC or materials.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                {
                    __result = true;
                    return false;
                }

                // CanAlmostBuild only requires the station to be known by name; the other modes
                // require a station of that name within build range of the player.
                if (piece.m_craftingStation != null)
                {
                    if (mode == Player.RequirementMode.CanAlmostBuild)
                    {
                        Dictionary<string, int> known = KnownStationsField?.GetValue(__instance) as Dictionary<string, int>;
                        if (known == null || !known.ContainsKey(piece.m_craftingStation.m_name))
                        {
                            __result = false;
                            return false;
                        }
                    }

                    if (mode != Player.RequirementMode.CanAlmostBuild && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position) == null)
                    {
                        __result = false;
                        return false;
                    }
                }

                // A piece tied to a DLC fails when that DLC is not installed; without a DLCMan
                // instance the check is skipped.
                if (!string.IsNullOrEmpty(piece.m_dlc) && DLCMan.instance != null && !DLCMan.instance.IsDLCInstalled(piece.m_dlc))
                {
                    __result = false;
                    return false;
                }

                Piece.Requirement[] resources = piece.m_resources;
                if (resources == null)
                {
                    __result = true;
                    return false;
                }

                // Uses m_amount directly without RequirementMatchesStation. CanAlmostBuild needs
                // at least one of each material, while other modes need the full amount; with
                // m_amount 5 and 3 available, only CanAlmostBuild passes.
                foreach (Piece.Requirement requirement in resources)
                {
                    if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0)
                    {
                        continue;
                    }

                    string itemName = requirement.m_resItem.m_itemData.m_shared.m_name;
                    int available = CountAvailable(__instance, itemName);
                    if (mode == Player.RequirementMode.CanAlmostBuild && available <= 0)
                    {
                        __result = false;
                        return false;
                    }

                    if (mode != Player.RequirementMode.CanAlmostBuild && available < requirement.m_amount)
                    {
                        __result = false;
                        return false;
                    }
                }

                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        private static class SetupRequirementPatch
        {
            /// <summary>
            /// Adjusts a requirement row after the game has filled it in, and only when the game
            /// reported the row as shown.
            /// </summary>
            private static void Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier, bool __result)
            {
                if (Enabled == null || !Enabled.Value || ShowCombinedAmounts == null || !ShowCombinedAmounts.Value)
                {
                    return;
                }

                if (!__result || elementRoot == null || req == null || req.m_resItem == null || player == null)
                {
                    return;
                }

                // Uses the same quality and multiplier scaling as the crafting check, so the row
                // shows the total for all crafts.
                int needed = req.GetAmount(quality) * craftMultiplier;
                if (needed <= 0)
                {
                    return;
                }

                // The amount label is found by the child name "res_amount"; if it or its TMP_Text
                // is missing, the row keeps the game's text.
                Transform amountTransform = elementRoot.Find("res_amount");
                if (amountTransform == null)
                {
                    return;
                }

                TMP_Text text = amountTransform.GetComponent<TMP_Text>();
                if (text == null)
                {
                    return;
                }

                string itemName = req.m_resItem.m_itemData.m_shared.m_name;
                int available = CountAvailable(player, itemName);
                // Shows needed over combined available, for example "12/15" when 12 are needed and
                // 15 are carried or stored nearby.
                text.text = needed.ToString() + "/" + available.ToString();

                // White is set only when there is enough; otherwise the color the game chose
                // stays.
                if (available >= needed)
                {
                    text.color = Color.white;
                }
            }
        }

        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        private static class AddOrePatch
        {
            /// <summary>
            /// Acts only when OnAddOre is called without an item and the player carries nothing
            /// this smelter accepts. It then moves one acceptable item from the first container
            /// that has one into the player's inventory, so the original method can find and use
            /// it.
            /// </summary>
            private static void Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item)
            {
                if (Enabled == null || !Enabled.Value || FeedProcessingStations == null || !FeedProcessingStations.Value || __instance == null || user == null || item != null || FindCookableItem == null)
                {
                    return;
                }

                object existing = FindCookableItem.Invoke(__instance, new object[] { user.GetInventory() });
                if (existing is ItemDrop.ItemData)
                {
                    return;
                }

                List<Container> containers = GetNearbyContainers(user.transform.position);
                foreach (Container container in containers)
                {
                    Inventory inv = container.GetInventory();
                    if (inv == null)
                    {
                        continue;
                    }

                    ItemDrop.ItemData cookable = FindCookableItem.Invoke(__instance, new object[] { inv }) as ItemDrop.ItemData;
                    if (cookable == null || cookable.m_dropPrefab == null)
                    {
                        continue;
                    }

                    // The item is removed from the container only when AddItem returned an item,
                    // so a full player inventory leaves the container unchanged. The loop stops
                    // after the first container with a cookable item either way.
                    if (user.GetInventory().AddItem(cookable.m_dropPrefab, 1) != null)
                    {
                        inv.RemoveOneItem(cookable);
                    }
                    break;
                }
            }
        }

        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        private static class AddFuelPatch
        {
            /// <summary>
            /// Same flow as the ore patch, with fuel identified by the name of the smelter's
            /// m_fuelItem instead of FindCookableItem.
            /// </summary>
            private static void Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item)
            {
                if (Enabled == null || !Enabled.Value || FeedProcessingStations == null || !FeedProcessingStations.Value || __instance == null || user == null || item != null || SmelterFuelItem == null)
                {
                    return;
                }

                ItemDrop fuelItem = SmelterFuelItem.GetValue(__instance) as ItemDrop;
                if (fuelItem == null)
                {
                    return;
                }

                string fuelName = fuelItem.m_itemData.m_shared.m_name;
                // If the player already carries this fuel, the original method can use it and
                // nothing is moved.
                if (user.GetInventory().HaveItem(fuelName, true))
                {
                    return;
                }

                List<Container> containers = GetNearbyContainers(user.transform.position);
                foreach (Container container in containers)
                {
                    Inventory inv = container.GetInventory();
                    if (inv == null)
                    {
                        continue;
                    }

                    // GetItem by name picks one fuel stack from this container; one unit of it is
                    // added to the player and removed here only if the add succeeds.
                    ItemDrop.ItemData fuel = inv.GetItem(fuelName);
                    if (fuel == null || fuel.m_dropPrefab == null)
                    {
                        continue;
                    }

                    if (user.GetInventory().AddItem(fuel.m_dropPrefab, 1) != null)
                    {
                        inv.RemoveOneItem(fuel);
                    }
                    break;
                }
            }
        }
    }
}
