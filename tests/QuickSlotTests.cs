using System;
using System.Collections;
using System.Linq;
using BetterTweaks.Patching;
using BetterTweaks.Services;
using UnityEngine;
using Xunit;

namespace BetterTweaks.Tests;

/// <summary>
/// Quick slots, their HUD, the ammo counter and equipment actions while moving, reloading,
/// attacking and swimming (notes D, J9-J17).
/// </summary>
public sealed class QuickSlotTests
{
    /// <summary>
    /// A local player that the game's player controller steers from the keys.
    /// </summary>
    static Player Steered(Host host) { var player = host.Spawn(); player.gameObject.AddComponent<PlayerController>(); return player; }

    static ItemDrop.ItemData Give(Player player, string name, ItemDrop.ItemData.ItemType type, Action<ItemDrop.ItemData.SharedData> shape = null)
    { var prefab = Host.Prefab(name, 1, type); shape?.Invoke(prefab.m_itemData.m_shared); var item = player.PickupPrefab(prefab.gameObject); Assert.NotNull(item); return item; }

    static ItemDrop.ItemData Crossbow(Player player) => Give(player, "CrossbowArbalest", ItemDrop.ItemData.ItemType.Bow, s =>
    { s.m_animationState = ItemDrop.ItemData.AnimationState.Crossbow; s.m_attack.m_requiresReload = true; s.m_attack.m_reloadTime = 0.5f; });

    static string Front(Player player) { var queue = Fields.Get<IList>(player, "m_actionQueue"); return queue.Count == 0 ? "" : Fields.Get<object>(queue[0], "m_type").ToString(); }
    static bool Slowed(Player player) => (bool)Fields.Call(player, "InMinorActionSlowdown");

    [Fact]
    public void EquippingGoesOnWhileRunningWithoutSlowdown()
    {
        using var host = new Host("[MovingEquipment]\nEnabled = true\n"); var player = Steered(host);
        var helmet = Give(player, "HelmetBronze", ItemDrop.ItemData.ItemType.Helmet, s => s.m_equipDuration = 0.5f);
        StandIn.SetKey(KeyCode.W, true); StandIn.SetKey(KeyCode.LeftShift, true);
        player.UseItem(null, helmet, true);
        Host.Frames(5);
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
        Assert.Same(crossbow, Fields.Get<ItemDrop.ItemData>(player, "m_weaponLoaded"));
    }

    [Fact]
    public void ACrossbowStaysLoadedAcrossUnequipAndEquipUntilItFires()
    {
        using var host = new Host("[Tweaks]\nKeep Crossbows Loaded = true\n"); var player = Steered(host);
        var crossbow = Crossbow(player); Assert.True(player.EquipItem(crossbow));
        Host.Frames(30); Assert.Same(crossbow, Fields.Get<ItemDrop.ItemData>(player, "m_weaponLoaded"));
        player.UnequipItem(crossbow); Assert.Null(Fields.Get<ItemDrop.ItemData>(player, "m_weaponLoaded"));
        Assert.True(player.EquipItem(crossbow));
        Assert.Same(crossbow, Fields.Get<ItemDrop.ItemData>(player, "m_weaponLoaded")); Assert.Equal("", Front(player));
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(1); StandIn.SetKey(KeyCode.Mouse0, false);
        Assert.True(player.InAttack()); Assert.False(crossbow.m_customData.ContainsKey(EquipmentActions.LoadedKey));
    }

    [Fact]
    public void AWeaponChangeDuringAnAttackIsDoneAfterIt()
    {
        using var host = new Host("[Player]\nqueueWeaponChanges = true\n"); var player = Steered(host);
        var axe = Give(player, "AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon); var sword = Give(player, "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        Assert.True(player.EquipItem(axe));
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(1); StandIn.SetKey(KeyCode.Mouse0, false);
        Assert.True(player.InAttack());
        Assert.True((bool)Fields.Call(player, "ToggleEquipped", new[] { typeof(ItemDrop.ItemData) }, sword));
        Assert.True(axe.m_equipped); Assert.False(sword.m_equipped);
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
        Assert.True(player.EquipItem(axe)); Assert.Same(strong, Fields.Get<ItemDrop.ItemData>(player, "m_leftItem"));
        player.UnequipItem(axe); Assert.Null(Fields.Get<ItemDrop.ItemData>(player, "m_leftItem")); Assert.False(strong.m_equipped);
        // Swapping one weapon for another keeps the shield that the player chose.
        Assert.True(player.EquipItem(weak)); Assert.True(player.EquipItem(axe)); Assert.True(player.EquipItem(sword));
        Assert.Same(weak, Fields.Get<ItemDrop.ItemData>(player, "m_leftItem")); Assert.False(axe.m_equipped);
    }

    [Fact]
    public void HandItemsStayWhileSwimming()
    {
        using var host = new Host("[Player]\ndontUnequipItemsWhenSwimming = true\n"); var player = host.Spawn();
        var axe = Give(player, "AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon); Assert.True(player.EquipItem(axe));
        Fields.Set(player, "m_swimming", true); Fields.Set(player, "m_groundContact", false);
        Host.Frames(3);
        Assert.Same(axe, Fields.Get<ItemDrop.ItemData>(player, "m_rightItem"));
    }

    [Fact]
    public void HandItemsPutAwayForSwimmingComeBackOnLand()
    {
        using var host = new Host("[Player]\nreequipItemsAfterSwimming = true\n"); var player = host.Spawn();
        var axe = Give(player, "AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon); Assert.True(player.EquipItem(axe));
        Fields.Set(player, "m_swimming", true); Fields.Set(player, "m_groundContact", false);
        Host.Frames(3);
        Assert.False(axe.m_equipped);
        Fields.Set(player, "m_swimming", false); Fields.Set(player, "m_groundContact", true);
        Host.Frames(3);
        Assert.True(axe.m_equipped); Assert.Null(Fields.Get<ItemDrop.ItemData>(player, "m_hiddenRightItem"));
    }
}
