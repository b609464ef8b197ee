/*
 * Computes parry stagger amounts and limits stagger decay to the time after a delay since the last
 * gain.
 */
using System;

namespace BetterTweaks.Combat.Melee;

internal sealed class StaggerBuildup
{
    private float lastGain = float.NegativeInfinity;
    internal static float ParryAmount(float stagger,float rawDamage,float staggerMultiplier,float rawMultiplier)
        => Math.Max(0,stagger) * staggerMultiplier + Math.Max(0,rawDamage) * rawMultiplier;
    internal void Added(float now) => lastGain = now;
    /// <summary>
    /// Decay covers only the part of dt after the delay: with a delay of 1, a gain at 0, now 1.01
    /// and dt 0.02, only 0.01 counts, times 5 / duration.
    /// </summary>
    internal float DecayStep(float dt,float now,float delay,float duration) => Math.Min(dt,Math.Max(0,now-lastGain-delay)) * 5 / duration;
}
