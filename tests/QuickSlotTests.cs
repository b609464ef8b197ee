/*
 * Drives quick slots, equipment actions, the quick-slot bar and the ammo counter frame by frame
 * through Host. StandIn holds the pressed keys and touches, and Fields reaches Player's private
 * members such as the action queue, the loaded weapon and the hand items. Each test turns on one
 * setting through the host's config text, spawns a player, gives items with PickupPrefab, then
 * steps frames and checks equip state and what ZInput still reports.
 */
using System;
using System.Collections;
using System.Linq;
using BetterTweaks.Patching;
using BetterTweaks.Services;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BetterTweaks.Tests;

/// <summary>
/// Quick slots, their HUD, the ammo counter and equipment actions while moving, reloading,
/// attacking and swimming.
/// </summary>
public sealed class QuickSlotTests
{
    /// <summary>
    /// A local player that the game's player controller steers from the keys.
    /// </summary>
    static Player Steered(Host host) { var player = host.Spawn(); player.gameObject.AddComponent<PlayerController>(); return player; }

    /// <summary>
    /// Shape edits the prefab's shared data before pickup, so the picked-up item carries those
    /// values. The assert stops the test at once if the pickup fails.
    /// </summary>
    static ItemDrop.ItemData Give(Player player, string name, ItemDrop.ItemData.ItemType type, Action<ItemDrop.ItemData.SharedData> shape = null)
    { var prefab = Host.Prefab(name, 1, type); shape?.Invoke(prefab.m_itemData.m_shared); var item = player.PickupPrefab(prefab.gameObject); Assert.NotNull(item); return item; }

    /// <summary>
    /// A crossbow-animated bow that needs a half-second reload, so equipping it queues a Reload
    /// action.
    /// </summary>
    static ItemDrop.ItemData Crossbow(Player player) => Give(player, "CrossbowArbalest", ItemDrop.ItemData.ItemType.Bow, s =>
    { s.m_animationState = ItemDrop.ItemData.AnimationState.Crossbow; s.m_attack.m_requiresReload = true; s.m_attack.m_reloadTime = 0.5f; });

    /// <summary>
    /// Gives the type of the first queued action, such as "Equip" or "Reload", or "" when the queue
    /// is empty.
    /// </summary>
    static string Front(Player player) { var queue = Fields.Get<IList>(player, "m_actionQueue"); return queue.Count == 0 ? "" : Fields.Get<object>(queue[0], "m_type").ToString(); }
    /// <summary>
    /// InMinorActionSlowdown is private, so it is called by reflection.
    /// </summary>
    static bool Slowed(Player player) => (bool)Fields.Call(player, "InMinorActionSlowdown");

    [Fact]
    public void EquippingGoesOnWhileRunningWithoutSlowdown()
    {
        using var host = new Host("[MovingEquipment]\nEnabled = true\n"); var player = Steered(host);
        // A nonzero equip duration makes equipping a queued action instead of an instant swap.
        var helmet = Give(player, "HelmetBronze", ItemDrop.ItemData.ItemType.Helmet, s => s.m_equipDuration = 0.5f);
        // W with LeftShift makes the player controller run forward.
        StandIn.SetKey(KeyCode.W, true); StandIn.SetKey(KeyCode.LeftShift, true);
        player.UseItem(null, helmet, true);
        Host.Frames(5);
        // Five frames in, the player runs with the equip action still at the front of the queue
        // and no slowdown. Twenty-five more frames let it finish.
        Assert.True(player.IsRunning()); Assert.Equal("Equip", Front(player)); Assert.False(Slowed(player));
        Host.Frames(25);
        Assert.True(helmet.m_equipped);
    }

    [Fact]
    public void ACrossbowReloadsWhileRunning()
    {
        using var host = new Host("[Tweaks]\nCrossbow Reload While Moving = true\n"); var player = Steered(host);
        var crossbow = Crossbow(player); Assert.True(player.EquipItem(crossbow));
        StandIn.SetKey(KeyCode.W, true); StandIn.SetKey(KeyCode.LeftShift, true);
        Host.Frames(5);
        Assert.True(player.IsRunning()); Assert.Equal("Reload", Front(player)); Assert.False(Slowed(player));
        Host.Frames(25);
        // m_weaponLoaded pointing at the crossbow shows that the reload finished while running.
        Assert.Same(crossbow, Fields.Get<ItemDrop.ItemData>(player, "m_weaponLoaded"));
    }

