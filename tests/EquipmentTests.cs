/*
 * Equipment tests build a Host from config text, spawn a player and give it items made by
 * Host.Prefab. They then check the grid cells, item custom data, status effects, the ZDO string
 * and the renderers drawn. Slots turns the equipment slot feature on, and tests append further
 * sections to it. Utility gives a prefab a named equip status effect, so a worn item can be found
 * through HaveStatusEffect and the name's stable hash. Skin adds a child with a MeshRenderer, so
 * worn models can be counted. Each Host is disposed through "using" when its test ends.
 */
using System;
using System.Linq;
using BetterTweaks.Patching;
using BetterTweaks.Services;
using UnityEngine;
using Xunit;

namespace BetterTweaks.Tests;

/// <summary>
/// Equipment slots, extra utility slots, their looks, the lantern and cosmetic armor.
/// </summary>
public sealed class EquipmentTests
{
    const string Slots = "[Equipment.Toggles]\nEnable Equipment Slots = true\n";

    /// <summary>
    /// Picks one copy of the prefab up into the player's inventory and fails the test at once if
    /// nothing was picked up.
    /// </summary>
    static ItemDrop.ItemData Give(Player player, ItemDrop prefab)
    { var item = player.PickupPrefab(prefab.gameObject); Assert.NotNull(item); return item; }

    [Fact]
    public void EquippingMovesTheItemIntoItsSlotAndTheOldOneOut()
    {
        // The bag holds InventorySlots.Rows rows; equipment cells lie in the rows below them.
        using var host = new Host(Slots); var player = host.Spawn(); int rows = InventorySlots.Rows;
        var prefab = Host.Prefab("HelmetBronze", 1, ItemDrop.ItemData.ItemType.Helmet);
        // A first helmet is worn already, so the second equip is a swap.
        var old = Give(player, prefab); Assert.True(player.EquipItem(old));
        var helmet = Give(player, prefab); var from = helmet.m_gridPos;
        Assert.True(player.EquipItem(helmet));
        // The new helmet sits at column 0, row rows + 1, which is the helmet's cell below the bag.
        Assert.Equal(new Vector2i(0, rows + 1), helmet.m_gridPos);
        Assert.Equal("Helmet", helmet.m_customData["bettertweaks_slot"]);
        Assert.Equal("1", helmet.m_customData["bettertweaks_player"]);
        // The old helmet takes the bag cell the new one left, and it is no longer equipped.
        Assert.Equal(from, old.m_gridPos); Assert.False(old.m_equipped);
    }

    static ItemDrop Utility(string name, string effect)
    {
        var prefab = Host.Prefab(name, 1, ItemDrop.ItemData.ItemType.Utility);
        // The status effect's name is what HaveStatusEffect later matches through its stable hash.
        var se = ScriptableObject.CreateInstance<StatusEffect>(); se.name = effect; prefab.m_itemData.m_shared.m_equipStatusEffect = se;
        return prefab;
    }

    [Fact]
    public void TheSecondUtilityCountsAsWornForEffectsWeightStatsAndDurability()
    {
        using var host = new Host(Slots); var player = host.Spawn();
        var belt = Give(player, Utility("BeltStrength", "SE_Belt"));
        var bone = Utility("Wishbone", "SE_Wishbone"); var shared = bone.m_itemData.m_shared;
        // The second utility has weight, an eitr modifier, a set name and durability drain, so
        // each of these can be seen to count.
        shared.m_weight = 3; shared.m_eitrRegenModifier = 0.5f; shared.m_setName = "dverger"; shared.m_useDurability = true; shared.m_durabilityDrain = 1;
        var second = Give(player, bone);
        Assert.True(player.EquipItem(belt)); Assert.True(player.EquipItem(second));
        // The game's own utility field still holds the first item; the second is worn besides it.
        Assert.Same(belt, Fields.Get<ItemDrop.ItemData>(player, "m_utilityItem"));
        Assert.True(player.IsItemEquiped(second)); Assert.True(second.m_equipped);
        Assert.True(player.GetSEMan().HaveStatusEffect("SE_Wishbone".GetStableHashCode()));
        Assert.True(player.GetSEMan().HaveStatusEffect("SE_Belt".GetStableHashCode()));
        Assert.Equal(1, player.GetSetCount("dverger"));
        // The equipment weight of 4 includes the wishbone's 3. The eitr modifier of 0.5 can only
        // come from the wishbone.
        Assert.Equal(4f, Fields.Call(player, "GetEquipmentWeight"));
        Assert.Equal(0.5f, Fields.Call(player, "GetEquipmentEitrRegenModifier"));
        Fields.Call(player, "UpdateModifiers");
        Assert.Contains(0.5f, Fields.Get<float[]>(player, "m_equipmentModifierValues"));
        Host.Frames(5);
        // With durability on and a drain of 1, five frames of wear lower it.
        Assert.True(second.m_durability < 100f);
        // Only the second utility counts as an extra that is shown.
        Assert.Equal(new[] { second }, EquipmentSlots.VisibleExtras(player));
    }

