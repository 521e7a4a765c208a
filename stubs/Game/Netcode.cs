// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections: the network
// manager, named messages and the fast buffers. Offline (no manager listening) by default; a host
// and its clients talk over loopback TCP, and what a peer receives reaches its handlers on its own
// frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { ReliableSequenced = 3 }

    public struct FastBufferWriter : IDisposable
    {
        private MemoryStream _stream;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { _stream = new MemoryStream(size); }

        /// <summary>The length in characters, then the characters: one byte each, or two.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            var w = new BinaryWriter(_stream, Encoding.Unicode, true);
            w.Write((uint)s.Length);
            foreach (var c in s)
                if (oneByteChars) w.Write((byte)c); else w.Write((ushort)c);
        }

        public byte[] ToArray() => _stream.ToArray();
        public void Dispose() { _stream?.Dispose(); }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly BinaryReader _reader;

        public FastBufferReader(byte[] buffer, Allocator allocator) { _reader = new BinaryReader(new MemoryStream(buffer)); }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            var length = _reader.ReadUInt32();
            var sb = new StringBuilder((int)length);
            for (var i = 0; i < length; i++) sb.Append(oneByteChars ? (char)_reader.ReadByte() : (char)_reader.ReadUInt16());
            s = sb.ToString();
        }

        public void Dispose() => _reader?.Dispose();
    }

    public class NetworkObject : MonoBehaviour { }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>The client that owns it; the game sets it when it spawns the object.</summary>
        public ulong OwnerClientId { get; set; }
        public bool IsOwner => NetworkManager.LocalId == OwnerClientId;
    }

    public class CustomMessagingManager : Il2CppSystem.Object
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();
        private readonly NetworkManager _manager;

        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            _manager.Send(clientId, messageName, messageStream.ToArray());

        /// <summary>A message as it arrives from a peer.</summary>
        public void Receive(ulong sender, string name, byte[] payload)
        {
            if (!_handlers.TryGetValue(name, out var handler)) return;
            using var reader = new FastBufferReader(payload, Allocator.Temp);
            handler(sender, reader);
        }
    }

    /// <summary>
    /// The session: offline until StartHost or StartClient. The host is client 0 and hands out the
    /// ids from 1 up; every frame it sends on and receives what the peers sent.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        private readonly Queue<(ulong Sender, string Name, byte[] Payload)> _inbox = new();
        private readonly Dictionary<ulong, Peer> _peers = new();
        private TcpListener _listener;
        private ulong _nextClientId = 1;

        public static NetworkManager Singleton { get; private set; }

        internal static ulong LocalId => Singleton != null && Singleton.IsListening ? Singleton.LocalClientId : 0UL;

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyCollection<ulong> ConnectedClientsIds { get { lock (_peers) return new List<ulong>(_peers.Keys); } }

        /// <summary>Raised on the frame loop with the id of a client that joined (on the host and on that client).</summary>
        public event Action<ulong> OnClientConnectedCallback;

        public void Awake()
        {
            Singleton = this;
            Frames.EarlyUpdate += Pump;
        }

        /// <summary>Listens on 127.0.0.1:port as the server and as client 0.</summary>
        public bool StartHost(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Begin(server: true, 0UL);
            new Thread(Accept) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>Connects to a host on 127.0.0.1:port and takes the id it hands out.</summary>
        public bool StartClient(int port)
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            var peer = new Peer(tcp);
            var id = peer.Reader.ReadUInt64();
            lock (_peers) _peers[0UL] = peer;
            Begin(server: false, id);
            lock (_inbox) _inbox.Enqueue((id, null, null));
            new Thread(() => Listen(0UL, peer)) { IsBackground = true }.Start();
            return true;
        }

        public void Shutdown()
        {
            IsListening = false;
            _listener?.Stop();
            lock (_peers) { foreach (var p in _peers.Values) p.Tcp.Close(); _peers.Clear(); }
        }

        private void Begin(bool server, ulong id)
        {
            IsServer = server;
            LocalClientId = id;
            CustomMessagingManager = new CustomMessagingManager(this);
            IsListening = true;
        }

        private void Accept()
        {
            try
            {
                while (IsListening)
                {
                    var peer = new Peer(_listener.AcceptTcpClient());
                    var id = _nextClientId++;
                    lock (peer.Writer) { peer.Writer.Write(id); peer.Writer.Flush(); }
                    lock (_peers) _peers[id] = peer;
                    lock (_inbox) _inbox.Enqueue((id, null, null));
                    new Thread(() => Listen(id, peer)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>Frames: the name, then the payload's length and bytes.</summary>
        private void Listen(ulong sender, Peer peer)
        {
            try
            {
                while (true)
                {
                    var name = peer.Reader.ReadString();
                    var payload = peer.Reader.ReadBytes(peer.Reader.ReadInt32());
                    lock (_inbox) _inbox.Enqueue((sender, name, payload));
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            lock (_peers) _peers.Remove(sender);
        }

        internal void Send(ulong clientId, string name, byte[] payload)
        {
            Peer peer;
            lock (_peers) _peers.TryGetValue(clientId, out peer);
            if (peer == null) return;
            lock (peer.Writer)
            {
                peer.Writer.Write(name);
                peer.Writer.Write(payload.Length);
                peer.Writer.Write(payload);
                peer.Writer.Flush();
            }
        }

        /// <summary>What arrived since the last frame, handed to the handlers in order.</summary>
        private void Pump()
        {
            if (WasCollected) { Frames.EarlyUpdate -= Pump; return; }
            while (true)
            {
                (ulong Sender, string Name, byte[] Payload) m;
                lock (_inbox)
                {
                    if (_inbox.Count == 0) return;
                    m = _inbox.Dequeue();
                }
                if (m.Name == null) OnClientConnectedCallback?.Invoke(m.Sender);
                else CustomMessagingManager?.Receive(m.Sender, m.Name, m.Payload);
            }
        }

        private sealed class Peer
        {
            public Peer(TcpClient tcp)
            {
                Tcp = tcp;
                var stream = tcp.GetStream();
                Reader = new BinaryReader(stream);
                Writer = new BinaryWriter(stream);
            }

            public TcpClient Tcp { get; }
            public BinaryReader Reader { get; }
            public BinaryWriter Writer { get; }
        }
    }
}
