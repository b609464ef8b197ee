using System.Linq;
using UnityEngine;
using Xunit;

namespace BetterTweaks.Tests;

/// <summary>
/// Archery (notes B, A1–A8): the local player draws a bow with the attack button and shoots.
/// </summary>
public sealed class ArcheryTests
{
    // The local player with its controller and the game camera, holding a bow (2 s draw at skill 0, 60 m/s at full
    // draw) and arrows whose projectile falls with the given gravity.
    static Player Archer(Host host, float gravity = 0f, float accuracy = 0f, float accuracyMin = 0f)
    {
        var player = host.Spawn(); player.gameObject.AddComponent<PlayerController>();
        new GameObject("Camera", typeof(Camera), typeof(GameCamera));
        var projectile = new GameObject("bow_projectile").AddComponent<Projectile>(); projectile.m_gravity = gravity;
        var arrows = Host.Prefab("ArrowWood", 100, ItemDrop.ItemData.ItemType.Ammo);
        arrows.m_itemData.m_shared.m_attack = new Attack { m_attackProjectile = projectile.gameObject, m_projectileVel = 0f, m_projectileVelMin = 0f, m_projectileAccuracy = 0f, m_projectileAccuracyMin = 0f };
        var bow = Host.Prefab("Bow", 1, ItemDrop.ItemData.ItemType.Bow).m_itemData.m_shared;
        bow.m_drawDuration = 2f; bow.m_skillType = Skills.SkillType.Bows;
        bow.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_bowDraw = true, m_projectileVel = 60f, m_projectileVelMin = 2f, m_projectileAccuracy = accuracy, m_projectileAccuracyMin = accuracyMin };
        player.EquipItem(player.PickupPrefab(ObjectDB.instance.GetItemPrefab("Bow"))); player.EquipItem(player.PickupPrefab(arrows.gameObject, 50));
        return player;
    }

    // Holds the attack button for the given frames, releases it and waits for the shot; returns the arrows in flight.
    static Projectile[] Shoot(int drawFrames)
    {
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(drawFrames);
        StandIn.SetKey(KeyCode.Mouse0, false); Host.Frames(30);
        return Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(p => p.name.EndsWith("(Clone)")).ToArray();
    }

    [Fact]
    public void ArrowVelocityMultiplierScalesTheLaunchSpeed()
    {
        using var host = new Host("[Archery]\nArrow Velocity Multiplier = 150\n"); Archer(host);
        var arrow = Assert.Single(Shoot(110)); var from = arrow.transform.position; Host.Frames(1);
        // A full draw launches at the bow's 60 m/s, times 1.5.
        Assert.Equal(90f, (arrow.transform.position - from).magnitude / 0.02f, 2);
    }

    [Fact]
    public void ImprovedBowAccuracySpreadsAHalfDrawnShotByTheSmootherCurve()
    {
        using var host = new Host("[Archery]\nImproved Bow Accuracy = true\n");
        Archer(host, accuracy: 2f, accuracyMin: 20f).GetCurrentWeapon().m_shared.m_attack.m_projectiles = 400;
        var arrows = Shoot(50); var from = arrows.Select(a => a.transform.position).ToArray(); Host.Frames(1);
        // Each arrow is turned by up to the spread about the aim's right axis: its pitch is asin of the rise.
        float widest = arrows.Select((a, i) => Mathf.Asin(Mathf.Abs((a.transform.position - from[i]).normalized.y)) * Mathf.Rad2Deg).Max();
        // Half drawn: 2 + 0.2 × (20 − 2) = 5.6°, where the game's lerp would give 11°.
        Assert.InRange(widest, 5.3f, 5.61f);
    }

    [Fact]
    public void ImprovedDrawTimeDrawsFasterAtLowSkill()
    {
        using var host = new Host("[Archery]\nImproved Draw Time = true\n"); var player = Archer(host);
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(40);
        // Skill 0 draws in 0.8 × 2 s, so 0.8 s is half the draw (the game's 2 s would give 0.4).
        Assert.Equal(0.5f, player.GetAttackDrawPercentage(), 2);
    }

    [Fact]
    public void ImprovedProjectileAlignmentArcsTheArrowOntoTheCrosshairPoint()
    {
        using var host = new Host("[Archery]\nImproved Projectile Alignment = true\n"); Archer(host, gravity: 5f);
        // The camera looks from 2 m up along the player's forward; the crosshair ray meets this target at z 39.5.
        new GameObject("Target", typeof(SphereCollider)).transform.position = new Vector3(0f, 2f, 40f);
        var arrow = Assert.Single(Shoot(110)); Vector3 last;
        do { last = arrow.transform.position; Host.Frames(1); } while (arrow.transform.position.z < 39.5f);
        Vector3 next = arrow.transform.position, at = Vector3.Lerp(last, next, (39.5f - last.z) / (next.z - last.z));
        Assert.Equal(2f, at.y, 2); Assert.Equal(0f, at.x, 3);
    }
}
