using System.Collections.Generic;
using System.Linq;
using BetterTweaks.Combat.Archery.Animation;
using UnityEngine;
using Xunit;

namespace BetterTweaks.Tests;

/// <summary>
/// Archery: the local player draws a bow with the attack button and shoots.
/// </summary>
public sealed class ArcheryTests
{
    // The local player with its controller and the game camera, holding a bow (2 s draw at skill 0, 60 m/s at full
    // draw) and arrows whose projectile falls with the given gravity.
    static Player Archer(Host host, bool model = false, float gravity = 0f, float accuracy = 0f, float accuracyMin = 0f)
    {
        var player = host.Spawn(); player.gameObject.AddComponent<PlayerController>(); if (model) Model(player);
        new GameObject("Camera", typeof(Camera), typeof(GameCamera));
        var projectile = new GameObject("bow_projectile", typeof(ZNetView), typeof(MeshFilter)).AddComponent<Projectile>(); projectile.m_gravity = gravity;
        projectile.GetComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { new Vector3(0f, 0f, -0.4f), new Vector3(0f, 0f, 0.4f) } };
        var arrows = Host.Prefab("ArrowWood", 100, ItemDrop.ItemData.ItemType.Ammo);
        arrows.m_itemData.m_shared.m_attack = new Attack { m_attackProjectile = projectile.gameObject, m_projectileVel = 0f, m_projectileVelMin = 0f, m_projectileAccuracy = 0f, m_projectileAccuracyMin = 0f };
        var prefab = Host.Prefab("Bow", 1, ItemDrop.ItemData.ItemType.Bow); var bow = prefab.m_itemData.m_shared;
        // The model held in the hand: a bent stave (x 0.1 to 0.2) and apart from it a thin string along y at x 0.
        var attach = new GameObject("attach", typeof(MeshFilter), typeof(MeshRenderer)); attach.transform.SetParent(prefab.transform, false);
        attach.GetComponent<MeshRenderer>().sharedMaterials = new[] { new Material() };
        attach.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "bow", triangles = new int[0], vertices = new[] { new Vector3(0.1f, -0.6f, 0f), new Vector3(0.2f, 0f, 0f),
            new Vector3(0.1f, 0.6f, 0f), new Vector3(0f, -0.55f, 0f), new Vector3(0f, 0.55f, 0f), new Vector3(0.01f, 0f, 0f) } };
        attach.GetComponent<MeshFilter>().sharedMesh.triangles = new[] { 0, 1, 2, 3, 4, 5 };
        bow.m_drawDuration = 2f; bow.m_skillType = Skills.SkillType.Bows;
        bow.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_bowDraw = true, m_projectileVel = 60f, m_projectileVelMin = 2f, m_projectileAccuracy = accuracy, m_projectileAccuracyMin = accuracyMin };
        player.EquipItem(player.PickupPrefab(ObjectDB.instance.GetItemPrefab("Bow"))); player.EquipItem(player.PickupPrefab(arrows.gameObject, 50));
        return player;
    }

    // The player's model as the game's prefab carries it: under "Visual", the animator over a skeleton whose body mesh is
    // skinned to it, every bone in a 20° animated bend, and the hands as the VisEquipment's joints. In the chest's frame the
    // left hand (the bow's string) is 0.6 m out and the right hand's nock 0.08 m out, so a drawn string is pulled 0.52 m.
    static void Model(Player player)
    {
        var visual = new GameObject("Visual", typeof(Animator)).transform; visual.SetParent(player.transform, false);
        Transform Bone(string name, Transform parent, float x, float y, float z = 0f)
        { var t = new GameObject(name).transform; t.SetParent(parent, false); t.localPosition = new Vector3(x, y, z); t.localRotation = Quaternion.Euler(0f, 0f, 20f); return t; }
        var chest = Bone("Spine2", Bone("Spine1", Bone("Spine", Bone("Hips", visual, 0f, 1f), 0f, 0.1f), 0f, 0.1f), 0f, 0.1f);
        Bone("Head", Bone("Neck", chest, 0f, 0.2f), 0f, 0.1f);
        var vis = player.GetComponent<VisEquipment>();
        vis.m_leftHand = Bone("LeftHand", Bone("LeftForeArm", Bone("LeftArm", Bone("LeftShoulder", chest, 0.1f, 0.15f), 0.2f, 0f), 0.2f, 0f), 0.1f, -0.15f);
        vis.m_rightHand = Bone("RightHand", Bone("RightForeArm", Bone("RightArm", Bone("RightShoulder", chest, 0.05f, 0.15f), 0.03f, 0f), 0.02f, 0f), 0f, -0.283f, -0.034f);
        vis.m_bodyModel = new GameObject("body").AddComponent<SkinnedMeshRenderer>(); vis.m_bodyModel.transform.SetParent(visual, false);
        vis.m_bodyModel.bones = visual.GetComponentsInChildren<Transform>().Where(t => t.parent != visual).ToArray();
    }

    static Transform Bone(Component character, string name) => character.GetComponentsInChildren<Transform>().First(t => t.name == name);

    // Holds the attack button for the given frames, releases it and waits for the shot; returns the arrows in flight.
    static Projectile[] Shoot(int drawFrames)
    {
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(drawFrames);
        StandIn.SetKey(KeyCode.Mouse0, false); Host.Frames(30);
        return Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(p => p.name.EndsWith("(Clone)")).ToArray();
    }

    // Where the arrow passes z 39.5, the point the crosshair ray meets on the target.
    static Vector3 AtTarget(Projectile arrow)
    {
        Vector3 last;
        do { last = arrow.transform.position; Host.Frames(1); } while (arrow.transform.position.z < 39.5f);
        return Vector3.Lerp(last, arrow.transform.position, (39.5f - last.z) / (arrow.transform.position.z - last.z));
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
        var at = AtTarget(Assert.Single(Shoot(110)));
        Assert.Equal(2f, at.y, 2); Assert.Equal(0f, at.x, 3);
    }

    [Fact]
    public void DynamicBowAimingPosesTheBodyFromThePoseDataWhileDrawing()
    {
        using var host = new Host("[Archery]\nDynamic Vertical Bow Aiming = true\n"); var player = Archer(host, true);
        Host.Frames(2);
        Assert.Contains("Info: Bow animation bound to 13 rendered body bones; nock hand=RightHand; additive turn legs=0/6; bow=attach(Clone)", host.Log);
        var forearm = Bone(player, "LeftForeArm");
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(20);
        // Blended in after 0.3 s: the forearm holds the shipped pose data's rotation (identity) in place of the animated bend.
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, forearm.localRotation), 1);
        StandIn.SetKey(KeyCode.Mouse0, false); Host.Frames(40);
        // Shot and blended out: the animator's bend is back.
        Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(0f, 0f, 20f), forearm.localRotation), 1);
    }

    [Fact]
    public void TheBowstringFollowsTheNockAndTwangsOnRelease()
    {
        using var host = new Host("[Archery]\nDynamic Vertical Bow Aiming = true\n"); var player = Archer(host, true);
        Host.Frames(2);
        var bow = Bone(player, "attach(Clone)"); var lower = bow.Find("bowstring_lower"); var driver = player.GetComponent<BowDrawDriver>();
        Assert.Equal("bow_unstrung", bow.GetComponent<MeshFilter>().sharedMesh.name); Assert.NotNull(bow.Find("bowstring_upper"));
        // The lower half is the 1.1 m strand laid from its tip to the apex, where it meets the upper half.
        Vector3 Apex() => bow.InverseTransformPoint(lower.TransformPoint(Vector3.up * 1.1f));
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(20);
        Assert.Equal(0f, (Apex() - bow.InverseTransformPoint(driver.NockWorld)).magnitude, 3);
        Assert.Equal(-0.52f, Apex().x, 2);
        StandIn.SetKey(KeyCode.Mouse0, false); do Host.Frames(1); while (driver.Drawing);
        // Shot: the string swings through its rest at x 0, and after 0.22 s it rests there.
        Assert.InRange(Mathf.Abs(Apex().x), 0.01f, 0.12f);
        Host.Frames(12);
        Assert.Equal(0f, Apex().magnitude, 4);
    }

    [Fact]
    public void DrawingPlaysTheRopeSoundAtStartFullTensionAndRelease()
    {
        using var host = new Host("[Archery]\nDynamic Vertical Bow Aiming = true\n"); Archer(host, true);
        Host.Frames(2);
        var heard = new List<(string, float, float, float)>();
        void Listen(int frames)
        {
            for (int i = 0; i < frames; i++, Host.Frames(1))
                foreach (var s in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(s => s.isPlaying))
                    if (!heard.Contains((s.clip.name, s.volume, s.pitch, s.maxDistance))) heard.Add((s.clip.name, s.volume, s.pitch, s.maxDistance));
        }
        StandIn.SetKey(KeyCode.Mouse0, true); Listen(30); StandIn.SetKey(KeyCode.Mouse0, false); Listen(40);
        Assert.Equal(new[] { ("rope-pull", 0.13f, 1.1f, 8f), ("rope-pull", 0.08f, 1.35f, 7f), ("rope-pull", 0.16f, 2.1f, 10f) }, heard);
    }

    [Fact]
    public void ARemoteArcherShowsTheDrawThatTheShootersZdoCarries()
    {
        using var host = new Host("[Archery]\nDynamic Vertical Bow Aiming = true\n"); var player = Archer(host, true);
        // Another peer's archer with the same bow: its ZDO is owned by that peer.
        var remote = host.Spawn("Remote"); Model(remote); Player.m_localPlayer = player; var copy = remote.GetComponent<ZNetView>().GetZDO();
        copy.SetOwner(ZDOMan.GetSessionID() + 1); remote.EquipItem(remote.PickupPrefab(ObjectDB.instance.GetItemPrefab("Bow")));
        ZDO zdo = player.GetComponent<ZNetView>().GetZDO(); Host.Frames(2);
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(20);
        // "2|bow|ammo|pitch×10|charge×1000|drawing|cycle|shot cycle|yaw×10", delivered to the copy as the ZDO sync would.
        string[] state = zdo.GetString(BowDrawDriver.NetworkKey).Split('|');
        Assert.Equal(new[] { "2", "Bow".GetStableHashCode().ToString(), "ArrowWood".GetStableHashCode().ToString(), "0" }, state[..4]);
        Assert.Equal(new[] { "1", "1", "-1", "0" }, state[5..]);
        copy.Set(BowDrawDriver.NetworkKey, zdo.GetString(BowDrawDriver.NetworkKey)); Host.Frames(20);
        Assert.True(remote.GetComponent<BowDrawDriver>().Drawing);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, Bone(remote, "LeftForeArm").localRotation), 1);
        // The nocked arrow comes from the synced ammo hash.
        Assert.Equal(2, Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "BowDraw_Nocked_bow_projectile" && t.gameObject.activeSelf));
        StandIn.SetKey(KeyCode.Mouse0, false); Host.Frames(30);
        // The shot tags its projectile with the shooter and draw cycle, and marks the cycle shot.
        var arrow = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Single(p => p.name.EndsWith("(Clone)")).GetComponent<ZNetView>().GetZDO();
        Assert.Equal(zdo.m_uid, arrow.GetZDOID(BowDrawDriver.ShooterKey)); Assert.Equal(1, arrow.GetInt(BowDrawDriver.ShotKey));
        copy.Set(BowDrawDriver.NetworkKey, zdo.GetString(BowDrawDriver.NetworkKey)); Host.Frames(20);
        Assert.False(remote.GetComponent<BowDrawDriver>().Drawing);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(0f, 0f, 20f), Bone(remote, "LeftForeArm").localRotation), 1);
    }

    [Fact]
    public void OnlyABowsDrawAndShotAreAdjusted()
    {
        using var host = new Host("[Archery]\nArrow Velocity Multiplier = 150\nImproved Draw Time = true\n"); var player = Archer(host);
        // A drawn weapon that is not a bow keeps the game's draw time and speed.
        player.GetCurrentWeapon().m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(40);
        Assert.Equal(0.4f, player.GetAttackDrawPercentage(), 2);
        var arrow = Assert.Single(Shoot(70)); var from = arrow.transform.position; Host.Frames(1);
        Assert.Equal(60f, (arrow.transform.position - from).magnitude / 0.02f, 2);
    }

    [Fact]
    public void BowVisualsNeedTheSettingAllThirteenBonesAndAString()
    {
        using (var host = new Host())
        {
            var player = Archer(host, true); Host.Frames(2); var bow = Bone(player, "attach(Clone)");
            StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(20);
            // Off: the game's strung bow, no halves shown and the animator's pose.
            Assert.Equal("bow", bow.GetComponent<MeshFilter>().sharedMesh.name); Assert.False(bow.Find("bowstring_lower").gameObject.activeSelf);
            Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(0f, 0f, 20f), Bone(player, "LeftForeArm").localRotation), 1);
        }
        using (var host = new Host("[Archery]\nDynamic Vertical Bow Aiming = true\n"))
        {
            var player = Archer(host, true); Object.DestroyImmediate(Bone(player, "Neck").gameObject);
            ObjectDB.instance.GetItemPrefab("Bow").transform.Find("attach").GetComponent<MeshFilter>().sharedMesh.triangles = new[] { 0, 1, 2 };
            Host.Frames(2);
            Assert.Contains("Error: Bow animation binding failed: 11/13 rendered body bones found.", host.Log);
            Assert.Contains("Info: No bowstring geometry found in mesh bow.", host.Log);
            Assert.Equal("bow", Bone(player, "attach(Clone)").GetComponent<MeshFilter>().sharedMesh.name);
        }
    }

    [Fact]
    public void ARemoteArcherReadsTheFirstStateVersionAndFallsBackFromABadOne()
    {
        using var host = new Host("[Archery]\nDynamic Vertical Bow Aiming = true\n"); var player = Archer(host);
        var remote = host.Spawn("Remote"); Model(remote); Player.m_localPlayer = player; var zdo = remote.GetComponent<ZNetView>().GetZDO();
        zdo.SetOwner(ZDOMan.GetSessionID() + 1); remote.EquipItem(remote.PickupPrefab(ObjectDB.instance.GetItemPrefab("Bow"))); Host.Frames(2);
        var driver = remote.GetComponent<BowDrawDriver>(); int bow = "Bow".GetStableHashCode();
        // Version 1 has no yaw: "1|bow|ammo|pitch×10|charge×1000|drawing|cycle|shot cycle".
        zdo.Set(BowDrawDriver.NetworkKey, $"1|{bow}|0|0|1000|1|3|-1"); Host.Frames(2);
        Assert.True(driver.Drawing);
        // A pitch past 90° is refused, and so is another bow: the game's own draw flag (unset) decides.
        zdo.Set(BowDrawDriver.NetworkKey, $"2|{bow}|0|901|1000|1|3|-1|0"); Host.Frames(2);
        Assert.False(driver.Drawing);
        zdo.Set(BowDrawDriver.NetworkKey, $"2|{bow + 1}|0|0|1000|1|3|-1|0"); Host.Frames(2);
        Assert.False(driver.Drawing);
        zdo.Set(BowDrawDriver.NetworkKey, $"2|{bow}|0|0|1000|1|3|-1|0"); Host.Frames(2);
        Assert.True(driver.Drawing);
    }

    [Fact]
    public void AlignmentLeavesAProjectileWithDragToTheGame()
    {
        using var host = new Host("[Archery]\nImproved Projectile Alignment = true\n"); Archer(host, gravity: 5f);
        ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile.GetComponent<Projectile>().m_drag = 0.1f;
        new GameObject("Target", typeof(SphereCollider)).transform.position = new Vector3(0f, 2f, 40f);
        // Shot straight along the look from 1 m up, it has dropped about a metre by the target.
        Assert.Equal(-0.03f, AtTarget(Assert.Single(Shoot(110))).y, 2);
    }
}