    [Fact]
    public void ACrossbowStaysLoadedAcrossUnequipAndEquipUntilItFires()
    {
        using var host = new Host("[Tweaks]\nKeep Crossbows Loaded = true\n"); var player = Steered(host);
        var crossbow = Crossbow(player); Assert.True(player.EquipItem(crossbow));
        Host.Frames(30); Assert.Same(crossbow, Fields.Get<ItemDrop.ItemData>(player, "m_weaponLoaded"));
        // Unequipping clears the player's loaded weapon as usual.
        player.UnequipItem(crossbow); Assert.Null(Fields.Get<ItemDrop.ItemData>(player, "m_weaponLoaded"));
        Assert.True(player.EquipItem(crossbow));
        // On equipping again, the crossbow is loaded at once and no reload is queued.
        Assert.Same(crossbow, Fields.Get<ItemDrop.ItemData>(player, "m_weaponLoaded")); Assert.Equal("", Front(player));
        // A mouse press held for one frame fires the loaded crossbow.
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(1); StandIn.SetKey(KeyCode.Mouse0, false);
        Assert.True(player.InAttack()); Assert.False(crossbow.m_customData.ContainsKey(EquipmentActions.LoadedKey));
    }

    /// <summary>
    /// A player who holds an axe, carries a sword and has just started a swing with the mouse button.
    /// </summary>
    static (Player, ItemDrop.ItemData, ItemDrop.ItemData) Swinging(Host host)
    {
        var player = Steered(host); var axe = Give(player, "AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        var sword = Give(player, "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon); Assert.True(player.EquipItem(axe));
        // The button is released after one frame so that only one swing starts.
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(1); StandIn.SetKey(KeyCode.Mouse0, false);
        return (player, axe, sword);
    }

    [Fact]
    public void AWeaponChangeDuringAnAttackIsDoneAfterIt()
    {
        using var host = new Host("[Player]\nqueueWeaponChanges = true\n"); var (player, axe, sword) = Swinging(host);
        Assert.True(player.InAttack());
        // ToggleEquipped reports success, but during the attack neither hand changes: the change
        // is held back.
        Assert.True((bool)Fields.Call(player, "ToggleEquipped", new[] { typeof(ItemDrop.ItemData) }, sword));
        Assert.True(axe.m_equipped); Assert.False(sword.m_equipped);
        // Sixty frames let the swing end, and the held-back change is then applied.
        Host.Frames(60);
        Assert.False(player.InAttack()); Assert.True(sword.m_equipped); Assert.False(axe.m_equipped);
    }

