/*
 * Plug-in entry point: Awake keeps the logger in static ModLog, binds both modules' settings to
 * the config, then applies the assembly's Harmony patches; OnGUI draws the quick-slot HUD.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace RalveZo
{
    [BepInPlugin(PluginGuid, "RalveZo", "1.0.0")]
    public class RalveZoPlugin : BaseUnityPlugin
    {
        private const string PluginGuid = "ralvezo.valheim";

        internal static ManualLogSource ModLog;

        private void Awake()
        {
            ModLog = Logger;
            CraftFromStorageModule.Bind(Config);
            EquipmentQuickSlotsModule.Bind(Config);
            new Harmony(PluginGuid).PatchAll();
        }

        private void OnGUI()
        {
            EquipmentQuickSlotsModule.DrawHud();
        }
    }
}
