/*
 * Replaces the slide angle reported for players with the configured value, while other characters
 * keep the game's angle.
 */
using BetterTweaks.Combat.Configuration;
using HarmonyLib;

namespace BetterTweaks.Combat.Patches;

[HarmonyPatch(typeof(Character), nameof(Character.GetSlideAngle))]
internal static class SlopePatches
{
    [HarmonyPostfix]
    static void SlideAngle(Character __instance, ref float __result)
    {
        if (__instance.IsPlayer()) __result = CombatConfig.PlayerSlideAngle.Value;
    }
}
