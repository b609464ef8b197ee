/*
 * Changes player parries: the parry window, a stamina cost charged once and scaled by how much
 * damage the block absorbed, and stagger on the attacker built from the hit's stagger and raw
 * damage. The thread-static Current context, set elsewhere around a block, carries the hit between
 * Cost, ModifyCost and Stagger. Stagger is added on the attacker's owning client, directly or
 * through an RPC that each character registers with Register.
 */
using System;
using BetterTweaks.Combat.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterTweaks.Combat.Melee;

internal static class ParryBalance
{
    private const string StaggerRpc = "BetterTweaks.Combat_ParryStagger";
    /// <summary>
    /// Delegates bound by reflection to the game's non-public GetCurrentBlocker and
    /// AddStaggerDamage methods.
    /// </summary>
    private static readonly Func<Humanoid, ItemDrop.ItemData> Blocker =
        AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));
    private static readonly Func<Character, float, Vector3, HitData, bool> AddStagger =
        AccessTools.MethodDelegate<Func<Character, float, Vector3, HitData, bool>>(AccessTools.Method(typeof(Character), "AddStaggerDamage"));
    internal sealed class Context { internal Humanoid Defender; internal HitData Hit; internal float Stagger, RawDamage; internal bool Parry, Charged; }
    [ThreadStatic] internal static Context Current;
    /// <summary>
    /// Non-player defenders keep a fixed 0.25 s window.
    /// </summary>
    internal static float Window(Humanoid defender) => defender is Player ? CombatConfig.ParryWindow.Value : .25f;
    internal static float Cost(Humanoid defender, bool first)
    {
        // Without a player defender and an active context, the game's perfect-block drain is used
        // unchanged.
        if (defender is not Player || Current == null) return defender.m_perfectBlockStaminaDrain;
        // Marks the block as a parry; later calls in the same block cost nothing.
        Current.Parry = true; if (!first) return 0;
        float power = Blocker(defender).GetBlockPower(defender.GetSkillFactor(Skills.SkillType.Blocking));
        var damage = Current.Hit.m_damage.Clone(); damage.ApplyArmor(power);
        float absorbed = Current.Hit.GetTotalBlockableDamage() - damage.GetTotalBlockableDamage();
        // Scales the block drain by the share of block power the hit used up: if armor from power
        // 40 lowers blockable damage from 50 to 20, the share is 30/40 = 0.75.
        return defender.m_blockStaminaDrain * (power > 0 ? Mathf.Clamp01(absorbed / power) : 0);
    }
    internal static void ModifyCost(SEMan manager, float baseCost, ref float cost, bool minZero)
    {
        Context context = Current; if (context == null || !context.Parry) { manager.ModifyBlockStaminaUsage(baseCost, ref cost, minZero); return; }
        // Charged makes the multiplier apply once per parry, and any later cost in the same parry
        // is zero.
        if (context.Charged) { cost = 0; return; }
        // Preserve existing stamina modifiers while applying one configured cost for the whole parry.
        manager.ModifyBlockStaminaUsage(baseCost, ref cost, minZero);
        cost *= CombatConfig.ParryStaminaCostMultiplier.Value; context.Charged = true;
    }
    internal static void Stagger(Character attacker, Vector3 direction)
    {
        if ((Current?.Hit?.m_ranged ?? false) && CombatConfig.PreventRangedParryStagger.Value) return;
        // Without a context, the game's own instant stagger is used.
        if (Current == null) { attacker.Stagger(direction); return; }
        float amount = StaggerBuildup.ParryAmount(Current.Stagger, Current.RawDamage,
            CombatConfig.ParryStaggerMultiplier.Value, CombatConfig.ParryRawDamage.Value);
        ZNetView view = attacker.GetComponent<ZNetView>(); if (!view || !view.IsValid() || amount <= 0) return;
        if (view.IsOwner()) Accumulate(attacker, amount, direction);
        else view.InvokeRPC(StaggerRpc, amount, direction);
    }
    internal static void Register(Character character)
    {
        ZNetView view = character.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return;
        // The handler checks ownership again, because ownership may have moved while the RPC was
        // in flight.
        view.Register<float, Vector3>(StaggerRpc, (_, amount, direction) => { if (view.IsOwner()) Accumulate(character, amount, direction); });
    }
    private static void Accumulate(Character character, float amount, Vector3 direction)
    {
        // A stale peer value must never enter Character's serialized stagger accumulator.
        if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0 || character.IsDead() || character.IsStaggering()) return;
        // Passing no HitData adds only the amount and direction.
        AddStagger(character, amount, direction, null);
    }
}
