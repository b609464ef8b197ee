using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace BetterTweaks.Patching;

/// <summary>
/// Applies each patch at once through the plug-in's Harmony instance, in registration order. A
/// missing game method or patch method, or a transpiler that throws, is logged and recorded in
/// Failures by the target's name instead of thrown, and leaves no part of that patch applied.
/// </summary>
internal sealed class PatchRegistry
{
    private readonly Harmony harmony; private readonly ManualLogSource log;
    internal readonly List<string> Failures = new();
    internal PatchRegistry(Harmony harmony, ManualLogSource log) { this.harmony = harmony; this.log = log; }

    /// <summary>
    /// The parameter array is the exact overload; an empty array means the parameterless one.
    /// </summary>
    internal void Add(Type type, string method, Type[] parameters, Type patchType, string prefix = null, string postfix = null, string finalizer = null) =>
        Apply(type, method, () => AccessTools.Method(type, method, parameters), patchType, prefix, postfix, finalizer, null);

    /// <summary>
    /// The method is selected by name alone.
    /// </summary>
    internal void AddTranspiler(Type type, string method, Type patchType, string transpiler) =>
        Apply(type, method, () => AccessTools.Method(type, method), patchType, null, null, null, transpiler);

    internal static void Unpatch(Harmony harmony) => harmony.UnpatchAll(harmony.Id);

    private void Apply(Type type, string method, Func<MethodInfo> find, Type patchType, string prefix, string postfix, string finalizer, string transpiler)
    {
        string target = (type?.Name ?? "?") + "." + method;
        HarmonyMethod Patch(string name) => name == null ? null :
            new HarmonyMethod(AccessTools.Method(patchType, name) ?? throw new MissingMethodException(patchType.Name, name));
        try
        {
            // Harmony applies the parts together, so a failure leaves none of them in place.
            var original = (type == null ? null : find()) ?? throw new MissingMethodException(target);
            harmony.Patch(original, Patch(prefix), Patch(postfix), Patch(transpiler), Patch(finalizer));
        }
        catch (Exception e)
        {
            Failures.Add(target); log.LogError("Cannot patch " + target + ": " + (e.InnerException ?? e).Message);
        }
    }
}
