using System.Collections.Generic;
using System.Linq;
using BetterTweaks.Combat.Melee;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace BetterTweaks.Tests;

/// <summary>
/// Melee and movement: a local player fights in the stand-in world, with
/// keys and frames, and the result is read from the game's state.
/// </summary>
public sealed class MeleeTests
{
    static readonly AccessTools.FieldRef<Player, float> Stamina = AccessTools.FieldRefAccess<Player, float>("m_stamina");

    static Host Start(string melee, string movement = "") => new Host("[Melee]\n" + melee + "\n[Movement]\n" + movement + "\n");

    /// <summary>
    /// The world and the game's player prefab: a model with its animator and animation events, synced
    /// animation, equipment visuals, a body collider and the input controller.
    /// </summary>
    static Player Fighter()
    {
        new GameObject("ZNet").AddComponent<ZNet>(); new GameObject("_GameMain").AddComponent<Game>();
        new GameObject("ObjectDB").AddComponent<ObjectDB>(); new GameObject("_NetScene").AddComponent<ZNetScene>();
        var body = new GameObject("Player"); var model = new GameObject("Visual"); model.transform.SetParent(body.transform, false); model.AddComponent<Animator>();
        var hand = new GameObject("RightHand"); hand.transform.SetParent(model.transform, false);
        body.AddComponent<ZNetView>(); body.AddComponent<ZSyncAnimation>(); body.AddComponent<VisEquipment>().m_rightHand = hand.transform; Collide(body);
        var player = body.AddComponent<Player>(); body.AddComponent<PlayerController>(); model.AddComponent<CharacterAnimEvent>();
        Player.m_localPlayer = player; player.SetPlayerID(1, "Fighter");
        return player;
    }

    static void Collide(GameObject body)
    {
        var shape = new GameObject("Collider"); shape.layer = LayerMask.NameToLayer("character");
        shape.transform.SetParent(body.transform, false); shape.transform.localPosition = Vector3.up; shape.AddComponent<SphereCollider>();
    }

    static Humanoid Enemy(Vector3 at, float health = 100f)
    {
        var body = new GameObject("Greydwarf"); body.transform.position = at; body.AddComponent<ZNetView>(); Collide(body);
        var enemy = body.AddComponent<Humanoid>(); enemy.m_health = health; return enemy;
    }

    static ItemDrop Weapon(string name, Skills.SkillType skill, ItemType type = ItemType.OneHandedWeapon, float slash = 30f)
    {
        var drop = Host.Prefab(name, 1, type); var shared = drop.m_itemData.m_shared;
        shared.m_skillType = skill; shared.m_damages.m_slash = slash; shared.m_attackForce = 20f; shared.m_blockPower = 40f;
        return drop;
    }

    static ItemDrop.ItemData Equip(Player player, ItemDrop prefab) { var item = player.PickupPrefab(prefab.gameObject); player.EquipItem(item); return item; }

    static HitData Hit(Character from, float slash) => new() { m_damage = new() { m_slash = slash }, m_attacker = from.GetZDOID(), m_point = from.transform.position };

    static void Press(KeyCode key) { StandIn.SetKey(key, true); StandIn.Frame(); StandIn.SetKey(key, false); }

    [Fact]
    public void ParryWindowCostAndStaggerFollowTheSettings()
    {
        using var host = Start("Parry Window = 0.6\nParry Stamina Cost Multiplier = 50\nParry Stagger Multiplier = 100\nParry Raw Damage Contribution = 0");
        var player = Fighter(); Equip(player, Weapon("ShieldWood", Skills.SkillType.Blocking, ItemType.Shield));
        var brute = Enemy(new Vector3(0f, 0f, 1f)); brute.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        brute.m_defaultItems = new[] { Weapon("Club", Skills.SkillType.Clubs).gameObject };
        StandIn.Frame();
        // The block goes up as the brute swings; its hit lands 0.5 s later, inside the 0.6 s window.
        StandIn.SetKey(KeyCode.Mouse1, true); Assert.True(brute.StartAttack(player, false)); Host.Frames(30);
        // Block drain 10 × 30/40 of the block power used, × 50%; the brute takes 30 stagger and no outright stagger.
        Assert.Equal(46.25f, Stamina(player), 3);
        Assert.False(brute.IsStaggering()); Assert.InRange(CombatRefinements.Meter(brute), 28f, 30f);
    }

