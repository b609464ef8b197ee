/*
 * Scales smelter, cooking station and fermenter timing by percentage settings. Smelter and
 * fermenter results are multiplied directly. Cooking is rewritten at the IL level so that
 * `CookProgress` computes the new progress value instead of a plain addition.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BetterTweaks.Patching;
using HarmonyLib;

namespace BetterTweaks.Services;

internal static class ProductionFeatures {
  internal static void Install(PatchRegistry p) {
    p.Add(typeof(Smelter), "GetDeltaTime", System.Type.EmptyTypes, typeof(ProductionFeatures),
        null, nameof(Production), null);
    p.AddTranspiler(typeof(CookingStation), "UpdateCooking", typeof(ProductionFeatures),
        nameof(CookingClock));
    p.Add(typeof(Fermenter), "GetFermentationTime", System.Type.EmptyTypes,
        typeof(ProductionFeatures), null, nameof(Fermentation), null);
  }
  private static float Speed(string key) => Plugin.Settings.Percent("Crafting", key);
  private static void Production(ref double __result) =>
    __result *= Speed("Workstation Speed (%)");
  /// <summary>
  /// Only normal-status cooking is scaled, and only until the item is cooked; after that time runs
  /// at the normal rate. With speed 2, cook time 10, cooked 4 and elapsed 5, 3 seconds finish
  /// cooking and the result is 10 + 5 - 3 = 12.
  /// </summary>
  private static float CookProgress(float cooked, float elapsed,
      CookingStation.ItemConversion conversion, int status) {
    float speed = Speed("Cooking Station Speed (%)");
    if (speed == 1 || status != 0) return cooked + elapsed;
    float untilCooked = Math.Max(0, conversion.m_cookTime - cooked) / speed;
    if (elapsed <= untilCooked)
      return cooked + elapsed * speed;
    return conversion.m_cookTime + elapsed - untilCooked;
  }

  /// <summary>
  /// Finds the single `add` of local 4 and local 1 that is stored straight into a local, then
  /// replaces it. The two values stay on the stack as `cooked` and `elapsed`, the conversion and
  /// status are loaded, and `CookProgress` is called. Its result takes the sum's place in the
  /// store.
  /// </summary>
  private static IEnumerable<CodeInstruction> CookingClock(
      IEnumerable<CodeInstruction> instructions) {
    var code = new List<CodeInstruction>(instructions);
    int sites = 0;
    for (int i = 2; i < code.Count -1; ++i) {
      if (code[i].opcode != OpCodes.Add || !code[i - 2].IsLdloc() ||
          !code[i - 1].IsLdloc() || !code[i + 1].IsStloc() ||
          code[i - 1].opcode != OpCodes.Ldloc_1 ||
          code[i - 2].opcode != OpCodes.Ldloc_S ||
          Convert.ToInt32((code[i - 2].operand as System.Reflection.Emit.LocalBuilder)
            ?.LocalIndex ?? code[i - 2].operand) != 4) continue;
      var add = code[i];
      add.opcode = OpCodes.Ldloc_S;
      add.operand = (byte)7;  // conversion
      code.Insert(++i, new CodeInstruction(OpCodes.Ldloc_S, (byte)5));  // status
      code.Insert(++i, new CodeInstruction(OpCodes.Call, typeof(ProductionFeatures)
        .GetMethod(nameof(CookProgress),
          System.Reflection.BindingFlags.NonPublic |
          System.Reflection.BindingFlags.Static)));
      ++sites;
    }
    // Zero or several matches throw rather than patch cooking wrongly.
    if (sites != 1) throw new InvalidOperationException(
      "Unsupported cooking progress sites: " + sites);
    return code;
  }
  private static void Fermentation(ref double __result) {
    // Negative results are passed through unscaled.
    if (__result >= 0) __result *= Speed("Fermenter Speed (%)");
  }
}
