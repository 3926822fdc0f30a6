// Stand-in for Unity Netcode for GameObjects (Unity.Netcode, Unity.Collections): a network manager
// whose host listens on the loopback address at Port and whose clients connect to it, named
// messages dispatched on the main thread during the frame loop, fixed-capacity buffers, and the
// client and server RPCs of the game's NetworkBehaviours. Only this machine is ever reached.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    /// <summary>Capacity is fixed at construction; writing past it throws. Strings are length-prefixed.</summary>
    public sealed class FastBufferWriter : IDisposable
    {
        readonly byte[] buffer;
        int position;

        /// <summary>
        /// The allocator is ignored and a managed array backs the buffer, so Dispose frees nothing;
        /// here the writer and reader are classes, where Netcode's are structs.
        /// </summary>
        public FastBufferWriter(int size, Collections.Allocator allocator) { buffer = new byte[size]; }

        public int Length => position;

        Span<byte> Take(int count)
        {
            if (position + count > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            position += count;
            return buffer.AsSpan(position - count, count);
        }

        public void WriteValueSafe(in byte value) { Take(1)[0] = value; }
        public void WriteValueSafe(in int value) { BinaryPrimitives.WriteInt32LittleEndian(Take(4), value); }
        public void WriteValueSafe(in ulong value) { BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value); }

        /// <summary>
        /// Ignores oneByteChars and writes an int byte count followed by UTF-8. Netcode writes a
        /// uint char count and then two bytes per char, or one byte per char with oneByteChars.
        /// </summary>
        public void WriteValueSafe(string value, bool oneByteChars = false)
        {
            byte[] text = Encoding.UTF8.GetBytes(value);
            WriteValueSafe(text.Length);
            text.CopyTo(Take(text.Length));
        }

        public byte[] ToArray() => buffer.AsSpan(0, position).ToArray();

        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] data;
        int position;

        internal FastBufferReader(byte[] data) { this.data = data; }

        public int Length => data.Length;

        ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || position + count > data.Length) throw new OverflowException("Reading past the end of the buffer");
            position += count;
            return data.AsSpan(position - count, count);
        }

        public void ReadValueSafe(out byte value) { value = Take(1)[0]; }
        public void ReadValueSafe(out int value) { value = BinaryPrimitives.ReadInt32LittleEndian(Take(4)); }
        public void ReadValueSafe(out ulong value) { value = BinaryPrimitives.ReadUInt64LittleEndian(Take(8)); }

        public void ReadValueSafe(out string value, bool oneByteChars = false)
        {
            ReadValueSafe(out int length);
            value = Encoding.UTF8.GetString(Take(length));
        }
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public sealed class CustomMessagingManager
    {
        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }

        public void UnregisterNamedMessageHandler(string name) { handlers.Remove(name); }

        /// <summary>
        /// networkDelivery is ignored: every message goes over one ordered TCP link.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            manager.Send(clientId, name, messageStream.ToArray());
        }

        internal void Dispatch(ulong sender, string name, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(payload));
        }
    }

    public sealed class NetworkClient
    {
        public ulong ClientId;
    }

    /// <summary>
    /// Frames on the wire: length, kind (0 your id, 1 connected, 2 disconnected, 3 message), client
    /// id, then for a message its name and payload. Reader threads queue what arrives; Update runs
    /// it on the main thread.
    /// </summary>
    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        internal const string Rpc = "__rpc";
        public static NetworkManager Singleton { get; private set; }
        public ushort Port = 7777;
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        /// <summary>
        /// Filled and writable on clients too; Netcode's ConnectedClients is read-only and throws
        /// NotServerException when read on a client.
        /// </summary>
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new Dictionary<ulong, NetworkClient>();
        public List<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        readonly Dictionary<ulong, NetworkStream> links = new Dictionary<ulong, NetworkStream>();
        TcpListener listener;
        ulong nextClientId = 1;

        void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
            CustomMessagingManager.RegisterNamedMessageHandler(Rpc, (sender, reader) => NetworkBehaviour.Receive(reader));
        }

        public bool StartHost()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            IsListening = IsServer = IsClient = true;
            LocalClientId = ServerClientId;
            ConnectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            new Thread(Accept) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>
        /// Connects at once and throws if no host is listening, where Netcode connects in the
        /// background. IsListening stays false here until the host's id frame arrives.
        /// </summary>
        public bool StartClient()
        {
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, Port);
            lock (links) links[ServerClientId] = client.GetStream();
            IsClient = true;
            new Thread(() => Read(ServerClientId, client.GetStream())) { IsBackground = true }.Start();
            return true;
        }

        public void Shutdown()
        {
            listener?.Stop();
            lock (links)
            {
                foreach (NetworkStream link in links.Values) link.Close();
                links.Clear();
            }
            IsListening = IsServer = IsClient = false;
            ConnectedClients.Clear();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    NetworkStream link = client.GetStream();
                    ulong id = Interlocked.Increment(ref nextClientId) - 1;
                    inbox.Enqueue(() =>
                    {
                        foreach (ulong known in ConnectedClients.Keys) Write(link, 1, known, "", Array.Empty<byte>());
                        Write(link, 0, id, "", Array.Empty<byte>());
                        lock (links)
                        {
                            foreach (NetworkStream other in links.Values) Write(other, 1, id, "", Array.Empty<byte>());
                            links[id] = link;
                        }
                        ConnectedClients[id] = new NetworkClient { ClientId = id };
                        OnClientConnectedCallback?.Invoke(id);
                    });
                    new Thread(() => Read(id, link)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Read(ulong from, NetworkStream link)
        {
            try
            {
                BinaryReader reader = new BinaryReader(link);
                while (true)
                {
                    BinaryReader frame = new BinaryReader(new MemoryStream(reader.ReadBytes(reader.ReadInt32())));
                    byte kind = frame.ReadByte();
                    ulong id = frame.ReadUInt64();
                    string name = frame.ReadString();
                    byte[] payload = frame.ReadBytes(frame.ReadInt32());
                    inbox.Enqueue(() => Handle(from, kind, id, name, payload));
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            inbox.Enqueue(() => Lost(from));
        }

        void Handle(ulong from, byte kind, ulong id, string name, byte[] payload)
        {
            if (kind == 0) { LocalClientId = id; IsListening = true; }
            // A client here raises OnClientConnectedCallback for every client it learns of, where
            // Netcode on a client raises it only for its own id.
            if (kind <= 1) { ConnectedClients[id] = new NetworkClient { ClientId = id }; OnClientConnectedCallback?.Invoke(id); }
            if (kind == 2) { ConnectedClients.Remove(id); OnClientDisconnectCallback?.Invoke(id); }
            if (kind == 3) CustomMessagingManager.Dispatch(IsServer ? from : id, name, payload);
        }

        void Lost(ulong from)
        {
            if (IsServer)
            {
                lock (links)
                {
                    links.Remove(from);
                    foreach (NetworkStream other in links.Values) Write(other, 2, from, "", Array.Empty<byte>());
                }
                if (ConnectedClients.Remove(from)) OnClientDisconnectCallback?.Invoke(from);
            }
            else if (IsClient)
            {
                ulong self = LocalClientId;
                Shutdown();
                OnClientDisconnectCallback?.Invoke(self);
            }
        }

        void Update()
        {
            while (inbox.TryDequeue(out Action action))
            {
                try { action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void Send(ulong clientId, string name, byte[] payload)
        {
            if (IsServer && clientId == LocalClientId) { inbox.Enqueue(() => CustomMessagingManager.Dispatch(LocalClientId, name, payload)); return; }
            NetworkStream link;
            lock (links) links.TryGetValue(IsServer ? clientId : ServerClientId, out link);
            if (link != null) Write(link, 3, LocalClientId, name, payload);
        }

        static void Write(NetworkStream link, byte kind, ulong id, string name, byte[] payload)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(body);
            writer.Write(kind); writer.Write(id); writer.Write(name); writer.Write(payload.Length); writer.Write(payload);
            byte[] frame = body.ToArray();
            try
            {
                lock (link)
                {
                    link.Write(BitConverter.GetBytes(frame.Length));
                    link.Write(frame);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// The game's networked objects. ClientRpc on the server also runs the call on every client;
    /// ServerRpc on a client sends the call to the host instead of running it here.
    /// </summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>
        /// Sends to each client but the host and never runs the method itself, where a [ClientRpc]
        /// called on the host also runs there.
        /// </summary>
        protected void ClientRpc(string method, params int[] args)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer) return;
            foreach (ulong client in manager.ConnectedClientsIds)
                if (client != manager.LocalClientId) manager.Send(client, NetworkManager.Rpc, Encode(method, args));
        }

        protected bool ServerRpc(string method, params int[] args)
        {
            NetworkManager manager = NetworkManager.Singleton;
            // No ownership check is made, while a real [ServerRpc] by default only goes through
            // when called from the object's owner.
            if (manager == null || !manager.IsListening || manager.IsServer) return true;
            manager.Send(NetworkManager.ServerClientId, NetworkManager.Rpc, Encode(method, args));
            return false;
        }

        byte[] Encode(string method, int[] args)
        {
            using FastBufferWriter writer = new FastBufferWriter(256 + 4 * args.Length, Collections.Allocator.Temp);
            writer.WriteValueSafe(GetType().FullName);
            writer.WriteValueSafe(method);
            writer.WriteValueSafe(args.Length);
            foreach (int arg in args) writer.WriteValueSafe(arg);
            return writer.ToArray();
        }

        internal static void Receive(FastBufferReader reader)
        {
            reader.ReadValueSafe(out string type);
            reader.ReadValueSafe(out string method);
            reader.ReadValueSafe(out int count);
            object[] args = new object[count];
            for (int i = 0; i < count; i++) { reader.ReadValueSafe(out int value); args[i] = value; }
            // Calls the first live object whose type has that full name, with int arguments only,
            // where Netcode routes the call by network object id and behaviour index.
            NetworkBehaviour target = FindObjectsOfType<NetworkBehaviour>().FirstOrDefault(b => b.GetType().FullName == type);
            MethodInfo call = target?.GetType().GetMethod(method);
            if (call == null) return;
            ParameterInfo[] parameters = call.GetParameters();
            for (int i = 0; i < count; i++) args[i] = Convert.ChangeType(args[i], parameters[i].ParameterType);
            call.Invoke(target, args);
        }
    }
}