    [Fact]
    public void StaggeredEnemiesTakeTheConfiguredDamageMultiplier()
    {
        using var host = Start("Stagger Damage Multiplier = 150");
        var player = Fighter(); var enemy = Enemy(new Vector3(0f, 0f, 1f));
        enemy.Damage(Hit(player, 50f)); Assert.True(enemy.IsStaggering());
        // 10 damage × 150% of the game's 2.
        enemy.Damage(Hit(player, 10f));
        Assert.Equal(20f, enemy.GetHealth(), 3);
    }

    [Fact]
    public void EnemyStaggerHoldsForTheDelayThenDrainsOverTheDuration()
    {
        using var host = Start("Enemy Stagger Decay Delay = 1\nEnemy Stagger Decay Duration = 2");
        var player = Fighter(); var enemy = Enemy(new Vector3(0f, 0f, 1f));
        enemy.Damage(Hit(player, 20f)); Host.Frames(25);
        Assert.Equal(20f, CombatRefinements.Meter(enemy), 3);
        // Half a second past the delay, half of the full meter (40) per second of the 2 s duration.
        Host.Frames(50);
        Assert.InRange(CombatRefinements.Meter(enemy), 9.5f, 10.5f);
    }

    [Fact]
    public void EnemiesResistStaggerForTheDurationAfterRecovering()
    {
        using var host = Start("Stagger Recovery Resistance Duration = 3\nStagger Recovery Resistance Multiplier = 50");
        var player = Fighter(); var enemy = Enemy(new Vector3(0f, 0f, 1f), 200f);
        var hit = Hit(player, 40f); hit.m_staggerMultiplier = 2f;
        enemy.Damage(hit); Assert.True(enemy.IsStaggering());
        Host.Frames(55); Assert.False(enemy.IsStaggering());
        // 80 stagger × 50% stays under the threshold of 80; three seconds later it is whole again.
        hit = Hit(player, 40f); hit.m_staggerMultiplier = 2f; enemy.Damage(hit);
        Assert.False(enemy.IsStaggering());
        Host.Frames(150); hit = Hit(player, 40f); hit.m_staggerMultiplier = 2f; enemy.Damage(hit);
        Assert.True(enemy.IsStaggering());
    }

    [Fact]
    public void MeleeDamageIsSharedOnlyAmongCombatTargets()
    {
        using var host = Start("Combat Targets Only = true");
        var player = Fighter(); Equip(player, Weapon("SwordIron", Skills.SkillType.Swords));
        var enemy = Enemy(new Vector3(0f, 0f, 1f));
        var rock = new GameObject("Rock"); rock.transform.position = new Vector3(0.7f, 1f, 0.7f); rock.AddComponent<SphereCollider>().radius = 0.3f;
        Press(KeyCode.Mouse0); Host.Frames(30);
        // The rock is struck too, yet the enemy takes the whole 30 rather than half.
        Assert.Equal(70f, enemy.GetHealth(), 3);
    }

    [Fact]
    public void OneHandedPrimaryKnockbackFollowsTheMultiplier()
    {
        using var host = Start("Melee Knockback Multiplier = 2");
        var player = Fighter(); Equip(player, Weapon("SwordIron", Skills.SkillType.Swords));
        var enemy = Enemy(new Vector3(0f, 0f, 1f));
        Press(KeyCode.Mouse0); Host.Frames(26);
        // A push of 20 × 2% = 0.4 does not knock the enemy back.
        Assert.True(enemy.GetHealth() < 100f); Assert.False(enemy.IsKnockedBack());
    }

    [Fact]
    public void MeleeStaminaRegenerationStartsEarlierByTheAdjustment()
    {
        using var host = Start("Melee Stamina Recovery Adjustment = 0.4");
        var player = Fighter(); Equip(player, Weapon("SwordIron", Skills.SkillType.Swords));
        Press(KeyCode.Mouse0); Host.Frames(41);
        // The swing took 20 of 50; regeneration (6/s) began 0.6 s after it instead of 1 s.
        Assert.InRange(Stamina(player), 31f, 31.4f);
    }

