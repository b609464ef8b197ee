/*
 * Checks the plug-in's lifecycle through Host: a clean start with its log line and no LoadError, a
 * save and load round trip, what a set LoadError blocks, and that disposing the host removes every
 * patch the plug-in owns.
 */
using System;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace BetterTweaks.Tests;

public sealed class PluginTests
{
    [Fact]
    public void StartsCleanAndALocalPlayerLoadsAndSaves()
    {
        using var host = new Host();
        Assert.Null(Plugin.LoadError);
        Assert.Contains(host.Log, l => l.StartsWith("Info: BetterTweaks 1.1.0; game assembly "));
        Assert.DoesNotContain(host.Log, l => l.StartsWith("Error"));
        var player = host.Spawn(); player.m_customData["note"] = "kept";
        var saved = new ZPackage(); player.Save(saved);
        // Loads a copy of the saved bytes into a second spawned player. The few frames after it
        // show that no deferred step sets LoadError or drops the custom entry.
        var again = host.Spawn(); again.Load(new ZPackage(saved.GetArray()));
        Host.Frames(3);
        Assert.Equal("kept", again.m_customData["note"]);
        Assert.Null(Plugin.LoadError);
    }

    [Fact]
    public void FailedSetupBlocksLoadingAndSavingAndTicks()
    {
        using var host = new Host("[BuildingTools]\nHammer No Durability Drain = true\n");
        var player = host.Spawn(); var saved = new ZPackage(); player.Save(saved);
        var hammer = Host.Prefab("Hammer"); hammer.m_itemData.m_shared.m_useDurability = true;
        // Setting LoadError by hand puts the plug-in in its blocked state without a real setup
        // failure.
        Plugin.LoadError = "Unsupported game methods: Player.Load";
        // Update does nothing while blocked: the building-tool scan leaves the hammer as it is.
        Host.Frames(3);
        Assert.True(hammer.m_itemData.m_shared.m_useDurability);
        var load = Assert.Throws<InvalidOperationException>(() => player.Load(new ZPackage(saved.GetArray())));
        Assert.Equal("BetterTweaks blocked character loading. Unsupported game methods: Player.Load", load.Message);
        var save = Assert.Throws<InvalidOperationException>(() => player.Save(new ZPackage()));
        // The save message has the same prefix followed by the error, as the full load message
        // above shows.
        Assert.StartsWith("BetterTweaks blocked character saving. ", save.Message);
        // Once LoadError is cleared, one frame is enough for the skipped hammer scan to run and
        // clear m_useDurability.
        Plugin.LoadError = null; Host.Frames(1);
        Assert.False(hammer.m_itemData.m_shared.m_useDurability);
    }

    [Fact]
    public void QuittingLeavesNoPatchOfThePlugin()
    {
        var host = new Host();
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        host.Dispose();
        Assert.Null(Plugin.Settings);
        // StartsWith also catches any patch owner whose id only begins with Plugin.Guid, not just
        // the exact id.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Any(o => o.StartsWith(Plugin.Guid)));
    }
}
