/*
 * Runs a handshake over direct RPC between server and client. Each side sends its exact add-on
 * version on connect, and a peer that sends any other version is rejected. For each validated
 * client, the server's Tick builds one hashed policy packet (revision, enabled flag, overrides,
 * baseline hash) and resends it every three seconds until the client echoes the revision and hash
 * back; if the confirmation deadline passes first, the client is disconnected. The client checks
 * the packet against its own baseline and a recomputed hash, stores the result in the static
 * Server* fields and confirms. All per-peer state sits in static tables keyed by ZRpc, which are
 * cleared together on rejection, disconnect or a new policy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RecipeGate
{
    internal static class Network
    {
        internal const string VersionChannel = "aldarix.recipegate.version.3";
        internal const string MapChannel = "aldarix.recipegate.policy.3";
        internal const string ConfirmChannel = "aldarix.recipegate.ack.3";
        /// <summary>
        /// Written first in every policy packet and fed into the policy hash; ReceiveMap rejects
        /// any other value.
        /// </summary>
        private const int ProtocolVersion = 3;
        /// <summary>
        /// Upper bound in bytes for a built or received policy packet: 64 * 1024 = 65536.
        /// </summary>
        private const int MaxPacket = 64 * 1024;
        /// <summary>
        /// Upper bound in characters for the overrides string, checked both when building and when
        /// receiving a packet.
        /// </summary>
        private const int MaxOverrides = 32 * 1024;

        /// <summary>
        /// Holds connections whose version packet matched exactly. Tick, ReceiveMap and
        /// ReceiveConfirmation act only for members of this set.
        /// </summary>
        private static readonly HashSet<ZRpc> VersionsOk = new HashSet<ZRpc>();
        /// <summary>
        /// Server: hex signature last sent to each client, used only to log the first send of each
        /// new policy.
        /// </summary>
        private static readonly Dictionary<ZRpc, string> Sent = new Dictionary<ZRpc, string>();
        /// <summary>
        /// Server: the revision each client has echoed back. A match with _currentRevision stops
        /// further resends to that client.
        /// </summary>
        private static readonly Dictionary<ZRpc, int> Confirmed = new Dictionary<ZRpc, int>();
        /// <summary>
        /// Server: realtime by which a client must confirm. It is set on the first send of a
        /// revision and later resends do not push it back.
        /// </summary>
        private static readonly Dictionary<ZRpc, float> ConfirmDeadline = new Dictionary<ZRpc, float>();
        /// <summary>
        /// Server: earliest realtime for the next resend, three seconds after each send.
        /// </summary>
        private static readonly Dictionary<ZRpc, float> NextSend = new Dictionary<ZRpc, float>();
        /// <summary>
        /// Hash of the local official catalog, computed once when the class loads. It goes into
        /// every packet, and a client refuses a packet whose baseline hash differs from its own.
        /// </summary>
        private static readonly byte[] OfficialBaseHash = NetworkCore.Hash(OfficialCatalog.CanonicalBytes());

        /// <summary>
        /// Client: the connection RegisterPeer saw. It becomes _authenticatedServer only after that
        /// same connection sends a matching version.
        /// </summary>
        private static ZRpc _expectedServer;
        private static ZRpc _authenticatedServer;
        /// <summary>
        /// Server: the cached packet, with its hash and hex signature below. PreparePacket builds
        /// them lazily and PublishUpdatedMap drops them, so the next Tick rebuilds them under a new
        /// revision.
        /// </summary>
        private static ZPackage _currentPacket;
        private static string _currentSignature;
        private static byte[] _currentHash;
        private static int _currentRevision;
        /// <summary>
        /// Client: the highest revision accepted so far. Lower revisions are refused and equal ones
        /// are accepted again.
        /// </summary>
        private static int _lastRevisionReceived;
        private static bool _registered;
        /// <summary>
        /// Client: realtime before which RequestUpdate will not resend the version packet.
        /// </summary>
        private static float _nextRequest;
        private static string _currentServerKey;

        /// <summary>
        /// Client: true only after a packet from the authenticated server has passed every check.
        /// It is cleared on failure so that RequestUpdate retries.
        /// </summary>
        internal static bool Received;
        internal static bool ServerEnabled;
        /// <summary>
        /// Client: true once ServerEnabled and ServerOverrides hold values, either from an
        /// authenticated packet or from UsePreviousState.
        /// </summary>
        internal static bool ServerStateAvailable;
        internal static string ServerOverrides = "";
        /// <summary>
        /// True only on a client that is connected to its expected server and has no server state
        /// yet. It is always false on a server or with no connection.
        /// </summary>
        internal static bool AwaitingServerPolicy
        {
            get
            {
                return ZNet.instance != null && !ZNet.instance.IsServer()
                       && !ServerStateAvailable
                       && _expectedServer != null && _expectedServer.IsConnected();
            }
        }
        internal static ZRpc ServerConnection { get { return _authenticatedServer; } }
        /// <summary>
        /// Returns false for null. A peer counts as validated only from the moment its exact
        /// version arrives until it is rejected or pruned.
        /// </summary>
        internal static bool IsPeerValidated(ZRpc rpc) { return rpc != null && VersionsOk.Contains(rpc); }
        internal static string CurrentServerKey { get { return _currentServerKey; } }

        /// <summary>
        /// Only sets a once-only flag and logs; the RPC handlers themselves are registered per
        /// connection in RegisterPeer.
        /// </summary>
        internal static void RegisterChannels()
        {
            if (_registered) return;
            _registered = true;
            RecipeGatePlugin.Detalhe("secure sync ready: direct RPC, exact version, and signed policy; the official baseline is not sent over the network.");
        }

        /// <summary>
        /// Called for each new peer. On a client, the peer is taken as the server, all received
        /// state is reset and the first re-request is held back five seconds. On both sides the
        /// handlers are registered on this connection and the local version is sent at once, which
        /// starts validation on the other end.
        /// </summary>
        internal static void RegisterPeer(ZNetPeer peer)
        {
            if (peer == null || peer.m_rpc == null) return;
            try
            {
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                {
                    _expectedServer = peer.m_rpc;
                    _authenticatedServer = null;
                    _currentServerKey = ServerKeyOf(peer);
                    Received = false;
                    ServerStateAvailable = false;
                    ServerEnabled = true;
                    ServerOverrides = "";
                    _lastRevisionReceived = 0;
                    _nextRequest = Time.realtimeSinceStartup + 5f;
                }
                peer.m_rpc.Register<ZPackage>(VersionChannel, ReceiveVersion);
                peer.m_rpc.Register<ZPackage>(MapChannel, ReceiveMap);
                peer.m_rpc.Register<ZPackage>(ConfirmChannel, ReceiveConfirmation);
                peer.m_rpc.Register<ZPackage>(Descoberta.Canal, Descoberta.Receber);
                ZPackage package = new ZPackage();
                package.Write("1.0.2");
                peer.m_rpc.Invoke(VersionChannel, package);
            }
            catch (Exception ex)
            {
                RecipeGatePlugin.Log.LogError("could not register the peer with secure sync: " + ex.Message);
            }
        }

        /// <summary>
        /// Validates a peer's version packet, which must be at most 128 bytes and match the local
        /// version string exactly. On a client, only the connection recorded by RegisterPeer may
        /// validate; a packet from any other connection is logged and ignored, not disconnected. On
        /// a server, a newly validated peer loses any earlier send and confirm records, so Tick
        /// starts its policy handshake from scratch.
        /// </summary>
        private static void ReceiveVersion(ZRpc rpc, ZPackage packet)
        {
            try
            {
                if (packet == null || packet.Size() <= 0 || packet.Size() > 128)
                {
                    Reject(rpc, "invalid version packet");
                    return;
                }
                string version = packet.ReadString();
                if (!string.Equals(version, "1.0.2", StringComparison.Ordinal))
                {
                    Reject(rpc, "remote version " + version + ", required 1.0.2");
                    return;
                }
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                {
                    if (_expectedServer == null || !ReferenceEquals(_expectedServer, rpc))
                    {
                        Invalidate("version received outside the expected direct server connection");
                        return;
                    }
                    _authenticatedServer = rpc;
                }
                VersionsOk.Add(rpc);
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    Sent.Remove(rpc); Confirmed.Remove(rpc); ConfirmDeadline.Remove(rpc); NextSend.Remove(rpc);
                    Tick();
                }
                RecipeGatePlugin.Detalhe("RecipeGate peer validated at version " + version + ".");
            }
            catch (Exception ex)
            {
                Reject(rpc, "unreadable version: " + ex.Message);
            }
        }
        /// <summary>
        /// Returns true on a client, when ZNet is missing, or for a validated peer. Any other peer
        /// on a server is rejected and false is returned.
        /// </summary>
        internal static bool AllowPeerInfo(ZRpc rpc)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || VersionsOk.Contains(rpc)) return true;
            Reject(rpc, "client did not complete RecipeGate verification");
            return false;
        }

        /// <summary>
        /// Drops every per-peer record, sends the version error status and disconnects the matching
        /// peer. Each network step is wrapped so that a failing connection does not stop the rest.
        /// </summary>
        private static void Reject(ZRpc rpc, string reason)
        {
            RecipeGatePlugin.Log.LogWarning("peer rejected: " + reason + ".");
            VersionsOk.Remove(rpc); Sent.Remove(rpc); Confirmed.Remove(rpc); ConfirmDeadline.Remove(rpc); NextSend.Remove(rpc);
            try { if (rpc != null) rpc.Invoke("Error", ZNet.ConnectionStatus.ErrorVersion); } catch { }
            try
            {
                if (ZNet.instance != null && rpc != null)
                {
                    List<ZNetPeer> peers = ZNet.instance.GetPeers();
                    for (int i = 0; i < peers.Count; i++) if (peers[i] != null && peers[i].m_rpc == rpc) { ZNet.instance.Disconnect(peers[i]); break; }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the periodic work. On a client it only retries the version request. On a server
        /// with a ready map it builds the packet if needed, then goes through each ready, validated
        /// peer: it skips peers already confirmed on the current revision, rejects those past their
        /// deadline, waits out the three-second resend gap and otherwise sends a copy. Example:
        /// with a 30-second timeout and sends at t=0, 3, 6 and so on, a peer with no confirmation
        /// by t=30 is rejected on the first Tick after that.
        /// </summary>
        internal static void Tick()
        {
            PrunePeers();
            if (ZNet.instance != null && !ZNet.instance.IsServer()) { RequestUpdate(); return; }
            if (!RecipeGatePlugin.IsServer() || !Mapa.Pronto || Mapa.Derivado == null || ZNet.instance == null) return;
            if (!PreparePacket()) return;
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer == null || peer.m_rpc == null || !peer.IsReady() || !VersionsOk.Contains(peer.m_rpc)) continue;
                int confirmed;
                if (Confirmed.TryGetValue(peer.m_rpc, out confirmed) && confirmed == _currentRevision) continue;
                float deadline;
                if (ConfirmDeadline.TryGetValue(peer.m_rpc, out deadline) && Time.realtimeSinceStartup >= deadline) { Reject(peer.m_rpc, "client did not confirm policy r" + _currentRevision + " on time"); continue; }
                float next;
                if (NextSend.TryGetValue(peer.m_rpc, out next) && Time.realtimeSinceStartup < next) continue;
                try
                {
                    string previous;
                    bool first = !Sent.TryGetValue(peer.m_rpc, out previous) || previous != _currentSignature;
                    // Each send gets its own ZPackage built from the cached bytes, not the cached
                    // package object itself.
                    peer.m_rpc.Invoke(MapChannel, new ZPackage(_currentPacket.GetArray()));
                    Sent[peer.m_rpc] = _currentSignature;
                    NextSend[peer.m_rpc] = Time.realtimeSinceStartup + 3f;
                    if (!ConfirmDeadline.ContainsKey(peer.m_rpc)) ConfirmDeadline[peer.m_rpc] = Time.realtimeSinceStartup + RecipeGatePlugin.PrazoConfirmacaoSegundos();
                    if (first) RecipeGatePlugin.Detalhe("policy r" + _currentRevision + " sent to a client: " + Mapa.Derivado.Count + " items.");
                }
                catch (Exception ex)
                {
                    RecipeGatePlugin.Log.LogWarning("failed to send map over direct RPC: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Client retry: while no policy has been accepted and the server is connected, resends the
        /// version packet at most every ten seconds. Receiving it makes the server reset this
        /// client's records and send the policy again.
        /// </summary>
        private static void RequestUpdate()
        {
            if (Received || _expectedServer == null || !_expectedServer.IsConnected() || Time.realtimeSinceStartup < _nextRequest) return;
            _nextRequest = Time.realtimeSinceStartup + 10f;
            try
            {
                ZPackage package = new ZPackage();
                package.Write("1.0.2");
                _expectedServer.Invoke(VersionChannel, package);
                RecipeGatePlugin.Detalhe("map update requested again.");
            }
            catch (Exception ex)
            {
                RecipeGatePlugin.Detalhe("map request postponed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds an identifier for the server by lowercasing the endpoint string, hashing it,
        /// hex-encoding it and keeping the first 32 characters. Returns null when there is no
        /// socket, the endpoint is empty, or an exception occurs.
        /// </summary>
        private static string ServerKeyOf(ZNetPeer peer)
        {
            try
            {
                if (peer == null || peer.m_socket == null) return null;
                string endpoint = peer.m_socket.GetEndPointString();
                if (string.IsNullOrEmpty(endpoint)) return null;
                string hash = NetworkCore.Hex(NetworkCore.Hash(System.Text.Encoding.UTF8.GetBytes(endpoint.ToLowerInvariant())));
                return hash.Substring(0, 32);
            }
            catch { return null; }
        }

        /// <summary>
        /// Marks server state as available without marking it received, so RequestUpdate keeps
        /// asking for an authenticated policy.
        /// </summary>
        internal static void UsePreviousState(bool isOn, string overrides)
        {
            ServerEnabled = isOn;
            ServerOverrides = overrides ?? "";
            ServerStateAvailable = true;
            Received = false;
        }

        /// <summary>
        /// Server: forces a new policy. Dropping the cached packet makes the Tick below build one
        /// with the next revision, and clearing the tables gives every validated client the new
        /// packet and a new deadline.
        /// </summary>
        internal static void PublishUpdatedMap()
        {
            _currentPacket = null; _currentSignature = null; Sent.Clear(); Confirmed.Clear(); ConfirmDeadline.Clear(); NextSend.Clear(); Tick();
        }

        /// <summary>
        /// Builds the policy packet once per revision and caches it. It refuses to build unless the
        /// derived map has exactly OfficialCatalog.ItemCount entries and the overrides fit
        /// MaxOverrides. The field order here must match the read order in ReceiveMap, and the
        /// same fields go to PolicyHash on both sides.
        /// </summary>
        private static bool PreparePacket()
        {
            try
            {
                if (_currentPacket != null) return true;
                if (Mapa.Derivado == null || Mapa.Derivado.Count != OfficialCatalog.ItemCount)
                {
                    RecipeGatePlugin.Log.LogError("invalid official baseline; policy will not be sent.");
                    return false;
                }
                string overrides = RecipeGatePlugin.SobrescricoesEfetivas();
                if (overrides.Length > MaxOverrides)
                {
                    RecipeGatePlugin.Log.LogError("overrides exceed the safe limit of " + MaxOverrides + " characters; policy will not be sent.");
                    return false;
                }
                // Wraps from int.MaxValue back to 1, so the revision stays positive as ReceiveMap
                // requires.
                _currentRevision = _currentRevision == int.MaxValue ? 1 : _currentRevision + 1;
                byte[] hash = NetworkCore.PolicyHash(ProtocolVersion, "1.0.2", _currentRevision, RecipeGatePlugin.Enabled.Value, overrides, OfficialCatalog.ItemCount, OfficialBaseHash);
                ZPackage packet = new ZPackage();
                packet.Write(ProtocolVersion);
                packet.Write("1.0.2");
                packet.Write(_currentRevision);
                packet.Write(RecipeGatePlugin.Enabled.Value);
                packet.Write(overrides);
                packet.Write(OfficialCatalog.ItemCount);
                // Each byte array is preceded by its length, which is why ReceiveMap reads an int
                // before each array.
                packet.Write(OfficialBaseHash);
                packet.Write(hash);
                if (packet.Size() > MaxPacket)
                {
                    RecipeGatePlugin.Log.LogError("policy exceeds the safe transport limit: " + packet.Size() + " bytes.");
                    return false;
                }
                _currentPacket = packet; _currentHash = hash; _currentSignature = NetworkCore.Hex(hash);
                // A new revision makes every earlier confirmation, deadline and resend time stale.
                Confirmed.Clear(); ConfirmDeadline.Clear(); NextSend.Clear();
                return true;
            }
            catch (Exception ex)
            {
                RecipeGatePlugin.Log.LogError("failed to prepare the secure policy: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Client side of the policy handshake: a server that receives this disconnects the sender,
        /// and only the authenticated server connection may deliver it. The header must pass the
        /// bounds, the baseline hash must equal the local one, and the hash recomputed from the
        /// received fields must equal the one sent. Only then is server state replaced, the
        /// revision recorded and confirmed, and recipes refreshed. Any failure goes to Invalidate,
        /// which keeps earlier state and retries.
        /// </summary>
        private static void ReceiveMap(ZRpc rpc, ZPackage packet)
        {
            if (ZNet.instance == null) return;
            if (ZNet.instance.IsServer()) { Reject(rpc, "client attempted to publish a map"); return; }
            if (_authenticatedServer == null || !ReferenceEquals(_authenticatedServer, rpc) || !VersionsOk.Contains(rpc)) { Invalidate("map received outside the authenticated server connection"); return; }
            try
            {
                if (packet == null || packet.Size() <= 0 || packet.Size() > MaxPacket) throw new InvalidDataException("invalid packet size");
                int protocol = packet.ReadInt();
                string version = packet.ReadString();
                int revision = packet.ReadInt();
                bool isOn = packet.ReadBool();
                string overrides = packet.ReadString();
                int count = packet.ReadInt();
                int baseLength = packet.ReadInt();
                if (baseLength != 32) throw new InvalidDataException("invalid baseline signature length");
                byte[] baseHash = packet.ReadByteArray(baseLength);
                int hashLength = packet.ReadInt();
                if (hashLength != 32) throw new InvalidDataException("invalid policy signature length");
                byte[] hash = packet.ReadByteArray(hashLength);
                // Example: after r5 is accepted, a resend of r5 passes but r4 is refused.
                if (protocol != ProtocolVersion || version != "1.0.2" || revision <= 0 || revision < _lastRevisionReceived || overrides == null || overrides.Length > MaxOverrides || count != OfficialCatalog.ItemCount
                    || baseHash == null || baseHash.Length != 32 || hash == null || hash.Length != 32) throw new InvalidDataException("header is out of bounds");
                if (!NetworkCore.BytesEqual(baseHash, OfficialBaseHash)) throw new InvalidDataException("client official baseline differs from the server baseline");
                if (!NetworkCore.BytesEqual(hash, NetworkCore.PolicyHash(protocol, version, revision, isOn, overrides, count, baseHash))) throw new InvalidDataException("policy SHA-256 does not match");
                Dictionary<string, string> parsed; string fullState; string error;
                // Requiring the written-back state to equal the input exactly refuses override
                // strings that parse but would come back different.
                if (!PoliticaNucleo.TentarLerSobrescricoes(overrides, out parsed, out fullState, out error) || !string.Equals(overrides, fullState, StringComparison.Ordinal)) throw new InvalidDataException("server overrides rejected");
                if (!Mapa.UsarBaseOficial()) throw new InvalidDataException("local official baseline rejected");
                ServerEnabled = isOn;
                ServerOverrides = overrides;
                ServerStateAvailable = true;
                Received = true;
                _lastRevisionReceived = revision;
                SendConfirmation(rpc, revision, hash);
                RecipeGatePlugin.Log.LogInfo("policy r" + revision + " authenticated: " + Mapa.Derivado.Count + " items, " + parsed.Count + " override(s).");
                if (Player.m_localPlayer != null) Gate.RefreshRecipes(Player.m_localPlayer);
                Descoberta.ReportarTudoSemFalhar();
            }
            catch (Exception ex)
            {
                Invalidate("map packet rejected: " + ex.Message);
            }
        }

        /// <summary>
        /// Echoes the version, the revision and the received hash. If sending fails, Received is
        /// cleared so the client asks again.
        /// </summary>
        private static void SendConfirmation(ZRpc rpc, int revision, byte[] hash)
        {
            try
            {
                ZPackage packet = new ZPackage();
                packet.Write("1.0.2");
                packet.Write(revision);
                packet.Write(hash);
                rpc.Invoke(ConfirmChannel, packet);
            }
            catch (Exception ex) { Invalidate("could not confirm the policy: " + ex.Message); }
        }

        /// <summary>
        /// Server side: accepts a confirmation only from a validated peer, for the current
        /// revision, with a hash equal to the current one. On success the deadline and resend timer
        /// are removed, so Tick leaves this peer alone until the next revision; anything else
        /// disconnects the peer.
        /// </summary>
        private static void ReceiveConfirmation(ZRpc rpc, ZPackage packet)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                if (!VersionsOk.Contains(rpc) || packet == null || packet.Size() <= 0 || packet.Size() > 128) throw new InvalidDataException("confirmation is out of bounds");
                string version = packet.ReadString();
                int revision = packet.ReadInt();
                int length = packet.ReadInt();
                if (version != "1.0.2" || revision != _currentRevision || length != 32) throw new InvalidDataException("revision or version mismatch");
                byte[] hash = packet.ReadByteArray(length);
                if (_currentHash == null || !NetworkCore.BytesEqual(hash, _currentHash)) throw new InvalidDataException("hash mismatch");
                Confirmed[rpc] = revision; ConfirmDeadline.Remove(rpc); NextSend.Remove(rpc);
                RecipeGatePlugin.Detalhe("client confirmed policy r" + revision + ".");
                Descoberta.EnviarTudoSemFalhar(rpc);
            }
            catch (Exception ex)
            {
                Reject(rpc, "policy confirmation rejected: " + ex.Message);
            }
        }

        /// <summary>
        /// Client: leaves ServerEnabled and ServerOverrides untouched, so the last authenticated
        /// state stays in force. It only clears Received and zeroes the request timer, so the next
        /// Tick asks again.
        /// </summary>
        private static void Invalidate(string reason)
        {
            Received = false;
            _nextRequest = 0f;
            RecipeGatePlugin.Log.LogWarning(reason + "; " + (ServerStateAvailable && Mapa.Pronto ? "keeping the last authenticated policy" : "crafting remains blocked") + " and retrying.");
        }

        /// <summary>
        /// Resets client-side values to their connect-time defaults without touching connections or
        /// server-side tables.
        /// </summary>
        internal static void ForgetWorldState()
        {
            Received = false; ServerEnabled = true; ServerStateAvailable = false; ServerOverrides = ""; _lastRevisionReceived = 0; _nextRequest = 0f;
        }

        /// <summary>
        /// Full reset of client and server state, including the revision counter, so the next
        /// policy built starts again at r1.
        /// </summary>
        internal static void Forget()
        {
            ForgetWorldState(); VersionsOk.Clear(); Sent.Clear(); Confirmed.Clear(); ConfirmDeadline.Clear(); NextSend.Clear();
            _currentPacket = null; _currentSignature = null; _currentHash = null; _currentRevision = 0; _expectedServer = null; _authenticatedServer = null; _currentServerKey = null;
        }

        /// <summary>
        /// Removes every table entry for validated connections that are null or no longer
        /// connected. The dead connections are collected first so the set is not changed while it
        /// is enumerated.
        /// </summary>
        private static void PrunePeers()
        {
            List<ZRpc> dead = new List<ZRpc>();
            foreach (ZRpc rpc in VersionsOk) if (rpc == null || !rpc.IsConnected()) dead.Add(rpc);
            for (int i = 0; i < dead.Count; i++) { VersionsOk.Remove(dead[i]); Sent.Remove(dead[i]); Confirmed.Remove(dead[i]); ConfirmDeadline.Remove(dead[i]); NextSend.Remove(dead[i]); }
        }
    }
}