    [Fact]
    public void UnequippingReturnsTheItemToTheBagOrToTheCellItIsDraggedTo()
    {
        using var host = new Host(Slots); var player = host.Spawn(); var inventory = player.GetInventory();
        var helmet = Give(player, Host.Prefab("HelmetBronze", 1, ItemDrop.ItemData.ItemType.Helmet));
        // Wood takes cell (0, 0), so the first free bag cell is (1, 0).
        var wood = Give(player, Host.Prefab("Wood", 50)); Assert.Equal(new Vector2i(0, 0), wood.m_gridPos);
        Assert.True(player.EquipItem(helmet));
        player.UnequipItem(helmet);
        // Unequipping puts the item in the first free bag cell and clears its slot marker.
        Assert.False(helmet.m_equipped); Assert.Equal(new Vector2i(1, 0), helmet.m_gridPos);
        Assert.False(helmet.m_customData.ContainsKey("bettertweaks_slot"));
        Assert.True(player.EquipItem(helmet));
        var grid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>(); grid.UpdateInventory(inventory, player, null);
        // Dropping a worn item onto a bag cell through the grid unequips it and puts it at that
        // exact cell.
        Assert.True(grid.DropItem(inventory, helmet, 1, new Vector2i(3, 2)));
        Assert.False(helmet.m_equipped); Assert.Equal(new Vector2i(3, 2), helmet.m_gridPos);
    }

    static ItemDrop Skin(ItemDrop prefab)
    { var skin = new GameObject("attach_skin " + prefab.name); skin.AddComponent<MeshRenderer>(); skin.transform.SetParent(prefab.transform, false); return prefab; }

    [Fact]
    public void TheExtraUtilityIsPublishedOnThePlayersZdoAndDrawnOnEveryCopy()
    {
        using var host = new Host(Slots); var player = host.Spawn();
        var belt = Give(player, Skin(Utility("BeltStrength", "SE_Belt"))); var bone = Give(player, Skin(Utility("Wishbone", "SE_Wishbone")));
        Assert.True(player.EquipItem(belt)); Assert.True(player.EquipItem(bone));
        const string Key = "lorrira.bettertweaks.utility.visuals.v1";
        string value = player.GetComponent<ZNetView>().GetZDO().GetString(Key, "");
        // The ZDO string lists only the extra utility, the wishbone, by the stable hash of its
        // name followed by two numeric fields; the belt, held in the game's own slot, is not in
        // it.
        Assert.Equal("Wishbone".GetStableHashCode() + ":0:1", value);
        // Another client's copy of this player reads the value that the ZDO carries to it.
        var copy = new GameObject("Player"); copy.AddComponent<ZNetView>().GetZDO().Set(Key, value); var seen = copy.AddComponent<VisEquipment>();
        Host.Frames(1);
        // The copy gets a UtilityVisualState and draws exactly one model, the wishbone. The player
        // itself draws two: the belt and the wishbone.
        Assert.NotNull(seen.GetComponent<UtilityVisualState>()); Assert.Single(seen.GetComponentsInChildren<MeshRenderer>(true));
        Assert.Equal(2, player.GetComponentsInChildren<MeshRenderer>(true).Length);
    }

