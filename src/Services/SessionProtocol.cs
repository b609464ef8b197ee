/*
 * Runs a handshake between peers that both carry this mod, then keeps host settings in sync over
 * it. On each new connection, handlers are registered and a hello with a protocol string is sent.
 * Once the hello matches, the host sends a JSON settings snapshot; the client applies it as an
 * overlay and answers with a SHA-256 token of that JSON. Until a connection's gate is ready, the
 * game's peer-info message is held back and replayed afterwards. Tick enforces a deadline on each
 * connection and has the host resend settings or admin status every two seconds.
 */
using HarmonyLib;
using BetterTweaks.Networking;
using BetterTweaks.Patching;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace BetterTweaks.Services
{
    static class SessionProtocol
    {
        /// <summary>
        /// RPC names registered on each peer in Register; the same names are used for sending and
        /// receiving.
        /// </summary>
        const string Hello = "BetterTweaks_Hello_v1";
        const string Config = "BetterTweaks_Config_v1";
        const string Ack = "BetterTweaks_ConfigAck_v1";
        const string Permission = "BetterTweaks_ConfigPermission_v1";
        const string Edit = "BetterTweaks_ConfigEdit_v1";
        const string EditReply = "BetterTweaks_ConfigEditReply_v1";
        /// <summary>
        /// Compared for exact equality in ReceiveHello; any difference disconnects the peer.
        /// </summary>
        const string ProtocolVersion = "1.1.0/17";
        /// <summary>
        /// Seconds of unscaled time a connection may spend before its gate is ready or while
        /// awaiting configuration.
        /// </summary>
        const float HandshakeTimeout = 15f;
        /// <summary>
        /// Keyed by the peer's ZRpc: entries are added in Register, removed in Disconnected and
        /// cleared in Close.
        /// </summary>
        static readonly Dictionary<ZRpc, Connection> connections = new Dictionary<ZRpc, Connection>();
        /// <summary>
        /// On a client, the host's rpc, set in Register; it stays null on the host.
        /// </summary>
        static ZRpc server;
        /// <summary>
        /// Whether ZNet existed on the previous Tick, so Close runs once when the session goes
        /// away.
        /// </summary>
        static bool connected;
        /// <summary>
        /// The host's last polled snapshot, used to detect setting changes.
        /// </summary>
        static string lastSnapshot;
        static float nextPoll;
        static float nextEdit;
        sealed class Connection
        {
            internal ZNetPeer Peer;
            internal float Deadline;
            /// <summary>
            /// Null until the first permission is sent, so the first SendPermission on a ready gate
            /// always sends.
            /// </summary>
            internal bool? Admin;
            /// <summary>
            /// Host-side time before which a further edit from this peer counts as throttled.
            /// </summary>
            internal float NextEdit;
            internal readonly ConnectionGate Gate = new ConnectionGate();
        }
        sealed class ConfigEdit
        {
            public string Id;
            public string Expected;
            public string Value;
        }
        /// <summary>
        /// Ready peers with a nonzero uid, excluding those let in without the mod.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<ZNetPeer> AuthenticatedPeers
        { get { return connections.Values.Where(c => c.Gate.Ready && !c.Gate.Unmodified && c.Peer.m_uid != 0L).Select(c => c.Peer); } }

        /// <summary>
        /// Applies the same test as AuthenticatedPeers to one rpc; it is false for an unregistered
        /// rpc.
        /// </summary>
        internal static bool Authenticated(ZRpc rpc)
        {
            Connection connection;
            return connections.TryGetValue(rpc, out connection) && connection.Gate.Ready && !connection.Gate.Unmodified && connection.Peer.m_uid != 0L;
        }

        /// <summary>
        /// Null until the host connection is authenticated, so RequestEdit cannot send before the
        /// handshake completes.
        /// </summary>
        internal static ZRpc ServerRpc
        { get { return server != null && Authenticated(server) ? server : null; } }

        /// <summary>
        /// Hooks ZNet's new-connection, peer-info, disconnect and shutdown methods into this class.
        /// </summary>
        internal static void Install(PatchRegistry p)
        {
            p.Add(typeof(ZNet), "OnNewConnection", new[] { typeof(ZNetPeer) }, typeof(SessionProtocol), "Register", "SendHello", null);
            p.Add(typeof(ZNet), "RPC_PeerInfo", new[] { typeof(ZRpc), typeof(ZPackage) }, typeof(SessionProtocol), "RequireHandshake", null, null);
            p.Add(typeof(ZNet), "Disconnect", new[] { typeof(ZNetPeer) }, typeof(SessionProtocol), "Disconnected", null, null);
            p.Add(typeof(ZNet), "Shutdown", new[] { typeof(bool) }, typeof(SessionProtocol), null, "Close", null);
        }
        static void Register(ZNetPeer peer)
        {
            // Replaces any earlier entry for the same rpc and starts the handshake deadline now.
            connections[peer.m_rpc] = new Connection
            {
                Peer = peer,
                Deadline = Time.unscaledTime + HandshakeTimeout
            };
            if (!ZNet.instance.IsServer()) server = peer.m_rpc;
            MapFeatures.Register(peer);
            MapPins.Register(peer);
            peer.m_rpc.Register<string>(Hello, ReceiveHello);
            peer.m_rpc.Register<string>(Config, ReceiveConfig);
            peer.m_rpc.Register<string>(Ack, ReceiveAck);
            peer.m_rpc.Register<bool>(Permission, ReceivePermission);
            peer.m_rpc.Register<string>(Edit, ReceiveEdit);
            peer.m_rpc.Register<string, string>(EditReply, ReceiveEditReply);
        }
        static void SendHello(ZNetPeer peer)
        {
            peer.m_rpc.Invoke(Hello, ProtocolVersion);
        }
        static void ReceiveHello(ZRpc rpc, string version)
        {
            Connection connection;
            if (!connections.TryGetValue(rpc, out connection)) return;
            if (version != ProtocolVersion)
            {
                Reject(connection, "Incompatible BetterTweaks version/schema.");
                return;
            }
            try
            {
                // The host sends configuration only when the gate accepts this hello.
                if (!connection.Gate.AcceptHello()) return;
                if (ZNet.instance.IsServer()) SendConfig(connection);
            }
            catch (Exception exception)
            {
                Reject(connection, exception.Message);
            }
        }
        /// <summary>
        /// Returning false stops the game's peer-info handler from running; the package bytes and
        /// read position are stored so Replay can run it later.
        /// </summary>
        static bool RequireHandshake(ZRpc rpc, ZPackage pkg)
        {
            Connection connection;
            if (!connections.TryGetValue(rpc, out connection))
            {
                Plugin.Warn("Blocked peer data from an unregistered connection.");
                return false;
            }
            if (connection.Gate.Ready) return true;
            try { connection.Gate.Defer(pkg.GetArray(), pkg.GetPos()); }
            catch (Exception e) { Reject(connection, e.Message); }
            return false;
        }
        static string Snapshot()
        {
            // When host sync is off this serializes null, which the client treats as clearing its
            // overlay.
            return JsonConvert.SerializeObject(Plugin.Settings.On("Server", "serverSyncsConfig") ? Plugin.Settings.Snapshot() : null);
        }
        /// <summary>
        /// Both sides hash the identical JSON string, so the client's token matches the one the
        /// host expects.
        /// </summary>
        static string Token(string json)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(json)));
        }
        static void SendConfig(Connection connection)
        {
            string json = Snapshot();
            SendPermission(connection);
            // The deadline is reset only when the connection is not already awaiting, so repeated
            // resends cannot extend it indefinitely.
            if (!connection.Gate.AwaitingConfiguration) connection.Deadline = Time.unscaledTime + HandshakeTimeout;
            connection.Gate.ExpectConfiguration(Token(json));
            connection.Peer.m_rpc.Invoke(Config, json);
        }
        static void SendPermission(Connection connection)
        {
            if (!connection.Gate.Ready) return;
            bool admin = ZNet.instance.IsAdmin(connection.Peer.m_rpc.GetSocket().GetHostName());
            // Sends only on change; because a null Admin never equals a bool, the first call
            // always sends.
            if (connection.Admin == admin) return;
            connection.Admin = admin;
            connection.Peer.m_rpc.Invoke(Permission, admin);
        }
        static void ReceivePermission(ZRpc rpc, bool admin)
        {
            Connection connection;
            // A client accepts this only from the host, and only after a compatible hello.
            if (!ZNet.instance.IsServer() && rpc == server && connections.TryGetValue(rpc, out connection) && connection.Gate.HasHello)
                Plugin.Settings.SetRemoteAdmin(admin);
        }
        /// <summary>
        /// Throws if the host is not authenticated or if less than half a second has passed since
        /// the last edit.
        /// </summary>
        internal static void RequestEdit(string id, string expected, string value)
        {
            ZRpc rpc = ServerRpc;
            if (rpc == null) throw new InvalidOperationException("Host connection is not ready.");
            if (Time.unscaledTime < nextEdit) throw new InvalidOperationException("Wait a moment before sending another edit.");
            nextEdit = Time.unscaledTime + 0.5f;
            rpc.Invoke(Edit, JsonConvert.SerializeObject(new ConfigEdit { Id = id, Expected = expected, Value = value }));
        }
        static void ReceiveEdit(ZRpc rpc, string json)
        {
            if (!ZNet.instance.IsServer() || !Authenticated(rpc)) return;
            var connection = connections[rpc];
            // A throttled edit is still parsed so its id can be answered; it returns before
            // reaching ApplyRemoteEdit and SendConfig.
            bool throttled = Time.unscaledTime < connection.NextEdit;
            if (!throttled) connection.NextEdit = Time.unscaledTime + 0.25f;
            string id = null, message = "Host accepted the setting.";
            try
            {
                if (!Plugin.Settings.On("Server", "serverSyncsConfig"))
                    throw new InvalidOperationException("Host configuration synchronization is disabled.");
                // Limits the input to 16384 characters and nesting depth to 4, and reads no type
                // names from the JSON.
                if (json == null || json.Length > 16384) throw new FormatException("Configuration edit is too large.");
                var edit = JsonConvert.DeserializeObject<ConfigEdit>(json, new JsonSerializerSettings { MaxDepth = 4, TypeNameHandling = TypeNameHandling.None });
                // Id and Expected are required and length-capped, but Value may be null.
                if (edit == null || edit.Id == null || edit.Id.Length > 512 || edit.Expected == null || edit.Expected.Length > 4096)
                    throw new FormatException("Invalid configuration edit.");
                id = edit.Id;
                if (throttled) { rpc.Invoke(EditReply, id, "Wait a moment before sending another edit."); return; }
                bool admin = ZNet.instance.IsAdmin(rpc.GetSocket().GetHostName());
                Plugin.Settings.ApplyRemoteEdit(edit.Id, edit.Expected, edit.Value, admin);
            }
            catch (Exception e)
            {
                // A throttled edit that fails to parse is dropped without a reply.
                if (throttled) return;
                message = "Configuration edit rejected: " + e.Message;
                Plugin.Warn(message);
            }
            if (id != null) rpc.Invoke(EditReply, id, message);
            // Runs after every unthrottled edit, even a rejected or unparsable one, so the client
            // receives the host's current values.
            SendConfig(connection);
        }
        static void ReceiveEditReply(ZRpc rpc, string id, string message)
        {
            if (!ZNet.instance.IsServer() && rpc == ServerRpc && message != null && message.Length <= 1024) Plugin.Settings.EditResult(id, message);
        }
        static void ReceiveConfig(ZRpc rpc, string json)
        {
            Connection connection;
            // Clients only, and only from the host rpc recorded in Register.
            if (ZNet.instance.IsServer() || server != rpc || !connections.TryGetValue(rpc, out connection)) return;
            try
            {
                if (!connection.Gate.HasHello) throw new FormatException("Configuration before compatible hello.");
                if (json == null || json.Length > 131072) throw new FormatException("Configuration payload too large.");
                var settings = JsonConvert.DeserializeObject<Dictionary<string, string>>(json, new JsonSerializerSettings { MaxDepth = 4, TypeNameHandling = TypeNameHandling.None });
                // A payload of "null" deserializes to null, which removes any overlay.
                if (settings != null) Plugin.Settings.ApplyOverlay(settings);
                else Plugin.Settings.ClearOverlay();
                string token = Token(json);
                // The client expects and acknowledges its own token locally, readying its gate
                // before it sends Ack and replays its deferred peer info.
                connection.Gate.ExpectConfiguration(token);
                connection.Gate.Acknowledge(token);
                rpc.Invoke(Ack, token);
                Replay(connection);
            }
            catch (Exception e)
            {
                Reject(connection, "Invalid server configuration: " + e.Message);
            }
        }
        static void ReceiveAck(ZRpc rpc, string token)
        {
            Connection connection;
            // A token that the gate does not acknowledge, such as one for an outdated snapshot, is
            // ignored.
            if (!ZNet.instance.IsServer() || !connections.TryGetValue(rpc, out connection) || !connection.Gate.Acknowledge(token)) return;
            try { Replay(connection); }
            catch (Exception e) { Reject(connection, e.Message); }
            // Reject disconnects the peer, and the Disconnected hook removes its entry, so the
            // permission is sent only if the connection survived.
            if (connections.ContainsKey(rpc)) SendPermission(connection);
        }
        /// <summary>
        /// Rebuilds the deferred package at its saved read position and invokes the game's
        /// RPC_PeerInfo by reflection; with the gate now ready, RequireHandshake lets it through.
        /// </summary>
        static void Replay(Connection connection)
        {
            int position;
            byte[] data = connection.Gate.TakePending(out position);
            // Nothing was deferred, or it was already taken.
            if (data == null) return;
            var replayed = new ZPackage(data);
            replayed.SetPos(position);
            Patching.Fields.Call(ZNet.instance, "RPC_PeerInfo", new[] { typeof(ZRpc), typeof(ZPackage) }, new object[] { connection.Peer.m_rpc, replayed });
        }
        static void Reject(Connection connection, string reason)
        {
            Plugin.Warn("Connection stopped: " + reason);
            // The entry itself is removed later by the Disconnected hook.
            ZNet.instance.Disconnect(connection.Peer);
        }
        static void Disconnected(ZNetPeer peer)
        {
            connections.Remove(peer.m_rpc);
            // Losing the host on a client resets all session state.
            if (!ZNet.instance.IsServer() && server == peer.m_rpc) Close();
        }
        internal static void Tick()
        {
            bool online = ZNet.instance != null;
            if (connected && !online) Close();
            connected = online;
            if (!online || connections.Count == 0) return;
            // Iterates over a copy, because Reject can remove entries while the loop runs.
            foreach (var entry in connections.Values.ToArray())
            {
                if (!entry.Gate.Ready || entry.Gate.AwaitingConfiguration)
                {
                    if (Time.unscaledTime >= entry.Deadline)
                    {
                        // Only on the host, for a peer that never sent a hello, when enforceMod is
                        // off: the peer is admitted as unmodified and its deferred data is
                        // replayed; every other timeout disconnects.
                        if (ZNet.instance.IsServer() && !entry.Gate.HasHello && !Plugin.Settings.On("Server", "enforceMod"))
                        {
                            Plugin.Warn("Allowing an unmodified peer: shared inventory layouts and mixed-client play are unsupported.");
                            entry.Gate.PermitUnmodified();
                            try { Replay(entry); }
                            catch (Exception e) { Reject(entry, e.Message); }
                        }
                        else Reject(entry, "BetterTweaks configuration handshake timed out.");
                    }
                }
            }
            if (!ZNet.instance.IsServer() || Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 2f;
            string snapshot = Snapshot();
            // On the first poll lastSnapshot is null while Snapshot returns a string, so every
            // ready peer receives configuration.
            bool changed = snapshot != lastSnapshot;
            lastSnapshot = snapshot;
            foreach (var entry in connections.Values.Where(c => c.Gate.Ready && !c.Gate.Unmodified).ToArray())
            {
                // Unchanged settings still re-check admin status, which is sent only when it
                // differs.
                if (changed) SendConfig(entry);
                else SendPermission(entry);
            }
        }
        internal static void Close()
        {
            EquipmentRules.Close();
            ResourceAccess.Close();
            RecyclingPanel.Close();
            SummonFeatures.Close();
            MapFeatures.Close();
            MapPins.Close();
            connections.Clear();
            server = null;
            connected = false;
            lastSnapshot = null;
            nextPoll = nextEdit = 0f;
            // Settings may not exist yet when this runs.
            Plugin.Settings?.Disconnect();
            QuickSlotController.Close();
        }
    }
}
