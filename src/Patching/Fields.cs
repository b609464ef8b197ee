using System;
using System.Reflection;
using HarmonyLib;

namespace BetterTweaks.Patching;

/// <summary>
/// Reads, writes and calls game members by name on the runtime type of the instance, through its
/// base classes. Call invokes the real method, so Harmony patches on it run.
/// </summary>
internal static class Fields
{
    internal static T Get<T>(object instance, string field) => (T)Field(instance, field).GetValue(instance);
    internal static void Set(object instance, string field, object value) => Field(instance, field).SetValue(instance, value);

    /// <summary>
    /// Without parameter types the method is selected by name alone. The method's own exception
    /// reaches the caller unwrapped.
    /// </summary>
    internal static object Call(object instance, string method, Type[] parameterTypes = null, params object[] args) =>
        (AccessTools.Method(instance.GetType(), method, parameterTypes) ?? throw new MissingMethodException(instance.GetType().Name, method))
            .Invoke(instance, BindingFlags.DoNotWrapExceptions, null, args, null);

    private static FieldInfo Field(object instance, string name) =>
        AccessTools.Field(instance.GetType(), name) ?? throw new MissingFieldException(instance.GetType().Name, name);
}