    [Fact]
    public void HiddenUtilityModelsAreNotRendered()
    {
        using var host = new Host(Slots + "[Equipment]\nHide Wishbone = true\nHide Wisplight = true\n"); var player = host.Spawn();
        // The ball is the template that the wisplight's effect spawns.
        var ball = new GameObject("demister_ball", typeof(Demister), typeof(MeshRenderer));
        var wisp = ScriptableObject.CreateInstance<SE_Demister>(); wisp.name = "SE_Demister"; wisp.m_ballPrefab = ball;
        var wisplight = Utility("Demister", "SE_Demister"); wisplight.m_itemData.m_shared.m_equipStatusEffect = wisp;
        var belt = Give(player, Skin(Utility("BeltStrength", "SE_Belt"))); var bone = Give(player, Skin(Utility("Wishbone", "SE_Wishbone")));
        Assert.True(player.EquipItem(bone)); Assert.True(player.EquipItem(belt)); Assert.True(player.EquipItem(Give(player, wisplight)));
        Host.Frames(1);
        var models = player.GetComponentsInChildren<MeshRenderer>(true);
        // Hiding only stops the wishbone's model from rendering; its object stays, and the belt is
        // untouched.
        Assert.True(models.Single(r => r.name.Contains("Wishbone")).forceRenderingOff); Assert.False(models.Single(r => r.name.Contains("Belt")).forceRenderingOff);
        // The spawned wisplight is found as the Demister that is not the template. Only the
        // spawned copy is hidden; the template keeps rendering.
        var spawned = UnityEngine.Object.FindObjectsByType<Demister>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(d => d.gameObject != ball);
        Assert.True(spawned.GetComponent<MeshRenderer>().forceRenderingOff); Assert.False(ball.GetComponent<MeshRenderer>().forceRenderingOff);
    }

    [Fact]
    public void TheDvergrLanternIsWornAsAUtilityAtTheHipWithItsBrightnessAndSize()
    {
        using var host = new Host("[Equipment]\nDvergr Lantern As Utility = true\nDvergr Lantern Brightness Modifier = 150\nDvergr Lantern Hip Size Modifier = 50\n");
        var player = host.Spawn(); var prefab = Host.Prefab("Lantern", 1, ItemDrop.ItemData.ItemType.Torch);
        // With the setting on, the prefab's type is Utility as soon as it is made.
        Assert.Equal(ItemDrop.ItemData.ItemType.Utility, prefab.m_itemData.m_shared.m_itemType);
        // The light on the prefab's "attach_back" child starts at an intensity of 2.
        var back = new GameObject("attach_back"); back.AddComponent<Light>().intensity = 2; back.transform.SetParent(prefab.transform, false);
        var lantern = Give(player, prefab);
        Assert.True(player.EquipItem(lantern)); Assert.Same(lantern, Fields.Get<ItemDrop.ItemData>(player, "m_utilityItem"));
        Host.Frames(1);
        var worn = player.GetComponent<VisEquipment>().m_backTool.GetComponentInChildren<Light>();
        // The brightness of 150% gives 2 × 1.5 = 3. The hip size of 50% gives a scale of 0.5 on
        // every axis.
        Assert.Equal(3f, worn.intensity); Assert.Equal(Vector3.one * 0.5f, worn.transform.localScale);
    }

    [Fact]
    public void ACosmeticHelmetOverridesTheLookWeighsNothingAndIsNeverEquipped()
    {
        using var host = new Host(Slots + "[Equipment]\nCosmetic Slots = true\n"); var player = host.Spawn(); var inventory = player.GetInventory();
        var worn = Give(player, Host.Prefab("HelmetBronze", 1, ItemDrop.ItemData.ItemType.Helmet)); Assert.True(player.EquipItem(worn));
        var look = Give(player, Host.Prefab("HelmetTrollLeather", 1, ItemDrop.ItemData.ItemType.Helmet)); look.m_shared.m_weight = 5;
        var grid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>(); grid.UpdateInventory(inventory, player, null);
        // Row Rows + 3 in column 0 is the cosmetic helmet cell; dropping there does not equip.
        Assert.True(grid.DropItem(inventory, look, 1, new Vector2i(0, InventorySlots.Rows + 3)));
        // The drawn helmet is the look, not the worn helmet.
        Assert.Equal("HelmetTrollLeather".GetStableHashCode(), Fields.Get<int>(player.GetComponent<VisEquipment>(), "m_helmetItem"));
        // The look's weight of 5 is not part of the total.
        Assert.Equal(1f, inventory.GetTotalWeight());
        // The look cannot be equipped, and the helmet that was worn stays on.
        Assert.False(player.EquipItem(look)); Assert.False(look.m_equipped); Assert.True(worn.m_equipped);
    }

