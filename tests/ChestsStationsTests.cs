using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BetterTweaks.Tests;

/// <summary>
/// Chests, recycling, crafting stations, production, creature loot, forge recipes, free placement
/// and auto repair (notes E, J1–J8, J14–J16, J25), each through the plug-in as Plugin.Awake installs it.
/// </summary>
public sealed class ChestsStationsTests : IDisposable
{
    public void Dispose() => StandIn.Reset();

    /// <summary>
    /// The world's scene objects that these jobs use, beside the session that Host.Spawn starts.
    /// </summary>
    static Player Enter(Host host)
    {
        var player = host.Spawn(); new GameObject("ZNetScene").AddComponent<ZNetScene>(); new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("MessageHud").AddComponent<MessageHud>(); return player;
    }

    static void Set<T>(Host host, string section, string key, T value) => host.Plugin.Config.Bind(new ConfigDefinition(section, key), value).Value = value;

    static string Centre => MessageHud.instance.m_centerMessage;

    /// <summary>
    /// A chest the player placed at a point, holding the given items.
    /// </summary>
    static Container Chest(Vector3 at, params (ItemDrop Prefab, int Stack)[] items)
    {
        var body = new GameObject("piece_chest_wood"); body.transform.position = at; body.AddComponent<ZNetView>();
        body.AddComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID()); var chest = body.AddComponent<Container>();
        foreach (var (prefab, stack) in items) { var item = prefab.m_itemData.Clone(); item.m_stack = stack; chest.GetInventory().AddItem(item); }
        return chest;
    }

    static Piece.Requirement Needs(ItemDrop prefab, int amount) => new() { m_resItem = prefab, m_amount = amount };

    static Recipe Recipe(ItemDrop result, params Piece.Requirement[] needs)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.m_item = result; recipe.m_resources = needs;
        ObjectDB.instance.m_recipes.Add(recipe); return recipe;
    }

    /// <summary>
    /// The game's inventory window, its grids and badges set before it wakes as the game's scene holds them.
    /// </summary>
    static InventoryGui Gui()
    {
        var body = new GameObject("InventoryGui"); body.SetActive(false); var gui = body.AddComponent<InventoryGui>();
        gui.m_playerGrid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>(); gui.m_containerGrid = new GameObject("ContainerGrid").AddComponent<InventoryGrid>();
        gui.m_container = new GameObject("Container", typeof(RectTransform)).GetComponent<RectTransform>();
        body.SetActive(true); gui.Show(null); return gui;
    }

    [Fact]
    public void CraftingCountsNearbyChestsAndSpendsFromOwnedOnesAfterTheHandOver()
    {
        using var host = new Host("[CraftFromChest]\nenabled = true\n"); var player = Enter(host);
        var wood = Host.Prefab("Wood", 50); var club = Host.Prefab("Club");
        var chest = Chest(new Vector3(3, 0, 0), (wood, 10)); var zdo = chest.GetComponent<ZNetView>().GetZDO(); zdo.SetOwner(99);
        var gui = Gui(); AccessTools.Field(typeof(InventoryGui), "m_craftRecipe").SetValue(gui, Recipe(club, Needs(wood, 6)));
        Host.Frames(2);
        Assert.Equal(0, player.GetInventory().CountItems("$Wood"));
        var piece = new GameObject("piece").AddComponent<Piece>(); piece.m_resources = new[] { Needs(wood, 10) };
        Assert.True(player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        gui.DoCrafting(player);
        Assert.Equal("Waiting for nearby storage. Try again in a moment.", Centre);
        Assert.Equal(10, chest.GetInventory().CountItems("$Wood")); Assert.Equal(0, player.GetInventory().CountItems("$Club"));
        zdo.SetOwner(ZDOMan.GetSessionID());
        gui.DoCrafting(player);
        Assert.Equal(1, player.GetInventory().CountItems("$Club")); Assert.Equal(4, chest.GetInventory().CountItems("$Wood"));
        var saved = new Inventory("saved", null, 3, 2); saved.Load(new ZPackage(Convert.FromBase64String(zdo.GetString("items"))));
        Assert.Equal(4, saved.CountItems("$Wood"));
    }

    [Fact]
    public void CookingTakesTheIngredientFromAChestNearTheStation()
    {
        using var host = new Host("[CraftFromChest]\nenabled = true\n"); var player = Enter(host);
        var raw = Host.Prefab("RawMeat", 20); var cooked = Host.Prefab("CookedMeat", 20);
        var body = new GameObject("piece_cookingstation"); body.transform.position = new Vector3(2, 0, 0); body.AddComponent<ZNetView>();
        var station = body.AddComponent<CookingStation>(); station.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = cooked });
        var chest = Chest(new Vector3(4, 0, 0), (raw, 5));
        Host.Frames(2);
        Assert.True(station.Interact(player, false, false));
        Assert.Equal(4, chest.GetInventory().CountItems("$RawMeat")); Assert.Empty(player.GetInventory().GetAllItems());
    }

    [Fact]
    public void StackAllAlsoTopsUpStacksInOtherNearbyChests()
    {
        using var host = new Host("[AutoStack]\nenabled = true\nignoreFood = true\n"); var player = Enter(host);
        var wood = Host.Prefab("Wood", 50); var stone = Host.Prefab("Stone", 50); var berries = Host.Prefab("Raspberry", 50);
        berries.m_itemData.m_shared.m_food = 7;
        var open = Chest(new Vector3(1, 0, 0), (wood, 5)); var other = Chest(new Vector3(2, 0, 0), (stone, 3), (berries, 1));
        foreach (var (prefab, stack) in new[] { (wood, 20), (stone, 10), (berries, 4) }) { var item = prefab.m_itemData.Clone(); item.m_stack = stack; player.GetInventory().AddItem(item); }
        Host.Frames(2);
        open.GetInventory().StackAll(player.GetInventory(), true);
        Assert.Equal(25, open.GetInventory().CountItems("$Wood")); Assert.Equal(13, other.GetInventory().CountItems("$Stone"));
        Assert.Equal(new[] { "$Raspberry 4" }, player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " " + i.m_stack));
    }

    static (CraftingStation, SphereCollider, StationExtension) Workbench()
    {
        var body = new GameObject("piece_workbench"); var area = body.AddComponent<SphereCollider>(); area.radius = 5;
        var station = body.AddComponent<CraftingStation>(); station.m_effectAreaCollider = area;
        var extension = new GameObject("piece_workbench_ext1").AddComponent<StationExtension>(); Host.Frames(2);
        return (station, area, extension);
    }

    [Fact]
    public void StationsTakeTheConfiguredRangesAndNeedNoRoof()
    {
        using var host = new Host("[Workbench]\nworkbenchRange = 30\ndisableRoofCheck = true\nworkbenchAttachmentRange = 8\nworkbenchEnemySpawnRange = 40\n"); Enter(host);
        var (station, area, extension) = Workbench();
        Assert.Equal((30f, false, 8f, 40f), (station.m_rangeBuild, station.m_craftRequireRoof, extension.m_maxStationDistance, area.radius));
    }

    [Fact]
    public void EnemySpawnRadiusReturnsToTheGamesWhenTurnedOffOrUnloaded()
    {
        using var host = new Host("[Workbench]\nworkbenchEnemySpawnRange = 30\n"); Enter(host);
        var (_, area, _) = Workbench();
        Assert.Equal(30f, area.radius);
        Set(host, "Workbench", "workbenchEnemySpawnRange", 0f); Host.Frames(1);
        Assert.Equal(5f, area.radius);
        Set(host, "Workbench", "workbenchEnemySpawnRange", 30f); Assert.Equal(30f, area.radius);
        UnityEngine.Object.Destroy(host.Plugin.gameObject); Assert.Equal(5f, area.radius);
    }

    [Fact]
    public void CompactSpacingCutsLargeSpaceRequirementsUntilTurnedOff()
    {
        using var host = new Host("[Tweaks]\nStation Extensions Changes = true\n"); host.Spawn();
        var body = new GameObject("_NetScene"); body.SetActive(false); var scene = body.AddComponent<ZNetScene>();
        var pieces = new[] { 3f, 1.5f }.Select(space => { var piece = new GameObject("piece").AddComponent<Piece>(); piece.m_spaceRequirement = space; scene.m_prefabs.Add(piece.gameObject); return piece; }).ToArray();
        body.SetActive(true);
        Assert.Equal(new[] { 1f, 1.5f }, pieces.Select(p => p.m_spaceRequirement));
        Set(host, "Tweaks", "Station Extensions Changes", false);
        Assert.Equal(new[] { 3f, 1.5f }, pieces.Select(p => p.m_spaceRequirement));
    }
}
