/*
 * Runs a small protocol over Unity Netcode named messages: clients announce themselves to the
 * host, receive the host's settings and team state, and ask the host to buy upgrades. Tick must be
 * called repeatedly; it rebinds handlers when the NetworkManager singleton changes and tears down
 * when it stops listening. It also resends the client hello and expires an unanswered purchase
 * after 10 seconds. Each message starts with a protocol byte and random nonces. The client nonce
 * identifies the client in the host's peers table; the host nonce, learned from the first accepted
 * snapshot, must match in later buy requests. The host answers each buy with a full snapshot
 * tagged with the request's sequence number, which clears the client's pending request.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CrewUpgrades
{
    internal static class UpgradeNetwork
    {
        /// <summary>
        /// Message names registered and unregistered together in Bind and Shutdown.
        /// </summary>
        private const string Hello = "Evrovia.CrewUpgrades.Hello.1";
        private const string Snapshot = "Evrovia.CrewUpgrades.State.1";
        private const string Buy = "Evrovia.CrewUpgrades.Buy.1";
        /// <summary>
        /// Both sides drop any message whose first byte differs from this value.
        /// </summary>
        private const byte Protocol = 1;
        /// <summary>
        /// Maps a client id to the nonce from its latest hello; only clients listed here receive
        /// snapshots, and AllPeersReady depends on it.
        /// </summary>
        private static readonly Dictionary<ulong, ulong> peers = new Dictionary<ulong, ulong>();
        /// <summary>
        /// Highest buy sequence accepted from each client; a request at or below it is treated as
        /// stale.
        /// </summary>
        private static readonly Dictionary<ulong, ulong> lastRequest = new Dictionary<ulong, ulong>();
        /// <summary>
        /// Earliest realtime at which the host will process the next buy from each client.
        /// </summary>
        private static readonly Dictionary<ulong, float> nextCommand = new Dictionary<ulong, float>();
        private static NetworkManager manager;
        private static CustomMessagingManager messages;
        private static ulong clientNonce;
        private static ulong serverNonce;
        private static ulong sequence;
        /// <summary>
        /// Sequence number of the outstanding client buy; 0 means none, which is why sequence is
        /// pre-incremented before use.
        /// </summary>
        private static ulong pending;
        private static float nextHello;
        private static float pendingUntil;
        private static Action<ulong> disconnected;

        internal static bool Pending { get { return pending != 0; } }

        /// <summary>
        /// False on clients or when unbound. The host's own id is skipped, so a host with no other
        /// clients counts as ready.
        /// </summary>
        internal static bool AllPeersReady
        {
            get
            {
                if (manager == null || !manager.IsServer) return false;
                foreach (ulong id in manager.ConnectedClientsIds)
                    if (id != NetworkManager.ServerClientId && !peers.ContainsKey(id)) return false;
                return true;
            }
        }

        internal static void Tick()
        {
            NetworkManager current = NetworkManager.Singleton;
            if (current == null || !current.IsListening)
            {
                // ReferenceEquals bypasses Unity's overloaded null check, so a destroyed manager
                // that compares equal to null still gets unhooked.
                if (!ReferenceEquals(manager, null)) Shutdown();
                return;
            }
            if (!ReferenceEquals(current, manager)) Bind(current);
            if (!manager.IsServer && Time.realtimeSinceStartup >= nextHello)
            {
                // Hellos repeat every 3 seconds until the runtime is ready, then every 30 seconds.
                nextHello = Time.realtimeSinceStartup + (UpgradeRuntime.Ready ? 30f : 3f);
                SendHello();
            }
            // Drops a buy that got no matching snapshot within its deadline and reports "timeout".
            if (pending != 0 && Time.realtimeSinceStartup > pendingUntil)
            {
                pending = 0;
                UpgradeTerminal.Feedback("timeout");
            }
        }

        private static void Bind(NetworkManager current)
        {
            // Unregisters handlers on the previous manager and clears all per-client tables before
            // hooking the new one.
            Shutdown();
            manager = current;
            messages = manager.CustomMessagingManager;
            clientNonce = Nonce();
            // Only the host makes its own nonce; a client starts at 0 and adopts the nonce of the
            // first snapshot it accepts.
            serverNonce = manager.IsServer ? Nonce() : 0;
            sequence = pending = 0;
            nextHello = 0f;
            UpgradeRuntime.NewConnection();
            // Handlers and the disconnect callback compare manager against this instance, so late
            // callbacks from a replaced manager are ignored.
            NetworkManager captured = manager;
            messages.RegisterNamedMessageHandler(Hello, (sender, reader) =>
            { if (ReferenceEquals(manager, captured)) Guard(() => OnHello(sender, reader)); });
            messages.RegisterNamedMessageHandler(Snapshot, (sender, reader) =>
            { if (ReferenceEquals(manager, captured)) Guard(() => OnSnapshot(sender, reader)); });
            messages.RegisterNamedMessageHandler(Buy, (sender, reader) =>
            { if (ReferenceEquals(manager, captured)) Guard(() => OnBuy(sender, reader)); });
            // Forgets a disconnecting client's nonce, sequence and rate limit; if the local client
            // itself disconnects, the whole binding is torn down.
            disconnected = id =>
            {
                if (!ReferenceEquals(manager, captured)) return;
                peers.Remove(id);
                lastRequest.Remove(id);
                nextCommand.Remove(id);
                if (id == manager.LocalClientId) Shutdown();
            };
            manager.OnClientDisconnectCallback += disconnected;
        }

        /// <summary>
        /// Takes 64 bits of a random GUID and sets the lowest bit, so a nonce is never 0; the
        /// checks use 0 to mean unknown or invalid.
        /// </summary>
        private static ulong Nonce() { return BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0) | 1; }

        private static void SendHello()
        {
            // The payload is one protocol byte plus an 8-byte nonce, which fits in 32 bytes.
            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp))
            {
                byte value = Protocol;
                writer.WriteValueSafe(in value);
                writer.WriteValueSafe(in clientNonce);
                messages.SendNamedMessage(Hello, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void OnHello(ulong sender, FastBufferReader reader)
        {
            // Only the host handles hellos, and only from clients it currently lists as connected.
            if (!manager.IsServer || !manager.ConnectedClients.ContainsKey(sender)) return;
            byte protocol; ulong nonce;
            reader.ReadValueSafe(out protocol);
            reader.ReadValueSafe(out nonce);
            if (protocol != Protocol || nonce == 0) return;
            ulong old;
            // A different nonce means a new client session that restarts its sequence at 1, so the
            // old sequence history must not mark its requests as stale.
            if (peers.TryGetValue(sender, out old) && old != nonce) lastRequest.Remove(sender);
            peers[sender] = nonce;
            // When the runtime isn't ready yet, the client gets state later through Publish, which
            // sends to every registered peer.
            if (UpgradeRuntime.Ready) SendState(sender, 0, null);
        }

        internal static void Publish()
        {
            if (manager == null || !manager.IsServer) return;
            // Iterates a copy of the keys and guards each send separately, so one failing peer
            // does not stop the others.
            foreach (ulong peer in new List<ulong>(peers.Keys)) Guard(() => SendState(peer, 0, null));
            UpgradeTerminal.Refresh();
        }

        private static void SendState(ulong target, ulong reply, string result)
        {
            ulong nonce;
            if (!peers.TryGetValue(target, out nonce)) return;
            // Trip ids are cleared on a validated copy, so they are not sent and the live state is
            // left unchanged.
            TeamProgression transmitted = UpgradeRuntime.State.ValidatedCopy(UpgradeRuntime.Settings);
            transmitted.CompletedTripIds = new string[0];
            string json = JsonUtility.ToJson(new Packet
            {
                Settings = UpgradeRuntime.Settings,
                State = transmitted,
                Result = result,
                Usable = UpgradeRuntime.Ready
            });
            // Both sides enforce this size limit; the exception is caught by Guard at every
            // caller.
            if (json.Length > 24000) throw new InvalidOperationException("Crew state exceeds protocol bound.");
            // The layout is protocol byte, the target's client nonce, the host nonce, the reply
            // sequence (0 for broadcasts), then the JSON text. Fragmented delivery allows payloads
            // larger than one packet.
            using (FastBufferWriter writer = new FastBufferWriter(65536, Allocator.Temp))
            {
                byte value = Protocol;
                writer.WriteValueSafe(in value);
                writer.WriteValueSafe(in nonce);
                writer.WriteValueSafe(in serverNonce);
                writer.WriteValueSafe(in reply);
                writer.WriteValueSafe(json);
                messages.SendNamedMessage(Snapshot, target, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        private static void OnSnapshot(ulong sender, FastBufferReader reader)
        {
            // Only clients accept snapshots, only from the host, and only up to the sender's
            // buffer size.
            if (manager.IsServer || sender != NetworkManager.ServerClientId || reader.Length > 65536) return;
            byte protocol; ulong target, nonce, expected; string json;
            reader.ReadValueSafe(out protocol);
            reader.ReadValueSafe(out target);
            reader.ReadValueSafe(out nonce);
            reader.ReadValueSafe(out expected);
            // A target nonce from an older client session is dropped. Once a host nonce is known,
            // snapshots carrying any other host nonce are dropped.
            if (protocol != Protocol || target != clientNonce || nonce == 0 || (serverNonce != 0 && nonce != serverNonce)) return;
            reader.ReadValueSafe(out json);
            if (json == null || json.Length > 24000) return;
            Packet packet = JsonUtility.FromJson<Packet>(json);
            if (packet == null || packet.Settings == null || packet.State == null) return;
            // Only a strictly older revision is rejected, so a reply at the same revision still
            // delivers its result.
            if (UpgradeRuntime.Ready && packet.State.Revision < UpgradeRuntime.State.Revision) return;
            serverNonce = nonce;
            UpgradeRuntime.AcceptState(packet.Settings, packet.State, packet.Usable);
            // Broadcasts carry reply 0 and never clear a pending request; only the matching
            // sequence does.
            if (expected != 0 && expected == pending)
            {
                pending = 0;
                UpgradeTerminal.Feedback(packet.Result ?? "not-ready");
            }
        }

        internal static void Request(UpgradeKind kind, int expected)
        {
            if (manager == null || !UpgradeRuntime.Ready) { UpgradeTerminal.Feedback("not-ready"); return; }
            // Only one request can be in flight; further requests are ignored silently until a
            // reply or the timeout.
            if (Pending) return;
            // The host applies its own purchase directly, without a message.
            if (manager.IsServer) { UpgradeTerminal.Feedback(UpgradeRuntime.Purchase(manager.LocalClientId, kind, expected)); return; }
            pending = ++sequence; pendingUntil = Time.realtimeSinceStartup + 10f;
            using (FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp))
            {
                byte value = Protocol; int raw = (int)kind;
                writer.WriteValueSafe(in value); writer.WriteValueSafe(in clientNonce); writer.WriteValueSafe(in serverNonce);
                // The field order must match the reads in OnBuy.
                writer.WriteValueSafe(in pending); writer.WriteValueSafe(in raw); writer.WriteValueSafe(in expected);
                messages.SendNamedMessage(Buy, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
            UpgradeTerminal.Refresh();
        }

        private static void OnBuy(ulong sender, FastBufferReader reader)
        {
            if (!manager.IsServer || !UpgradeRuntime.Ready || !manager.ConnectedClients.ContainsKey(sender)) return;
            byte protocol; ulong nonce, server, sequenceNumber; int raw, expected;
            reader.ReadValueSafe(out protocol);
            reader.ReadValueSafe(out nonce);
            reader.ReadValueSafe(out server);
            reader.ReadValueSafe(out sequenceNumber);
            ulong known;
            // Requires the host nonce of the current session, the client nonce from its latest
            // hello, and a nonzero sequence; otherwise the request is dropped without a reply.
            if (protocol != Protocol || server != serverNonce || !peers.TryGetValue(sender, out known) || nonce != known || sequenceNumber == 0) return;
            reader.ReadValueSafe(out raw);
            reader.ReadValueSafe(out expected);
            ulong last;
            // A repeated or older sequence gets a "stale-level" snapshot and no purchase; for
            // example, after sequence 4 is recorded, another 4 is rejected.
            if (lastRequest.TryGetValue(sender, out last) && sequenceNumber <= last) { SendState(sender, sequenceNumber, "stale-level"); return; }
            // The sequence is recorded before the rate check, so a request refused as "busy"
            // cannot be replayed with the same number.
            lastRequest[sender] = sequenceNumber;
            float next;
            if (nextCommand.TryGetValue(sender, out next) && Time.realtimeSinceStartup < next) { SendState(sender, sequenceNumber, "busy"); return; }
            // Requests from one client must be at least 0.25 seconds apart.
            nextCommand[sender] = Time.realtimeSinceStartup + 0.25f;
            // Kinds 0 to 6 match the seven upgrade sections; anything else is answered with
            // "unknown-upgrade".
            string result = raw < 0 || raw > 6 ? "unknown-upgrade" : UpgradeRuntime.Purchase(sender, (UpgradeKind)raw, expected);
            SendState(sender, sequenceNumber, result);
        }

        internal static void Shutdown()
        {
            // Safe to call repeatedly; once manager is null it returns immediately.
            if (ReferenceEquals(manager, null)) return;
            UpgradeRuntime.EndConnection();
            // Unhooking may throw if the manager is already being destroyed; the error is logged
            // and cleanup continues.
            try
            {
                if (disconnected != null) manager.OnClientDisconnectCallback -= disconnected;
                if (messages != null) { messages.UnregisterNamedMessageHandler(Hello); messages.UnregisterNamedMessageHandler(Snapshot); messages.UnregisterNamedMessageHandler(Buy); }
            }
            catch (Exception e) { UpgradeRuntime.Log?.LogDebug(e.Message); }
            manager = null; messages = null; disconnected = null;
            peers.Clear(); lastRequest.Clear(); nextCommand.Clear();
            // Only pending is cleared here; sequence and the nonces are reset in Bind.
            pending = 0;
        }

        /// <summary>
        /// Exceptions from handlers and sends are logged as warnings and swallowed, so one bad
        /// message doesn't break message dispatch.
        /// </summary>
        private static void Guard(Action action)
        { try { action(); } catch (Exception e) { UpgradeRuntime.Log?.LogWarning("Crew network message rejected: " + e.Message); } }

        /// <summary>
        /// JsonUtility serializes only public fields of Serializable types, which is why Packet is
        /// laid out this way.
        /// </summary>
        [Serializable]
        private sealed class Packet
        {
            public UpgradeSettings Settings;
            public TeamProgression State;
            public string Result;
            public bool Usable;
        }
    }
}
