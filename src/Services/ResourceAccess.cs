/*
 * Lets the local player craft, build and cook with items held in nearby containers, and extends
 * stack-all to push items into nearby storage. Install hooks game methods on inventories, players,
 * recipes, the crafting GUI and cooking stations. Requirement queries run between
 * BeginRequirements and EndRequirements, and inside that window Count and Have add container stock
 * to the player's own counts, with the source list cached per outermost query. Consumption goes
 * through Plan and Spend, which take stacks across inventories and restore them if the commit
 * throws. Before a write, Prepare or OwnForWrite asks each remote container's owner for network
 * ownership through the RPC registered in ContainerAwake, while Tick refreshes the container list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static ItemDrop.ItemData;
using BetterTweaks.Patching;
namespace BetterTweaks.Services;
internal static class ResourceAccess
{
    /// <summary>
    /// Every Container found by the last scan in Tick; Nearby filters it on each call instead of
    /// searching the scene.
    /// </summary>
    private static Container[] containers = Array.Empty<Container>();
    /// <summary>
    /// Time.time at or after which Tick rescans; zero forces a scan on the next tick.
    /// </summary>
    private static float nextScan;
    /// <summary>
    /// Nesting depth of requirement queries on this thread; Count and Have change results only
    /// while it is above zero.
    /// </summary>
    [ThreadStatic]
    private static int requirementDepth;
    /// <summary>
    /// Source inventories cached for the current outermost requirement query so nested calls do not
    /// rebuild the container list.
    /// </summary>
    [ThreadStatic]
    private static Inventory[] queryInventories;
    /// <summary>
    /// Snapshot of the crafting player's inventory, live from BeginCraft through EndCraft;
    /// RemoveIngredient reroutes removals only while it is set.
    /// </summary>
    [ThreadStatic]
    private static CraftScope crafting;
    /// <summary>
    /// Container chosen to supply the item being cooked, set by BeginCooking and read by
    /// RemoveCookable.
    /// </summary>
    [ThreadStatic]
    private static CookingScope cooking;
    /// <summary>
    /// Ties one cooking action to the station, the container and the exact item instance it may
    /// take from, plus whether that item was already spent.
    /// </summary>
    private sealed class CookingScope
    {
        internal CookingStation Station;
        internal Container Container;
        internal Inventory Source;
        internal ItemDrop.ItemData Item;
        internal bool Consumed;
    }
    /// <summary>
    /// Records the player's inventory as it was before crafting so an interrupted craft can be put
    /// back. Committed turns true once resources are really spent, after which Restore is no longer
    /// attempted.
    /// </summary>
    private sealed class CraftScope
    {
        internal Player Player;
        internal bool Committed;
        internal ItemDrop.ItemData[] Items;
        internal (ItemDrop.ItemData Item, int Stack, Vector2i Pos, bool Equipped)[] Records;
        /// <summary>
        /// Copies the item list and each item's stack, grid position and equip flag; the items are
        /// the same objects, so only these four values can be restored later.
        /// </summary>
        internal CraftScope(Player player)
        {
            Player = player;
            Items = player.GetInventory().GetAllItems().ToArray();
            Records = Items
                .Select(i => (i, i.m_stack, i.m_gridPos, i.m_equipped))
                .ToArray();
        }
        /// <summary>
        /// Rebuilds the inventory from the snapshot: items equipped since the snapshot are
        /// unequipped first, then the list and every recorded value is put back.
        /// </summary>
        internal void Restore()
        {
            Inventory inventory = Player.GetInventory();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems()
                         .Where(i => i.m_equipped && !Items.Contains(i)).ToArray())
            {
                Player.UnequipItem(item, false);
            }
            inventory.GetAllItems().Clear();
            inventory.GetAllItems().AddRange(Items);
            foreach ((ItemDrop.ItemData Item, int Stack, Vector2i Pos, bool Equipped) in Records)
            {
                Item.m_stack = Stack;
                Item.m_gridPos = Pos;
                // An item that was equipped but no longer is has its flag cleared so it does not
                // claim to be equipped before EquipItem succeeds; a failed re-equip throws, which
                // EndCraft catches and logs.
                if (Equipped && !Player.IsItemEquiped(Item))
                {
                    Item.m_equipped = false;
                    if (!Player.EquipItem(Item, false))
                    {
                        throw new InvalidOperationException("Crafting equipment restoration failed.");
                    }
                }
                else
                {
                    Item.m_equipped = Equipped;
                }
            }
        }
    }
    /// <summary>
    /// Each registration names, in order, a prefix, postfix and finalizer on this class, with null
    /// leaving a slot empty. The argument type arrays pick one overload; ref parameters need
    /// MakeByRefType to match.
    /// </summary>
    internal static void Install(PatchRegistry p)
    {
        Type me = typeof(ResourceAccess);
        p.Add(typeof(Container), "Awake", Type.EmptyTypes, me,
            null, nameof(ContainerAwake), null);
        p.Add(typeof(Inventory), nameof(Inventory.StackAll),
            new[] { typeof(Inventory), typeof(bool) }, me, null, nameof(StackAll), null);
        // Both HaveRequirements overloads, the requirement rows, the crafting panel and
        // UpdateRecipe are bracketed so every count taken inside them sees container stock.
        p.Add(typeof(Player), nameof(Player.HaveRequirements),
            new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) }, me,
            nameof(BeginRequirements), null, nameof(EndRequirements));
        p.Add(typeof(Player), nameof(Player.HaveRequirements),
            new[] { typeof(Piece), typeof(Player.RequirementMode) }, me,
            nameof(BeginRequirements), null, nameof(EndRequirements));
        p.Add(typeof(Inventory), nameof(Inventory.CountItems),
            new[] { typeof(string), typeof(int), typeof(bool) }, me, null,
            nameof(Count), null);
        p.Add(typeof(Inventory), nameof(Inventory.HaveItem),
            new[] { typeof(string), typeof(bool) }, me, null, nameof(Have), null);
        p.Add(typeof(Player), nameof(Player.GetFirstRequiredItem),
            new[] { typeof(Inventory), typeof(Recipe), typeof(int), typeof(int).MakeByRefType(),
                typeof(int).MakeByRefType(), typeof(int) }, me,
            nameof(FirstRequired), null, null);
        p.Add(typeof(Player), nameof(Player.ConsumeResources),
            new[] { typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int) }, me,
            nameof(Consume), null, null);
        p.Add(typeof(Recipe), nameof(Recipe.GetAmount),
            new[] { typeof(int), typeof(int).MakeByRefType(),
                typeof(ItemDrop.ItemData).MakeByRefType(), typeof(int) }, me,
            nameof(RecipeAmount), null, null);
        p.Add(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement),
            new[] { typeof(Transform), typeof(Piece.Requirement),
                typeof(Player), typeof(bool), typeof(int), typeof(int) }, me,
            nameof(BeginRequirements), nameof(RequirementDisplay), nameof(EndRequirements));
        p.Add(typeof(InventoryGui), nameof(InventoryGui.DoCrafting),
            new[] { typeof(Player) }, me, nameof(BeginCraft), null, nameof(EndCraft));
        p.Add(typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel),
            new[] { typeof(bool) }, me,
            nameof(BeginRequirements), null, nameof(EndRequirements));
        p.Add(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe),
            new[] { typeof(Player), typeof(float) }, me,
            nameof(BeginRequirements), null, nameof(EndRequirements));
        p.Add(typeof(Player), nameof(Player.TryPlacePiece), new[] { typeof(Piece) }, me,
            nameof(BeginBuild), null, null);
        p.Add(typeof(Inventory), nameof(Inventory.RemoveItem),
            new[] { typeof(string), typeof(int), typeof(int), typeof(bool) }, me,
            nameof(RemoveIngredient), null, null);
        p.Add(typeof(CookingStation), "FindCookableItem", new[] { typeof(Inventory) },
            me, null, nameof(FindCookable), null);
        p.Add(typeof(CookingStation), "OnUseItem",
            new[] { typeof(Humanoid), typeof(ItemDrop.ItemData) }, me,
            nameof(BeginCooking), null, nameof(EndCooking));
        p.Add(typeof(Inventory), nameof(Inventory.RemoveOneItem), new[] { typeof(ItemDrop.ItemData) }, me,
            nameof(RemoveCookable), null, null);
    }
    /// <summary>
    /// Only the outermost entry drops the cache, so a nested query such as HaveRequirements inside
    /// UpdateCraftingPanel reuses the list the outer call built.
    /// </summary>
    private static void BeginRequirements()
    {
        if (requirementDepth++ == 0)
        {
            queryInventories = null;
        }
    }
    /// <summary>
    /// Harmony finalizer: the depth falls even when the original throws, and returning the
    /// exception unchanged lets it propagate.
    /// </summary>
    private static Exception EndRequirements(Exception __exception)
    {
        if (--requirementDepth == 0)
        {
            queryInventories = null;
        }
        return __exception;
    }
    /// <summary>
    /// Puts the given inventory first, then nearby containers nearest first, with duplicates
    /// removed. Outside a requirement query the list is rebuilt and not cached.
    /// </summary>
    private static Inventory[] Sources(Inventory inventory)
    {
        if (requirementDepth > 0 && queryInventories != null)
        {
            return queryInventories;
        }
        Inventory[] result = new[]
                {
                    inventory
                }.Concat(Nearby("CraftFromChest").Select(c => c.GetInventory()))
                .Distinct().ToArray();
        if (requirementDepth > 0)
        {
            queryInventories = result;
        }
        return result;
    }
    /// <summary>
    /// Postfix that replaces the original count for the local player's own inventory during a
    /// requirement query. __1 is the quality, with -1 meaning any. Example: 3 wood in the pack and
    /// 10 in a chest in range give 13; equipped items and empty stacks are never counted.
    /// </summary>
    private static void Count(Inventory __instance, string __0, int __1, bool __2,
        ref int __result)
    {
        if (requirementDepth == 0 || !Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory() ||
            !Plugin.Settings.On("CraftFromChest", "enabled"))
        {
            return;
        }
        // Starts from zero because the player's inventory is recounted as the first source; adding
        // to the original result would count it twice.
        __result = 0;
        foreach (Inventory source in Sources(__instance))
        {
            foreach (ItemDrop.ItemData item in InventorySlots.Available(source))
            {
                if (Usable(item) && Matches(item, __0, __1, __2))
                {
                    __result += item.m_stack;
                }
            }
        }
    }
    /// <summary>
    /// Answers whether at least one usable item of any quality exists across the player and nearby
    /// containers.
    /// </summary>
    private static void Have(Inventory __instance, string name, bool matchWorldLevel,
        ref bool __result)
    {
        if (requirementDepth == 0 || !Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory() ||
            !Plugin.Settings.On("CraftFromChest", "enabled"))
        {
            return;
        }
        int count = 0;
        Count(__instance, name, -1, matchWorldLevel, ref count);
        __result = count > 0;
    }

    /// <summary>
    /// A requirement applies only when it names an item and its upgrader flag matches whether the
    /// current station is an upgrader; with no station, only non-upgrader requirements apply.
    /// </summary>
    private static bool Uses(Piece.Requirement requirement, Player player)
    {
        CraftingStation station = player.GetCurrentCraftingStation();

        return requirement.m_resItem && requirement.m_upgraderResource == (station != null && station.m_upgrader);
    }

    /// <summary>
    /// Prefix that fully replaces GetFirstRequiredItem for the local player. Requirements are tried
    /// in recipe order and qualities from 0 up to the item's maximum; the first quality whose
    /// combined stack across sources covers the need wins. Example: need 2 × multiplier 3 = 6,
    /// quality 1 has 4 in total and is skipped, quality 2 has 7 and its first item is returned.
    /// </summary>
    private static bool FirstRequired(Player __instance, Inventory inventory, Recipe recipe,
        int qualityLevel,
        ref int amount, ref int extraAmount, int craftMultiplier,
        ref ItemDrop.ItemData __result)
    {
        if (__instance != Player.m_localPlayer ||
            !Plugin.Settings.On("CraftFromChest", "enabled"))
        {
            return true;
        }
        Inventory[] inventories = Sources(inventory);
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (!Uses(requirement, __instance))
            {
                continue;
            }

            int need = requirement.GetAmount(qualityLevel) * craftMultiplier;
            if (need <= 0)
            {
                continue;
            }
            for (int quality = 0; quality <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality; ++quality)
            {
                ItemDrop.ItemData[] items = inventories
                    .SelectMany(i => InventorySlots.Available(i))
                    .Where(i => Usable(i) &&
                                Matches(i, requirement.m_resItem.m_itemData.m_shared.m_name, quality, true))
                    .ToArray();
                // The stack sum covers every source, so the returned item may sit in a chest while
                // the rest of the amount comes from elsewhere.
                if (items.Sum(i => i.m_stack) >= need)
                {
                    __result = items.FirstOrDefault();
                    if (__result != null)
                    {
                        amount = need;
                        extraAmount = requirement.m_extraAmountOnlyOneIngredient;
                        return false;
                    }
                }
            }
        }
        // No requirement could be met: outputs are zeroed and returning false keeps the original
        // from searching the player's inventory alone.
        amount = extraAmount = 0;
        __result = null;
        return false;
    }
    /// <summary>
    /// Prefix replacing ConsumeResources for the local player: spends the grouped needs from the
    /// player and owned containers, then marks an active craft as committed so EndCraft will not
    /// roll it back.
    /// </summary>
    private static bool Consume(Player __instance, Piece.Requirement[] requirements,
        int qualityLevel, int itemQuality, int multiplier)
    {
        if (__instance != Player.m_localPlayer ||
            !Plugin.Settings.On("CraftFromChest", "enabled"))
        {
            return true;
        }
        // Only containers this client owns are written, since changes to a container owned
        // elsewhere would not be the authoritative copy.
        Inventory[] sources = OwnedSources(__instance.GetInventory());
        // Requirements that share an item name are merged, e.g. 2 and 3 of the same item become
        // one need of 5.
        Dictionary<string, int> needs = requirements.Where(r => Uses(r, __instance))
            .GroupBy(r => r.m_resItem.m_itemData.m_shared.m_name)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.GetAmount(qualityLevel) * multiplier));
        Spend(sources, needs, itemQuality, true);
        if (crafting != null && crafting.Player == __instance)
        {
            crafting.Committed = true;
        }
        return false;
    }
    /// <summary>
    /// A null name or negative quality acts as a wildcard; with worldLevel set, the item's world
    /// level must be at least the game's current one.
    /// </summary>
    private static bool Matches(ItemDrop.ItemData item, string name, int quality,
        bool worldLevel) =>
        (name == null || item.m_shared.m_name == name) &&
        (quality < 0 || item.m_quality == quality) &&
        (!worldLevel || item.m_worldLevel >= Game.m_worldLevel);
    private static bool Usable(ItemDrop.ItemData item) =>
        item.m_stack > 0 && !item.m_equipped;
    /// <summary>
    /// Takes the needed amounts from the given inventories as one step. The plan is checked before
    /// anything changes, so a shortage throws with nothing consumed. If removing stacks or the
    /// apply callback throws, the item lists and stack sizes are restored, saving is blocked
    /// through Plugin.LoadError, rollback runs, the containers are restored and the exception is
    /// rethrown.
    /// </summary>
    internal static void Spend(Inventory[] inventories, Dictionary<string, int> needs,
        int quality, bool worldLevel, Action apply = null, Action rollback = null)
    {
        if (Plugin.LoadError != null)
        {
            throw new InvalidOperationException("Resource consumption blocked by the save guard.");
        }
        var plan = Plan(inventories, needs, quality, worldLevel);
        if (plan == null)
        {
            throw new InvalidOperationException("Resources changed before crafting; no resources consumed.");
        }
        Inventory[] changed = plan.Select(c => c.Inventory).Distinct().ToArray();
        // Lists and stack sizes are copied before any change so items removed at zero can be put
        // back in their original order.
        Dictionary<Inventory, ItemDrop.ItemData[]> oldLists = changed
            .ToDictionary(i => i, i => i.GetAllItems().ToArray());
        Dictionary<ItemDrop.ItemData, int> oldStacks = plan
            .ToDictionary(c => c.Item, c => c.Item.m_stack);
        InventoryTransfers.BeginCommit();
        try
        {
            foreach ((Inventory inventory, ItemDrop.ItemData item, int amount) in plan)
            {
                // Plan never takes more than a stack holds, so stacks reach zero at the lowest and
                // such items are removed from their inventory.
                item.m_stack -= amount;
                if (item.m_stack == 0)
                {
                    inventory.GetAllItems().Remove(item);
                }
            }

            // Notify runs after apply so listeners see the final state.
            apply?.Invoke(); foreach (Inventory inventory in changed) InventorySlots.Notify(inventory);
        }
        catch (Exception error)
        {
            foreach (Inventory inventory in changed)
            {
                inventory.GetAllItems().Clear();
                inventory.GetAllItems().AddRange(oldLists[inventory]);
            }

            foreach (KeyValuePair<ItemDrop.ItemData, int> pair in oldStacks)
            {
                pair.Key.m_stack = pair.Value;
            }
            Plugin.LoadError = "Resource commit failed; local consumption restored and saving blocked: " +
                               error.Message;
            rollback?.Invoke();
            InventoryTransfers.RestoreContainers(changed);
            throw;
        }
        finally
        {
            // Clears the commit flag on success and on failure alike.
            InventoryTransfers.Committing = false;
        }
    }
    /// <summary>
    /// Greedy allocation: for each need, inventories are scanned in the given order (player first,
    /// then nearest containers) and each matching stack gives min(remaining, stack). Example: need
    /// 5, pack holds 2, first chest 10, giving (pack, 2) and (chest, 3). Needs of zero or less are
    /// skipped; if any need stays short the whole plan is null.
    /// </summary>
    private static List<(Inventory Inventory, ItemDrop.ItemData Item, int Amount)> Plan(
        Inventory[] inventories, Dictionary<string, int> needs, int quality, bool worldLevel)
    {
        List<(Inventory, ItemDrop.ItemData, int)> plan = new();
        foreach (KeyValuePair<string, int> need in needs)
        {
            int remaining = need.Value;
            if (remaining <= 0)
            {
                continue;
            }
            foreach (Inventory inventory in inventories.Distinct())
            {
                foreach (ItemDrop.ItemData item in InventorySlots.Available(inventory).Where(i =>
                             Usable(i) &&
                             Matches(i, need.Key, quality, worldLevel)))
                {
                    int amount = Math.Min(remaining, item.m_stack);
                    if (amount > 0)
                    {
                        plan.Add((inventory, item, amount));
                    }
                    remaining -= amount;
                    if (remaining == 0)
                    {
                        break;
                    }
                }
                if (remaining == 0)
                {
                    break;
                }
            }
            if (remaining > 0)
            {
                return null;
            }
        }
        return plan;
    }
    /// <summary>
    /// Prefix for one-ingredient recipes only, so the output amount follows the ingredient
    /// GetFirstRequiredItem finds across containers. Output is (m_amount + ceil((quality − 1) ×
    /// m_amount × multiplier) + extra) × craftMultiplier; e.g. amount 2, quality 3, multiplier 0.5,
    /// extra 1, craftMultiplier 2 gives (2 + 2 + 1) × 2 = 10. No ingredient yields 0, and overflow
    /// throws.
    /// </summary>
    private static bool RecipeAmount(Recipe __instance, int quality, ref int need,
        ref ItemDrop.ItemData singleReqItem, int craftMultiplier, ref int __result)
    {
        Player player = Player.m_localPlayer;
        if (!player || !Plugin.Settings.On("CraftFromChest", "enabled") || !__instance.m_requireOnlyOneIngredient)
        {
            return true;
        }
        singleReqItem = player.GetFirstRequiredItem(player.GetInventory(), __instance, quality,
            out need, out int extra, craftMultiplier);
        __result = singleReqItem == null
            ? 0
            : checked((__instance.m_amount +
                       (int)Mathf.Ceil((singleReqItem.m_quality - 1) * __instance.m_amount *
                                       __instance.m_qualityResultAmountMultiplier) + extra) *
                      craftMultiplier);
        return false;
    }
    /// <summary>
    /// Postfix that rewrites the row's amount text as have/need. SetupRequirement is bracketed by
    /// BeginRequirements, so CountItems includes nearby stock, e.g. "13/6".
    /// </summary>
    private static void RequirementDisplay(Transform elementRoot, Piece.Requirement req,
        Player player, int quality, int craftMultiplier, bool __result)
    {
        if (!__result || !req.m_resItem || player != Player.m_localPlayer ||
            !Plugin.Settings.On("CraftFromChest", "enabled"))
        {
            return;
        }
        elementRoot.Find("res_amount").GetComponent<TMP_Text>().text =
            player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) + "/" +
            (req.GetAmount(quality) * craftMultiplier);
    }
    /// <summary>
    /// Prefix holding any outer craft scope in __state and clearing the current one. Crafting is
    /// refused while saving is blocked or when a craft is already in progress on this thread. Cheat
    /// and no-cost modes run unchanged. Otherwise the quality, multiplier and grouped needs are
    /// rebuilt from the GUI's fields, checked by Prepare, and a snapshot is taken just before the
    /// original runs.
    /// </summary>
    private static bool BeginCraft(InventoryGui __instance, Player player, out CraftScope __state)
    {
        __state = crafting;
        crafting = null;
        if (player != Player.m_localPlayer ||
            !Plugin.Settings.On("CraftFromChest", "enabled"))
        {
            return true;
        }
        if (Plugin.LoadError != null || __state != null)
        {
            return false;
        }
        if (player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
        {
            return true;
        }
        Recipe recipe = Fields.Get<Recipe>(__instance, "m_craftRecipe");
        if (recipe == null)
        {
            return true;
        }
        ItemDrop.ItemData upgrade = Fields.Get<ItemDrop.ItemData>(__instance, "m_craftUpgradeItem");
        // Upgrading an item crafts its next quality level; a fresh craft is quality 1.
        int quality = upgrade == null ? 1 : upgrade.m_quality + 1;
        int multiplier = Fields.Get<bool>(__instance, "m_multiCrafting")
            ? Fields.Get<int>(__instance, "m_multiCraftAmount")
            : 1;
        Dictionary<string, int> needs = recipe.m_resources.Where(r => Uses(r, player))
            .GroupBy(r => r.m_resItem.m_itemData.m_shared.m_name).ToDictionary(g => g.Key,
                g => g.Sum(r => r.GetAmount(quality) * multiplier));
        int ingredientQuality = -1;
        // For one-ingredient recipes the need shrinks to the single item GetFirstRequiredItem
        // picks, at that item's own quality instead of any quality.
        if (recipe.m_requireOnlyOneIngredient)
        {
            // Drops any cached source list so the lookup sees current container contents.
            queryInventories = null;
            ItemDrop.ItemData result = player.GetFirstRequiredItem(player.GetInventory(),
                recipe, quality, out int amount, out int extra, multiplier);
            if (result == null)
            {
                ChangedResources(player);
                return false;
            }
            needs = new Dictionary<string, int>
            {
                [result.m_shared.m_name] = amount
            };
            ingredientQuality = result.m_quality;
        }
        if (!Prepare(player, needs, ingredientQuality))
        {
            return false;
        }
        crafting = new CraftScope(player);
        return true;
    }
    /// <summary>
    /// Like Sources but keeps only containers whose network object this client owns, and never
    /// caches.
    /// </summary>
    private static Inventory[] OwnedSources(Inventory inventory)
    {
        return new[] { inventory }
            .Concat(Nearby("CraftFromChest")
                .Where(c => Fields.Get<ZNetView>(c, "m_nview").IsOwner())
                .Select(c => c.GetInventory()))
            .Distinct().ToArray();
    }
    private static void ChangedResources(Player player) =>
        player.Message(MessageHud.MessageType.Center,
            "Nearby materials changed or are unavailable. Try again.");
    /// <summary>
    /// Checks that the needs can be met from the player and all nearby containers, then requests
    /// ownership of every container the plan draws from. Returns true only when all of them are
    /// already owned. Requests go out for every contributing container at once, and the player
    /// retries once replies arrive.
    /// </summary>
    private static bool Prepare(Player player, Dictionary<string, int> needs, int quality)
    {
        Container[] sources = Nearby("CraftFromChest").ToArray();
        List<(Inventory Inventory, ItemDrop.ItemData Item, int Amount)> inventoryPlan = Plan(
            new[] { player.GetInventory() }.Concat(sources.Select(c => c.GetInventory()))
                .Distinct().ToArray(),
            needs, quality, true);
        // The cache is cleared after planning so later queries rebuild from current contents.
        queryInventories = null;
        if (inventoryPlan == null)
        {
            ChangedResources(player);
            return false;
        }
        bool ready = true;
        foreach (Inventory inventory in inventoryPlan.Select(c => c.Inventory).Distinct())
        {
            if (inventory != player.GetInventory() && !OwnForWrite(
                    sources.First(c => c.GetInventory() == inventory), "CraftFromChest"))
            {
                ready = false;
            }
        }
        if (!ready)
        {
            player.Message(MessageHud.MessageType.Center,
                "Waiting for nearby storage. Try again in a moment.");
        }
        return ready;
    }
    /// <summary>
    /// Prefix for piece placement: if resources are short or containers are not yet owned, the
    /// original is skipped with __result left false. Piece requirements use GetAmount(0) and any
    /// quality.
    /// </summary>
    private static bool BeginBuild(Player __instance, Piece piece, ref bool __result)
    {
        if (__instance != Player.m_localPlayer ||
            !Plugin.Settings.On("CraftFromChest", "enabled") || !piece ||
            Fields.Get<bool>(__instance, "m_noPlacementCost") ||
            ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
        {
            return true;
        }
        __result = false;
        Dictionary<string, int> needs = piece.m_resources.Where(r => Uses(r, __instance))
            .GroupBy(r => r.m_resItem.m_itemData.m_shared.m_name)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.GetAmount(0)));
        return Plugin.LoadError == null && Prepare(__instance, needs, -1);
    }
    /// <summary>
    /// Finalizer: when the craft threw while a scope was active, saving is blocked and an
    /// uncommitted craft is restored from the snapshot. A failed restoration is only logged so the
    /// original exception still propagates. The outer scope from __state is then reinstated.
    /// </summary>
    private static Exception EndCraft(CraftScope __state, Exception __exception)
    {
        if (__exception != null && crafting != null)
        {
            Plugin.LoadError = "Crafting interrupted; saving blocked: " + __exception.Message;
            if (!crafting.Committed)
            {
                try
                {
                    crafting.Restore();
                }
                catch (Exception error)
                {
                    Plugin.Warn("Crafting restoration failed: " + error.Message);
                }
            }
        }
        crafting = __state;
        return __exception;
    }
    /// <summary>
    /// Prefix on RemoveItem that, during a craft, spends from the player and owned containers
    /// instead of the player's inventory alone, and marks the craft committed.
    /// </summary>
    private static bool RemoveIngredient(Inventory __instance, string name, int amount,
        int itemQuality, bool worldLevelBased)
    {
        if (crafting == null || __instance != crafting.Player.GetInventory())
        {
            return true;
        }
        Spend(OwnedSources(__instance), new Dictionary<string, int> { [name] = amount },
            itemQuality, worldLevelBased);
        crafting.Committed = true;
        return false;
    }
    /// <summary>
    /// Postfix that runs only when the original found nothing in the player's inventory.
    /// Conversions are tried in the station's order and containers nearest to the station first;
    /// the first matching item is returned even though it lives in a container.
    /// </summary>
    private static void FindCookable(CookingStation __instance, Inventory inventory,
        ref ItemDrop.ItemData __result)
    {
        if (__result != null || !Player.m_localPlayer || inventory != Player.m_localPlayer.GetInventory() ||
            !Plugin.Settings.On("CraftFromChest", "enabled"))
        {
            return;
        }
        Inventory[] sources = Nearby("CraftFromChest", __instance).Select(c => c.GetInventory()).ToArray();
        foreach (CookingStation.ItemConversion conversion in __instance.m_conversion)
        {
            __result = sources.SelectMany(i => InventorySlots.Available(i))
                .FirstOrDefault(i => i.m_stack > 0 && !i.m_equipped &&
                                     Matches(i, conversion.m_from.m_itemData.m_shared.m_name, -1, true));
            if (__result != null)
            {
                break;
            }
        }
    }
    /// <summary>
    /// Prefix keeping any outer cooking scope in __state. Items in the user's own inventory use the
    /// normal path. An item from a container is allowed only when a nearby container holds that
    /// exact instance and this client owns it; otherwise the use is refused with __result false.
    /// </summary>
    private static bool BeginCooking(CookingStation __instance, Humanoid user,
        ItemDrop.ItemData item, out CookingScope __state, ref bool __result)
    {
        __state = cooking;
        cooking = null;
        if (user == Player.m_localPlayer && Plugin.LoadError != null)
        {
            __result = false;
            return false;
        }
        // Non-local users and items already in the user's inventory need no scope.
        if (user != Player.m_localPlayer || item == null || user.GetInventory().ContainsItem(item))
        {
            return true;
        }
        if (Plugin.Settings.On("CraftFromChest", "enabled"))
        {
            Container source =
                Nearby("CraftFromChest", __instance).FirstOrDefault(c =>
                    InventorySlots.Available(c.GetInventory())
                        .Contains(item));
            if (source && item.m_stack > 0 && !item.m_equipped && Matches(item, null, -1, true))
            {
                if (!OwnForWrite(source, "CraftFromChest", __instance))
                {
                    user.Message(MessageHud.MessageType.Center,
                        "Waiting for nearby storage. Try again in a moment.");
                    __result = false;
                    return false;
                }
                cooking = new CookingScope
                {
                    Station = __instance,
                    Container = source,
                    Source = source.GetInventory(),
                    Item = item
                };
            }
        }
        // Cooking goes ahead only when a container source was set up; a foreign item with the
        // feature off or no owned container is refused.
        if (cooking != null)
        {
            return true;
        }
        __result = false;
        return false;
    }
    /// <summary>
    /// Finalizer: an exception after the ingredient was taken blocks saving, since the container
    /// has already lost it. The outer scope is restored either way.
    /// </summary>
    private static Exception EndCooking(CookingScope __state, Exception __exception)
    {
        if (__exception != null && cooking != null && cooking.Consumed)
        {
            Plugin.LoadError =
                "Cooking interrupted after consumption; saving blocked: " + __exception.Message;
        }
        cooking = __state;
        return __exception;
    }
    /// <summary>
    /// Prefix on RemoveOneItem for the player's inventory during a cooking scope. Everything
    /// BeginCooking checked is checked again, since the container may have moved, changed owner or
    /// been replaced; any mismatch throws. Otherwise one unit leaves the container and the original
    /// is skipped with success reported.
    /// </summary>
    private static bool RemoveCookable(Inventory __instance, ItemDrop.ItemData item,
        ref bool __result)
    {
        if (cooking == null || !Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory())
        {
            return true;
        }
        if (cooking.Item != item || cooking.Consumed ||
            !Plugin.Settings.On("CraftFromChest", "enabled") ||
            !Nearby("CraftFromChest", cooking.Station).Contains(cooking.Container) ||
            !Fields.Get<ZNetView>(cooking.Container, "m_nview").IsOwner() ||
            cooking.Container.GetInventory() != cooking.Source)
        {
            throw new InvalidOperationException("Cooking source changed before consumption.");
        }
        SpendCookable(cooking.Source, item);
        cooking.Consumed = true;
        __result = true;
        return false;
    }
    /// <summary>
    /// Removes one unit of the item from the source, removing the item when its stack reaches zero.
    /// On failure the item list and stack are restored, saving is blocked and the exception is
    /// rethrown.
    /// </summary>
    internal static void SpendCookable(Inventory source, ItemDrop.ItemData item)
    {
        if (Plugin.LoadError != null)
        {
            throw new InvalidOperationException("Cooking consumption blocked by the save guard.");
        }
        if (item == null || item.m_stack <= 0 || item.m_equipped ||
            !Matches(item, null, -1, true) ||
            !InventorySlots.Available(source).Contains(item))
        {
            throw new InvalidOperationException("Cooking ingredient disappeared before consumption.");
        }
        ItemDrop.ItemData[] oldItems = source.GetAllItems().ToArray();
        int oldStack = item.m_stack;
        InventoryTransfers.BeginCommit();
        try
        {
            --item.m_stack;
            if (item.m_stack == 0)
            {
                source.GetAllItems().Remove(item);
            }

            InventorySlots.Notify(source);
        }
        catch (Exception error)
        {
            source.GetAllItems().Clear();
            source.GetAllItems().AddRange(oldItems);
            item.m_stack = oldStack;
            Plugin.LoadError =
                "Cooking callback failed; local ingredient restored and saving blocked: " +
                error.Message;
            InventoryTransfers.RestoreContainers(new[]
            {
                source
            });
            throw;
        }
        finally
        {
            InventoryTransfers.Committing = false;
        }
    }
    /// <summary>
    /// Delegates bound to Container's private Load and Save methods.
    /// </summary>
    private static readonly Func<Container, bool> LoadContainer =
        AccessTools.MethodDelegate<Func<Container, bool>>(
            AccessTools.Method(typeof(Container), "Load"));
    private static readonly Action<Container> SaveContainer =
        AccessTools.MethodDelegate<Action<Container>>(
            AccessTools.Method(typeof(Container), "Save"));
    /// <summary>
    /// Postfix on StackAll: when the player's inventory is the source, after the original stacks
    /// into one container the same items are also stacked into every nearby owned container except
    /// that one.
    /// </summary>
    private static void StackAll(Inventory __instance, Inventory __0)
    {
        if (!Player.m_localPlayer || __0 != Player.m_localPlayer.GetInventory() ||
            !Plugin.Settings.On("AutoStack", "enabled"))
        {
            return;
        }
        // With forWrite, only containers this client already owns are yielded; others get an
        // ownership request and are skipped this time.
        foreach (Container container in Nearby("AutoStack", null, true))
        {
            Inventory destination = container.GetInventory();
            if (destination == __instance)
            {
                continue;
            }
            // Iterates over a copy because stacking changes the source inventory.
            foreach (ItemDrop.ItemData item in InventorySlots.Available(__0)
                         .ToArray())
            {
                if (!SkipStack(item))
                {
                    InventoryTransfers.StackExisting(destination, __0, item);
                }
            }
        }
    }
    /// <summary>
    /// Mead is identified as an item with a consume status effect and no food value.
    /// </summary>
    private static bool SkipStack(ItemDrop.ItemData item)
    {
        Configuration.Settings settings = Plugin.Settings;
        ItemDrop.ItemData.SharedData shared = item.m_shared;

        return settings.On("AutoStack", "autoStackAllIgnoreEquipment") && item.IsEquipable() ||
               settings.On("AutoStack", "ignoreAmmo") && shared.m_itemType == ItemType.Ammo ||
               settings.On("AutoStack", "ignoreFood") && shared.m_food > 0 ||
               settings.On("AutoStack", "ignoreMead") &&
               shared.m_consumeStatusEffect != null && shared.m_food <= 0;
    }
    /// <summary>
    /// With both features off, all cached state is dropped. Otherwise the scene is rescanned every
    /// lookupInterval seconds, taken from the crafting section for both features, and requests for
    /// destroyed containers are pruned.
    /// </summary>
    internal static void Tick()
    {
        if (!Plugin.Settings.On("CraftFromChest", "enabled") &&
            !Plugin.Settings.On("AutoStack", "enabled"))
        {
            containers = Array.Empty<Container>();
            requests.Clear();
            nextScan = 0;
            return;
        }
        if (Time.time >= nextScan)
        {
            nextScan = Time.time + Plugin.Settings.Get<int>("CraftFromChest", "lookupInterval");
            containers = UnityEngine.Object.FindObjectsByType<Container>(
                FindObjectsSortMode.None);
            foreach (Container key in requests.Keys.Where(c => !c).ToArray())
            {
                requests.Remove(key);
            }
        }
    }
    /// <summary>
    /// Resets every static, but the thread-static fields only on the calling thread.
    /// </summary>
    internal static void Close()
    {
        containers = Array.Empty<Container>();
        requests.Clear();
        nextScan = 0;
        requirementDepth = 0;
        queryInventories = null;
        crafting = null;
        cooking = null;
    }
    private static bool Supported(string section) =>
        section == "AutoStack" || section == "CraftFromChest";
    private static float Range(string section) =>
        Plugin.Settings.Get<float>(section,
            section == "AutoStack" ? "autoStackAllRange" : "range");
    private static bool IgnoreWard(string section) =>
        Plugin.Settings.Get<bool>(section,
            section == "AutoStack" ? "autoStackAllIgnorePrivateAreaCheck" : "ignorePrivateAreaCheck");
    /// <summary>
    /// Filters containers by kind only: not in use, not a tombstone, not on a cart being pulled.
    /// Carts and ships never serve AutoStack and serve crafting only when allowed. The container
    /// must belong to a player-placed piece, or sit on a ship.
    /// </summary>
    internal static bool Eligible(Container container, string section)
    {
        if (!container || !Supported(section) || !Plugin.Settings.On(section, "enabled") ||
            container.GetInventory() == null || container.IsInUse() ||
            container.GetComponentInParent<TombStone>(true))
        {
            return false;
        }
        // Falls back to searching parents when the container's own cart reference is empty.
        Vagon wagon = container.m_wagon ? container.m_wagon : container.GetComponentInParent<Vagon>(true);
        if (wagon && wagon.InUse())
        {
            return false;
        }
        bool ship = container.GetComponentInParent<Ship>(true) != null;
        if ((wagon || ship) &&
            (section == "AutoStack" ||
             wagon && !Plugin.Settings.On("CraftFromChest", "allowCraftingFromCarts") ||
             ship && !Plugin.Settings.On("CraftFromChest", "allowCraftingFromShips")))
        {
            return false;
        }
        Piece piece = container.GetComponentInParent<Piece>(true);

        return piece && (piece.IsPlacedByPlayer() || ship);
    }
    /// <summary>
    /// Every enabled ward covering the point is checked; one that grants the player (creator or
    /// permitted) wins at once. Only when covering wards exist and none grants is access denied;
    /// with no covering ward access is allowed.
    /// </summary>
    internal static bool WardAccess(Vector3 point, long playerId)
    {
        List<PrivateArea> areas = (List<PrivateArea>)AccessTools.Field(typeof(PrivateArea), "m_allAreas").GetValue(null);
        bool blocked = false;
        foreach (PrivateArea area in areas)
        {
            if (area && (bool)Fields.Call(area, "IsEnabled", Type.EmptyTypes, Array.Empty<object>()) &&
                (bool)Fields.Call(area, "IsInside", new[] { typeof(Vector3), typeof(float) },
                    new object[] { point, 0f }))
            {
                Piece piece = Fields.Get<Piece>(area, "m_piece");
                if (piece && piece.GetCreator() == playerId ||
                    (bool)Fields.Call(area, "IsPermitted", new[] { typeof(long) }, new object[] { playerId }))
                {
                    return true;
                }
                blocked = true;
            }
        }
        return !blocked;
    }
    /// <summary>
    /// Range uses squared distance, e.g. a range of 20 compares against 400. The container's own
    /// access check comes before the ward check, which a setting can skip.
    /// </summary>
    internal static bool Accessible(Container container, string section, Vector3 center, long playerId)
    {
        if (!Eligible(container, section) ||
            (container.transform.position - center).sqrMagnitude > Range(section) * Range(section))
        {
            return false;
        }
        if (!(bool)Fields.Call(container, "CheckAccess", new[] { typeof(long) }, new object[] { playerId }))
        {
            return false;
        }
        return IgnoreWard(section) || WardAccess(container.transform.position, playerId);
    }
    /// <summary>
    /// Runs on the container owner to choose where distance is measured from. No origin means the
    /// requesting character's position. An origin must exist locally, is accepted only for
    /// crafting, must hold a cooking station (or a crafting station when checkFromWorkbench is on)
    /// and lie within 10 m of the character (100 is 10 squared).
    /// </summary>
    private static bool ResolveOrigin(string section, ZDOID id, ZDO character,
        long sender, out Vector3 center)
    {
        center = character.GetPosition();
        if (id.IsNone())
        {
            return true;
        }
        GameObject origin = ZNetScene.instance.FindInstance(id);
        ZNetView originView = origin ? origin.GetComponent<ZNetView>() : null;
        if (!originView || !originView.IsValid())
        {
            return false;
        }
        if (section != "CraftFromChest")
        {
            return false;
        }
        Component station = originView.GetComponentInChildren<CookingStation>();
        if (!station && Plugin.Settings.On(section, "checkFromWorkbench"))
        {
            station = originView.GetComponentInChildren<CraftingStation>();
        }
        if (!station)
        {
            return false;
        }
        center = station.transform.position;
        return (center - character.GetPosition()).sqrMagnitude <= 100;
    }
    /// <summary>
    /// RPC name shared by all peers; a peer registering a different name would not receive these
    /// requests.
    /// </summary>
    private const string OwnershipRequest = "BetterTweaks_RequestResourceOwnership_v3";
    /// <summary>
    /// Unscaled time of the last ownership request per container, used to throttle repeats.
    /// </summary>
    private static readonly Dictionary<Container, float> requests = new();
    /// <summary>
    /// Postfix that registers the ownership RPC on every valid container. The handler acts only on
    /// the current owner, finds the sender's character by owner and player id, and re-checks range
    /// and access from the owner's view before handing ownership over.
    /// </summary>
    private static void ContainerAwake(Container __instance)
    {
        Container container = __instance;
        ZNetView view = Fields.Get<ZNetView>(container, "m_nview");
        if (!view || !view.IsValid())
        {
            return;
        }
        view.Register<long, string, ZDOID>(OwnershipRequest,
            (sender, playerId, section, origin) =>
            {
                if (!view.IsOwner() || !Supported(section))
                {
                    return;
                }
                ZDO character = ZNet.instance.GetPlayerList().Select(p => ZDOMan.instance.GetZDO(p.m_characterID)).FirstOrDefault(z => z != null && z.GetOwner() == sender && z.GetLong("playerID") == playerId);
                if (character == null || !ResolveOrigin(section, origin, character, sender, out Vector3 center) || !Accessible(container, section, center, playerId))
                {
                    return;
                }
                // Loading and saving first writes the current contents into the network object,
                // which is then forced to the sender before ownership moves.
                LoadContainer(container);
                SaveContainer(container);
                ZDOMan.instance.ForceSendZDO(sender, view.GetZDO().m_uid);
                view.GetZDO().SetOwner(sender);
            });
    }
    /// <summary>
    /// Returns true only when this client already owns the container. Otherwise it sends at most
    /// one request per replyTimeout (read from the AutoStack section for both features) and returns
    /// false, so callers retry later. A station source sends its id so the owner measures range
    /// from it.
    /// </summary>
    private static bool OwnForWrite(Container container, string section,
        Component source = null)
    {
        Player player = Player.m_localPlayer;
        ZNetView view = Fields.Get<ZNetView>(container, "m_nview");
        if (!player || !view || !view.IsValid())
        {
            return false;
        }
        if (view.IsOwner())
        {
            requests.Remove(container);
            return true;
        }
        if (!source && section == "CraftFromChest" && Plugin.Settings.On(section, "checkFromWorkbench"))
        {
            source = player.GetCurrentCraftingStation();
        }
        ZNetView originView = source ? source.GetComponentInParent<ZNetView>() : null;
        // A source that is not a valid networked object blocks the request rather than falling
        // back to the player's position.
        if (source && (!originView || !originView.IsValid()))
        {
            return false;
        }
        if (!requests.TryGetValue(container, out float at) ||
            Time.unscaledTime - at > Plugin.Settings.Get<float>("AutoStack", "replyTimeout"))
        {
            requests[container] = Time.unscaledTime;
            view.InvokeRPC(OwnershipRequest, player.GetPlayerID(), section,
                originView ? originView.GetZDO().m_uid : ZDOID.None);
        }
        return false;
    }

    /// <summary>
    /// Lazily yields eligible, accessible containers nearest first, measured from the given source,
    /// the current crafting station when checkFromWorkbench is on, or the player. The order decides
    /// which chests Plan drains first after the player's inventory. Containers used by another
    /// client are skipped, and each yielded container is loaded first so its inventory matches the
    /// network copy.
    /// </summary>
    internal static IEnumerable<Container> Nearby(string section,
        Component source = null, bool forWrite = false)
    {
        if (Player.m_localPlayer && Supported(section))
        {
            if (!Plugin.Settings.On(section, "enabled"))
            {
                yield break;
            }
            if (!source && section == "CraftFromChest" && Plugin.Settings.On(section, "checkFromWorkbench"))
            {
                source = Player.m_localPlayer.GetCurrentCraftingStation();
            }
            Vector3 center = source ? source.transform.position : Player.m_localPlayer.transform.position;
            foreach (Container container in containers.Where(c => c && Accessible(
                                                                      c, section, center,
                                                                      Player.m_localPlayer
                                                                          .GetPlayerID()))
                         .Distinct().OrderBy(c => (c.transform.position - center).sqrMagnitude))
            {
                ZNetView view = Fields.Get<ZNetView>(container, "m_nview");
                if (view && view.IsValid())
                {
                    bool accessible = view.IsOwner() ||
                                      view.GetZDO().GetInt(ZDOVars.s_inUse) == 0;
                    if (accessible && (!forWrite || OwnForWrite(container, section, source)))
                    {
                        LoadContainer(container);
                        yield return container;
                    }
                }
            }
        }
    }
}
