/*
 * Adds per-player options to hide the helmet and cape, and lets items in cosmetic slots 24 to 27
 * set the armor look in place of the equipped pieces. Hidden flags live in the player's
 * m_customData as "true". They count only while the matching interface button setting is on and
 * the equipment feature applies to the player. Postfixes on SetupVisEquipment and
 * OnInventoryChanged recompute the visible helmet, chest, legs and cape. A postfix on
 * UpdateTotalWeight subtracts the weight of items sitting in matching cosmetic slots. The toggles
 * call Changed so the look updates at once.
 */
using System;
using System.Linq;
using BetterTweaks.Patching;

namespace BetterTweaks.Services;

internal static class CosmeticArmor
{
    private const string HiddenHelmetKey = "lorrira.bettertweaks.hideHelmet";
    private const string HiddenCapeKey = "lorrira.bettertweaks.hideCape";
    /// <summary>
    /// Order matters: index slot - 24 gives the item type each cosmetic slot accepts, from slot 24
    /// Helmet through 27 Shoulder.
    /// </summary>
    private static readonly ItemDrop.ItemData.ItemType[] Types =
    [
        ItemDrop.ItemData.ItemType.Helmet,
        ItemDrop.ItemData.ItemType.Chest,
        ItemDrop.ItemData.ItemType.Legs,
        ItemDrop.ItemData.ItemType.Shoulder
    ];

    /// <summary>
    /// Needs a player, the helmet button setting on, the equipment feature for that player, and a
    /// stored value of exactly "true".
    /// </summary>
    internal static bool HelmetHidden(Player player) =>
        player != null
        && HelmetButtonEnabled
        && InventorySlots.EquipmentFor(player)
        && player.m_customData.TryGetValue(
            HiddenHelmetKey,
            out string value)
        && value == "true";

    internal static bool CapeButtonEnabled =>
        Plugin.Settings.On(
            "Interface",
            "Hide Cape Button");

    internal static bool CapeHidden(
        Player player) =>
        player != null
        && CapeButtonEnabled
        && InventorySlots.EquipmentFor(player)
        && player.m_customData.TryGetValue(
            HiddenCapeKey,
            out string value)
        && value == "true";

    internal static void ToggleCape(
        Player player)
    {
        if (player == null
            || !CapeButtonEnabled
            || !InventorySlots.EquipmentFor(player))
            return;

        // A hidden state removes the key and a shown state sets it, so the key is either absent or
        // "true".
        if (CapeHidden(player))
            player.m_customData.Remove(
                HiddenCapeKey);
        else
            player.m_customData[
                HiddenCapeKey] = "true";

        Changed(player);
    }

    internal static bool HelmetButtonEnabled =>
        Plugin.Settings.On(
            "Interface",
            "Hide Helmet Button");

    /// <summary>
    /// Drops the stored flag of each disabled button, so turning a button off also clears its saved
    /// choice. The player must not be null here.
    /// </summary>
    internal static void Loaded(
        Player player)
    {
        if (!HelmetButtonEnabled)
            player.m_customData.Remove(
                HiddenHelmetKey);

        if (!CapeButtonEnabled)
            player.m_customData.Remove(
                HiddenCapeKey);
    }

    internal static void ToggleHelmet(
        Player player)
    {
        if (player == null
            || !HelmetButtonEnabled
            || !InventorySlots.EquipmentFor(player))
            return;

        if (HelmetHidden(player))
            player.m_customData.Remove(
                HiddenHelmetKey);
        else
            player.m_customData[
                HiddenHelmetKey] = "true";

        Changed(player);
    }

    /// <summary>
    /// Cosmetic slots are the numbers 24 to 27 inclusive.
    /// </summary>
    internal static bool IsSlot(int slot) =>
        slot >= 24 && slot < 28;

    /// <summary>
    /// An item fits a slot only when its type equals that slot's entry in Types. For example, a
    /// Legs item fits slot 26 only.
    /// </summary>
    internal static bool Matches(
        ItemDrop.ItemData item,
        int slot) =>
        item is not null
        && IsSlot(slot)
        && item.m_shared.m_itemType == Types[slot - 24];

    /// <summary>
    /// Turns a grid position into a slot number using rows of 8, counted from the row of slot 0.
    /// With slot 0 at y = 3, position (2, 6) gives (6 - 3) * 8 + 2 = 26, the Legs slot. Columns
    /// outside 0 to 7 are rejected.
    /// </summary>
    internal static bool Allows(
        Player player,
        ItemDrop.ItemData item,
        Vector2i position) =>
        InventorySlots.CosmeticsFor(player)
        && position.x >= 0
        && position.x < 8
        && Matches(
            item,
            (position.y
             - InventorySlots.PositionFor(player, 0).y)
            * 8
            + position.x);

