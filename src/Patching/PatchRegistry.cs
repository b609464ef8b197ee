using System;
using System.Collections.Generic;
using System.Linq;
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
        string target = (type?.Name ?? "?") + "." + method; MethodInfo original = null; var applied = new List<MethodInfo>();
        HarmonyMethod Patch(string name)
        {
            if (name == null) return null;
            var info = AccessTools.Method(patchType, name) ?? throw new MissingMethodException(patchType.Name, name);
            applied.Add(info); return new HarmonyMethod(info);
        }
        try
        {
            original = (type == null ? null : find()) ?? throw new MissingMethodException(target);
            // The transpiler is built first, so a rollback removes it before the others.
            var transpile = Patch(transpiler);
            harmony.Patch(original, Patch(prefix), Patch(postfix), transpile, Patch(finalizer));
        }
        catch (Exception e)
        {
            foreach (var info in applied) try { harmony.Unpatch(original, info); } catch (Exception) { }
            Failures.Add(target); log.LogError("Cannot patch " + target + ": " + (e.InnerException ?? e).Message);
        }
    }
}
