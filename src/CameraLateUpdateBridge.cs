/*
 * Harmony postfix that calls SmartHotbarModule.LateUpdate after each GameCamera.LateUpdate.
 */
using HarmonyLib;

namespace RalveZo
{
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class CameraLateUpdateBridge
    {
        private static void Postfix()
        {
            SmartHotbarModule.LateUpdate();
        }
    }
}