    [Fact]
    public void BlockingIsPossibleOnceTheAttackRecovers()
    {
        using var host = Start("Attack to Block Recovery Multiplier = 50");
        var player = Fighter(); Equip(player, Weapon("SwordIron", Skills.SkillType.Swords));
        StandIn.SetKey(KeyCode.Mouse1, true); Press(KeyCode.Mouse0); Host.Frames(20);
        Assert.True(player.InAttack()); Assert.False(player.IsBlocking());
        // Recovery runs from the trail-off at 0.6 s to the end at 1 s: at 0.7 s a quarter of it has
        // passed and the block is refused; at 0.86 s, past half, the block holds.
        Host.Frames(15); Assert.True(player.InAttack()); Assert.False(player.IsBlocking());
        Host.Frames(8); Assert.True(player.InAttack()); Assert.True(player.IsBlocking());
    }

    [Fact]
    public void AttacksSetTheMovementSpeedAndStopSprinting()
    {
        using var host = Start("Attack Movement = true\nSword Attack Movement = 40\nSmooth Attack Movement = true\nAttack Movement Transition Duration = 0.2");
        var player = Fighter(); Equip(player, Weapon("SwordIron", Skills.SkillType.Swords));
        StandIn.SetKey(KeyCode.W, true); StandIn.SetKey(KeyCode.LeftShift, true); Host.Frames(2);
        Assert.True(player.IsRunning());
        Press(KeyCode.Mouse0); var speeds = new List<float>(); var runs = new List<bool>();
        for (int i = 0; i < 60; i++) { StandIn.Frame(); speeds.Add(player.GetAttackSpeedFactorMovement()); runs.Add(player.IsRunning()); }
        // 40% while the sword swings, without sprinting; then back to full speed at 1/0.2 s per second.
        int end = speeds.FindIndex(s => s != 0.4f);
        Assert.InRange(end, 45, 52); Assert.DoesNotContain(true, runs.Take(end));
        Assert.Equal(new[] { 0.5f, 0.6f, 0.7f }, speeds.Skip(end).Take(3).Select(s => (float)System.Math.Round(s, 3)));
        Assert.Equal(1f, speeds.Last());
    }
    [Fact]
    public void TurnRateFollowsTheAttackPhase()
    {
        using var host = Start("Attack Directional Control = true\nSword Attack Movement = 40");
        var player = Fighter(); Equip(player, Weapon("SwordIron", Skills.SkillType.Swords));
        // Windup turns at least 0.15 + 40%; from the hit at 0.5 s on, at most 0.06; through recovery,
        // from the trail-off at 0.6 s, 0.06 + 0.94 × the share of it played; after the attack, freely.
        Press(KeyCode.Mouse0); Host.Frames(10); Assert.Equal(0.55f, player.GetAttackSpeedFactorRotation(), 3);
        Host.Frames(17); Assert.Equal(0.06f, player.GetAttackSpeedFactorRotation(), 3);
        Host.Frames(10); Assert.Equal(0.36f, player.GetAttackSpeedFactorRotation(), 2);
        Host.Frames(10); Assert.Equal(0.85f, player.GetAttackSpeedFactorRotation(), 2);
        Host.Frames(10); Assert.Equal(1f, player.GetAttackSpeedFactorRotation());
    }

    [Fact]
    public void BufferedPressesLastTheConfiguredDuration()
    {
        using var host = Start("Combat Input Buffer = true\nInput Buffer Duration = 0.2");
        var player = Fighter(); Weapon("SwordIron", Skills.SkillType.Swords).m_itemData.m_shared.m_attack.m_attackStamina = 10f;
        Equip(player, ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>());
        // A press 0.12 s before the swing ends is kept (0.22 s) and starts the next one.
        Press(KeyCode.Mouse0); Host.Frames(44); Press(KeyCode.Mouse0); Host.Frames(10);
        Assert.True(player.InAttack());
        // A press 0.42 s before the end has lapsed by then, where the game's 0.5 s would keep it.
        Host.Frames(25); Press(KeyCode.Mouse0); Host.Frames(25);
        Assert.False(player.InAttack());
    }

    [Fact]
    public void ComboPressesSurviveUntilTheChainWindowOpens()
    {
        using var host = Start("Combat Input Buffer = true\nInput Buffer Duration = 0.21\nImproved Combo Consistency = true");
        var player = Fighter(); var sword = Weapon("SwordIron", Skills.SkillType.Swords); sword.m_itemData.m_shared.m_attack.m_attackChainLevels = 3;
        Equip(player, sword);
        // Pressed 11 frames before the chain window opens (0.72 s into the swing): 0.01 s of buffer is left there,
        // raised to one fixed step so that the chained swing starts.
        Press(KeyCode.Mouse0); Host.Frames(24); Press(KeyCode.Mouse0); Host.Frames(12);
        Assert.True(player.InAttack()); Assert.Equal(10f, Stamina(player), 3);
    }

