/*
 * Keeps shareable minimap pins in step between the server and clients over a single RPC. The
 * server holds the authoritative `records`, persists them to a per-world file, and gives each
 * authenticated peer a set of pending pin ids that is sent a few at a time. After each snapshot it
 * sends a `SyncOp`. A client captures its own saved pins as edits, resends them until the server
 * echoes them back, and draws every record that matches no local pin as an overlay pin. `Tick`
 * drives everything, `Initialize` must succeed first, and `Close` resets all state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using BetterTweaks.Networking;
using BetterTweaks.Patching;

namespace BetterTweaks.Services;

internal static class MapPins {
  private const string Rpc = "BetterTweaks_MapPin_v1";
  /// <summary>
  /// Cap on stored records; a pin with a new id is refused once this many exist, and `Load` rejects
  /// files with more.
  /// </summary>
  private const int Limit = 20000;
  private const int Magic = 827347286;
  /// <summary>
  /// Message layout is world id, op, then for edits and rejects a revive flag and an encoded pin;
  /// sync and resync carry nothing after the op.
  /// </summary>
  private const int EditOp = 0, SyncOp = 1, ResyncOp = 2, RejectOp = 3;

  /// <summary>
  /// Server-side state per connection: a one-second rate window, ids still to send, and `Snapshot`,
  /// which stays true until a `SyncOp` has followed a full send.
  /// </summary>
  private sealed class Peer {
    internal float Window;
    internal int Received;
    internal readonly HashSet<string> Pending = new HashSet<string>();
    internal bool Snapshot = true;
  }
  /// <summary>
  /// A client change awaiting the server's echo; `Revive` lets a live version replace a record the
  /// server holds as deleted.
  /// </summary>
  private sealed class Edit {
    internal SharedPin Pin; internal bool Revive;
  }
  private static long world;
  private static readonly Dictionary<string, SharedPin> records = new Dictionary<string, SharedPin>();
  private static readonly Dictionary<ZRpc, Peer> peers = new Dictionary<ZRpc, Peer>();
  private static readonly Dictionary<string, Edit> outgoing = new Dictionary<string, Edit>();
  /// <summary>
  /// Client pins already captured, each with its last shared value, so moves, renames and removals
  /// can be detected.
  /// </summary>
  private static readonly Dictionary<Minimap.PinData, SharedPin> own = new Dictionary<Minimap.PinData, SharedPin>();
  /// <summary>
  /// Pins added to the map on behalf of records, keyed by record id.
  /// </summary>
  private static readonly Dictionary<string, Minimap.PinData> overlays = new Dictionary<string, Minimap.PinData>();
  private static Minimap map;
  private static ZRpc server;
  /// <summary>
  /// `ready` means a full snapshot has arrived (the server is ready once loaded); `readOnly` blocks
  /// saving after a failed load; `captured` marks the first `Capture` pass as done.
  /// </summary>
  private static bool dirty, readOnly, ready, captured, wasEnabled;
  private static float next, nextSave, nextRequest;
  private static bool Enabled => Plugin.Settings.On("Movement", "Share Pins");
  private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
  private static string StorePath => Path.Combine(BepInEx.Paths.ConfigPath,
    "BetterTweaks", "maps", world + ".pins");

  internal static void Register(ZNetPeer peer) {
    peer.m_rpc.Register<ZPackage>(Rpc, Receive);
  }

  /// <summary>
  /// Returns false until the world UID is non-zero; a different world closes the old state, and
  /// only the server loads from disk.
  /// </summary>
  private static bool Initialize() {
    if (ZNet.instance == null) return false;
    long id = ZNet.instance.GetWorldUID();
    if (id == 0) return false;
    if (world == id) return true;
    Close();
    world = id;
    if (IsServer) {
      Load();
      ready = true;
    }
    return true;
  }

  private static SharedPin From(Minimap.PinData pin) =>
    new SharedPin { Name = pin.m_name ?? "", X = pin.m_pos.x, Y = pin.m_pos.y,
      Z = pin.m_pos.z, Type = (int)pin.m_type, Checked = pin.m_checked };

  private static void Queue(SharedPin pin, bool revive) {
    if (IsServer) Accept(pin, revive);
    else outgoing[pin.Id] = new Edit { Pin = pin, Revive = revive };
  }

  /// <summary>
  /// A deleted record stays deleted unless the edit revives it, identical edits and new ids past
  /// `Limit` are ignored, and an accepted copy is marked dirty and queued for every peer.
  /// </summary>
  private static void Accept(SharedPin pin, bool revive) {
    records.TryGetValue(pin.Id, out SharedPin previous);
    if (previous != null && previous.Deleted && !pin.Deleted && !revive) return;
    if (pin.Same(previous)) return;
    if (previous == null && records.Count >= Limit) return;
    records[pin.Id] = pin.Copy();
    dirty = true;
    foreach (Peer peer in peers.Values) peer.Pending.Add(pin.Id);
  }

  private static void Receive(ZRpc rpc, ZPackage pkg) {
    if (!Enabled || !SessionProtocol.Authenticated(rpc) || !Initialize() ||
        pkg == null || pkg.Size() > 1132) return;
    try {
      if (pkg.ReadLong() != world) return;
      int op = pkg.ReadInt();
      if (IsServer) {
        if (!peers.TryGetValue(rpc, out Peer peer)) {
          peer = NewPeer();
          peers.Add(rpc, peer);
        }
        // Each peer gets at most 48 messages per one-second window; the 49th within the same
        // second is ignored.
        if (Time.unscaledTime - peer.Window >= 1f) {
          peer.Window = Time.unscaledTime;
          peer.Received = 0;
        }
        if (++peer.Received > 48) return;
        // A resync with no payload requeues every record and restarts the snapshot, unless a
        // snapshot is already under way.
        if (op == ResyncOp && pkg.GetPos() == pkg.Size()) {
          if (!peer.Snapshot) {
            peer.Pending.UnionWith(records.Keys);
            peer.Snapshot = true;
          }
          return;
        }
        if (op != EditOp) return;
        bool revive = pkg.ReadBool();
        var remote = Read(pkg);
        Accept(remote, revive);
        // If the id is stored, the server's current version is echoed to the sender even when the
        // edit was ignored, so the client converges; otherwise the client is told its pin was
        // refused.
        if (records.ContainsKey(remote.Id)) peer.Pending.Add(remote.Id);
        else Send(rpc, remote, false, RejectOp);
      } else if (rpc == SessionProtocol.ServerRpc) {
        // Any server message postpones the client's next resync request by 5 seconds.
        nextRequest = Time.unscaledTime + 5f;
        if (op == SyncOp && pkg.GetPos() == pkg.Size()) {
          ready = true;
          return;
        }
        if (op == RejectOp) {
          pkg.ReadBool();
          var refused = Read(pkg);
          // Removing the refused edit stops it being resent every tick.
          outgoing.Remove(refused.Id);
          Plugin.Warn("Shared map pin limit reached; pin remains in the personal map: "
            + refused.Name);
          return;
        }
        if (op != EditOp) return;
        pkg.ReadBool();
        var incoming = Read(pkg);
        if (!records.ContainsKey(incoming.Id) && records.Count >= Limit) return;
        records[incoming.Id] = incoming;
        // An outgoing edit is settled when the echo matches it, or when the echo is a deletion and
        // the edit was not a revive; otherwise it keeps being resent.
        if (outgoing.TryGetValue(incoming.Id, out Edit edit) &&
            (incoming.Same(edit.Pin) || incoming.Deleted && !edit.Revive))
          outgoing.Remove(incoming.Id);
      }
    } catch (System.Exception error) {
      Plugin.Warn("Ignored malformed shared pin: " + error.Message);
    }
  }

  private static SharedPin Read(ZPackage pkg) {
    int length = pkg.ReadInt();
    // The length prefix must equal exactly the remaining bytes, so the pin has to be the last
    // field of the package.
    if (length < 0 || length > SharedPin.MaxBytes || pkg.Size() - pkg.GetPos() != length)
      throw new System.FormatException("Invalid shared pin length");
    // Rewinds over the length just read so that `ReadByteArray` consumes the same prefix.
    pkg.SetPos(pkg.GetPos() - 4);
    return SharedPin.Decode(pkg.ReadByteArray());
  }

  private static void Send(ZRpc rpc, SharedPin pin, bool revive = false,
      int op = EditOp) {
    var pkg = new ZPackage();
    pkg.Write(world);
    pkg.Write(op);
    pkg.Write(revive);
    pkg.Write(pin.Encode());
    rpc.Invoke(Rpc, pkg);
  }

  private static void Control(ZRpc rpc, int op) {
    var pkg = new ZPackage();
    pkg.Write(world);
    pkg.Write(op);
    rpc.Invoke(Rpc, pkg);
  }
  /// <summary>
  /// A new peer starts with every stored id pending and `Snapshot` set, so it receives everything
  /// and then a `SyncOp`.
  /// </summary>
  private static Peer NewPeer() {
    var peer = new Peer();
    peer.Pending.UnionWith(records.Keys);
    return peer;
  }

  internal static void Tick() {
    if (ZNet.instance == null) {
      if (world != 0) Close();
      return;
    }
    if (!Initialize()) return;
    // Disabling saves the records, removes overlays and drops tracking; the client's `ready` is
    // cleared so it resyncs when sharing is re-enabled.
    if (!Enabled) {
      if (wasEnabled) {
        Save();
        ClearOverlays();
        own.Clear();
        outgoing.Clear();
        peers.Clear();
        captured = false;
        ready = IsServer;
        server = null;
      }
      wasEnabled = false;
      return;
    }
    wasEnabled = true;
    if (Time.unscaledTime < next) return;
    // Work runs at most four times per second.
    next = Time.unscaledTime + 0.25f;
    if (IsServer) {
      // Peers no longer authenticated are dropped, and newly authenticated ones get a full
      // snapshot.
      ZRpc[] live = SessionProtocol.AuthenticatedPeers.Select(p => p.m_rpc).ToArray();
      foreach (ZRpc rpc in peers.Keys.Where(r => !live.Contains(r)).ToArray())
        peers.Remove(rpc);
      foreach (ZRpc rpc in live)
        if (!peers.ContainsKey(rpc)) peers.Add(rpc, NewPeer());
    } else {
      ZRpc current = SessionProtocol.ServerRpc;
      // A changed server connection discards all client state and starts a fresh resync.
      if (current != server) {
        server = current;
        records.Clear();
        ClearOverlays();
        own.Clear();
        outgoing.Clear();
        ready = captured = false;
        nextRequest = 0;
      }
      // Until a `SyncOp` arrives, the client asks for a resync every 5 seconds.
      if (!ready && server != null && Time.unscaledTime >= nextRequest) {
        Control(server, ResyncOp);
        nextRequest = Time.unscaledTime + 5f;
      }
    }
    Minimap active = Minimap.instance;
    if (active != null && Player.m_localPlayer != null &&
        Fields.Get<bool>(active, "m_hasGenerated") && ready) {
      // A new minimap instance means the old overlays and captured pins belong to a discarded map.
      if (map != active) {
        ClearOverlays();
        own.Clear();
        captured = false;
        map = active;
      }
      Capture();
      Apply();
    }
    if (IsServer) {
      // Each tick sends up to 8 pending pins per peer, which is 32 per second at 0.25-second
      // ticks; the `SyncOp` follows once the snapshot's queue is empty.
      foreach (KeyValuePair<ZRpc, Peer> entry in peers) {
        foreach (string id in entry.Value.Pending.Take(8)
                     .ToArray()) {
          Send(entry.Key, records[id]);
          entry.Value.Pending.Remove(id);
        }
        if (entry.Value.Snapshot && entry.Value.Pending.Count == 0) {
          Control(entry.Key, SyncOp);
          entry.Value.Snapshot = false;
        }
      }
      // While dirty, the store is written at most once every 10 seconds.
      if (dirty && Time.unscaledTime >= nextSave) {
        Save();
        nextSave = Time.unscaledTime + 10f;
      }
    } else if (ready && server != null) {
      // Up to 8 unacknowledged edits are resent every tick until the server's echo settles them.
      foreach (Edit edit in outgoing.Values.Take(8).ToArray())
        Send(server, edit.Pin, edit.Revive);
    }
  }

  /// <summary>
  /// Shares saved pins of owner 0 and a shareable type, excluding the name-input pin. A vanished
  /// pin becomes a deletion only if no current pin has its id, and a pin whose id changes deletes
  /// its old id and revives the new one. On the first pass, pins the server already knows are not
  /// resent, and new ones are sent without revive so server deletions hold. Later new pins revive.
  /// </summary>
  private static void Capture() {
    Minimap.PinData self = Fields.Get<Minimap.PinData>(map, "m_namePin");
    var current = new HashSet<Minimap.PinData>(Fields
      .Get<List<Minimap.PinData>>(map, "m_pins").Where(p =>
        p.m_save && p.m_ownerID == 0 && SharedPin.Shareable((int)p.m_type)));
    var ids = new HashSet<string>(current.Select(From).Select(p => p.Id));
    foreach (Minimap.PinData pin in own.Keys.Where(p => !current.Contains(p)).ToArray()) {
      SharedPin old = own[pin];
      if (!ids.Contains(old.Id)) {
        old.Deleted = true;
        Queue(old, false);
      }
      own.Remove(pin);
    }
    foreach (Minimap.PinData pin in current) {
      if (pin == self) continue;
      SharedPin value = From(pin);
      if (!value.Valid) continue;
      if (own.TryGetValue(pin, out SharedPin previous)) {
        if (!value.Same(previous)) {
          if (value.Id != previous.Id) {
            previous.Deleted = true;
            Queue(previous, false);
          }
          own[pin] = value;
          Queue(value, true);
        }
      } else {
        own.Add(pin, value);
        if (captured || !records.ContainsKey(value.Id))
          Queue(value, captured);
      }
    }
    captured = true;
  }

  /// <summary>
  /// Overlays are removed when their record is missing or deleted, when a local pin has the same
  /// id, when the pin has left the map, or when its values differ from the record. Every remaining
  /// live record without a local pin or overlay then gets a new overlay.
  /// </summary>
  private static void Apply() {
    var pins = Fields.Get<List<Minimap.PinData>>(map, "m_pins");
    var live = new HashSet<Minimap.PinData>(pins);
    var localIds = new HashSet<string>(pins.Where(p => p.m_save &&
      SharedPin.Shareable((int)p.m_type)).Select(From).Select(p => p.Id));
    foreach (var entry in overlays.ToArray())
      if (!records.TryGetValue(entry.Key, out SharedPin pin) || pin.Deleted ||
          localIds.Contains(entry.Key) || !live.Contains(entry.Value) ||
          !From(entry.Value).Same(pin)) {
        map.RemovePin(entry.Value);
        overlays.Remove(entry.Key);
      }
    foreach (var entry in records) {
      SharedPin pin = entry.Value;
      if (!pin.Deleted && !localIds.Contains(entry.Key) && !overlays.ContainsKey(entry.Key))
        overlays.Add(entry.Key, map.AddPin(new Vector3(pin.X, pin.Y, pin.Z),
          (Minimap.PinType)pin.Type, pin.Name, false, pin.Checked, 1,
          default(Splatform.PlatformUserID)));
    }
  }

  private static void ClearOverlays() {
    if (map != null)
      foreach (Minimap.PinData pin in overlays.Values) map.RemovePin(pin);
    overlays.Clear();
  }

  /// <summary>
  /// Checks the header, world, count, every length and trailing bytes, and decodes into a temporary
  /// dictionary so a bad file adds nothing. A duplicate id also fails the load. Any failure sets
  /// `readOnly` so the existing file is not overwritten.
  /// </summary>
  private static void Load() {
    if (!File.Exists(StorePath)) return;
    try {
      Dictionary<string, SharedPin> loaded;
      using (var stream = File.OpenRead(StorePath))
      using (var reader = new BinaryReader(stream)) {
        if (stream.Length > 22080016L || reader.ReadInt32() != Magic ||
            reader.ReadInt64() != world)
          throw new System.FormatException("Invalid pin store header");
        int count = reader.ReadInt32();
        if (count < 0 || count > Limit)
          throw new System.FormatException("Invalid pin count");
        loaded = new Dictionary<string, SharedPin>();
        for (int i = 0; i < count; ++i) {
          int pinLength = reader.ReadInt32();
          if (pinLength < 0 || pinLength > SharedPin.MaxBytes ||
              pinLength > stream.Length - stream.Position)
            throw new System.FormatException("Invalid stored pin length");
          SharedPin pin = SharedPin.Decode(reader.ReadBytes(pinLength));
          loaded.Add(pin.Id, pin);
        }
        if (stream.Position != stream.Length)
          throw new System.FormatException("Trailing pin data");
      }
      foreach (var pin in loaded) records.Add(pin.Key, pin.Value);
    } catch (System.Exception error) {
      readOnly = true;
      Plugin.Warn("Shared pins could not be loaded; existing store will be preserved: "
        + error.Message);
    }
  }

  private static void Save() {
    // `dirty` is cleared only after a successful write, so a failed save is retried later.
    if (!dirty || readOnly || world == 0) return;
    try {
      Persistence.AtomicFile.Write(StorePath, writer => {
        writer.Write(Magic);
        writer.Write(world);
        writer.Write(records.Count);
        foreach (SharedPin pin in records.Values) {
          byte[] data = pin.Encode();
          writer.Write(data.Length);
          writer.Write(data);
        }
      });
      dirty = false;
    } catch (System.Exception error) {
      Plugin.Warn("Shared pins could not be saved: " + error.Message);
    }
  }

  /// <summary>
  /// Saves before clearing so the current world's changes are written; resetting `world` to 0 makes
  /// the next `Initialize` reload.
  /// </summary>
  internal static void Close() {
    Save();
    ClearOverlays();
    records.Clear();
    peers.Clear();
    outgoing.Clear();
    own.Clear();
    map = null;
    server = null;
    world = 0;
    captured = wasEnabled = ready = readOnly = dirty = false;
    nextRequest = nextSave = next = 0;
  }
}