    [Fact]
    public void TheHideHelmetAndCapeButtonsHideAndShowThem()
    {
        using var host = new Host(Slots + "[Interface]\nHide Helmet Button = true\nHide Cape Button = true\n"); var player = host.Spawn();
        var vis = player.GetComponent<VisEquipment>();
        Assert.True(player.EquipItem(Give(player, Host.Prefab("HelmetBronze", 1, ItemDrop.ItemData.ItemType.Helmet))));
        Assert.True(player.EquipItem(Give(player, Host.Prefab("CapeDeerHide", 1, ItemDrop.ItemData.ItemType.Shoulder))));
        CosmeticArmor.ToggleHelmet(player); CosmeticArmor.ToggleCape(player);
        // Each hidden part is recorded as "true" in the player's custom data.
        Assert.Equal("true", player.m_customData["lorrira.bettertweaks.hideHelmet"]); Assert.Equal("true", player.m_customData["lorrira.bettertweaks.hideCape"]);
        // Hidden parts are drawn as hash 0, which means nothing is drawn.
        Assert.Equal(0, Fields.Get<int>(vis, "m_helmetItem")); Assert.Equal(0, Fields.Get<int>(vis, "m_shoulderItem"));
        CosmeticArmor.ToggleHelmet(player);
        // Showing a part again removes its key instead of storing "false", and the worn helmet's
        // hash comes back.
        Assert.False(player.m_customData.ContainsKey("lorrira.bettertweaks.hideHelmet"));
        Assert.Equal("HelmetBronze".GetStableHashCode(), Fields.Get<int>(vis, "m_helmetItem"));
    }

    [Fact]
    public void ASecondUtilityOfTheSameKindAndAnUnequipWithAFullBagAreRefused()
    {
        using var host = new Host(Slots); var player = host.Spawn(); var inventory = player.GetInventory();
        var prefab = Utility("Wishbone", "SE_Wishbone"); var bone = Give(player, prefab);
        Assert.True(player.EquipItem(bone));
        var twin = Give(player, prefab); var at = twin.m_gridPos;
        // A second wishbone is refused while one is worn, and it stays in the cell it was in.
        Assert.False(player.EquipItem(twin)); Assert.False(twin.m_equipped); Assert.Equal(at, twin.m_gridPos);
        var hud = new GameObject("MessageHud").AddComponent<MessageHud>(); var stone = Host.Prefab("Stone");
        while (inventory.GetAllItems().Count(i => i.m_gridPos.y < InventorySlots.Rows) < 8 * InventorySlots.Rows) Give(player, stone);
        player.UnequipItem(bone);
        // With no free cell the unequip is refused. The wishbone stays on, still in its equipment
        // slot, and the HUD shows the message.
        Assert.True(bone.m_equipped); Assert.Equal(12, InventorySlots.SlotFor(player, bone));
        Assert.Equal("No empty inventory slot to unequip this item.", hud.m_centerMessage);
    }

    [Fact]
    public void AnExtraUtilityStopsCountingWhenItLeavesTheBagOrAllIsUnequipped()
    {
        using var host = new Host(Slots); var player = host.Spawn(); var inventory = player.GetInventory();
        var belt = Give(player, Utility("BeltStrength", "SE_Belt")); var bone = Give(player, Utility("Wishbone", "SE_Wishbone"));
        Assert.True(player.EquipItem(belt)); Assert.True(player.EquipItem(bone));
        // Removing the item from the inventory unequips it and ends its effect; the belt stays the
        // game's utility.
        inventory.RemoveItem(bone);
        Assert.False(bone.m_equipped); Assert.False(player.GetSEMan().HaveStatusEffect("SE_Wishbone".GetStableHashCode()));
        Assert.True(belt.m_equipped); Assert.Same(belt, Fields.Get<ItemDrop.ItemData>(player, "m_utilityItem"));
        var wisp = Give(player, Utility("Demister", "SE_Demister")); Assert.True(player.EquipItem(wisp));
        player.UnequipAllItems();
        // UnequipAll also takes off the extras, so none are left to show.
        Assert.False(wisp.m_equipped); Assert.False(belt.m_equipped); Assert.Empty(EquipmentSlots.VisibleExtras(player));
    }