    internal static void Install(
        PatchRegistry patches)
    {
        patches.Add(
            typeof(Humanoid),
            "SetupVisEquipment",
            new[]
            {
                typeof(VisEquipment),
                typeof(bool)
            },
            typeof(CosmeticArmor),
            postfix: nameof(Visuals));

        patches.Add(
            typeof(Player),
            "OnInventoryChanged",
            Type.EmptyTypes,
            typeof(CosmeticArmor),
            postfix: nameof(Changed));

        patches.Add(
            typeof(Inventory),
            "UpdateTotalWeight",
            Type.EmptyTypes,
            typeof(CosmeticArmor),
            postfix: nameof(Weight));
    }

    /// <summary>
    /// Returns the cosmetic slot item when cosmetics apply and its type fits the slot. Otherwise it
    /// returns the regular equipped item read from the named field.
    /// </summary>
    private static ItemDrop.ItemData Display(
        Player player,
        int slot,
        string regular)
    {
        ItemDrop.ItemData item =
            InventorySlots.CosmeticsFor(player)
                ? InventorySlots.At(player, slot)
                : null;

        return Matches(item, slot)
            ? item
            : Fields.Get<ItemDrop.ItemData>(
                player,
                regular);
    }

    /// <summary>
    /// Visual id passed to VisEquipment: the stable hash of the drop prefab name, or 0 when there
    /// is no item or no prefab.
    /// </summary>
    private static int Hash(
        ItemDrop.ItemData item) =>
        item?.m_dropPrefab == null
            ? 0
            : item.m_dropPrefab.name.GetStableHashCode();

    private static void Visuals(
        Humanoid __instance,
        VisEquipment visEq)
    {
        if (__instance is not Player player
            || visEq == null
            || InventorySlots.Owner(
                player.GetInventory()) == null)
            return;

        ItemDrop.ItemData helmetItem =
            Display(player, 24, "m_helmetItem");
        ItemDrop.ItemData chestItem =
            Display(player, 25, "m_chestItem");
        ItemDrop.ItemData legItem =
            Display(player, 26, "m_legItem");
        ItemDrop.ItemData shoulderItem =
            Display(player, 27, "m_shoulderItem");

        // A hidden helmet or cape sends 0 instead of the item's hash; chest and legs have no hide
        // option.
        visEq.SetHelmetItem(
            HelmetHidden(player)
                ? 0
                : Hash(helmetItem));

        visEq.SetChestItem(Hash(chestItem));
        visEq.SetLegItem(Hash(legItem));

        // Variant and quality still come from the displayed shoulder item even when the cape is
        // hidden.
        visEq.SetShoulderItem(
            CapeHidden(player)
                ? 0
                : Hash(shoulderItem),
            shoulderItem?.m_variant ?? 0,
            shoulderItem?.m_quality ?? 0);
    }

    /// <summary>
    /// Applies visuals only when the net view exists and either has no ZDO yet or is owned here, so
    /// copies owned elsewhere are skipped.
    /// </summary>
    private static void Changed(
        Player __instance)
    {
        if (InventorySlots.Owner(
                __instance.GetInventory()) == null)
            return;

        ZNetView nview = Fields.Get<ZNetView>(
            __instance,
            "m_nview");

        if (nview == null
            || (nview.GetZDO() != null
                && !nview.IsOwner()))
            return;

        Visuals(
            __instance,
            Fields.Get<VisEquipment>(
                __instance,
                "m_visEquipment"));
    }

    /// <summary>
    /// Runs after the game totals the weight and subtracts each item whose slot matches its type,
    /// so cosmetic pieces add no weight. It relies on m_totalWeight having just been written by
    /// UpdateTotalWeight.
    /// </summary>
    private static void Weight(
        Inventory __instance)
    {
        Player player = InventorySlots.Owner(
            __instance);

        if (player == null
            || !InventorySlots.CosmeticsFor(player))
            return;

        Fields.Set(
            __instance,
            "m_totalWeight",
            Fields.Get<float>(
                __instance,
                "m_totalWeight")
            - __instance.GetAllItems()
                .Where(i => Matches(
                    i,
                    InventorySlots.SlotFor(player, i)))
                .Sum(i => i.GetWeight(-1)));
    }
}
