/*
 * Harmony patches on the cart type attach an UnStuckCart to every cart and add an upright hint to
 * idle carts' hover text. They also turn an alternate, non-hold interaction into a call to that
 * component's UnStuck method in place of the normal interaction.
 */
using HarmonyLib;
using UnityEngine;

namespace UnStuck
{
    [HarmonyPatch]
    internal class Patch
    {
        [HarmonyPatch( typeof(Vagon), "Awake")]
        [HarmonyPostfix]
        public static void CartAwake(Vagon __instance)
        {
            // Checking first avoids adding a second component if Awake runs again on the same
            // object.
            if (!__instance.gameObject.GetComponent<UnStuckCart>()) 
            {
                __instance.gameObject.AddComponent<UnStuckCart>();
            }
        }
        [HarmonyPatch( typeof(Vagon), nameof(Vagon.GetHoverText))]
        [HarmonyPostfix]
        public static void CartHoverText(Vagon __instance ,ref string __result)
        {
            __result += "\n";
            if(!__instance.InUse())
            {
                __result += Localization.instance?.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Upright");
            }
        }
        [HarmonyPatch( typeof(Vagon), nameof(Vagon.Interact))]
        [HarmonyPrefix]
        public static bool CartInteract(bool hold, bool alt, Vagon __instance)
        {
            if (!alt || hold) 
            { 
                return true; 
            }
            // SendMessage reaches UnStuckCart.UnStuck by name; returning false skips the original
            // Interact entirely.
            __instance.gameObject.SendMessage("UnStuck");
            return false;
            
        }
    }
}
