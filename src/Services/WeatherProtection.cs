/*
 * Rewrites the IL of WearNTear.UpdateWear so the No Weather Degradation setting can switch off
 * rain wear on roofless pieces and snow damage. Matching field loads become calls to static
 * helpers that take the same object from the stack. Each helper returns the original value unless
 * the setting is on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using BetterTweaks.Patching;

namespace BetterTweaks.Services;

internal static class WeatherProtection
{
    internal static void Install(PatchRegistry patches) => patches.AddTranspiler(
        typeof(WearNTear),"UpdateWear",typeof(WeatherProtection),nameof(WeatherDamage));

    static bool Enabled => Plugin.Settings.On("Building","No Weather Degradation");
    static bool RainWear(WearNTear piece) => piece.m_noRoofWear&&!Enabled;
    static float SnowDamage(Game game) => Enabled?0f:game.m_snowDamage;

    static IEnumerable<CodeInstruction> WeatherDamage(IEnumerable<CodeInstruction> instructions)
    {
        var source=new List<CodeInstruction>(instructions);
        var roof=typeof(WearNTear).GetField(nameof(WearNTear.m_noRoofWear));
        var snow=typeof(Game).GetField(nameof(Game.m_snowDamage));
        int rain=0,snowCount=0;
        foreach(var instruction in source)
        {
            if(instruction.opcode!=OpCodes.Ldfld) continue;
            // Only the second load of m_noRoofWear is replaced; the first stays unchanged.
            if(Equals(instruction.operand,roof)) { if(++rain==2) { instruction.opcode=OpCodes.Call; instruction.operand=typeof(WeatherProtection).GetMethod(nameof(RainWear),BindingFlags.Static|BindingFlags.NonPublic); } }
            else if(Equals(instruction.operand,snow)) { snowCount++; instruction.opcode=OpCodes.Call; instruction.operand=typeof(WeatherProtection).GetMethod(nameof(SnowDamage),BindingFlags.Static|BindingFlags.NonPublic); }
        }
        // Patching fails unless the method holds exactly two m_noRoofWear loads and one
        // m_snowDamage load, so a changed game method is not patched at the wrong sites.
        if(rain!=2||snowCount!=1) throw new InvalidOperationException($"Unsupported weather damage sites: rain={rain}, snow={snowCount}");
        return source;
    }
}
