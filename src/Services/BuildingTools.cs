/*
 * Lets the hammer, hoe and cultivator skip stamina cost, durability loss and the crafting station
 * check, each switched per tool in the BuildingTools settings. ToolName identifies a tool, and the
 * Free* checks pair it with a setting. Harmony prefixes zero the stamina getters. Prefix and
 * finalizer pairs around placement, attacks and requirement checks briefly zero attack stamina,
 * mark a player whose stamina checks pass, or clear a piece's crafting station, then put the old
 * values back. Tick rescans item data on a timer and hands durability to Plugin.Overrides.
 */
using System.Collections.Generic;
using System.Linq;
using BetterTweaks.Configuration;
using BetterTweaks.Patching;
using BepInEx.Configuration;

namespace BetterTweaks.Services
{
    internal static class BuildingTools
    {
        /// <summary>
        /// Shared item data already reported, so each tool type is logged once until Refresh or
        /// Close clears the set.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData.SharedData> logged = new HashSet<ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// What one placement or attack scope changed: the freeBuilder to put back, the attack
        /// whose stamina was zeroed, and that attack's former stamina.
        /// </summary>
        private sealed class PlacementState { internal Player Previous; internal Attack Attack; internal float Stamina; }
        /// <summary>
        /// Unscaled time before which Tick does nothing; zero makes the next Tick scan at once.
        /// </summary>
        private static float nextScan;
        /// <summary>
        /// Player whose HaveStamina checks succeed while a free-stamina placement or attack runs;
        /// null outside such a scope.
        /// </summary>
        private static Player freeBuilder;
        /// <summary>
        /// Matches the drop prefab name with any "(Clone)" removed, or the shared name "$item_"
        /// plus the lowercased tool name, ignoring case; a prefab named Hoe(Clone) gives "Hoe".
        /// Null or any other item gives null.
        /// </summary>
        internal static string ToolName(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            string drop = item.m_dropPrefab == null ? "" : item.m_dropPrefab.name.Replace("(Clone)", "");
            foreach (string name in new[] { "Hammer", "Hoe", "Cultivator" })
                if (string.Equals(drop, name, System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.m_shared.m_name, "$item_" + name.ToLowerInvariant(), System.StringComparison.OrdinalIgnoreCase)) return name;
            return null;
        }
        /// <summary>
        /// Setting keys are the tool name plus a suffix, e.g. "Hammer No Durability Drain"; an
        /// unrecognised item is never free.
        /// </summary>
        internal static bool FreeDurability(ItemDrop.ItemData item) { string n = ToolName(item); return n != null && Plugin.Settings.On("BuildingTools", n + " No Durability Drain"); }
        internal static bool FreeStamina(ItemDrop.ItemData item) { string n = ToolName(item); return n != null && Plugin.Settings.On("BuildingTools", n + " No Stamina Drain"); }
        internal static bool FreeStation(ItemDrop.ItemData item) { string n = ToolName(item); return n != null && Plugin.Settings.On("BuildingTools", n + " No Workbench Requirement"); }
        /// <summary>
        /// The UpdatePlacement, StartAttack and requirement hooks pair a prefix with a finalizer,
        /// so the state they change is restored even when the original throws.
        /// </summary>
        public static void Install(PatchRegistry p)
        {
            p.Add(typeof(Player), "GetBuildStamina", System.Type.EmptyTypes, typeof(BuildingTools), "BuildStamina");
            p.Add(typeof(Attack), "GetAttackStamina", System.Type.EmptyTypes, typeof(BuildingTools), "AttackStamina");
            p.Add(typeof(Player), "UpdatePlacement", new[] { typeof(bool), typeof(float) }, typeof(BuildingTools), "BeginPlacement", null, "EndPlacement");
            p.Add(typeof(Player), "HaveStamina", new[] { typeof(float) }, typeof(BuildingTools), "HaveStamina");
            p.Add(typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) }, typeof(BuildingTools), "BeginAttack", null, "EndAttack");
            p.Add(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) }, typeof(BuildingTools), "WithoutStation", null, "RestoreStation");
            p.Add(typeof(Player), "CheckCanRemovePiece", new[] { typeof(Piece) }, typeof(BuildingTools), "WithoutStation", null, "RestoreStation");
        }
        /// <summary>
        /// Returning false skips the original getter, so the build stamina cost reads as zero;
        /// otherwise the game's value stands.
        /// </summary>
        private static bool BuildStamina(Player __instance, ref float __result)
        { if (!FreeStamina(Fields.Get<ItemDrop.ItemData>(__instance, "m_rightItem"))) return true; __result = 0; return false; }
        private static bool AttackStamina(Attack __instance, ref float __result)
        { if (!FreeStamina(Fields.Get<ItemDrop.ItemData>(__instance, "m_weapon"))) return true; __result = 0; return false; }
        private static void BeginPlacement(Player __instance, out PlacementState __state)
        { __state = BeginScope(__instance, Fields.Get<ItemDrop.ItemData>(__instance, "m_rightItem")); }
        /// <summary>
        /// freeBuilder is saved and cleared first, so a nested scope starts clean and the finalizer
        /// can restore the outer value. Only a player holding a free-stamina tool is marked, and
        /// that tool's attack stamina is zeroed, with the old value kept in the state.
        /// </summary>
        private static PlacementState BeginScope(Player player, ItemDrop.ItemData item)
        { var s = new PlacementState { Previous = freeBuilder }; freeBuilder = null;
          if (player == null || !FreeStamina(item)) return s;
          freeBuilder = player; s.Attack = item.m_shared.m_attack;
          if (s.Attack != null) { s.Stamina = s.Attack.m_attackStamina; s.Attack.m_attackStamina = 0; }
          return s; }
        /// <summary>
        /// Attack stamina is restored only if it is still zero, so a value written during the call
        /// is kept; the exception is passed on unchanged.
        /// </summary>
        private static System.Exception EndPlacement(PlacementState __state, System.Exception __exception)
        { if (__state != null) { freeBuilder = __state.Previous; if (__state.Attack != null && __state.Attack.m_attackStamina == 0) __state.Attack.m_attackStamina = __state.Stamina; } return __exception; }
        /// <summary>
        /// Reports enough stamina only for the player marked by an open scope; every other call
        /// runs the original check.
        /// </summary>
        private static bool HaveStamina(Player __instance, ref bool __result)
        { if (__instance != freeBuilder || freeBuilder == null) return true; __result = true; return false; }
        /// <summary>
        /// A humanoid that is not a Player gives null, so BeginScope only clears freeBuilder for
        /// the call.
        /// </summary>
        private static void BeginAttack(Humanoid __instance, out PlacementState __state)
        { __state = BeginScope(__instance as Player, __instance.GetCurrentWeapon()); }
        private static System.Exception EndAttack(PlacementState __state, System.Exception __exception)
        { return EndPlacement(__state, __exception); }
        /// <summary>
        /// Clears the piece's crafting station for the duration of the check when the held tool has
        /// No Workbench Requirement on, keeping the station in the state.
        /// </summary>
        private static void WithoutStation(Player __instance, Piece piece, out CraftingStation __state)
        { __state = null;
          if (piece == null || !FreeStation(Fields.Get<ItemDrop.ItemData>(__instance, "m_rightItem"))) return;
          __state = piece.m_craftingStation; piece.m_craftingStation = null; }
        /// <summary>
        /// The station is put back only if the field is still null.
        /// </summary>
        private static System.Exception RestoreStation(Piece piece, CraftingStation __state, System.Exception __exception)
        { if (piece != null && __state != null && piece.m_craftingStation == null) piece.m_craftingStation = __state; return __exception; }
        /// <summary>
        /// Resetting nextScan and the log set makes Tick scan now and report every tool again.
        /// </summary>
        public static void Refresh() { nextScan = 0; logged.Clear(); Tick(); }
        public static void Tick()
        {
            if (UnityEngine.Time.unscaledTime < nextScan) return;
            // The interval is floored at 0.25 seconds; a setting of 0 scans every quarter second.
            nextScan = UnityEngine.Time.unscaledTime + UnityEngine.Mathf.Max(0.25f, Plugin.Settings.Get<float>("BuildingTools", "Scan Interval Seconds"));
            // ObjectDB item templates plus the local player's inventory; either source is empty
            // while not loaded.
            IEnumerable<ItemDrop.ItemData> world = ObjectDB.instance == null ? Enumerable.Empty<ItemDrop.ItemData>() :
                ObjectDB.instance.m_items.Select(g => g.GetComponent<ItemDrop>()).Where(i => i != null).Select(i => i.m_itemData);
            IEnumerable<ItemDrop.ItemData> carried = Player.m_localPlayer == null ? Enumerable.Empty<ItemDrop.ItemData>() : Player.m_localPlayer.GetInventory().GetAllItems();
            foreach (ItemDrop.ItemData item in world.Concat(carried).Where(FreeDurability))
            {
                ItemDrop.ItemData.SharedData s = item.m_shared;
                // Logs only while durability is still on, the shared data is new to the set, and
                // Log Changes is on.
                if (s.m_useDurability && logged.Add(s) && Plugin.Settings.On("BuildingTools", "Log Changes")) Plugin.Info("Building tool durability disabled: " + s.m_name);
                // Runs on every scan for each matching item, whether or not it logged.
                Plugin.Overrides.Set(s, "m_useDurability", () => s.m_useDurability, v => s.m_useDurability = v, false);
            }
        }
        internal static void Close() { freeBuilder = null; logged.Clear(); nextScan = 0; }
    }
}