    [Fact]
    public void MeleeSwingsFollowTheVerticalAim()
    {
        using var host = Start("Vertical Melee Aiming = true");
        var player = Fighter(); Equip(player, Weapon("SwordIron", Skills.SkillType.Swords));
        var bat = Enemy(new Vector3(0f, 0.6f, 0.6f)); bat.GetComponentInChildren<SphereCollider>().radius = 0.3f;
        // Looking 40° up, the swing pitches up to the sword's 35° and reaches the bat above the shoulder.
        StandIn.SetAxis("Mouse Y", 40f); StandIn.Frame(); StandIn.SetAxis("Mouse Y", 0f);
        Press(KeyCode.Mouse0); Host.Frames(20);
        Assert.Equal(new Vector3(-35f, 1f, (int)WeaponGroup.Sword), player.GetComponent<ZNetView>().GetZDO().GetVec3("bettertweaks_melee_aim_v1", Vector3.zero));
        Host.Frames(10);
        Assert.True(bat.GetHealth() < 100f);
    }

    [Fact]
    public void CloseHitsLandOnTheTargetAndWallsStopHits()
    {
        using var host = Start("Improved Close Range Hit Detection = true");
        var player = Fighter(); player.transform.position = new Vector3(5f, 0f, 5f);
        var sword = Weapon("SwordIron", Skills.SkillType.Swords); sword.m_itemData.m_shared.m_attack.m_attackRayWidth = 0.3f;
        sword.m_itemData.m_shared.m_attack.m_hitEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = new GameObject("vfx_hit") } };
        Equip(player, sword);
        var close = Enemy(new Vector3(5f, 0f, 5.6f));
        Press(KeyCode.Mouse0); Host.Frames(26);
        // The sweep starts inside the close enemy: its hit lands on its surface, not at the world's origin.
        Assert.True(close.GetHealth() < 100f);
        var spark = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name == "vfx_hit(Clone)");
        Assert.InRange(Vector3.Distance(spark.position, new Vector3(5f, 1f, 5f)), 0.29f, 0.31f);
        // A thin swing sweeps an enemy behind a stone too, but the stone stops the hit.
        close.transform.position = new Vector3(20f, 0f, 20f); sword.m_itemData.m_shared.m_attack.m_attackRayWidth = 0f;
        var behind = Enemy(new Vector3(5f, 0f, 6.4f));
        var stone = new GameObject("Stone"); stone.transform.position = new Vector3(5f, 1f, 5.45f); stone.AddComponent<SphereCollider>().radius = 0.35f;
        Host.Frames(30); Press(KeyCode.Mouse0); Host.Frames(26);
        Assert.Equal(100f, behind.GetHealth());
    }

    [Fact]
    public void SpearThrustsReachFurtherFasterWithTheThrustGrip()
    {
        using var host = Start("Spear Thrust Improvements = true\nSpear Thrust Speed Multiplier = 150\nSpear Thrust Reach = 3");
        var player = Fighter(); var spear = Weapon("SpearFlint", Skills.SkillType.Spears); spear.m_itemData.m_shared.m_attack.m_attackAnimation = "spear_poke";
        new GameObject("attach").transform.SetParent(spear.transform, false);
        Equip(player, spear); var enemy = Enemy(new Vector3(0f, 0f, 2.5f));
        StandIn.Frame(); var grip = player.GetComponent<VisEquipment>().m_rightHand.GetChild(0);
        // The spear is held reversed and 0.5 back for the thrust.
        Assert.True(Quaternion.Angle(Quaternion.Euler(180f, 25f, 0f), grip.localRotation) < 0.1f);
        Assert.True(Vector3.Distance(grip.localRotation * Vector3.forward * -0.5f, grip.localPosition) < 0.001f);
        var animator = player.GetComponentInChildren<Animator>();
        Press(KeyCode.Mouse0); Host.Frames(10);
        Assert.True(animator.GetBool(Animator.StringToHash("sword_secondary"))); Assert.Equal(1.5f, animator.speed, 3);
        // The thrust reaches the enemy 2.5 m away; the animator's speed is back once it ends.
        Host.Frames(50);
        Assert.True(enemy.GetHealth() < 100f); Assert.Equal(1f, animator.speed);
    }

    [Fact]
    public void SprintIsFreeUntilSomethingTargetsThePlayer()
    {
        using var host = Start("", "Free Sprint Out of Combat = true");
        var player = Fighter(); StandIn.SetKey(KeyCode.W, true); StandIn.SetKey(KeyCode.LeftShift, true); Host.Frames(50);
        Assert.True(player.IsRunning()); Assert.Equal(50f, Stamina(player));
        // Targeted, sprinting costs the game's 10 a second again.
        player.GetComponent<ZNetView>().GetZDO().Set("isTargeted", true); Host.Frames(50);
        Assert.InRange(Stamina(player), 39.5f, 40.5f);
    }

    [Fact]
    public void PlayersSlideAtTheConfiguredAngle()
    {
        using var host = Start("", "Player Slip Angle = 30");
        var player = Fighter(); var enemy = Enemy(new Vector3(0f, 0f, 3f));
        Assert.Equal(30f, player.GetSlideAngle()); Assert.Equal(50f, enemy.GetSlideAngle());
    }
    [Fact]
    public void RangedParriesStaggerNothingAndABrokenParryCostsOnce()
    {
        using var host = Start("Parry Window = 0.6\nPrevent Ranged Parry Stagger = true");
        var player = Fighter(); Equip(player, Weapon("ShieldWood", Skills.SkillType.Blocking, ItemType.Shield));
        var archer = Enemy(new Vector3(0f, 0f, 1f));
        StandIn.SetKey(KeyCode.Mouse1, true); Host.Frames(5);
        var arrow = Hit(archer, 30f); arrow.m_ranged = true; player.Damage(arrow);
        Assert.Equal(0f, CombatRefinements.Meter(archer));
        // 60 breaks the block power of 40: the full drain of 10 once, where the game charges it twice.
        player.Damage(Hit(archer, 60f));
        Assert.Equal(50f - 7.5f - 10f, Stamina(player), 3); Assert.True(archer.IsStaggering());
    }

    [Fact]
    public void KnockbackOfSecondaryAndTwoHandedAttacksIsKept()
    {
        using var host = Start("Melee Knockback Multiplier = 2");
        var player = Fighter(); Equip(player, Weapon("SwordIron", Skills.SkillType.Swords));
        var enemy = Enemy(new Vector3(0f, 0f, 1f), 1000f);
        Press(KeyCode.Mouse2); Host.Frames(26); Assert.True(enemy.IsKnockedBack());
        Equip(player, Weapon("SwordGreat", Skills.SkillType.Swords, ItemType.TwoHandedWeapon)); Host.Frames(60);
        Assert.False(enemy.IsKnockedBack());
        Press(KeyCode.Mouse0); Host.Frames(26); Assert.True(enemy.IsKnockedBack());
    }

    [Fact]
    public void BlockAndDodgeSupersedeBufferedAttacks()
    {
        using var host = Start("Combat Input Buffer = true\nInput Buffer Duration = 0.2");
        var player = Fighter(); Equip(player, Weapon("SwordIron", Skills.SkillType.Swords));
        // Raising the block drops the attack buffered just before it.
        Press(KeyCode.Mouse0); Host.Frames(44); Press(KeyCode.Mouse0); Press(KeyCode.Mouse1); Host.Frames(10);
        Assert.False(player.InAttack());
        // A dodge buffered during a swing wins over the attack pressed after it.
        Press(KeyCode.Mouse0); Host.Frames(44); Press(KeyCode.LeftAlt); Press(KeyCode.Mouse0); Host.Frames(6);
        Assert.False(player.InAttack()); Assert.True(player.InDodge());
    }

    [Fact]
    public void SpearThrowsKeepTheGameGrip()
    {
        using var host = Start("Spear Thrust Improvements = true\nSpear Thrust Reach = 3");
        var player = Fighter(); var spear = Weapon("SpearFlint", Skills.SkillType.Spears); var shared = spear.m_itemData.m_shared;
        shared.m_attack.m_attackAnimation = "spear_poke"; shared.m_secondaryAttack.m_attackAnimation = "spear_throw";
        new GameObject("attach").transform.SetParent(spear.transform, false);
        Equip(player, spear); StandIn.Frame(); var grip = player.GetComponent<VisEquipment>().m_rightHand.GetChild(0);
        Assert.NotEqual(Quaternion.identity, grip.localRotation);
        Press(KeyCode.Mouse2); Host.Frames(5);
        Assert.Equal(Quaternion.identity, grip.localRotation); Assert.Equal(Vector3.zero, grip.localPosition);
    }
}
