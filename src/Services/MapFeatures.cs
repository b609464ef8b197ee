/*
 * Shares map exploration among players in a session and stores it per world on the server. The
 * explored bitmap is held as size*size/8 bytes in 4096-byte blocks: Explored and Capture set bits
 * in local and queue block numbers in outgoing, clients send those blocks over the RPC, and the
 * server ORs them into shared in Merge, marks them pending for every peer and saves them to disk.
 * Blocks that change shared are queued in apply, and ApplyMap copies their bits into the minimap's
 * others-explored bitmap and fog texture. Tick, called repeatedly, runs all of this: network work
 * at most every 0.2 s with four blocks per queue, saves at most every 10 s, and cart and boat pins
 * every 5 s.
 */
using BepInEx;
using BetterTweaks.Persistence;
using BetterTweaks.Patching;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BetterTweaks.Services
{
    internal static class MapFeatures
    {
        private const string Rpc = "BetterTweaks_MapBlock_v1";
        /// <summary>
        /// Bytes per block, which is 32768 map cells. It is also the largest texture size
        /// Initialize accepts.
        /// </summary>
        private const int BlockSize = 4096;
        /// <summary>
        /// Server-side state for each client connection: a one-second receive window with its
        /// count, and the blocks still to send to that client.
        /// </summary>
        private static readonly Dictionary<ZRpc, PeerState> peers = new Dictionary<ZRpc, PeerState>();
        private sealed class PeerState
        {
            internal float Window;
            internal int Received;
            internal readonly HashSet<int> Pending = new HashSet<int>();
        }
        /// <summary>
        /// Blocks of local data not yet merged (on the server) or not yet confirmed by the server
        /// (on a client).
        /// </summary>
        private static readonly HashSet<int> outgoing = new HashSet<int>();
        /// <summary>
        /// Blocks of shared data whose bits still have to be drawn onto the minimap.
        /// </summary>
        private static readonly HashSet<int> apply = new HashSet<int>();
        private static readonly Dictionary<ZDO, Minimap.PinData> vehicles = new Dictionary<ZDO, Minimap.PinData>();
        private static readonly string[] vehicleNames = { "Cart", "Raft", "Karve", "VikingShip", "VikingShip_Ashlands" };
        private static long world;
        private static int size;
        private static byte[] shared;
        private static byte[] local;
        private static Minimap map;
        /// <summary>
        /// readOnly is set when the store on disk could not be loaded, so Save does not overwrite
        /// it.
        /// </summary>
        private static bool dirty, wasSharing, readOnly;
        private static float nextNetwork, nextSave, nextVehicles;
        private static bool Sharing { get { return Plugin.Settings.On("Movement", "Share Exploration"); } }

        internal static void Install(PatchRegistry p)
        {
            p.Add(typeof(Minimap), "Explore", new[] { typeof(int), typeof(int) },
                typeof(MapFeatures), null, "Explored");
            p.Add(typeof(Minimap), "AddSharedMapData", new[] { typeof(byte[]) },
                typeof(MapFeatures), null, "Imported");
            p.Add(typeof(ZNet), "SetPublicReferencePosition", new[] { typeof(bool) },
                typeof(MapFeatures), "PublicPosition");
        }

        /// <summary>
        /// Prefix that forces the argument to true while "Always Share Position" is on.
        /// </summary>
        private static void PublicPosition(ref bool __0)
        {
            if (Plugin.Settings.On("Movement", "Always Share Position")) __0 = true;
        }

        /// <summary>
        /// Postfix that acts only when Explore reports a newly explored cell. Example: size 2048, x
        /// 10, y 1 gives offset 2058, byte 257, bit 2, block 0.
        /// </summary>
        private static void Explored(Minimap __instance, int __0, int __1, bool __result)
        {
            if (!__result || !Sharing || __instance != map || local == null) return;
            int offset = __1 * size + __0;
            int block = offset / 8;
            local[block] |= (byte)(1 << offset % 8);
            outgoing.Add(block / BlockSize);
        }

        /// <summary>
        /// After the game imports shared map data, the map is captured again so the imported bits
        /// are also queued for sending.
        /// </summary>
        private static void Imported()
        {
            if (map != null && local != null && Sharing) Capture();
        }

        internal static void Register(ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(Rpc, Receive);
        }

        /// <summary>
        /// Returns true once shared exists for the current world UID. Moving to another world
        /// closes the old state first, and a missing minimap resets world so the next call tries
        /// again. Example: size 2048 gives 524288 bytes, which is 128 blocks; sizes outside
        /// 256..4096 or not divisible into whole blocks are rejected.
        /// </summary>
        private static bool Initialize()
        {
            if (ZNet.instance == null) return false;
            long id = ZNet.instance.GetWorldUID();
            if (id == 0) return false;
            if (world == id && shared != null) return true;
            Close();
            world = id;
            if (Minimap.instance == null) { world = 0; return false; }
            size = Minimap.instance.m_textureSize;
            if (size < 256 || size > BlockSize || size * size / 8 % BlockSize != 0) return false;
            shared = new byte[size * size / 8];
            if (ZNet.instance.IsServer()) Load();
            return true;
        }

        /// <summary>
        /// Combines this player's own explored bits with those received from others, packs them
        /// into local (bit i goes to byte i/8, bit i%8), and queues every block that has any set
        /// bit.
        /// </summary>
        private static void Capture()
        {
            BitArray exploration = Fields.Get<BitArray>(map, "m_explored");
            BitArray others = Fields.Get<BitArray>(map, "m_exploredOthers");
            BitArray union = new BitArray(exploration);
            union.Or(others);
            union.CopyTo(local, 0);
            for (int block = 0; block < local.Length / BlockSize; block++)
                if (Nonzero(local, block)) outgoing.Add(block);
        }
        /// <summary>
        /// The end index is clamped so that a partial last block stays inside the array.
        /// </summary>
        private static bool Nonzero(byte[] data, int block)
        {
            int end = System.Math.Min(data.Length, (block + 1) * BlockSize);
            for (int index = block * BlockSize; index < end; index++)
                if (data[index] != 0) return true;
            return false;
        }

        /// <summary>
        /// Drops the package unless sharing is on, the sender is authenticated, the world is ready,
        /// and the package is no larger than 4128 bytes. Any read error is caught and logged, and
        /// the package is ignored.
        /// </summary>
        private static void Receive(ZRpc rpc, ZPackage pkg)
        {
            if (!Sharing || !SessionProtocol.Authenticated(rpc) || !Initialize() || pkg == null || pkg.Size() > 4128) return;
            try
            {
                if (pkg.ReadLong() != world || pkg.ReadInt() != size) return;
                int block = pkg.ReadInt();
                if (block < 0 || block >= shared.Length / BlockSize) return;
                // Reads the byte-array length prefix and requires exactly BlockSize bytes after
                // it, then steps back four bytes so ReadByteArray reads the prefix itself.
                if (pkg.ReadInt() != BlockSize || pkg.Size() - pkg.GetPos() != BlockSize) return;
                pkg.SetPos(pkg.GetPos() - 4);
                byte[] data = pkg.ReadByteArray();
                if (ZNet.instance.IsServer())
                {
                    if (!peers.TryGetValue(rpc, out PeerState state)) { state = NewPeer(); peers.Add(rpc, state); }
                    // At most 24 blocks per client are accepted in each one-second window; the
                    // count resets once a full second has passed.
                    if (Time.unscaledTime - state.Window >= 1f) { state.Window = Time.unscaledTime; state.Received = 0; }
                    if (++state.Received > 24) return;
                }
                else if (rpc != SessionProtocol.ServerRpc) return;
                Merge(block, data, 0);
                // The sender is always sent the merged block back, even when it changed nothing,
                // which is how a client learns that its block arrived.
                if (ZNet.instance.IsServer()) peers[rpc].Pending.Add(block);
                else if (local != null)
                {
                    int start = block * BlockSize;
                    // A client stops resending a block once the server's copy contains every bit
                    // it has locally.
                    if (Enumerable.Range(0, BlockSize).All(i => (shared[start + i] & local[start + i]) == local[start + i]))
                        outgoing.Remove(block);
                }
            }
            catch (Exception exception) { Plugin.Warn("Ignored malformed map block: " + exception.Message); }
        }

        /// <summary>
        /// ORs one block into shared and does nothing more unless a byte actually changed. A change
        /// queues the block for drawing, and on the server it also marks the store dirty and makes
        /// the block pending for every peer.
        /// </summary>
        private static void Merge(int block, byte[] bytes, int sourceOffset)
        {
            int start = block * BlockSize;
            bool changed = false;
            for (int offset = 0; offset < BlockSize; offset++)
            {
                byte value = (byte)(shared[start + offset] | bytes[sourceOffset + offset]);
                if (value == shared[start + offset]) continue;
                shared[start + offset] = value;
                changed = true;
            }
            if (!changed) return;
            apply.Add(block);
            if (!ZNet.instance.IsServer()) return;
            dirty = true;
            foreach (PeerState peer in peers.Values) peer.Pending.Add(block);
        }

        /// <summary>
        /// ZPackage writes the byte array with a length prefix, which is the layout that Receive
        /// checks.
        /// </summary>
        private static void Send(ZRpc rpc, int block, byte[] data)
        {
            byte[] chunk = new byte[BlockSize];
            Buffer.BlockCopy(data, block * BlockSize, chunk, 0, BlockSize);
            ZPackage pkg = new ZPackage();
            pkg.Write(world);
            pkg.Write(size);
            pkg.Write(block);
            pkg.Write(chunk);
            rpc.Invoke(Rpc, new object[] { pkg });
        }

        /// <summary>
        /// A new peer starts with every non-empty shared block pending, so a joining client
        /// receives the whole known map.
        /// </summary>
        private static PeerState NewPeer()
        {
            PeerState state = new PeerState();
            for (int block = 0; block < shared.Length / BlockSize; block++)
                if (Nonzero(shared, block)) state.Pending.Add(block);
            return state;
        }

        internal static void Tick()
        {
            // Leaving the session closes the state once; later ticks see world == 0 and return.
            if (ZNet.instance == null) { if (world != 0) Close(); return; }
            if (!Initialize()) return;
            Minimap active = Minimap.instance;
            bool ready = active != null && Player.m_localPlayer != null && Fields.Get<bool>(active, "m_hasGenerated");
            // A new minimap instance, for example after a reload, gets a fresh local copy and has
            // all known shared blocks queued for drawing. Old pins are removed first because they
            // belonged to the previous map.
            if (ready && active != map)
            {
                ClearVehicles();
                map = active;
                local = new byte[shared.Length];
                Capture();
                for (int block = 0; block < shared.Length / BlockSize; block++)
                    if (Nonzero(shared, block)) apply.Add(block);
            }
            if (ready)
            {
                if (Plugin.Settings.On("Movement", "Always Share Position"))
                    ZNet.instance.SetPublicReferencePosition(true);
                UpdateVehicles();
            }
            bool sharing = Sharing;
            // When sharing has just been turned on, the map is captured again so exploration from
            // while it was off gets sent.
            if (sharing && !wasSharing && ready) Capture();
            wasSharing = sharing;
            if (!sharing) return;
            if (ZNet.instance.IsServer() && dirty && Time.unscaledTime >= nextSave)
            {
                Save();
                nextSave = Time.unscaledTime + 10f;
            }
            if (ready) ApplyMap();
            if (Time.unscaledTime < nextNetwork) return;
            nextNetwork = Time.unscaledTime + .2f;
            if (ZNet.instance.IsServer())
            {
                // Peers no longer authenticated are dropped, and newly authenticated ones start
                // with a full pending set.
                ZRpc[] live = SessionProtocol.AuthenticatedPeers.Select(p => p.m_rpc).ToArray();
                foreach (ZRpc rpc in peers.Keys.Where(r => !live.Contains(r)).ToArray()) peers.Remove(rpc);
                foreach (ZRpc rpc in live) if (!peers.ContainsKey(rpc)) peers.Add(rpc, NewPeer());
            }
            // Clients send at most four blocks per 0.2 s pass, which is 20 per second, below the
            // server's limit of 24. The server merges its own blocks directly and dequeues them at
            // once; a client keeps each block until Receive sees it confirmed.
            if (local != null) foreach (int block in outgoing.Take(4).ToArray())
            {
                if (ZNet.instance.IsServer()) { Merge(block, local, block * BlockSize); outgoing.Remove(block); }
                else
                {
                    ZRpc rpc = SessionProtocol.ServerRpc;
                    if (rpc == null) break;
                    Send(rpc, block, local);
                }
            }
            // The server sends at most four pending blocks to each peer per pass.
            if (ZNet.instance.IsServer()) foreach (KeyValuePair<ZRpc, PeerState> peer in peers)
                    foreach (int block in peer.Value.Pending.Take(4).ToArray())
                    { Send(peer.Key, block, shared); peer.Value.Pending.Remove(block); }
        }

        /// <summary>
        /// Draws at most four queued blocks per call. Each set bit not yet in the others bitmap is
        /// marked there, and the green channel of its fog pixel is cleared; the texture is uploaded
        /// once, and the shared-map hint is shown only if something changed.
        /// </summary>
        private static void ApplyMap()
        {
            BitArray others = Fields.Get<BitArray>(map, "m_exploredOthers");
            Texture2D fog = Fields.Get<Texture2D>(map, "m_fogTexture");
            bool updated = false;
            foreach (int block in apply.Take(4).ToArray())
            {
                int start = block * BlockSize;
                for (int offset = start; offset < start + BlockSize; offset++)
                {
                    if (shared[offset] == 0) continue;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        int index = offset * 8 + bit;
                        if ((shared[offset] & (1 << bit)) == 0 || others[index]) continue;
                        // The bit index is a row-major cell index: index 2058 at size 2048 is x
                        // 10, y 1.
                        int x = index % size, y = index / size;
                        others[index] = true;
                        Color color = fog.GetPixel(x, y);
                        color.g = 0f;
                        fog.SetPixel(x, y, color);
                        updated = true;
                    }
                }
                apply.Remove(block);
            }
            if (updated)
            {
                fog.Apply();
                GameObject hint = map.m_sharedMapHint;
                if (hint != null) hint.SetActive(true);
            }
        }

        /// <summary>
        /// One file per world UID under the BepInEx config folder.
        /// </summary>
        private static string PathName
        { get { return Path.Combine(Paths.ConfigPath, "BetterTweaks", "maps", world + ".bin"); } }

        private static void Load()
        {
            if (!File.Exists(PathName)) return;
            try
            {
                using (FileStream stream = File.OpenRead(PathName))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // The file must be exactly the bitmap plus a 16-byte header (int tag, long
                    // world, int size). Any mismatch or read error sets readOnly and leaves shared
                    // empty.
                    if (stream.Length != shared.Length + 16 || reader.ReadInt32() != 0x31514D56 || reader.ReadInt64() != world ||
                        reader.ReadInt32() != size) throw new FormatException("Map header or dimensions differ");
                    shared = reader.ReadBytes(shared.Length);
                }
            }
            catch (Exception exception)
            {
                readOnly = true;
                Plugin.Warn("Shared map could not be loaded; existing store will be preserved: " + exception.Message);
            }
        }

        private static void Save()
        {
            if (!dirty || shared == null || readOnly) return;
            try
            {
                // The file is written through AtomicFile in the same layout that Load expects.
                AtomicFile.Write(PathName, writer =>
                {
                    writer.Write(0x31514D56);
                    writer.Write(world);
                    writer.Write(size);
                    writer.Write(shared);
                });
                // dirty is cleared only after a successful write, so a failed save is tried again
                // at the next interval.
                dirty = false;
            }
            catch (Exception exception) { Plugin.Warn("Shared map could not be saved: " + exception.Message); }
        }

        /// <summary>
        /// Every 5 s, scans all ZDO sectors for carts and boats by prefab hash, skips the one
        /// within 1 m of the ship the player controls, adds a pin for each new object and moves
        /// existing pins. Pins whose object was not found in the scan are removed, and turning the
        /// setting off removes every pin.
        /// </summary>
        private static void UpdateVehicles()
        {
            if (!Plugin.Settings.On("Movement", "Show Carts and Boats"))
            {
                ClearVehicles();
                return;
            }
            if (Time.unscaledTime < nextVehicles || ZDOMan.instance == null) return;
            nextVehicles = Time.unscaledTime + 5f;
            HashSet<ZDO> found = new HashSet<ZDO>();
            Ship ownShip = Player.m_localPlayer.GetControlledShip();
            foreach (List<ZDO> sector in Fields.Get<List<ZDO>[]>(ZDOMan.instance, "m_objectsBySector"))
            {
                if (sector == null) continue;
                foreach (ZDO zdo in sector)
                {
                    int index = Array.FindIndex(vehicleNames, name => name.GetStableHashCode() == zdo.GetPrefab());
                    if (index < 0 || !zdo.IsValid()) continue;
                    Vector3 position = zdo.GetPosition();
                    if (ownShip != null && Vector3.Distance(ownShip.transform.position, position) < 1f) continue;
                    found.Add(zdo);
                    // A new pin uses the prefab's localized piece name and icon when available,
                    // and otherwise the raw prefab name.
                    if (!vehicles.TryGetValue(zdo, out Minimap.PinData pin))
                    {
                        GameObject prefab = ZNetScene.instance?.GetPrefab(vehicleNames[index]);
                        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                        pin = map.AddPin(position, Minimap.PinType.Icon3, piece != null
                            ? Localization.instance.Localize(piece.m_name) : vehicleNames[index],
                            false, false, 0L, new Splatform.PlatformUserID());
                        if (piece != null && piece.m_icon != null) pin.m_icon = piece.m_icon;
                        pin.m_doubleSize = true;
                        vehicles.Add(zdo, pin);
                    }
                    pin.m_pos = position;
                    Fields.Set(map, "m_pinUpdateRequired", true);
                }
            }
            foreach (ZDO zdo in vehicles.Keys.Where(z => !found.Contains(z)).ToArray())
            {
                map.RemovePin(vehicles[zdo]);
                vehicles.Remove(zdo);
            }
        }

        private static void ClearVehicles()
        {
            if (map != null) foreach (Minimap.PinData pin in vehicles.Values) map.RemovePin(pin);
            vehicles.Clear();
        }

        internal static void Close()
        {
            // Saves before clearing, so a dirty store is written while world and shared still hold
            // their values.
            Save();
            ClearVehicles();
            peers.Clear();
            outgoing.Clear();
            apply.Clear();
            local = shared = null;
            map = null;
            world = 0;
            size = 0;
            readOnly = wasSharing = dirty = false;
            nextVehicles = nextSave = nextNetwork = 0f;
        }
    }
}
