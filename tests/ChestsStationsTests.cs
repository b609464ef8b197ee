/*
 * xUnit tests that run the plug-in's chest, station, recycling, loot, recipe, building and repair
 * features against game objects built inside each test, then check inventories, ZDO fields, centre
 * messages and component values. Each test starts a Host (or Peers) from ini-style config text and
 * spawns a player with Enter or host.Spawn. It then builds chests, stations and recipes with the
 * static helpers, advances frames so per-frame work runs, and calls the game method being checked.
 * Settings changed mid-test go through host.Set, so most tests assert both the on and off states.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BetterTweaks.Tests;

/// <summary>
/// Chests, recycling, crafting stations, production, creature loot, forge recipes, free placement
/// and auto repair, each through the plug-in as Plugin.Awake installs it.
/// </summary>
public sealed class ChestsStationsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test and disposes it afterwards, so StandIn.Reset
    /// runs after each test, failed ones included, and no key, mouse or time state carries into the
    /// next.
    /// </summary>
    public void Dispose() => StandIn.Reset();

    /// <summary>
    /// The world's scene objects that these jobs use, beside the session that Host.Spawn starts.
    /// </summary>
    static Player Enter(Host host)
    {
        // Centre reads MessageHud.instance, so tests that assert on messages must use Enter; the
        // tests that only call host.Spawn never read Centre.
        var player = host.Spawn(); new GameObject("ZNetScene").AddComponent<ZNetScene>(); new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("MessageHud").AddComponent<MessageHud>(); return player;
    }


    /// <summary>
    /// Assertions compare this text exactly, so any change to the plug-in's message wording breaks
    /// them.
    /// </summary>
    static string Centre => MessageHud.instance.m_centerMessage;

    /// <summary>
    /// A chest the player placed at a point, holding the given items.
    /// </summary>
    static Container Chest(Vector3 at, params (ItemDrop Prefab, int Stack)[] items)
    {
        // The ZNetView gives the chest a ZDO; tests change that ZDO's owner and decode its "items"
        // string.
        var body = new GameObject("piece_chest_wood"); body.transform.position = at; body.AddComponent<ZNetView>();
        // The creator is the local player, so by default the chest is the player's own; tests call
        // SetCreator(7) or SetCreator(0) later to make it someone else's or nobody's.
        body.AddComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID()); var chest = body.AddComponent<Container>();
        // Each entry is cloned, so the prefab's m_itemData is never changed by setting the stack.
        foreach (var (prefab, stack) in items) { var item = prefab.m_itemData.Clone(); item.m_stack = stack; chest.GetInventory().AddItem(item); }
        return chest;
    }

    static Piece.Requirement Needs(ItemDrop prefab, int amount) => new() { m_resItem = prefab, m_amount = amount };

    /// <summary>
    /// The recipe is added to ObjectDB.instance.m_recipes, where the plug-in's recipe lookups and
    /// UpdateRegisters can find it; callers set m_amount, m_craftingStation or
    /// m_requireOnlyOneIngredient on the returned object.
    /// </summary>
    static Recipe Recipe(ItemDrop result, params Piece.Requirement[] needs)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.m_item = result; recipe.m_resources = needs;
        ObjectDB.instance.m_recipes.Add(recipe); return recipe;
    }

    /// <summary>
    /// Show(null) opens the window with no container, the state DoCrafting and the auto-repair
    /// check are run in.
    /// </summary>
    static InventoryGui Gui() { var gui = InventoryGui.Create(); gui.Show(null); return gui; }

    [Fact]
    public void CraftingCountsNearbyChestsAndSpendsFromOwnedOnesAfterTheHandOver()
    {
        using var host = new Host("[CraftFromChest]\nenabled = true\n"); var player = Enter(host);
        var wood = Host.Prefab("Wood", 50); var club = Host.Prefab("Club");
        // Session 99 is not the local session, so the chest belongs to another peer: its wood can
        // be counted but not yet spent.
        var chest = Chest(new Vector3(3, 0, 0), (wood, 10)); var zdo = chest.GetComponent<ZNetView>().GetZDO(); zdo.SetOwner(99);
        var gui = Gui(); AccessTools.Field(typeof(InventoryGui), "m_craftRecipe").SetValue(gui, Recipe(club, Needs(wood, 6)));
        Host.Frames(2);
        // The player holds no wood, so every requirement below can only be met from the chest.
        Assert.Equal(0, player.GetInventory().CountItems("$Wood"));
        var piece = new GameObject("piece").AddComponent<Piece>(); piece.m_resources = new[] { Needs(wood, 10) };
        // 10 wood are needed and the chest holds exactly 10, so the build check passes even while
        // another session owns the chest.
        Assert.True(player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        // With the chest still owned by session 99, crafting is refused, the club is not made and
        // the chest keeps all 10 wood.
        gui.DoCrafting(player);
        Assert.Equal("Waiting for nearby storage. Try again in a moment.", Centre);
        Assert.Equal(10, chest.GetInventory().CountItems("$Wood")); Assert.Equal(0, player.GetInventory().CountItems("$Club"));
        // Once the local session owns the ZDO, the same craft spends 6 of the 10 wood, leaving 4.
        zdo.SetOwner(ZDOMan.GetSessionID());
        gui.DoCrafting(player);
        Assert.Equal(1, player.GetInventory().CountItems("$Club")); Assert.Equal(4, chest.GetInventory().CountItems("$Wood"));
        // The base64 "items" string is decoded into a fresh 3×2 inventory to show the spend
        // reached the chest's ZDO, not just its in-memory inventory.
        var saved = new Inventory("saved", null, 3, 2); saved.Load(new ZPackage(Convert.FromBase64String(zdo.GetString("items"))));
        Assert.Equal(4, saved.CountItems("$Wood"));
    }

    /// <summary>The client's copy of the host's chest, as the ZDO reaches it, asks for it the way OwnForWrite does.</summary>
    static void Ask(long host, uint chest)
    {
        // The view's ZDO takes the host chest's ID with the host as owner, matching what the
        // client holds after sync.
        var view = new GameObject("piece_chest_wood").AddComponent<ZNetView>(); view.GetZDO().m_uid = new ZDOID(host, chest); view.GetZDO().SetOwner(host);
        // 42 is the player ID stored on the client's character ZDO in the test below, so the
        // server can match the request to that character's position.
        view.InvokeRPC("BetterTweaks_RequestResourceOwnership_v3", 42L, "CraftFromChest", ZDOID.None);
    }

    [Fact]
    public void TheOwnerHandsTheChestToAnotherPlayerOnlyWhenThatPlayerMayReachIt()
    {
        // Five frames give the client time to connect before either side is queried.
        using var peers = new Peers("[CraftFromChest]\nenabled = true\n"); peers.Join(); peers.Frames(5);
        // The client's UID is the owner the chest should get when the hand-over is allowed.
        long client = peers.Client.Run(() => ZNet.instance.GetUID());
        // The host placed a private chest; the client's character (player 42) stands 3 m away.
        var (host, chest, character) = peers.Server.Run(() =>
        {
            Enter(Peers.Current); var view = Chest(Vector3.zero).GetComponent<ZNetView>(); view.GetComponent<Container>().m_privacy = Container.PrivacySetting.Private;
            // The character ZDO is owned by the client and carries playerID 42; setting the peer's
            // m_characterID to it lets the server find where the requester stands.
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(3, 0, 0), 0); zdo.SetOwner(client); zdo.Set("playerID", 42L);
            ZNet.instance.GetPeers().Single().m_characterID = zdo.m_uid; return (ZNet.instance.GetUID(), view.GetZDO().m_uid.ID, zdo.m_uid.ID);
        });
        // Asked sends the request from the client, waits two frames for the RPC, and reads the
        // chest's owner back on the server.
        long Asked() { peers.Client.Run(() => Ask(host, chest)); peers.Frames(2); return peers.Server.Run(() => ZDOMan.instance.GetZDO(new ZDOID(host, chest)).GetOwner()); }
        // Stand only moves the character ZDO along x; the chest stays at the origin.
        void Stand(float x) => peers.Server.Run(() => ZDOMan.instance.GetZDO(new ZDOID(host, character)).SetPosition(new Vector3(x, 0, 0)));
        // At 3 m, but private, the chest stays with the host.
        Assert.Equal(host, Asked());
        // Made public, it is still refused from 50 m (range 20), and handed over from 3 m.
        peers.Server.Run(() => { ZNetScene.instance.FindInstance(new ZDOID(host, chest)).GetComponent<Container>().m_privacy = Container.PrivacySetting.Public; });
        // Owner still the host: 50 m is outside the range of 20.
        Stand(50); Assert.Equal(host, Asked());
        // At 3 m and public, ownership passes to the client.
        Stand(3); Assert.Equal(client, Asked());
    }

    [Fact]
    public void CookingTakesTheIngredientFromAChestNearTheStation()
    {
        using var host = new Host("[CraftFromChest]\nenabled = true\n"); var player = Enter(host);
        var raw = Host.Prefab("RawMeat", 20); var cooked = Host.Prefab("CookedMeat", 20);
        // The station stands at x 2 and the chest at x 4, 2 m apart.
        var body = new GameObject("piece_cookingstation"); body.transform.position = new Vector3(2, 0, 0); body.AddComponent<ZNetView>();
        var station = body.AddComponent<CookingStation>(); station.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = cooked });
        var chest = Chest(new Vector3(4, 0, 0), (raw, 5)); var zdo = chest.GetComponent<ZNetView>().GetZDO(); zdo.SetOwner(99);
        Host.Frames(2);
        // Interact returns false and shows the waiting message while session 99 owns the chest,
        // and no meat is taken.
        Assert.False(station.Interact(player, false, false)); Assert.Equal("Waiting for nearby storage. Try again in a moment.", Centre);
        Assert.Equal(5, chest.GetInventory().CountItems("$RawMeat"));
        zdo.SetOwner(ZDOMan.GetSessionID());
        // After the local session takes the ZDO, cooking succeeds.
        Assert.True(station.Interact(player, false, false));
        // The chest drops from 5 to 4 and the player's inventory stays empty, so the meat came
        // from the chest.
        Assert.Equal(4, chest.GetInventory().CountItems("$RawMeat")); Assert.Empty(player.GetInventory().GetAllItems());
    }

    [Fact]
    public void StackAllAlsoTopsUpStacksInOtherNearbyChests()
    {
        using var host = new Host("[AutoStack]\nenabled = true\nignoreFood = true\n"); var player = Enter(host);
        var wood = Host.Prefab("Wood", 50); var stone = Host.Prefab("Stone", 50); var berries = Host.Prefab("Raspberry", 50);
        // A non-zero m_food makes the berries food, which ignoreFood keeps out of stacking.
        berries.m_itemData.m_shared.m_food = 7;
        // The chest at x 1 is the one being stacked into; the chest at x 2 already holds stone and
        // one berry.
        var open = Chest(new Vector3(1, 0, 0), (wood, 5)); var other = Chest(new Vector3(2, 0, 0), (stone, 3), (berries, 1));
        // The player carries 20 wood, 10 stone and 4 berries.
        foreach (var (prefab, stack) in new[] { (wood, 20), (stone, 10), (berries, 4) }) { var item = prefab.m_itemData.Clone(); item.m_stack = stack; player.GetInventory().AddItem(item); }
        Host.Frames(2);
        open.GetInventory().StackAll(player.GetInventory(), true);
        // Wood goes 5 + 20 = 25 into the open chest, and stone 3 + 10 = 13 into the other nearby
        // chest.
        Assert.Equal(25, open.GetInventory().CountItems("$Wood")); Assert.Equal(13, other.GetInventory().CountItems("$Stone"));
        // Only the 4 berries remain with the player, even though the other chest holds a berry
        // stack.
        Assert.Equal(new[] { "$Raspberry 4" }, player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " " + i.m_stack));
    }

    static (CraftingStation, SphereCollider, StationExtension) Workbench()
    {
        // Radius 5 is the value the enemy-spawn test expects back once the plug-in lets go of the
        // collider.
        var body = new GameObject("piece_workbench"); var area = body.AddComponent<SphereCollider>(); area.radius = 5;
        var station = body.AddComponent<CraftingStation>(); station.m_effectAreaCollider = area;
        // Two frames let the plug-in apply its settings to the bench and the extension before they
        // are read.
        var extension = new GameObject("piece_workbench_ext1").AddComponent<StationExtension>(); Host.Frames(2);
        return (station, area, extension);
    }

    [Fact]
    public void StationsTakeTheConfiguredRangesAndNeedNoRoof()
    {
        using var host = new Host("[Workbench]\nworkbenchRange = 30\ndisableRoofCheck = true\nworkbenchAttachmentRange = 8\nworkbenchEnemySpawnRange = 40\n"); Enter(host);
        var (station, area, extension) = Workbench();
        // Build range 30, no roof needed, extension distance 8, and the effect-area collider
        // radius set from the enemy spawn range of 40.
        Assert.Equal((30f, false, 8f, 40f), (station.m_rangeBuild, station.m_craftRequireRoof, extension.m_maxStationDistance, area.radius));
    }

    [Fact]
    public void EnemySpawnRadiusReturnsToTheGamesWhenTurnedOffOrUnloaded()
    {
        using var host = new Host("[Workbench]\nworkbenchEnemySpawnRange = 30\n"); Enter(host);
        var (_, area, _) = Workbench();
        Assert.Equal(30f, area.radius);
        // Setting the spawn range to 0 restores radius 5 after one frame.
        host.Set("Workbench", "workbenchEnemySpawnRange", 0f); Host.Frames(1);
        Assert.Equal(5f, area.radius);
        // Raising it to 30 again applies at once, with no frame in between.
        host.Set("Workbench", "workbenchEnemySpawnRange", 30f); Assert.Equal(30f, area.radius);
        // Destroying the plug-in's object also puts the radius back to 5.
        UnityEngine.Object.Destroy(host.Plugin.gameObject); Assert.Equal(5f, area.radius);
    }

    [Fact]
    public void CompactSpacingCutsLargeSpaceRequirementsUntilTurnedOff()
    {
        using var host = new Host("[Tweaks]\nStation Extensions Changes = true\n"); host.Spawn();
        // The scene object starts inactive, so ZNetScene's Awake runs only at SetActive(true),
        // after both pieces are in m_prefabs.
        var body = new GameObject("_NetScene"); body.SetActive(false); var scene = body.AddComponent<ZNetScene>();
        var pieces = new[] { 3f, 1.5f }.Select(space => { var piece = new GameObject("piece").AddComponent<Piece>(); piece.m_spaceRequirement = space; scene.m_prefabs.Add(piece.gameObject); return piece; }).ToArray();
        body.SetActive(true);
        // The 3 m requirement drops to 1 and the 1.5 m one is left unchanged.
        Assert.Equal(new[] { 1f, 1.5f }, pieces.Select(p => p.m_spaceRequirement));
        host.Set("Tweaks", "Station Extensions Changes", false);
        // Turning the setting off restores 3 on the same piece objects.
        Assert.Equal(new[] { 3f, 1.5f }, pieces.Select(p => p.m_spaceRequirement));
    }

    [Fact]
    public void ProductionRunsAtTheConfiguredSpeeds()
    {
        using var host = new Host("[Crafting]\nWorkstation Speed (%) = 200\nCooking Station Speed (%) = 200\nFermenter Speed (%) = 200\n"); var player = Enter(host);
        var smelter = new GameObject("smelter").AddComponent<Smelter>(); var fermenter = new GameObject("fermenter").AddComponent<Fermenter>();
        // Run invokes a private method by reflection and unboxes its double result.
        double Run(object o, string method) => (double)AccessTools.Method(o.GetType(), method).Invoke(o, null);
        var raw = Host.Prefab("RawMeat", 20); var item = raw.m_itemData.Clone(); item.m_stack = 1; player.GetInventory().AddItem(item);
        // The burnt item is given so the slot has something to become when overcooked.
        var station = new GameObject("piece_cookingstation").AddComponent<CookingStation>(); station.m_overCookedItem = Host.Prefab("CookedMeat_Burnt");
        station.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = Host.Prefab("CookedMeat"), m_cookTime = 10 });
        // The first GetDeltaTime result is discarded; before m_startTime is set,
        // GetFermentationTime returns -1.
        Host.Frames(1); Run(smelter, "GetDeltaTime"); Assert.Equal(-1, Run(fermenter, "GetFermentationTime"));
        // Setting m_startTime to now starts fermenting, and Interact places the player's one raw
        // meat on the station.
        AccessTools.Field(typeof(Fermenter), "m_startTime").SetValue(fermenter, Time.time); Assert.True(station.Interact(player, false, false));
        var status = (CookingStation.Status[])AccessTools.Field(typeof(CookingStation), "m_slotStatus").GetValue(station);
        // After 4.9 s at 200% the meat has cooked for 9.8 of its 10 s, so it is not yet done.
        StandIn.Frame(4.9f); Assert.Equal(CookingStation.Status.NotDone, status[0]);
        // Both machines report 4.9 × 2 = 9.8 s, to 3 decimals.
        Assert.Equal(9.8, Run(smelter, "GetDeltaTime"), 3); Assert.Equal(9.8, Run(fermenter, "GetFermentationTime"), 3);
        // 0.2 s more makes 5.1 s × 2 = 10.2 s, past the cook time of 10.
        StandIn.Frame(0.2f); Assert.Equal(CookingStation.Status.Done, status[0]);
        // Past the cook time it burns at the game's rate: 10 s more, not 5.
        StandIn.Frame(9.8f); Assert.Equal(CookingStation.Status.Done, status[0]);
        // Cooked at 5 s of real time, the meat burns at 15.2 s, 10 s later at the normal rate.
        StandIn.Frame(0.2f); Assert.Equal(CookingStation.Status.Burnt, status[0]);
    }

    [Fact]
    public void CreatureLootDropsWhenTheBodyFallsAndOnlyOnce()
    {
        using var host = new Host("[Enemies]\nInstant Loot Drops = true\n"); Enter(host);
        var meat = Host.Prefab("RawMeat", 20); var table = new GameObject("Boar").AddComponent<CharacterDrop>();
        // Min and max are both 2, so exactly 2 meat must drop.
        table.m_drops.Add(new CharacterDrop.Drop { m_prefab = meat.gameObject, m_amountMin = 2, m_amountMax = 2 });
        var body = new GameObject("boar_ragdoll"); body.AddComponent<ZNetView>(); var ragdoll = body.AddComponent<Ragdoll>();
        ragdoll.Setup(Vector3.zero, 0, 0, 0, table, 1, true);
        // Every ItemDrop but the prefab itself is counted, summing stacks.
        int Dropped() => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d != meat).Sum(d => d.m_itemData.m_stack);
        Host.Frames(1);
        var zdo = body.GetComponent<ZNetView>().GetZDO();
        // After one frame the body still exists yet has already dropped 2, its ZDO flag is set,
        // and s_drops is 0.
        Assert.True(ragdoll); Assert.Equal(2, Dropped()); Assert.True(zdo.GetBool("lorrira.bettertweaks.loot.spawned.v1")); Assert.Equal(0, zdo.GetInt(ZDOVars.s_drops));
        // The body is removed at the end of its frame, after the postfixes ran, so nothing throws.
        var errors = new System.IO.StringWriter(); var before = System.Console.Error; System.Console.SetError(errors);
        // 210 frames outlast the ragdoll; finally restores the original error writer even if a
        // frame throws.
        try { Host.Frames(210); } finally { System.Console.SetError(before); }
        // The body is gone and the count is still 2, so no second drop happened.
        Assert.False(ragdoll); Assert.Equal(2, Dropped()); Assert.DoesNotContain("Exception", errors.ToString());
    }

    [Fact]
    public void ChainsAreCraftableAtTheForgeWhileTheSettingIsOn()
    {
        using var host = new Host("[Crafting]\nCraftable Chains = true\n"); host.Spawn();
        var iron = Host.Prefab("Iron", 30); var chain = Host.Prefab("Chain", 10); var forge = new GameObject("forge").AddComponent<CraftingStation>();
        // This sword recipe is what ties the forge to ObjectDB; the chain recipe is checked to use
        // this same station object.
        Recipe(Host.Prefab("SwordIron"), Needs(iron, 20)).m_craftingStation = forge;
        ObjectDB.instance.UpdateRegisters();
        var made = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_BetterTweaks_Chain"); var need = made.m_resources.Single();
        // One chain is made from one iron at forge level 1.
        Assert.Equal((chain, 1, forge, 1, iron, 1), (made.m_item, made.m_amount, made.m_craftingStation, made.m_minStationLevel, need.m_resItem, need.m_amount));
        host.Set("Crafting", "Craftable Chains", false);
        // Turning the setting off removes the recipe from the list and destroys it, so Unity's
        // null check on it is false.
        Assert.DoesNotContain(made, ObjectDB.instance.m_recipes); Assert.False(made);
    }

    [Fact]
    public void TheLanternIsCraftedAtTheForgeWhileTheSettingIsOn()
    {
        using var host = new Host("[Crafting]\nCraft Lantern at Forge = true\n"); host.Spawn();
        var iron = Host.Prefab("Iron", 30); var forge = new GameObject("forge").AddComponent<CraftingStation>(); var workbench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
        Recipe(Host.Prefab("SwordIron"), Needs(iron, 20)).m_craftingStation = forge;
        var lantern = Recipe(Host.Prefab("Lantern"), Needs(iron, 1)); lantern.m_craftingStation = workbench;
        ObjectDB.instance.UpdateRegisters();
        // UpdateRegisters moved the lantern recipe from the workbench to the forge.
        Assert.Equal(forge, lantern.m_craftingStation);
        host.Set("Crafting", "Craft Lantern at Forge", false);
        // Turning the setting off puts the workbench back.
        Assert.Equal(workbench, lantern.m_craftingStation);
    }

    /// <summary>
    /// The player at x 0.3 holding a hammer with one piece, facing a wall 1.1 m ahead that the camera's ray hits at eye height.
    /// </summary>
    static Piece Builder(Player player)
    {
        player.transform.position = new Vector3(0.3f, 0, 0); player.m_eye = new GameObject("eye").transform; player.m_eye.position = new Vector3(0.3f, 1.6f, 0);
        new GameObject("GameCamera").AddComponent<GameCamera>();
        // At height 2 on the x 0.3 line, this sphere's near surface lies at z 3 − 1.9 = 1.1.
        var wall = new GameObject("wall"); wall.transform.position = new Vector3(0.3f, 2, 3); wall.AddComponent<SphereCollider>().radius = 1.9f;
        // The table holds one wood_wall piece; its placed copy is named wood_wall(Clone).
        var table = new GameObject("_HammerPieceTable").AddComponent<PieceTable>(); table.m_pieces.Add(new GameObject("wood_wall").AddComponent<Piece>().gameObject);
        var hammer = Host.Prefab("Hammer", 1, ItemDrop.ItemData.ItemType.Tool).m_itemData.Clone(); hammer.m_shared.m_buildPieces = table;
        // Equipping a tool whose m_buildPieces is set puts the player into build mode.
        player.GetInventory().AddItem(hammer); player.EquipItem(hammer);
        return table.m_pieces[0].GetComponent<Piece>();
    }

    [Fact]
    public void BuildingSpendsTheMaterialsFromANearbyChest()
    {
        using var host = new Host("[CraftFromChest]\nenabled = true\n"); var player = Enter(host);
        var wood = Host.Prefab("Wood", 50); var chest = Chest(new Vector3(-3, 0, 0), (wood, 10));
        var piece = Builder(player); piece.m_resources = new[] { Needs(wood, 10) };
        // The mouse button is held for one frame to place the piece.
        Host.Frames(2); StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(1);
        // All 10 wood leave the chest at x −3 and exactly one wall is placed.
        Assert.Equal(0, chest.GetInventory().CountItems("$Wood")); Assert.Single(UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None), p => p.name == "wood_wall(Clone)");
    }

    [Fact]
    public void TheSnapToggleAloneTurnsSnappingOffWhileBuilding()
    {
        using var host = new Host("[Building]\nFree Placement Toggle = true\nSnap Toggle Key = F\n"); var player = Enter(host);
        Builder(player);
        // The ghost is read from the private m_placementGhost field.
        Vector3 Ghost() => ((GameObject)AccessTools.Field(typeof(Player), "m_placementGhost").GetValue(player)).transform.position;
        StandIn.SetKey(KeyCode.LeftShift, true); Host.Frames(3);
        // With shift held the ghost sits at (0.5, 2, 1), not at the hit point (0.3, 2, 1.1).
        Assert.Equal(new Vector3(0.5f, 2, 1), Ghost());
        StandIn.SetKey(KeyCode.F, true); Host.Frames(2);
        // After F the ghost is at the hit point to 3 decimals and the centre message confirms it.
        Assert.Equal("Snapping off", Centre); Assert.Equal(0f, (Ghost() - new Vector3(0.3f, 2, 1.1f)).magnitude, 3);
        // Leaving build mode turns snapping back on.
        var hammer = player.GetCurrentWeapon(); player.UnequipItem(hammer); Host.Frames(1); player.EquipItem(hammer); Host.Frames(2);
        Assert.Equal(new Vector3(0.5f, 2, 1), Ghost());
    }

    [Fact]
    public void OpeningTheInventoryAtAStationRepairsEveryWornItem()
    {
        using var host = new Host("[Player]\nautoRepair = true\n"); var player = Enter(host);
        // The player counts as standing at a crafting station.
        player.SetCraftingStation(new GameObject("forge").AddComponent<CraftingStation>());
        // Two items of 100 max durability, worn to 10 and 50.
        var items = new[] { 10f, 50f }.Select(durability =>
        {
            var item = Host.Prefab("Axe" + durability, 1, ItemDrop.ItemData.ItemType.OneHandedWeapon).m_itemData.Clone();
            item.m_shared.m_useDurability = true; item.m_shared.m_maxDurability = 100; item.m_durability = durability; player.GetInventory().AddItem(item); return item;
        }).ToArray();
        // Opening the window and one frame are enough for both to reach 100.
        Gui(); Host.Frames(1);
        Assert.Equal(new[] { 100f, 100f }, items.Select(i => i.m_durability));
    }

    [Fact]
    public void OnlyPlacedOpenChestsInRangeAndOutsideForeignWardsCountAndAShortPlanSpendsNothing()
    {
        using var host = new Host("[CraftFromChest]\nenabled = true\nrange = 10\n"); var player = Enter(host);
        var wood = Host.Prefab("Wood", 100);
        // Stacks are powers of two, so any counted total shows which chests were used: in range,
        // 12 m away, private foreign, creator 0, cart, and inside a ward.
        var chests = new[] { Chest(new Vector3(2, 0, 0), (wood, 1)), Chest(new Vector3(12, 0, 0), (wood, 2)), Chest(new Vector3(0, 0, 2), (wood, 4)),
            Chest(new Vector3(0, 0, 3), (wood, 8)), Chest(new Vector3(-2, 0, 0), (wood, 16)), Chest(new Vector3(0, 0, -6), (wood, 32)) };
        // Chest 2 is private and created by player 7; chest 3 has creator 0.
        chests[2].m_privacy = Container.PrivacySetting.Private; chests[2].GetComponent<Piece>().SetCreator(7); chests[3].GetComponent<Piece>().SetCreator(0);
        chests[4].gameObject.AddComponent<Vagon>();
        // The ward at z −6 covers the 32-wood chest with radius 3, is enabled, and belongs to
        // player 7, not to the local player.
        var ward = new GameObject("guard_stone"); ward.transform.position = new Vector3(0, 0, -6); ward.AddComponent<ZNetView>().GetZDO().Set("enabled", true);
        ward.AddComponent<Piece>().SetCreator(7); ward.AddComponent<PrivateArea>().m_radius = 3;
        // SetupRequirement writes the have/need count into the res_amount child label.
        var element = new GameObject("res", typeof(RectTransform)); var label = new GameObject("res_amount").AddComponent<TMPro.TextMeshProUGUI>(); label.transform.SetParent(element.transform, false);
        Host.Frames(1);
        string Counted() { InventoryGui.SetupRequirement(element.transform, Needs(wood, 60), player, true, 1, 1); return label.text; }
        // Only the 1 wood at x 2 counts: 1/60.
        Assert.Equal("1/60", Counted());
        host.Set("CraftFromChest", "ignorePrivateAreaCheck", true); host.Set("CraftFromChest", "allowCraftingFromCarts", true);
        // With ward and cart checks off, 1 + 16 + 32 = 49 count; the far, private and creator-0
        // chests still do not.
        Assert.Equal("49/60", Counted());
        var gui = Gui(); AccessTools.Field(typeof(InventoryGui), "m_craftRecipe").SetValue(gui, Recipe(Host.Prefab("Club"), Needs(wood, 60)));
        gui.DoCrafting(player);
        // 49 of 60 is short, so crafting is refused and every chest keeps its wood.
        Assert.Equal("Nearby materials changed or are unavailable. Try again.", Centre); Assert.Equal(new[] { 1, 2, 4, 8, 16, 32 }, chests.Select(c => c.GetInventory().CountItems("$Wood")));
    }

    /// <summary>
    /// The inventory window and the game's audio mixer, which the can plays through.
    /// </summary>
    static InventoryGui RecyclingGui()
    {
        // AudioMan gets a mixer with a GUI group for the sound the can plays.
        var mixer = new UnityEngine.Audio.AudioMixer(); mixer.AddGroup("GUI"); new GameObject("AudioMan").AddComponent<AudioMan>().m_masterMixer = mixer;
        return Gui();
    }

    /// <summary>
    /// Picks the item up from its cell (Split takes half) and presses the discard hotkey.
    /// </summary>
    static void Discard(InventoryGui gui, ItemDrop.ItemData item, InventoryGrid.Modifier pick = InventoryGrid.Modifier.Select)
    {
        // Calling the grid's m_onSelected with the modifier puts the item on the cursor; Split
        // takes half the stack.
        Host.Frames(1); gui.m_playerGrid.m_onSelected(gui.m_playerGrid, item, item.m_gridPos, pick); Host.Frames(1);
        // Delete is held for two frames and released, then the window is hidden and shown again so
        // the next call starts clean.
        StandIn.SetKey(KeyCode.Delete, true); Host.Frames(2); StandIn.SetKey(KeyCode.Delete, false); gui.Hide(); gui.Show(null); Host.Frames(1);
    }

    [Fact]
    public void TheHotkeyAndTheCanRecycleTheDraggedItemByThePlan()
    {
        using var host = new Host("[Recycling]\nEnabled = true\n"); var player = Enter(host);
        var bronze = Host.Prefab("Bronze", 30); var wood = Host.Prefab("Wood", 50); var sword = Host.Prefab("SwordBronze", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        Recipe(sword, Needs(bronze, 8), Needs(wood, 2));
        var gui = RecyclingGui(); var first = sword.m_itemData.Clone(); var second = sword.m_itemData.Clone(); player.GetInventory().AddItem(first); player.GetInventory().AddItem(second);
        Discard(gui, first);
        // One sword returns half of each requirement: 8 / 2 = 4 bronze and 2 / 2 = 1 wood.
        Assert.Equal("Item Recycled", Centre); Assert.Equal(new[] { "$SwordBronze 1", "$Bronze 4", "$Wood 1" }, player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " " + i.m_stack));
        // The player drags the other sword from its cell and lets it go over the can.
        var can = gui.m_player.Find("Trash"); var cell = gui.m_playerGrid.transform.GetChild(2);
        // Pressing the mouse over the cell picks up the second sword.
        StandIn.SetMousePosition(((RectTransform)cell).position + new Vector3(32, -32, 0)); StandIn.SetKey(KeyCode.Mouse0, true); Host.Frames(1);
        StandIn.SetMousePosition(can.Find("ButtonCanvas").position); Host.Frames(2);
        // Before release, the can's tooltip lists what the dragged sword returns.
        Assert.Equal("Recycle 1 $SwordBronze\nReturns:\n4 $Bronze\n1 $Wood", can.GetComponent<UITooltip>().m_text);
        StandIn.SetKey(KeyCode.Mouse0, false); Host.Frames(1);
        // Dropping on the can adds another 4 bronze and 1 wood, making 8 and 2, and no sword
        // remains.
        Assert.Equal(new[] { "$Bronze 8", "$Wood 2" }, player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " " + i.m_stack));
    }

    [Fact]
    public void RecyclingRefundsWholeCraftsOnlyAndChangesNothingWhenRefundsDoNotFitOrTheIngredientIsUnknown()
    {
        using var host = new Host("[Recycling]\nEnabled = true\n"); var player = Enter(host); var inventory = player.GetInventory();
        var bronze = Host.Prefab("Bronze", 30); var wood = Host.Prefab("Wood", 50); var sword = Host.Prefab("SwordBronze", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        var arrow = Host.Prefab("ArrowWood", 100); var bait = Host.Prefab("Bait", 20); var stone = Host.Prefab("Stone");
        // The arrow recipe yields 20 arrows per 8 wood; the bait recipe needs only one of its two
        // ingredients.
        Recipe(sword, Needs(bronze, 8), Needs(wood, 2)); Recipe(arrow, Needs(wood, 8)).m_amount = 20; Recipe(bait, Needs(wood, 1), Needs(stone, 1)).m_requireOnlyOneIngredient = true;
        var gui = RecyclingGui();
        ItemDrop.ItemData Add(ItemDrop prefab, int stack) { var item = prefab.m_itemData.Clone(); item.m_stack = stack; inventory.AddItem(item); return item; }
        // The 29 single stones take up cells so the sword's refunds have no room.
        var items = new[] { Add(sword, 1), Add(arrow, 50), Add(bait, 5) }.Concat(Enumerable.Range(0, 29).Select(_ => Add(stone, 1))).ToList();
        // Grid positions are included, so any move also counts as a change.
        string Held() => string.Join(",", inventory.GetAllItems().Select(i => i.m_shared.m_name + " " + i.m_stack + " " + i.m_gridPos));
        var before = Held();
        Discard(gui, items[0]);
        // The refunds do not fit, so the inventory is exactly as before.
        Assert.Equal("Not enough inventory space for recycling refunds", Centre); Assert.Equal(before, Held());
        Discard(gui, items[2]);
        // With a one-ingredient recipe it is unknown which ingredient was used, so nothing is
        // returned and nothing changes.
        Assert.Equal("The ingredient used for this recipe is unknown; this item cannot be recycled.", Centre); Assert.Equal(before, Held());
        Discard(gui, items[3]);
        // Stone has no recipe, so it is simply deleted and no wood appears.
        Assert.Equal("Item Deleted", Centre); Assert.DoesNotContain(items[3], inventory.GetAllItems()); Assert.Equal(0, inventory.CountItems("$Wood"));
        // 25 of a recipe that yields 20 is one whole craft.
        Discard(gui, items[1], InventoryGrid.Modifier.Split);
        // 25 arrows cover one craft of 20, refunding 8 / 2 = 4 wood; the original stack keeps its
        // other 25.
        Assert.Equal("Item Recycled", Centre); Assert.Equal(25, items[1].m_stack); Assert.Equal(4, inventory.CountItems("$Wood"));
    }

    [Fact]
    public void AOneIngredientRecipeTakesTheFirstRequirementThatTheChestsCoverAtOneQuality()
    {
        using var host = new Host("[CraftFromChest]\nenabled = true\n"); var player = Enter(host);
        // A max quality of 2 allows the player's quality-2 stones to exist beside the chest's
        // stones.
        var wood = Host.Prefab("Wood", 50); var stone = Host.Prefab("Stone", 50); stone.m_itemData.m_shared.m_maxQuality = 2;
        var good = stone.m_itemData.Clone(); good.m_quality = 2; good.m_stack = 3; player.GetInventory().AddItem(good);
        var chest = Chest(new Vector3(3, 0, 0), (wood, 3), (stone, 5));
        // Either 4 wood or 4 stone is enough, and one craft yields 2 torches.
        var recipe = Recipe(Host.Prefab("Torch", 20), Needs(wood, 4), Needs(stone, 4)); recipe.m_requireOnlyOneIngredient = true; recipe.m_amount = 2;
        var gui = Gui(); AccessTools.Field(typeof(InventoryGui), "m_craftRecipe").SetValue(gui, recipe); Host.Frames(1);
        // 3 wood, and 3 + 5 stones of two qualities, cover no need of 4 but that of the chest's quality-1 stones; the yield is 2 at quality 1.
        gui.DoCrafting(player);
        // The chest's wood is untouched, its stones go from 5 to 1, the player's quality-2 stones
        // stay at 3, and 2 torches are made.
        Assert.Equal((3, 1, 3, 2), (chest.GetInventory().CountItems("$Wood"), chest.GetInventory().CountItems("$Stone"), good.m_stack, player.GetInventory().CountItems("$Torch")));
    }
}
