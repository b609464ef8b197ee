/*
 * Hooks player, map and inventory methods to apply settings. Map reveal and auto-pickup use a
 * prefix that saves state and a finalizer that restores it, so values are reset even if the
 * original method throws. Tracked players get their pickup range through `Plugin.Overrides` so it
 * can be undone, and `Refresh` re-applies the setting to every live player.
 */
using System.Collections.Generic;
using BetterTweaks.Patching;
using HarmonyLib;

namespace BetterTweaks.Services;

internal static class PlayerFeatures {
  /// <summary>
  /// Per-thread, and saved and restored around each `AutoPickup`, so a nested call leaves the outer
  /// value intact.
  /// </summary>
  [System.ThreadStatic]
  private static Player pickingUp;
  private static BetterTweaks.Configuration.Settings S => Plugin.Settings;

  public static void Install(PatchRegistry p) {
    p.Add(typeof(Player), "IsEncumbered", System.Type.EmptyTypes, typeof(PlayerFeatures),
        null, nameof(Encumbered), null);
    p.Add(typeof(Player), "Awake", System.Type.EmptyTypes, typeof(PlayerFeatures),
        null, nameof(Awake), null);
    p.Add(typeof(Player), "OnDestroy", System.Type.EmptyTypes, typeof(PlayerFeatures),
        nameof(Destroyed), null, null);
    p.Add(typeof(Player), "AutoPickup", new []{typeof(float)}, typeof(PlayerFeatures),
        nameof(Pickup), null, nameof(EndPickup));
    p.Add(typeof(Player), "GetMaxCarryWeight", System.Type.EmptyTypes, typeof(PlayerFeatures),
        null, nameof(PickupWeight), null);
    p.Add(typeof(InventoryGui), "UpdateRepair", System.Type.EmptyTypes, typeof(PlayerFeatures),
        nameof(Repair), null, null);
    p.Add(typeof(Minimap), "UpdateExplore", new []{typeof(float), typeof(Player)},
        typeof(PlayerFeatures), nameof(Explore), null, nameof(EndExplore));
  }

  /// <summary>
  /// Sets the reveal radius for this call only; on a ship and not swimming it is scaled, e.g. 100
  /// with a modifier of 50 gives 50.
  /// </summary>
  private static void Explore(Minimap __instance, Player player, out float __state) {
    __state = __instance.m_exploreRadius;
    float radius = S.Get<float>("Movement", "Map Reveal Radius");
    if (player && !player.IsSwimming() &&
        (player.GetStandingOnShip() || player.IsAttachedToShip()))
      radius *= S.Get<float>("Movement", "Sailing Map Reveal Modifier") / 100f;
    __instance.m_exploreRadius = radius;
  }

  /// <summary>
  /// Returning `__exception` unchanged rethrows any failure after the saved radius is put back.
  /// </summary>
  private static System.Exception EndExplore(Minimap __instance, float __state,
      System.Exception __exception) {
    __instance.m_exploreRadius = __state;
    return __exception;
  }

  private static bool Enabled(string key) => S.Get<bool>("Player", key);
  private static readonly HashSet<Player> players = new HashSet<Player>();
  private static void Awake(Player __instance) {
    players.Add(__instance);
    Configure(__instance);
  }
  private static void Destroyed(Player __instance) {
    players.Remove(__instance);
    FoodFeatures.Forget(__instance);
    FoodAndBuffs.Forget(__instance);
    Plugin.Overrides.Forget(__instance);
  }
  private static void Configure(Player player) {
    Plugin.Overrides.Set(player, nameof(Player.m_autoPickupRange),
      () => player.m_autoPickupRange, x => player.m_autoPickupRange = x,
      S.Get<float>("Player", "baseAutoPickUpRange"));
  }
  /// <summary>
  /// Marks this player as picking up only when the setting is on; otherwise clears the mark for
  /// this call.
  /// </summary>
  private static void Pickup(Player __instance, out Player __state) {
    __state = pickingUp;
    pickingUp = Enabled("autoPickUpWhenEncumbered") ? __instance : null;
  }
  private static System.Exception EndPickup(Player __state, System.Exception __exception) {
    pickingUp = __state;
    return __exception;
  }
  /// <summary>
  /// Carry weight becomes unlimited only inside this player's own `AutoPickup`, so pickup ignores
  /// the weight limit.
  /// </summary>
  private static void PickupWeight(Player __instance, ref float __result) {
    if (pickingUp == __instance && pickingUp != null) __result = float.PositiveInfinity;
  }
  private static void Repair(InventoryGui __instance) {
    var player = Player.m_localPlayer;
    if (!Enabled("autoRepair") || player == null ||
        player.GetCurrentCraftingStation() == null ||
        !player.GetCurrentCraftingStation().m_canRepair) return;
    // Bounds the loop by the inventory size so it cannot spin if items stay repairable.
    int items = player.GetInventory().GetAllItems().Count;
    while (items-- > 0 && (bool)BetterTweaks.Patching.Fields.Call(
      __instance, "HaveRepairableItems", System.Type.EmptyTypes,
      System.Array.Empty<object>()))
      BetterTweaks.Patching.Fields.Call(__instance, "RepairOneItem", System.Type.EmptyTypes,
        System.Array.Empty<object>());
  }
  internal static void Refresh() {
    // Destroyed Unity players compare equal to null and are pruned before reconfiguring.
    players.RemoveWhere(p => p == null);
    foreach (Player p in players) Configure(p);
  }
  private static void Encumbered(ref bool __result) {
    if (S.Get<bool>("Player", "disableEncumbered")) __result = false;
  }
  internal static void Close() {
    players.Clear();
    pickingUp = null;
  }
}
