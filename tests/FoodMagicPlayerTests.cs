/*
 * Food, magic and player tests build a Host from config sections, spawn a player and make items
 * with Host.Prefab. Time is driven with Host.Frames and StandIn.Frame, and input with
 * StandIn.SetKey. The tests then check values the game computes. A setting is changed mid-test by
 * binding its definition on host.Plugin.Config and setting BoxedValue. Binding an existing entry
 * returns it, so the plugin sees the change as it would at run time. Helpers make consumables,
 * status effects, world drops, and a caster with the Dead Raiser staff whose skeletons are then
 * found.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BetterTweaks.Patching;
using UnityEngine;
using Xunit;

namespace BetterTweaks.Tests;

/// <summary>
/// Food, buffs and guardian powers, magic, and the player's movement and pickup.
/// </summary>
public sealed class FoodMagicPlayerTests
{
    // A consumable registered in the object database, as the game's data holds it.
    static ItemDrop Consumable(string name, float food = 0f, float burnTime = 0f, StatusEffect effect = null)
    {
        // Stamina is set to the same value as health, so both food totals can be checked.
        var item = Host.Prefab(name, 10, ItemDrop.ItemData.ItemType.Consumable); var shared = item.m_itemData.m_shared;
        shared.m_food = food; shared.m_foodStamina = food; shared.m_foodBurnTime = burnTime; shared.m_consumeStatusEffect = effect;
        // The object database registers the new prefab, so it can then be found by name.
        ObjectDB.instance.UpdateRegisters(); return item;
    }

    static T Effect<T>(string name, string category = "") where T : StatusEffect
    { var effect = ScriptableObject.CreateInstance<T>(); effect.name = name; effect.m_category = category; return effect; }

    /// <summary>
    /// Picks one of the prefab up and eats it, returning whether the game accepted it.
    /// </summary>
    static bool Eat(Player player, ItemDrop prefab) => player.ConsumeItem(player.GetInventory(), player.PickupPrefab(prefab.gameObject, 1));

    [Fact]
    public void FoodLastsThePercentOfItsDurationAndKeepsItsReference()
    {
        using var host = new Host("[Food]\nfoodDurationMultiplier = 50\n"); var player = host.Spawn();
        var meat = Consumable("CookedMeat", 30f, 1200f);
        // The world's network scene starts once the object database holds the game's items.
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        // 50% of 1200 s is 600 s, written into the prefab's own shared data.
        Assert.Equal(600f, meat.m_itemData.m_shared.m_foodBurnTime);
        Assert.True(Eat(player, meat)); Assert.Equal(600f, player.GetFoods()[0].m_time);
        player.Save(new ZPackage());
        // On save, the duration each food was eaten with is kept as JSON in the player's custom
        // data.
        Assert.Equal("{\"CookedMeat\":600.0}", player.m_customData["lorrira.bettertweaks.foodDurations.v1"]);
        // Doubling the duration doubles the time left of the food being digested.
        host.Plugin.Config.Bind(new ConfigDefinition("Food", "foodDurationMultiplier"), 100f, null).BoxedValue = 100f;
        // The time left is scaled by the new duration over the old one: 600 × 1200 / 600 = 1200.
        Assert.Equal(1200f, player.GetFoods()[0].m_time, 1);
    }

    [Fact]
    public void ALoadedFoodKeepsTheShareLeftOfTheDurationItWasSavedWith()
    {
        using var host = new Host(); var player = host.Spawn();
        var meat = Consumable("CookedMeat", 30f, 1200f); new GameObject("_NetScene").AddComponent<ZNetScene>();
        Assert.True(Eat(player, meat)); var saved = new ZPackage(); player.Save(saved);
        // Saved with all 1200 s of 1200 left; loaded once the food lasts half as long, all of its 600 s are left.
        host.Plugin.Config.Bind(new ConfigDefinition("Food", "foodDurationMultiplier"), 100f, null).BoxedValue = 50f;
        var again = host.Spawn(); again.Load(new ZPackage(saved.GetArray()));
        // The share left is 1200 / 1200 = 1, applied to the new duration of 600.
        Assert.Equal(600f, again.GetFoods().Single().m_time);
    }

    [Fact]
    public void DisabledDegradationKeepsAFoodsFullValuesUntilItRunsOut()
    {
        using var host = new Host("[Food]\ndisableFoodDegradation = true\n"); var player = host.Spawn();
        Assert.True(Eat(player, Consumable("CookedMeat", 30f, 1000f)));
        StandIn.Frame(500f);
        // Half eaten: the game's curve would give 30 × 0.5^0.3 ≈ 24.4.
        player.GetTotalFoodValue(out float health, out float stamina, out _);
        // After 500 s of 1000, the food still gives its full 30 on top of the player's base 25
        // health and 50 stamina.
        Assert.Equal(25f + 30f, health); Assert.Equal(50f + 30f, stamina);
    }

    [Fact]
    public void AMeadCanBeDrunkAgainWhileItsEffectLastsAndItsIconHides()
    {
        using var host = new Host("[Food]\nremoveMeadCooldowns = true\n"); var player = host.Spawn();
        // The effect has a cooldown icon, which would otherwise make it a candidate for the HUD.
        var effect = Effect<StatusEffect>("Potion_health_minor", "healthpotion"); effect.m_cooldownIcon = Sprite.Create(null, default, default);
        var mead = Consumable("MeadHealthMinor", effect: effect);
        Assert.True(Eat(player, mead)); var first = player.GetSEMan().GetStatusEffects().Single();
        // Drinking is allowed again while the first effect still runs.
        Assert.True(player.CanConsumeItem(mead.m_itemData));
        // Drinking again restarts the effect: the old one goes and a fresh one takes its place.
        Assert.True(Eat(player, mead)); Assert.NotSame(first, player.GetSEMan().GetStatusEffects().Single());
        var shown = new List<StatusEffect>(); player.GetSEMan().GetHUDStatusEffects(shown);
        // The mead's effect is kept out of the HUD list.
        Assert.Empty(shown);
    }

    [Fact]
    public void RestedAndCozyTakeTheConfiguredTimes()
    {
        using var host = new Host("[Player]\nrestSecondsPerComfortLevel = 120\n[Tweaks]\nShorter Rested Delay = true\n"); var player = host.Spawn();
        var rested = (SE_Rested)player.GetSEMan().AddStatusEffect(Effect<SE_Rested>("Rested"));
        var cozy = (SE_Cozy)player.GetSEMan().AddStatusEffect(Effect<SE_Cozy>("Cozy"));
        // Rested gains 120 s per comfort level, and with the shorter delay Cozy waits 1 s.
        Assert.Equal(120f, rested.m_TTLPerComfortLevel); Assert.Equal(1f, cozy.m_delay);
    }

    [Fact]
    public void AGuardianPowerTakesTheConfiguredDurationAndCooldown()
    {
        using var host = new Host("[Player]\nguardianBuffDuration = 600\nguardianBuffCooldown = 60\n"); var player = host.Spawn();
        // The power is registered in the object database so that SetGuardianPower finds this
        // object.
        var power = Effect<StatusEffect>("GP_Eikthyr"); power.m_ttl = 300f; power.m_cooldown = 1200f; ObjectDB.instance.m_StatusEffects.Add(power);
        player.SetGuardianPower("GP_Eikthyr");
        // The duration and cooldown are overwritten on the effect object itself.
        Assert.Equal(600f, power.m_ttl); Assert.Equal(60f, power.m_cooldown);
    }

    [Fact]
    public void AnEquippedWisplightAddsEitrAndSpeedsItsRegeneration()
    {
        using var host = new Host("[Magic.Wisplight]\nBase Eitr When Equipped = 40\nEitr Regeneration When Equipped = 200\n"); var player = host.Spawn();
        Assert.True(player.EquipItem(player.PickupPrefab(Host.Prefab("Demister", 1, ItemDrop.ItemData.ItemType.Utility).gameObject)));
        player.GetTotalFoodValue(out _, out _, out float eitr);
        // The wisplight alone gives 40 eitr.
        Assert.Equal(40f, eitr);
        // The game's 5 eitr a second, doubled, for one second.
        Host.Frames(50);
        // The game's base regeneration field stays at 5, yet eitr grows by 10, so the doubling is
        // not written into that field.
        Assert.Equal(10f, player.GetEitr(), 1); Assert.Equal(5f, Fields.Get<float>(player, "m_eiterRegen"));
    }

    [Fact]
    public void TheStaffOfFrostSpreadsItsShardsByTheConfiguredAngle()
    {
        using var host = new Host("[Magic.Staff of Frost]\nProjectile Spread = 2\n"); var player = host.Spawn(); player.gameObject.AddComponent<PlayerController>();
        var staff = Host.Prefab("StaffIceShards", 1, ItemDrop.ItemData.ItemType.TwoHandedWeapon).m_itemData.m_shared; staff.m_name = "$item_stafficeshards";
        // 400 shards at an accuracy of 10 give enough samples for the widest one to come close to
        // the configured spread.
        staff.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_projectiles = 400, m_projectileAccuracy = 10f, m_attackStamina = 0f,
            m_attackProjectile = new GameObject("staff_iceshard_projectile").AddComponent<Projectile>().gameObject };
        player.EquipItem(player.PickupPrefab(ObjectDB.instance.GetItemPrefab("StaffIceShards")));
        // The button is held for two frames to start the cast, and 28 further frames let the
        // shards be fired.
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(2); StandIn.SetKey(KeyCode.Mouse0, false); Host.Frames(28);
        // Only the clones are counted; the projectile prefab has no "(Clone)" suffix.
        var shards = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(p => p.name.EndsWith("(Clone)")).ToArray();
        // Each shard's position is stored, and one more frame later the change gives its
        // direction.
        var from = shards.Select(p => p.transform.position).ToArray(); Host.Frames(1);
        // Each shard is turned by at most the spread about the aim's right axis: its pitch is asin of its rise.
        Assert.Equal(400, shards.Length);
        // The widest pitch lies between 1.8° and 2.01°, so it sits near the 2° spread instead of
        // the accuracy of 10.
        Assert.InRange(shards.Select((p, i) => Mathf.Asin(Mathf.Abs((p.transform.position - from[i]).normalized.y)) * Mathf.Rad2Deg).Max(), 1.8f, 2.01f);
        // The weapon's accuracy value is left as it was.
        Assert.Equal(10f, player.GetCurrentWeapon().m_shared.m_attack.m_projectileAccuracy);
    }

    // An item lying in the world where auto-pickup finds it.
    static GameObject Drop(ItemDrop prefab, Vector3 position)
    {
        var drop = Object.Instantiate(prefab.gameObject, position, Quaternion.identity);
        // The collider and the "item" layer are what let the pickup scan find the drop.
        drop.AddComponent<SphereCollider>(); drop.layer = LayerMask.NameToLayer("item"); return drop;
    }

    [Fact]
    public void MapRevealRadiusOnLandAndSailing()
    {
        using var host = new Host("[Movement]\nMap Reveal Radius = 300\nSailing Map Reveal Modifier = 50\n"); var player = host.Spawn();
        var map = new GameObject("Minimap").AddComponent<Minimap>(); Host.Frames(2);
        // The fog is 64 m a pixel: 300 m reveals pixels 4 away (the game's 100 m, 2).
        bool Explored(float x) => Fields.Get<Texture2D>(map, "m_fogTexture").GetPixel(128 + Mathf.FloorToInt(x / 64f), 128).r == 0f;
        // The map's own radius field keeps the game's 100.
        Assert.True(Explored(256f)); Assert.Equal(100f, map.m_exploreRadius);
        // On a ship: 150 m, so 3 pixels.
        player.transform.position = new Vector3(-4000f, 0f, 0f); HarmonyLib.Traverse.Create(player).Field("m_attachedShip").SetValue(new GameObject("Karve").AddComponent<Ship>());
        Host.Frames(1);
        Assert.True(Explored(-4000f + 192f)); Assert.False(Explored(-4000f + 256f));
    }

    [Fact]
    public void AutoPickupReachesTheConfiguredRange()
    {
        using var host = new Host("[Player]\nbaseAutoPickUpRange = 10\n"); var player = host.Spawn();
        Assert.Equal(10f, player.m_autoPickupRange);
        var coins = Drop(Host.Prefab("Coins", 100), new Vector3(8f, 1f, 0f)); Host.Frames(2);
        // Unity's null test shows the drop was destroyed, and the coins are in the inventory,
        // picked up from 8 m away within the 10 m range.
        Assert.False(coins); Assert.Equal(1, player.GetInventory().CountItems("$Coins"));
    }

    [Fact]
    public void AnOverweightPlayerStillPicksUpWhenTheSettingIsOn()
    {
        using var host = new Host("[Player]\nautoPickUpWhenEncumbered = true\n"); var player = host.Spawn();
        // 400 stones weigh more than the maximum carry weight of 300.
        player.PickupPrefab(Host.Prefab("Stone", 500).gameObject, 400);
        var coins = Drop(Host.Prefab("Coins", 100), new Vector3(1f, 1f, 0f)); Host.Frames(2);
        // The coins are picked up even though the player is encumbered.
        Assert.False(coins); Assert.Equal(300f, player.GetMaxCarryWeight()); Assert.True(player.IsEncumbered());
    }

    [Fact]
    public void DisabledEncumbranceLetsAnOverweightPlayerRun()
    {
        using var host = new Host("[Player]\ndisableEncumbered = true\n"); var player = host.Spawn();
        player.PickupPrefab(Host.Prefab("Stone", 500).gameObject, 400);
        Assert.False(player.IsEncumbered());
    }

    // The Dead Raiser (quality 2) in the local player's hands: its cast is a projectile that raises two friendly skeletons,
    // which the network scene knows.
    static Player Necromancer(Host host)
    {
        var player = host.Spawn(); player.gameObject.AddComponent<PlayerController>();
        var skeleton = new GameObject("Skeleton_Friendly", typeof(ZNetView)); skeleton.AddComponent<Humanoid>();
        // The skeleton is registered in the network scene's prefabs so that the spawn can be made
        // from it.
        new GameObject("_NetScene").AddComponent<ZNetScene>().m_prefabs.Add(skeleton);
        // Each cast spawns two skeletons, after a delay of 0.1 s.
        var raise = new GameObject("staff_skeleton_projectile").AddComponent<SpawnAbility>(); raise.m_spawnPrefab = new[] { skeleton, skeleton }; raise.m_preSpawnDelay = 0.1f;
        var staff = Host.Prefab("StaffSkeleton", 1, ItemDrop.ItemData.ItemType.TwoHandedWeapon).m_itemData.m_shared; staff.m_name = "$item_staffskeleton";
        staff.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = raise.gameObject, m_attackStamina = 0f, m_projectileVel = 0f };
        // Quality 2 is what decides the loadout.
        var item = player.PickupPrefab(ObjectDB.instance.GetItemPrefab("StaffSkeleton")); item.m_quality = 2; player.EquipItem(item);
        return player;
    }

    /// <summary>
    /// Only spawned clones count; the registered template is left out.
    /// </summary>
    static Humanoid[] Skeletons() => Object.FindObjectsByType<Humanoid>(FindObjectsSortMode.None).Where(h => h.name == "Skeleton_Friendly(Clone)").ToArray();

    [Fact]
    public void DeadRaiserSkeletonsGetTheLoadoutOfTheStaffsQualityTheirSpeedsAndDamage()
    {
        using var host = new Host("[Magic.Dead Raiser]\nSkeleton Walk Speed = 3\nSkeleton Run Speed = 9\nSkeleton Damage Multiplier = 200\n"); var player = Necromancer(host);
        foreach (var name in new[] { "SwordIron", "MaceIron" }) Host.Prefab(name, 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        foreach (var name in new[] { "ShieldIronBuckler", "ShieldBanded" }) Host.Prefab(name, 1, ItemDrop.ItemData.ItemType.Shield);
        Host.Prefab("ArmorIronChest", 1, ItemDrop.ItemData.ItemType.Chest); Host.Prefab("ArmorIronLegs", 1, ItemDrop.ItemData.ItemType.Legs); Host.Prefab("CapeLinen", 1, ItemDrop.ItemData.ItemType.Shoulder);
        Host.Prefab("skeleton_sword2", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon).m_itemData.m_shared.m_damages.m_slash = 20f;
        // 40 frames after the click give the cast and the delayed spawn time to finish.
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(2); StandIn.SetKey(KeyCode.Mouse0, false); Host.Frames(40);
        var skeletons = Skeletons(); Assert.Equal(2, skeletons.Length);
        foreach (var skeleton in skeletons)
        {
            var zdo = skeleton.GetComponent<ZNetView>().GetZDO();
            // The staff's quality and the caster's ID are stored on each skeleton's ZDO under keys
            // made from stable hashes.
            Assert.Equal(2, zdo.GetInt("lorrira.bettertweaks.summon.quality.v1".GetStableHashCode()));
            Assert.Equal(player.GetPlayerID(), zdo.GetLong("lorrira.bettertweaks.summon.owner.v1".GetStableHashCode()));
            Assert.Equal((3f, 9f), (skeleton.m_speed, skeleton.m_runSpeed));
            var items = skeleton.GetInventory().GetAllItems();
            // The items run weapon, shield, then chest, legs and cape in that order. The weapon
            // and the shield are each one of two choices.
            Assert.Equal(new[] { "ArmorIronChest", "ArmorIronLegs", "CapeLinen" }, items.Skip(2).Select(i => i.m_dropPrefab.name));
            Assert.Contains(items[0].m_dropPrefab.name, new[] { "SwordIron", "MaceIron" }); Assert.Contains(items[1].m_dropPrefab.name, new[] { "ShieldIronBuckler", "ShieldBanded" });
            // The weapon fights with the skeleton sword's damage, doubled.
            Assert.Equal(40f, items[0].m_shared.m_damages.m_slash);
        }
    }

    [Fact]
    public void UnsummoningDismissesTheSkeletonsAndGivesBackHalfTheirHealthCost()
    {
        using var host = new Host("[Magic.Dead Raiser]\nUnsummoning = true\nUnsummon Eitr Cost = 0\n"); var player = Necromancer(host);
        player.GetCurrentWeapon().m_shared.m_attack.m_attackHealth = 30f;
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(2); StandIn.SetKey(KeyCode.Mouse0, false); Host.Frames(40);
        // The cast cost its 30 health: 100 becomes 70.
        Assert.Equal(2, Skeletons().Length); Assert.Equal(70f, player.GetHealth());
        // The secondary attack sends the dismissal to the skeletons' owner, which answers with 50% of their 30 health.
        StandIn.SetKey(KeyCode.Mouse2, true); Host.Frames(2); StandIn.SetKey(KeyCode.Mouse2, false); Host.Frames(40);
        // Half of 30 is 15, which takes 70 to 85.
        Assert.Empty(Skeletons()); Assert.Equal(85f, player.GetHealth());
    }

    [Fact]
    public void UnsummoningNeedsTheSettingAndEnoughEitr()
    {
        // The eitr cost of 20 is more than the player has, and Unsummoning is left off at first.
        using var host = new Host("[Magic.Dead Raiser]\nUnsummon Eitr Cost = 20\n"); var player = Necromancer(host);
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(2); StandIn.SetKey(KeyCode.Mouse0, false); Host.Frames(40);
        // Off: the staff has no secondary attack.
        Assert.False(player.StartAttack(null, true));
        // On, without the 20 eitr: nothing is dismissed.
        host.Plugin.Config.Bind(new ConfigDefinition("Magic.Dead Raiser", "Unsummoning"), false, null).BoxedValue = true;
        // The secondary attack now starts, but without enough eitr it dismisses no skeleton.
        Assert.True(player.StartAttack(null, true)); Host.Frames(40);
        Assert.Equal(2, Skeletons().Length);
    }
}
