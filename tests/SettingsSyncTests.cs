/*
 * Checks settings shared from host to client, the host's admission of peers, the setting editor's
 * requests and the freeze of restart-only settings while a character is spawned. Peers runs a host
 * and a client in one process. When one side runs alone, Peer links a socket pair and the test
 * sends the other side's RPC messages itself. Edit draws the lantern setting through its tagged
 * drawer and returns the labels drawn, while Brightness and ExtraRows read the values in effect on
 * whichever side runs them.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using BetterTweaks.Configuration;
using BetterTweaks.Services;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace BetterTweaks.Tests;

/// <summary>
/// Settings shared by host and client, the setting editor and the session freeze: a host and a client,
/// each with the plug-in, joined in one process (Peers), or one side with the test speaking the other side's messages.
/// </summary>
public sealed class SettingsSyncTests
{
    const string Lantern = "[Equipment]\nDvergr Lantern Brightness Modifier = 250\n";
    /// <summary>
    /// A frame step long enough for a client poll; the first test needs two 1-second frames before
    /// a change arrives.
    /// </summary>
    const float Poll = 2.2f;

    static float Brightness() => Plugin.Settings.Get<float>("Equipment", "Dvergr Lantern Brightness Modifier");
    static int ExtraRows() => Plugin.Settings.Get<int>("Equipment.Inventory", "Extra Inventory Rows");
    static string Rows(int rows) => "[Equipment.Inventory]\nExtra Inventory Rows = " + rows + "\n";
    /// <summary>
    /// Bind returns the existing entry if there is one, and otherwise creates it with this value,
    /// so Set works either way.
    /// </summary>
    static void Set<T>(string section, string key, T value) => Plugin.Instance.Config.Bind(new ConfigDefinition(section, key), value).Value = value;

    /// <summary>
    /// The user at ConfigurationManager's window: types into the lantern setting's field and presses a button, and
    /// ConfigurationManager draws the entry with the drawer the plug-in tagged it with. Gives the labels drawn.
    /// </summary>
    static string Edit(string text = null, string button = null)
    {
        // Binding with a default of 0 only fetches the entry that already exists.
        var entry = Plugin.Instance.Config.Bind(new ConfigDefinition("Equipment", "Dvergr Lantern Brightness Modifier"), 0f);
        if (text != null) GUILayout.Type(text);
        if (button != null) GUILayout.Press(button);
        // Clearing first means the returned labels come only from this draw.
        GUILayout.Drawn.Clear();
        ((Action<ConfigEntryBase>)entry.Description.Tags.Select(t => t.GetType().GetField("CustomDrawer")?.GetValue(t)).First(d => d != null))(entry);
        return string.Join("\n", GUILayout.Drawn);
    }

    /// <summary>A peer joined to this side's session whose messages the test speaks; gives its end.</summary>
    static ZRpc Peer(string hostName, string ourName)
    {
        // ZNet connects through our end, and the test speaks through the returned RPC on the
        // linked end.
        ZSocket ours = new ZSocket(hostName), theirs = new ZSocket(ourName); ZSocket.Link(ours, theirs);
        ZNet.instance.Connect(ours);
        return new ZRpc(theirs);
    }

    [Fact]
    public void ClientReadsTheHostsSettingsAndFollowsAChangeAtTheNextPoll()
    {
        using var peers = new Peers(Lantern);
        peers.Join(); peers.Frames(5);
        Assert.Equal(250f, peers.Client.Run(Brightness));
        peers.Server.Run(() => Set("Equipment", "Dvergr Lantern Brightness Modifier", 300f));
        // One 1-second frame is not yet enough to pass the client's poll, and the second one is.
        peers.Frames(1, 1f);
        Assert.Equal(250f, peers.Client.Run(Brightness));
        peers.Frames(1, 1f);
        Assert.Equal(300f, peers.Client.Run(Brightness));
    }

    [Fact]
    public void PeersWithoutTheSameHelloAreStoppedOrAdmittedAsUnmodified()
    {
        using var host = new Host("[Server]\nenforceMod = false\n"); Host.World();
        var info = new ZPackage(); info.Write(7L);
        ZRpc old = Peer("old", "host"), vanilla = Peer("vanilla", "host");
        // "old" sends a hello with another version and schema, and "vanilla" sends only PeerInfo
        // with uid 7.
        old.Invoke("PeerInfo", info); old.Invoke("BetterTweaks_Hello_v1", "1.0.0/16"); vanilla.Invoke("PeerInfo", info);
        Host.Frames(1);
        Assert.Contains("Warning: Connection stopped: Incompatible BetterTweaks version/schema.", host.Log);
        Assert.False(old.GetSocket().IsConnected());
        // For 14 seconds the silent peer stays unadmitted with uid 0. One more second admits it
        // with the uid from its PeerInfo.
        Host.Frames(14, 1f);
        Assert.Equal(0L, ZNet.instance.GetPeers().Single().m_uid);
        Host.Frames(1, 1f);
        Assert.Contains(host.Log, l => l.StartsWith("Warning: Allowing an unmodified peer: "));
        Assert.Equal(7L, ZNet.instance.GetPeers().Single().m_uid);
        // With the mod enforced, the silent peer is sent away instead.
        Set("Server", "enforceMod", true);
        ZRpc another = Peer("another", "host"); another.Invoke("PeerInfo", info);
        // Sixteen seconds later the silent peer, now required to have the mod, has timed out and
        // been disconnected.
        Host.Frames(16, 1f);
        Assert.Contains("Warning: Connection stopped: BetterTweaks configuration handshake timed out.", host.Log);
        Assert.False(another.GetSocket().IsConnected());
    }

    [Fact]
    public void APushedValueOutOfRangeDisconnectsTheClient()
    {
        using var client = new Peers.Side(false, null);
        client.Run(() =>
        {
            ZRpc host = Peer("host", "client");
            // Takes this side's values and sets extra rows to 9, which the log below shows is out
            // of range.
            var values = Plugin.Settings.Snapshot(); values[IniDocument.Id("Equipment.Inventory", "Extra Inventory Rows")] = "9";
            host.Invoke("BetterTweaks_Hello_v1", "1.1.0/17"); host.Invoke("BetterTweaks_Config_v1", JsonConvert.SerializeObject(values));
            Host.Frames(1);
            Assert.False(host.GetSocket().IsConnected());
            // The rejected payload is not applied, so extra rows keep their value of 0.
            Assert.Equal(0, ExtraRows());
        });
        Assert.Contains("Warning: Connection stopped: Invalid server configuration: Out of range: Equipment.Inventory\nExtra Inventory Rows", client.Log);
    }

    [Fact]
    public void SettingEditorAppliesOfflineAndSendsToTheHostWhenConnected()
    {
        using var peers = new Peers(Lantern);
        // While offline, Apply sets the value locally.
        peers.Client.Run(() => Edit("120", "Apply"));
        Assert.Equal(120f, peers.Client.Run(Brightness));
        peers.Join(); peers.Frames(5);
        // Once joined, the editor shows the host's value, and sending 300 asks the host to change
        // it.
        Assert.Contains("Host: 250", peers.Client.Run(() => Edit("300", "Send to host")));
        Assert.Contains("Awaiting host response.", peers.Client.Run(() => Edit()));
        peers.Frames(3);
        Assert.Equal(300f, peers.Server.Run(Brightness));
        Assert.Equal(300f, peers.Client.Run(Brightness));
        // The editor shows the host's new value together with the reply.
        Assert.Equal("Host: 300\nHost accepted the setting.", peers.Client.Run(() => Edit()));
    }

    [Fact]
    public void WithTheLockOnlyAnAdminsEditIsAccepted()
    {
        using var peers = new Peers(Lantern + "\n[Tweaks]\nLock Configuration = true\n");
        peers.Join(); peers.Frames(5);
        // With the lock, the editor shows only the host's value, marked as host controlled.
        Assert.Equal("250 (host controlled)", peers.Client.Run(() => Edit()));
        // Sent all the same, the host refuses it.
        peers.Client.Run(() => SessionProtocol.RequestEdit(IniDocument.Id("Equipment", "Dvergr Lantern Brightness Modifier"), "250", "300"));
        peers.Frames(3);
        Assert.Equal("250 (host controlled)\nConfiguration edit rejected: Setting is locked or requires a host restart.", peers.Client.Run(() => Edit()));
        // Two 1-second frames after the host lists the client as admin, the same edit goes
        // through.
        peers.Server.Run(() => ZNet.instance.m_adminList.Add("client"));
        peers.Frames(2, 1f);
        peers.Client.Run(() => Edit("300", "Send to host")); peers.Frames(3);
        Assert.Equal(300f, peers.Server.Run(Brightness));
        Assert.Contains("Host accepted the setting.", peers.Client.Run(() => Edit()));
    }

    [Fact]
    public void EditsAreRejectedWhenStaleOrOutOfRange()
    {
        using var peers = new Peers(Lantern);
        peers.Join(); peers.Frames(5);
        // A draft begun at 250 while the host moves on to 260.
        peers.Client.Run(() => Edit("300"));
        // The host moves to 260, and one Poll frame brings that value to the client, while the
        // draft begun at 250 is still pending.
        peers.Server.Run(() => Set("Equipment", "Dvergr Lantern Brightness Modifier", 260f)); peers.Frames(1, Poll);
        peers.Client.Run(() => Edit(button: "Send to host")); peers.Frames(3);
        Assert.Contains("Configuration edit rejected: Setting changed on the host; refresh before editing.", peers.Client.Run(() => Edit()));
        Assert.Equal(260f, peers.Server.Run(Brightness));
        // Out of range: refused as it is, not clamped.
        Assert.Contains("Setting value is out of range.", peers.Client.Run(() => Edit("900", "Send to host")));
        peers.Frames(3);
        Assert.Equal(260f, peers.Server.Run(Brightness));
    }

    [Fact]
    public void WithoutSyncTheHostRefusesEditsAndTheClientKeepsItsOwnValues()
    {
        using var peers = new Peers(Lantern);
        peers.Join(); peers.Frames(5);
        Assert.Equal(250f, peers.Client.Run(Brightness));
        // Turns off sync on the host only, after the client has joined with 250.
        peers.Server.Run(() => Set("Server", "serverSyncsConfig", false));
        peers.Client.Run(() => Edit("300", "Send to host")); peers.Frames(3);
        Assert.Contains("Warning: Configuration edit rejected: Host configuration synchronization is disabled.", peers.Server.Log);
        Assert.Equal(250f, peers.Server.Run(Brightness));
        // The client drops the host's 250 and goes back to its own value of 100.
        Assert.Equal(100f, peers.Client.Run(Brightness));
    }

    [Fact]
    public void RestartSettingsStayFrozenFromSpawnUntilDisconnect()
    {
        // The host's config sets 2 extra rows and the client's sets 1.
        using var peers = new Peers(Rows(2), Rows(1));
        peers.Client.Run(() =>
        {
            // After spawning offline, a change to 4 does not take effect until the session ends;
            // after Shutdown it does.
            Peers.Current.Spawn(); Set("Equipment.Inventory", "Extra Inventory Rows", 4);
            Assert.Equal(1, ExtraRows());
            ZNet.instance.Shutdown();
            Assert.Equal(4, ExtraRows());
        });
        peers.Join(); peers.Frames(5);
        peers.Client.Run(() => { Peers.Current.Spawn(); });
        // Joined and spawned, the client uses the host's 2 extra rows.
        Assert.Equal(2, peers.Client.Run(ExtraRows));
        peers.Server.Run(() => Set("Equipment.Inventory", "Extra Inventory Rows", 3)); peers.Frames(1, Poll);
        Assert.Contains("Warning: Connection stopped: Invalid server configuration: Host layout changed after character initialization; reconnect required: Equipment.Inventory\nExtra Inventory Rows", peers.Client.Log);
        // After the disconnect the client is back to its own 4.
        Assert.Equal(4, peers.Client.Run(ExtraRows));
    }
}
