/*
 * Installs and tears down the combat features. Install stores the logger and prepares bow aim
 * animation. It then applies every Harmony patch class found in this assembly's
 * BetterTweaks.Combat.* namespaces, and checks per feature that the expected number of hooks under
 * this Harmony id took effect. Close shuts down bow and spear state and strips the per-player
 * melee aim and input-buffer components.
 */
using BepInEx.Logging;
using BetterTweaks.Combat.Archery;
using BetterTweaks.Combat.Archery.Animation;
using BetterTweaks.Combat.Melee;
using BetterTweaks.Combat.Patches;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace BetterTweaks.Combat
{
    internal static class CombatRuntime
    {
        /// <summary>
        /// Assigned by Install before any Verify call, because Verify logs through it.
        /// </summary>
        internal static ManualLogSource Log;

        // Patch every class in the combat namespaces that carries a HarmonyPatch
        // attribute.
        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            Log = log;

            BowAimAnimation.Initialize(log);

            // The trailing dot in the prefix matches sub-namespaces such as
            // BetterTweaks.Combat.Melee but not BetterTweaks.Combat itself. The attribute check
            // uses inherit false, so only classes that declare HarmonyPatch themselves are
            // processed.
            System.Type[] patchClasses = typeof(CombatRuntime).Assembly.GetTypes()
                .Where(type => type.Namespace != null &&
                    type.Namespace.StartsWith("BetterTweaks.Combat.", StringComparison.Ordinal) &&
                    type.IsDefined(typeof(HarmonyPatch), false))
                .ToArray();
            foreach (System.Type patchClass in patchClasses)
                harmony.CreateClassProcessor(patchClass).Patch();

            BowAnimationPatches.VerifyInstalled(harmony.Id);

            // Fail loudly when a hook class stops applying: it would otherwise
            // leave its feature silently dead.
            Verify(harmony.Id, "melee", 38,
                typeof(MeleeAimPatches), typeof(ParryPatches), typeof(CombatInputPatches),
                typeof(AttackMovement), typeof(CombatRefinementPatches));
            Verify(harmony.Id, "realistic spear", 4, typeof(SpearThrustPatches));
            Verify(harmony.Id, "sprint and slope", 2, typeof(SprintPatches), typeof(SlopePatches));
            log.LogInfo("Archery, melee and movement loaded.");
        }

        /// <summary>
        /// Counts prefixes, postfixes, finalizers and transpilers across all patched methods whose
        /// owner is this Harmony id and whose patch method is declared directly on one of the given
        /// types. For example, if one of the four spear hooks fails to apply, the count is 3 and it
        /// throws "Expected 4 realistic spear hooks, found 3."
        /// </summary>
        private static void Verify(string owner, string feature, int expected, params Type[] types)
        {
            int actual = Harmony.GetAllPatchedMethods().Sum(method =>
            {
                HarmonyLib.Patches patches = Harmony.GetPatchInfo(method);
                return patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Finalizers)
                    .Concat(patches.Transpilers)
                    .Count(patch => patch.owner == owner &&
                        Array.Exists(types, type => patch.PatchMethod.DeclaringType == type));
            });
            if (actual != expected)
                throw new System.InvalidOperationException(string.Format(
                    "Expected {0} {1} hooks, found {2}.", expected, feature, actual));
            Log.LogInfo(string.Format("Verified all {0} {1} hooks installed.", actual, feature));
        }

        internal static void Close()
        {
            BowAimAnimation.Shutdown();
            SpearThrusts.Shutdown();
            foreach (Player player in Player.GetAllPlayers())
            {
                MeleeAimAnimation aim = player.GetComponent<MeleeAimAnimation>();
                if (aim)
                {
                    // Destroy only takes effect at the end of the frame, so the component is
                    // disabled first to stop its updates immediately.
                    aim.enabled = false;
                    UnityEngine.Object.Destroy(aim);
                }
                CombatInputBuffer buffer = player.GetComponent<CombatInputBuffer>();
                if (buffer)
                    UnityEngine.Object.Destroy(buffer);
            }
        }
    }
}
