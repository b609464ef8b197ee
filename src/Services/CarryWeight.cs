/*
 * Replaces the player's base carry weight with the baseMaximumWeight setting during
 * GetMaxCarryWeight and reshapes the carry bonus from status effects. Begin writes the setting
 * into m_maxCarryWeight, and End, a finalizer, puts the old value back unless it changed in
 * between. Bonus replaces a status effect's own addition.
 */
using BetterTweaks.Patching;

namespace BetterTweaks.Services
{
    internal static class CarryWeight
    {
        internal static void Install(PatchRegistry patches)
        {
            patches.Add(typeof(Player), "GetMaxCarryWeight", System.Type.EmptyTypes, typeof(CarryWeight), "Begin", null, "End");
            patches.Add(typeof(SE_Stats), "ModifyMaxCarryWeight", new[] { typeof(float), typeof(float).MakeByRefType() }, typeof(CarryWeight), "Bonus");
        }

        /// <summary>
        /// Base weight saved by Begin and the value it wrote, so End can tell whether anything else
        /// changed the field.
        /// </summary>
        private struct BaseScope
        {
            internal bool Changed;
            internal float Original;
            internal float Written;
        }

        private static void Begin(Player __instance, out BaseScope __state)
        {
            __state = new BaseScope
            {
                Changed = true,
                Original = __instance.m_maxCarryWeight,
                Written = Plugin.Settings.Get<float>("Player", "baseMaximumWeight")
            };
            __instance.m_maxCarryWeight = __state.Written;
        }

        private static System.Exception End(Player __instance, BaseScope __state, System.Exception __exception)
        {
            // If the field no longer holds the written value, the newer value is kept.
            if (__state.Changed && __instance.m_maxCarryWeight == __state.Written)
                __instance.m_maxCarryWeight = __state.Original;
            return __exception;
        }

        private static bool Bonus(SE_Stats __instance, ref float limit)
        {
            if (__instance.m_addMaxCarryWeight <= 0)
                return true;
            // The bonus is shifted by the setting minus 150: setting 250 with an effect bonus of
            // 150 adds 250, and the total never drops below zero. Effects without a positive bonus
            // run the original.
            float bonusChange = Plugin.Settings.Get<float>("Player", "baseMegingjordBuff") - 150;
            limit = UnityEngine.Mathf.Max(0, limit + __instance.m_addMaxCarryWeight + bonusChange);
            return false;
        }
    }
}
