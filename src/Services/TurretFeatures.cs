using BetterTweaks.Patching;
using HarmonyLib;
using System;

namespace BetterTweaks.Services;

internal static class TurretFeatures
{
    internal static void Install(PatchRegistry p)
    {
        // The finalizer runs even when UpdateTarget throws, so m_targetPlayers is always restored.
        p.Add(typeof(Turret), nameof(Turret.UpdateTarget), new[] { typeof(float) }, typeof(TurretFeatures), nameof(Target), null, nameof(Restore));
        p.Add(typeof(Turret), nameof(Turret.ShootProjectile), System.Type.EmptyTypes, typeof(TurretFeatures), nameof(Shoot), null, null);
    }

    private static bool Enabled(Turret turret) =>
        Plugin.Settings.On("Archery", "Turrets Ignore Players") && turret.GetComponent<Piece>() != null;

    private static void Target(Turret __instance, out bool __state)
    {
        __state = __instance.m_targetPlayers;
        if (!Enabled(__instance))
            return;
        // On the piece owner, a player already targeted is dropped for every client. Zeroing the
        // timer makes the turret look for a new target on its next update.
        __instance.m_targetPlayers = false;
        if (!(Fields.Get<Character>(__instance, "m_target") is Player))
            return;
        var view = __instance.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && view.IsOwner())
        {
            view.InvokeRPC(ZNetView.Everybody, "RPC_SetTarget", ZDOID.None);
            Fields.Set(__instance, "m_updateTargetTimer", 0f);
        }
    }

    private static Exception Restore(Turret __instance, bool __state, Exception __exception)
    {
        __instance.m_targetPlayers = __state;
        return __exception;
    }

    /// <summary>
    /// Returning false skips the shot while the target is a player.
    /// </summary>
    private static bool Shoot(Turret __instance) => !Enabled(__instance) || !(Fields.Get<Character>(__instance, "m_target") is Player);
}