    [Fact]
    public void TheBestShieldComesAndGoesWithAOneHandedWeaponAndStaysOnASwap()
    {
        using var host = new Host("[Player]\nautoEquipShield = true\nautoUnequipShield = true\n"); var player = host.Spawn();
        var weak = Give(player, "ShieldWood", ItemDrop.ItemData.ItemType.Shield, s => s.m_blockPower = 10);
        var strong = Give(player, "ShieldBronzeBuckler", ItemDrop.ItemData.ItemType.Shield, s => s.m_blockPower = 20);
        var axe = Give(player, "AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon); var sword = Give(player, "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        // Equipping a one-handed weapon brings the shield with the higher m_blockPower, 20 over
        // 10.
        Assert.True(player.EquipItem(axe)); Assert.Same(strong, Fields.Get<ItemDrop.ItemData>(player, "m_leftItem"));
        // Unequipping the weapon puts that shield away again.
        player.UnequipItem(axe); Assert.Null(Fields.Get<ItemDrop.ItemData>(player, "m_leftItem")); Assert.False(strong.m_equipped);
        // Swapping one weapon for another keeps the shield that the player chose.
        Assert.True(player.EquipItem(weak)); Assert.True(player.EquipItem(axe)); Assert.True(player.EquipItem(sword));
        // The sword replaced the axe and the chosen weak shield stayed in the left hand.
        Assert.Same(weak, Fields.Get<ItemDrop.ItemData>(player, "m_leftItem")); Assert.False(axe.m_equipped);
    }

    [Fact]
    public void HandItemsStayWhileSwimming()
    {
        using var host = new Host("[Player]\ndontUnequipItemsWhenSwimming = true\n"); var player = host.Spawn();
        var axe = Give(player, "AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon); Assert.True(player.EquipItem(axe));
        // Setting these private flags directly puts the player in water without any physics.
        Fields.Set(player, "m_swimming", true); Fields.Set(player, "m_groundContact", false);
        Host.Frames(3);
        // Three frames in, the axe is still in the right hand.
        Assert.Same(axe, Fields.Get<ItemDrop.ItemData>(player, "m_rightItem"));
    }

    [Fact]
    public void HandItemsPutAwayForSwimmingComeBackOnLand()
    {
        using var host = new Host("[Player]\nreequipItemsAfterSwimming = true\n"); var player = host.Spawn();
        var axe = Give(player, "AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon); Assert.True(player.EquipItem(axe));
        Fields.Set(player, "m_swimming", true); Fields.Set(player, "m_groundContact", false);
        Host.Frames(3);
        // Without the keep setting, swimming puts the axe away.
        Assert.False(axe.m_equipped);
        Fields.Set(player, "m_swimming", false); Fields.Set(player, "m_groundContact", true);
        Host.Frames(3);
        // Back on land the axe is equipped again and m_hiddenRightItem is empty.
        Assert.True(axe.m_equipped); Assert.Null(Fields.Get<ItemDrop.ItemData>(player, "m_hiddenRightItem"));
    }

    /// <summary>
    /// Puts an item into a quick slot as the player does, by dragging it there in the inventory grid.
    /// </summary>
    static void Slot(Player player, ItemDrop.ItemData item, int slot)
    {
        // The grid is bound to the player's inventory. Quick slots are the row at index
        // InventorySlots.Rows, with the slot number as the column.
        var grid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>(); grid.UpdateInventory(player.GetInventory(), player, null);
        Assert.True(grid.DropItem(player.GetInventory(), item, 1, new Vector2i(slot, InventorySlots.Rows)));
    }

    [Fact]
    public void QuickSlotKeysAndButtonsUseTheirItemAndTheGameDoesNotSeeThem()
    {
        // Slot 1 gets key E. Slot 2 gets the controller combination of LeftBumper with DPadUp.
        using var host = new Host("[Equipment.Toggles]\nEnable Quick Slots = true\n[Equipment.Hotkeys]\nQuick slot hotkey 1 = E\n"
            + "[Equipment.Controller]\nQuick slot controller modifier = LeftBumper\nQuick slot controller button 2 = DPadUp\n");
        var player = host.Spawn();
        var axe = Give(player, "AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon); var torch = Give(player, "Torch", ItemDrop.ItemData.ItemType.Torch);
        Slot(player, axe, 0); Slot(player, torch, 1);
        StandIn.SetKey(KeyCode.E, true); Host.Frames(1);
        // The press equips the axe and is hidden from the game: neither the key nor the Use button
        // reports it.
        Assert.True(axe.m_equipped); Assert.False(ZInput.GetKeyDown(KeyCode.E)); Assert.False(ZInput.GetButtonDown("Use"));
        StandIn.SetKey(KeyCode.E, false); Host.Frames(1);
        // The release is hidden too.
        Assert.False(ZInput.GetKeyUp(KeyCode.E)); Assert.False(ZInput.GetButtonUp("Use"));
        InputSystem.AddDevice<Gamepad>();
        // The two joystick buttons are pressed one frame apart, modifier first, and together they
        // equip the slot-2 torch.
        StandIn.SetKey(KeyCode.JoystickButton4, true); Host.Frames(1); StandIn.SetKey(KeyCode.JoystickButton10, true); Host.Frames(1);
        Assert.True(torch.m_equipped); Assert.False(ZInput.GetButtonDown("JoyDPadUp")); Assert.False(ZInput.GetButton("JoyRotate"));
    }

    [Fact]
    public void TheQuickSlotBarShowsEachSlotWithItsBindingAndItem()
    {
        // Three slots: slot 1 has a key, slot 2 only a label, and slot 1 also has a controller
        // button.
        using var host = new Host("[Equipment.Toggles]\nEnable Quick Slots = true\n[Equipment.Quick Slots]\nQuick Slot Count = 3\n"
            + "[Equipment.Hotkeys]\nQuick slot hotkey 1 = E\nQuick slot hotkey label 2 = Bow\n[Equipment.Controller]\nQuick slot controller modifier = LeftBumper\nQuick slot controller button 1 = DPadUp\n");
        var player = host.Spawn(); var hud = Hud.Create();
        var axe = Give(player, "AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon); Slot(player, axe, 0); Assert.True(player.EquipItem(axe));
        Host.Frames(1);
        var bar = hud.m_rootObject.transform.Find("QuickSlotsHotkeyBar");
        // The bar object is active while its HotkeyBar component stays disabled.
        Assert.True(bar.gameObject.activeSelf); Assert.False(bar.GetComponent<HotkeyBar>().enabled);
        string Binding(int slot) => bar.Find("Quick slot " + slot).Find("binding").GetComponent<TMPro.TMP_Text>().text;
        // Slot 3 has no binding, so its text is empty, and a count of 3 means there is no fourth
        // slot.
        Assert.Equal(new[] { "E", "Bow", "" }, new[] { Binding(1), Binding(2), Binding(3) }); Assert.Null(bar.Find("Quick slot 4"));
        // The axe in slot 1 is equipped, so its marker shows. Slot 2 is empty, so its icon is
        // hidden.
        Assert.True(bar.Find("Quick slot 1/equiped").gameObject.activeSelf); Assert.False(bar.Find("Quick slot 2/icon").gameObject.activeSelf);
        // A double tap on a slot uses its item; a single tap does not.
        void Tap(int taps) { StandIn.SetTouch(taps); Host.Frames(1); bar.Find("Quick slot 1").GetComponent<UnityEngine.UI.Button>().OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null)); StandIn.SetTouch(0); Host.Frames(1); }
        // After a single tap the axe stays equipped.
        Tap(1); Assert.True(axe.m_equipped);
        // The double tap uses the slot's item, which unequips the equipped axe.
        Tap(2); Assert.False(axe.m_equipped);
        InputSystem.AddDevice<Gamepad>(); Host.Frames(1);
        // With a gamepad attached, slot 1 shows its controller combination, while slot 2 keeps its
        // label.
        Assert.Equal(new[] { "LB+DUp", "Bow" }, new[] { Binding(1), Binding(2) });
    }

    [Fact]
    public void TheAmmoCounterShowsHowMuchOfTheAmmoInUseIsCarried()
    {
        // A scale of 150 gives the counter a localScale of 1.5.
        using var host = new Host("[Equipment.Toggles]\nEnable Quick Slots = true\n[Interface]\nAmmo Counter = true\nAmmo Counter Scale = 150\n");
        var player = host.Spawn(); var hud = Hud.Create(); var arrows = Host.Prefab("ArrowFlint", 50, ItemDrop.ItemData.ItemType.Ammo);
        // 50 and 30 arrows are picked up, so the counter's 80 is the total carried, not the
        // equipped stack alone.
        var first = player.PickupPrefab(arrows.gameObject, 50); player.PickupPrefab(arrows.gameObject, 30);
        Host.Frames(1);
        // The counter stays hidden until ammo is equipped.
        Assert.False(hud.m_rootObject.transform.Find("Ammo counter").gameObject.activeSelf);
        Assert.True(player.EquipItem(first)); Host.Frames(1);
        var counter = hud.m_rootObject.transform.Find("Ammo counter");
        Assert.True(counter.gameObject.activeSelf); Assert.Equal(Vector3.one * 1.5f, counter.localScale);
        Assert.Equal("80", counter.Find("Current ammo/amount").GetComponent<TMPro.TMP_Text>().text);
    }

    [Fact]
    public void AQuickSlotKeyIsLeftToTheGameForAnEmptySlotAndDoesNothingForADeadPlayer()
    {
        using var host = new Host("[Equipment.Toggles]\nEnable Quick Slots = true\n[Equipment.Hotkeys]\nQuick slot hotkey 1 = E\n");
        var player = host.Spawn(); var hud = Hud.Create();
        void Press() { StandIn.SetKey(KeyCode.E, true); Host.Frames(1); }
        // With slot 1 empty, the key reaches the game as a key press and as Use.
        Press(); Assert.True(ZInput.GetKeyDown(KeyCode.E)); Assert.True(ZInput.GetButtonDown("Use"));
        StandIn.SetKey(KeyCode.E, false); Host.Frames(1);
        var axe = Give(player, "AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon); Slot(player, axe, 0);
        // A dead player's press leaves the slotted axe alone and still reaches the game, and the
        // bar is hidden.
        player.SetHealth(0); Press();
        Assert.False(axe.m_equipped); Assert.True(ZInput.GetKeyDown(KeyCode.E));
        Assert.False(hud.m_rootObject.transform.Find("QuickSlotsHotkeyBar").gameObject.activeSelf);
    }

    [Fact]
    public void TogglingAWeaponTwiceDuringAnAttackChangesNothing()
    {
        using var host = new Host("[Player]\nqueueWeaponChanges = true\n"); var (player, axe, sword) = Swinging(host);
        // Two toggles of the sword during the attack cancel out, so the axe stays equipped after
        // the swing.
        player.UseItem(null, sword, true); player.UseItem(null, sword, true);
        Host.Frames(60);
        Assert.True(axe.m_equipped); Assert.False(sword.m_equipped);
    }
}