    [Fact]
    public void AnAppearanceValueThatIsMalformedOrNamesNoUtilityAttachesNothingAndAnUnknownOneIsRetried()
    {
        using var host = new Host(Slots); host.Spawn();
        Skin(Utility("Wishbone", "SE_Wishbone")); Skin(Utility("Demister", "SE_Demister")); Skin(Host.Prefab("HelmetBronze", 1, ItemDrop.ItemData.ItemType.Helmet));
        int bone = "Wishbone".GetStableHashCode(), wisp = "Demister".GetStableHashCode();
        var copy = new GameObject("Player"); var zdo = copy.AddComponent<ZNetView>().GetZDO(); var seen = copy.AddComponent<VisEquipment>();
        // Sets the ZDO string, lets one frame pass and counts the models drawn on the copy.
        int Drawn(string value) { zdo.Set("lorrira.bettertweaks.utility.visuals.v1", value); Host.Frames(1); return seen.GetComponentsInChildren<MeshRenderer>(true).Length; }
        // A well-formed value with two different utilities draws both.
        Assert.Equal(2, Drawn($"{bone}:0:1;{wisp}:0:2"));
        // Duplicates, a non-number, a negative, zero, a hash that is not a utility, an
        // out-of-range second field and an overlong value each reject the whole string. Nothing is
        // drawn, not even its valid part.
        foreach (var bad in new[] { $"{bone}:0:1;{wisp}:0:1;{bone}:0:1", $"{bone}:x:1", $"{bone}:0:1;{bone}:0:2", $"{bone}:-1:1", $"{bone}:0:0",
            $"{"HelmetBronze".GetStableHashCode()}:0:1", $"{bone}:1:1", $"{bone}:0:1;" + new string('0', 128) })
            Assert.Equal(0, Drawn(bad));
        // A hash with no known prefab draws nothing for now.
        Assert.Equal(0, Drawn("Feathers".GetStableHashCode() + ":0:1"));
        Skin(Utility("Feathers", "SE_Feathers"));
        // Once the prefab exists, the same value is read again and drawn, so an unknown hash is
        // not remembered as bad.
        Assert.Equal(1, Drawn("Feathers".GetStableHashCode() + ":0:1"));
    }


    [Fact]
    public void WithOneUtilitySlotASecondUtilityTakesThePlaceOfTheFirst()
    {
        // One utility slot: a second utility replaces the first instead of being worn besides it.
        using var host = new Host(Slots + "[Equipment.Equipment Slots]\nUtility Slot Count = 1\n"); var player = host.Spawn();
        var belt = Give(player, Utility("BeltStrength", "SE_Belt")); var bone = Give(player, Utility("Wishbone", "SE_Wishbone")); var from = bone.m_gridPos;
        Assert.True(player.EquipItem(belt)); Assert.True(player.EquipItem(bone));
        // The wishbone takes the utility slot, and the belt goes to the bag cell the wishbone
        // left.
        Assert.Equal(12, InventorySlots.SlotFor(player, bone)); Assert.Equal(from, belt.m_gridPos);
        // The belt's effect ends with it.
        Assert.False(belt.m_equipped); Assert.False(player.GetSEMan().HaveStatusEffect("SE_Belt".GetStableHashCode()));
    }

    [Fact]
    public void TurningTheLanternSettingOffMakesItAHandItemAgain()
    {
        using var host = new Host("[Equipment]\nDvergr Lantern As Utility = true\n"); host.Spawn();
        var shared = Host.Prefab("Lantern", 1, ItemDrop.ItemData.ItemType.Torch).m_itemData.m_shared;
        Assert.Equal(ItemDrop.ItemData.ItemType.Utility, shared.m_itemType);
        // Turning the setting off changes the same shared data object back to Torch.
        host.Set("Equipment", "Dvergr Lantern As Utility", false);
        Assert.Equal(ItemDrop.ItemData.ItemType.Torch, shared.m_itemType);
    }

    [Fact]
    public void AHideFlagIsIgnoredAndDroppedAtLoadWhileItsButtonIsOff()
    {
        using var host = new Host(Slots + "[Interface]\nHide Helmet Button = true\n"); var player = host.Spawn();
        CosmeticArmor.ToggleHelmet(player); Assert.True(CosmeticArmor.HelmetHidden(player));
        var saved = new ZPackage(); player.Save(saved);
        host.Set("Interface", "Hide Helmet Button", false);
        // While the button is off, the stored flag is ignored even though it is still in custom
        // data.
        Assert.False(CosmeticArmor.HelmetHidden(player));
        player.Load(new ZPackage(saved.GetArray()));
        // Loading a save made while the flag was set drops the flag.
        Assert.False(player.m_customData.ContainsKey("lorrira.bettertweaks.hideHelmet"));
    }
}
