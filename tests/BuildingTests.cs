/*
 * Exercises the plug-in's building options end to end. Each test builds a Host from a fragment of
 * configuration text and sets up only the scene objects that feature touches. It then drives input
 * through StandIn and Host.Frames, and asserts on the game state that results. Builder, Place and
 * Prefab come from OptimizationTests through the static using; Wall, Terrain, Post and Press are
 * local shortcuts. Some tests change an option mid-test with host.Set and check that objects
 * already in the scene follow the new value.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static BetterTweaks.Tests.OptimizationTests;

namespace BetterTweaks.Tests;

/// <summary>
/// Building tools, the build camera, terrain, the unlock commands, weather protection and wards,
/// each through the plug-in as example/ starts it, with a local player who builds.
/// </summary>
public sealed class BuildingTests
{
    /// <summary>
    /// The piece name is the object name with "$piece_" in front, so Wall() gives an object
    /// "wood_wall" whose Piece is named "$piece_wood_wall".
    /// </summary>
    static GameObject Wall(string name = "wood_wall") { var wall = new GameObject(name); wall.AddComponent<Piece>().m_name = "$piece_" + name; return wall; }

    /// <summary>A hoe or cultivator piece whose terrain operation has the given settings.</summary>
    static GameObject Terrain(string name, TerrainOp.Settings settings) { var piece = Wall(name); piece.AddComponent<TerrainOp>().m_settings = settings; return piece; }

    /// <summary>
    /// Single throws unless the scene holds exactly one SphereCollider named "post". Tests move it
    /// to put a ray target at a chosen distance.
    /// </summary>
    static Transform Post() => Object.FindObjectsByType<SphereCollider>(FindObjectsSortMode.None).Single(c => c.name == "post").transform;

    /// <summary>
    /// Holds the key for the given number of frames, releases it, then runs one more frame. A
    /// toggle such as B therefore sees one press, while W with 150 frames gives 150 frames of
    /// travel.
    /// </summary>
    static void Press(KeyCode key, int frames = 1) { StandIn.SetKey(key, true); Host.Frames(frames); StandIn.SetKey(key, false); Host.Frames(1); }

    [Fact]
    public void TheHammerLosesNoDurabilityWhileBuilding()
    {
        using var host = new Host("[BuildingTools]\nHammer No Durability Drain = true\n");
        // Durability is read before placing, so an unchanged value shows the placement cost
        // nothing.
        var hammer = Builder(host, "Hammer", Wall()).GetCurrentWeapon(); float durability = hammer.m_durability;
        Assert.Single(Place());
        Assert.Equal(durability, hammer.m_durability);
    }

    [Fact]
    public void AnExhaustedBuilderStillBuildsWithAFreeHammer()
    {
        using var host = new Host("[BuildingTools]\nHammer No Stamina Drain = true\n");
        var player = Builder(host, "Hammer", Wall());
        // Drains 45 stamina first. The test expects the placement to succeed anyway.
        player.UseStamina(45f);
        Assert.Single(Place());
    }

    [Fact]
    public void PiecesNeedingAWorkbenchAreBuiltWithoutOne()
    {
        using var host = new Host("[BuildingTools]\nHammer No Workbench Requirement = true\n");
        var bench = Prefab("piece_workbench").AddComponent<CraftingStation>(); bench.m_name = "$piece_workbench";
        var wall = Wall(); wall.GetComponent<Piece>().m_craftingStation = bench;
        Builder(host, "Hammer", wall);
        Assert.Single(Place());
        // The option must not strip the requirement from the prefab: the wall still points at the
        // same bench after placing.
        Assert.Same(bench, wall.GetComponent<Piece>().m_craftingStation);
    }

    [Fact]
    public void TheBuildCameraFliesFreelyWithinItsLimitAndReturns()
    {
        using var host = new Host("[BuildCamera.General]\nEnabled = true\n");
        var player = Builder(host, "Hammer", Wall());
        var camera = GameCamera.instance.transform;
        // B enters the build camera, then W is held for 150 frames to fly it forward.
        Press(KeyCode.B); Press(KeyCode.W, 150);
        Assert.Equal(Vector3.zero, player.transform.position);
        // The player stays at the origin while the camera stops 20 units from the eye (to 3
        // decimals). That distance is the configured limit even though 150 frames of W would carry
        // it further.
        Assert.Equal(20f, Vector3.Distance(camera.position, player.m_eye.position), 3);
        Assert.True(camera.position.z > 15f);
        Press(KeyCode.B);
        // A second B returns the camera to its resting spot behind the player.
        Assert.Equal(new Vector3(0f, 2f, -4f), camera.position);
    }

    [Fact]
    public void BuildReachIsMeasuredFromTheCamera()
    {
        using var host = new Host("[BuildCamera.General]\nEnabled = true\n");
        var player = Builder(host, "Hammer", Wall());
        // The post at z = 15 starts out of reach from the player at the origin.
        Post().position = new Vector3(0f, 2f, 15f); Host.Frames(1);
        Press(KeyCode.B);
        Assert.Equal(Player.PlacementStatus.NoRayHits, player.GetPlacementStatus());
        Press(KeyCode.W, 50);
        // After 50 frames of flying forward the same target becomes valid, so reach is taken from
        // the camera and not from the player.
        Assert.Equal(Player.PlacementStatus.Valid, player.GetPlacementStatus());
    }

    [Fact]
    public void AWorkbenchNearThePieceCountsWithTheBuildCamera()
    {
        using var host = new Host("[BuildCamera.General]\nEnabled = true\n\n[BuildCamera.3 - Limits]\nWorkbenchNearPiece = true\n");
        // The bench at z = 14 is close to the post at z = 15 but far from the player at the
        // origin. Only the WorkbenchNearPiece limit lets it count.
        var bench = new GameObject("piece_workbench").AddComponent<CraftingStation>(); bench.m_name = "$piece_workbench"; bench.transform.position = new Vector3(0f, 0f, 14f);
        var wall = Wall(); wall.GetComponent<Piece>().m_craftingStation = bench;
        Builder(host, "Hammer", wall);
        Post().position = new Vector3(0f, 2f, 15f);
        Press(KeyCode.B); Press(KeyCode.W, 50);
        Assert.Single(Place());
    }

    [Fact]
    public void TheCameraRisesWhileSteeringAKarve()
    {
        using var host = new Host("[Interface]\nRaise Sailing Camera = true\n");
        var player = host.Spawn(); var camera = new GameObject("_GameCamera").AddComponent<GameCamera>();
        // m_attachedShip has no public setter here, so Traverse writes the field directly. The
        // ship object carries a clone-style Karve name.
        Traverse.Create(player).Field("m_attachedShip").SetValue(new GameObject("Karve(Clone)").AddComponent<Ship>());
        Host.Frames(300);
        // After 300 frames the camera is expected to have settled at a height of 5, to 2 decimals.
        Assert.Equal(5f, camera.transform.position.y, 2);
    }

    [Fact]
    public void TheWheelWidensTheHoeAndTheOperationCarriesIt()
    {
        using var host = new Host("[Tweaks]\nAdjustable Hoe & Cultivator Radius = true\n");
        new GameObject("_TerrainCompiler").AddComponent<TerrainComp>();
        var road = Terrain("mud_road_v2", new TerrainOp.Settings { m_level = true, m_levelRadius = 2f });
        var player = Builder(host, "Hoe", road);
        // One scroll step of +1 widens the level radius from 2 to 3.
        StandIn.SetAxis("Mouse ScrollWheel", 1f); Host.Frames(1); StandIn.SetAxis("Mouse ScrollWheel", 0f);
        Assert.Equal(3f, road.GetComponent<TerrainOp>().m_settings.GetRadius());
        // The operation is serialized while the widened radius is active.
        var sent = new ZPackage(); TerrainOp.Settings.Serialize(sent, road);
        player.UnequipItem(player.GetCurrentWeapon()); Host.Frames(1);
        // Unequipping the hoe puts the prefab back to its original radius of 2.
        Assert.Equal(2f, road.GetComponent<TerrainOp>().m_settings.GetRadius());
        // Rewinds the package before reading. Deserializing still gives 3, so an operation already
        // sent keeps the radius it was sent with.
        sent.SetPos(0);
        Assert.Equal(3f, TerrainOp.Settings.Deserialize(sent).GetRadius());
    }

    [Fact]
    public void RaisedGroundStopsAtTheConfiguredHeight()
    {
        using var host = new Host("[Building]\nMaximum Terrain Raise Height = 20\n");
        var ground = new GameObject("_TerrainCompiler").AddComponent<TerrainComp>();
        Builder(host, "Hoe", Terrain("raise_v2", new TerrainOp.Settings { m_raise = true, m_raiseDelta = 30f }));
        Assert.Single(Place());
        // A raise delta of 30 is cut to the configured ceiling of 20.
        Assert.Equal(20f, ground.m_heights.Max());
    }

    [Fact]
    public void TheHoeOffersLowerGroundWhichDigs()
    {
        using var host = new Host("[LowerGround]\nenabled = true\n");
        var ground = new GameObject("_TerrainCompiler").AddComponent<TerrainComp>();
        var player = Builder(host, "Hoe", Terrain("raise_v2", new TerrainOp.Settings { m_raise = true, m_raiseDelta = 1f }));
        var table = player.GetCurrentWeapon().m_shared.m_buildPieces;
        // The added LowerGround_Hoe piece sits right after the original raise piece, at index 1.
        Assert.Equal("LowerGround_Hoe", table.m_pieces[1].name);
        table.m_selectedPiece = 1; Host.Frames(1);
        Assert.Single(Place());
        // With a raise delta of 1, the lower-ground piece digs the terrain to −1.
        Assert.Equal(-1f, ground.m_heights.Min());
        host.Set("LowerGround", "enabled", false);
        // Turning the option off removes the added piece, leaving only the original.
        Assert.Single(table.m_pieces);
    }

    [Fact]
    public void UnlockAllBuildsTeachesEveryLoadedPiece()
    {
        using var host = new Host("[Building]\nUnlock Build Recipes Command = true\n");
        var player = host.Spawn(); var table = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        table.m_pieces.AddRange(new[] { Wall(), Wall("piece_workbench") });
        var console = new GameObject("Console").AddComponent<Console>(); console.TryRunCommand("unlockallbuilds");
        // Both pieces in the hammer table count as new, and the message reports two learned out of
        // two unique loaded recipes.
        Assert.Equal("Learned 2 new build recipes (2 unique loaded recipes). Character save requested.", console.m_chatBuffer.Last());
        Assert.All(table.m_pieces, p => Assert.True(player.HaveRequirements(p.GetComponent<Piece>(), Player.RequirementMode.IsKnown)));
    }

    [Fact]
    public void UnlockAllRecipesTeachesCraftingAndCooking()
    {
        using var host = new Host("[Crafting]\nUnlock Crafting Recipes Command = true\n");
        var player = host.Spawn(); var recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.m_item = Host.Prefab("SwordIron"); ObjectDB.instance.m_recipes.Add(recipe);
        var table = new GameObject("_CauldronPieceTable").AddComponent<PieceTable>(); var soup = Wall("piece_soup"); soup.GetComponent<Piece>().m_category = Piece.PieceCategory.Food;
        table.m_pieces.AddRange(new[] { Wall(), soup });
        var console = new GameObject("Console").AddComponent<Console>(); console.TryRunCommand("unlockallrecipes");
        // The two learned recipes are the SwordIron recipe and the Food-category soup piece.
        Assert.Equal("Learned 2 new crafting and cooking recipes (2 unique loaded recipes). Character save requested.", console.m_chatBuffer.Last());
        Assert.True(player.HaveRequirements(recipe, true, 1));
        // The non-food wall in the cauldron table stays unknown, so only food pieces are taught
        // from it.
        Assert.False(player.HaveRequirements(table.m_pieces[0].GetComponent<Piece>(), Player.RequirementMode.IsKnown));
    }

    [Fact]
    public void RooflessPiecesKeepTheirHealthInRainAndSnow()
    {
        using var host = new Host("[Building]\nNo Weather Degradation = true\n");
        host.Spawn(); var env = new GameObject("_EnvMan").AddComponent<EnvMan>();
        // A forced wet and freezing environment is the harshest weather case for wear.
        env.m_environments.Add(new EnvSetup { m_name = "Blizzard", m_isWet = true, m_isFreezing = true }); env.SetForceEnvironment("Blizzard");
        var wall = new GameObject("wood_wall").AddComponent<WearNTear>();
        Host.Frames(10);
        // After 10 frames the roofless wall still has 100 health.
        Assert.Equal(100f, wall.m_health);
    }

    [Fact]
    public void PlayerWardsTakeTheConfiguredRadius()
    {
        using var host = new Host("[Building]\nWard Radius (m) = 50\n");
        // The area marker is a child of the prefab, so instantiating the prefab also copies the
        // marker that the radius must reach.
        var prefab = Prefab("guard_stone"); var ward = prefab.AddComponent<PrivateArea>(); ward.m_areaMarker = new GameObject("AreaMarker").AddComponent<CircleProjector>(); ward.m_areaMarker.transform.SetParent(prefab.transform);
        var placed = Object.Instantiate(prefab); placed.SetActive(true); var area = placed.GetComponent<PrivateArea>();
        // The configured 50 is applied to both the ward and its marker.
        Assert.Equal((50f, 50f), (area.m_radius, area.m_areaMarker.m_radius));
        // Changing the option to 40 must also resize a ward that has already been placed.
        host.Set("Building", "Ward Radius (m)", 40f);
        Assert.Equal((40f, 40f), (area.m_radius, area.m_areaMarker.m_radius));
    }
}
