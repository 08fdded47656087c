// Stand-in for Photon's servers: a plain loopback TCP relay (the launcher's `serve` mode), its wire format and the client transport that talks to it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Debug = UnityEngine.Debug;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>What a relay message does; it is the first byte of each message.</summary>
    internal enum Op : byte { Join = 1, Joined, JoinFailed, Leave, PlayerEntered, PlayerLeft, RoomProps, PlayerProps, Event, Rpc, Instantiate, Destroy, Ping, Pong }

    /// <summary>
    /// Messages are an int32 length (little-endian) and that many bytes: an Op byte, then BinaryWriter fields. Payloads
    /// (event content, RPC data, instantiation data, each property key and value) are byte blocks of one encoded
    /// value, so the relay routes and keeps them without understanding the game's types.
    /// </summary>
    internal static class Wire
    {
        const int MaxMessage = 16 << 20;

        public static byte[] Message(Op op, Action<BinaryWriter> write = null)
        {
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            writer.Write(0);
            writer.Write((byte)op);
            write?.Invoke(writer);
            writer.Flush();
            byte[] bytes = buffer.ToArray();
            BitConverter.GetBytes(bytes.Length - 4).CopyTo(bytes, 0);
            if (!BitConverter.IsLittleEndian) Array.Reverse(bytes, 0, 4);
            return bytes;
        }

        /// <summary>The next message body (Op byte first), or null at the end of the stream.</summary>
        public static byte[] Read(Stream stream)
        {
            byte[] head = Fill(stream, 4);
            if (head == null) return null;
            int length = head[0] | head[1] << 8 | head[2] << 16 | head[3] << 24;
            if (length < 1 || length > MaxMessage) throw new IOException("bad relay message length " + length);
            return Fill(stream, length) ?? throw new EndOfStreamException();
        }

        static byte[] Fill(Stream stream, int count)
        {
            var bytes = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(bytes, read, count - read);
                if (n <= 0) return read == 0 ? null : throw new EndOfStreamException();
                read += n;
            }
            return bytes;
        }

        public static BinaryReader Reader(byte[] message, out Op op) { var r = new BinaryReader(new MemoryStream(message)); op = (Op)r.ReadByte(); return r; }
        public static void Block(this BinaryWriter w, byte[] block) { w.Write(block.Length); w.Write(block); }
        public static byte[] Block(this BinaryReader r) => r.ReadBytes(r.ReadInt32());
        public static void Ints(this BinaryWriter w, int[] values) { w.Write(values == null ? -1 : values.Length); foreach (int v in values ?? new int[0]) w.Write(v); }
        public static int[] Ints(this BinaryReader r) { int n = r.ReadInt32(); if (n < 0) return null; var a = new int[n]; for (int i = 0; i < n; i++) a[i] = r.ReadInt32(); return a; }
    }

    /// <summary>Encodes one value with a tag byte: primitives, strings, arrays, Hashtables, Vector2/3, Quaternion, PhotonView (its id), Player (its actor) and PhotonPeer.RegisterType types.</summary>
    internal static class NetCodec
    {
        enum Tag : byte { Null, Bool, Byte, Short, Int, Long, Float, Double, String, Bytes, Array, Hashtable, Vector2, Vector3, Quaternion, View, Player, Custom }
        static readonly Dictionary<Type, Tag> tags = new Dictionary<Type, Tag>
        {
            { typeof(object), Tag.Null }, { typeof(bool), Tag.Bool }, { typeof(byte), Tag.Byte }, { typeof(short), Tag.Short }, { typeof(int), Tag.Int },
            { typeof(long), Tag.Long }, { typeof(float), Tag.Float }, { typeof(double), Tag.Double }, { typeof(string), Tag.String },
            { typeof(Hashtable), Tag.Hashtable }, { typeof(Vector2), Tag.Vector2 }, { typeof(Vector3), Tag.Vector3 }, { typeof(Quaternion), Tag.Quaternion },
            { typeof(PhotonView), Tag.View }, { typeof(Player), Tag.Player },
        };
        public static readonly byte[] NullBlock = { (byte)Tag.Null };

        public static byte[] Encode(object value)
        {
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            Write(writer, value);
            writer.Flush();
            return buffer.ToArray();
        }
        public static object Decode(byte[] block) => Read(new BinaryReader(new MemoryStream(block)));

        static void Write(BinaryWriter w, object value)
        {
            if (value != null && PhotonPeer.customTypes.TryGetValue(value.GetType(), out var custom))
            {
                w.Write((byte)Tag.Custom); w.Write(custom.code); w.Block(custom.serialize(value) ?? new byte[0]);
                return;
            }
            switch (value)
            {
                case null: w.Write((byte)Tag.Null); break;
                case bool v: w.Write((byte)Tag.Bool); w.Write(v); break;
                case byte v: w.Write((byte)Tag.Byte); w.Write(v); break;
                case short v: w.Write((byte)Tag.Short); w.Write(v); break;
                case int v: w.Write((byte)Tag.Int); w.Write(v); break;
                case long v: w.Write((byte)Tag.Long); w.Write(v); break;
                case float v: w.Write((byte)Tag.Float); w.Write(v); break;
                case double v: w.Write((byte)Tag.Double); w.Write(v); break;
                case string v: w.Write((byte)Tag.String); w.Write(v); break;
                case byte[] v: w.Write((byte)Tag.Bytes); w.Block(v); break;
                case Vector2 v: w.Write((byte)Tag.Vector2); w.Write(v.x); w.Write(v.y); break;
                case Vector3 v: w.Write((byte)Tag.Vector3); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                case Quaternion v: w.Write((byte)Tag.Quaternion); w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); break;
                case PhotonView v: w.Write((byte)Tag.View); w.Write(v.ViewID); break;
                case Player v: w.Write((byte)Tag.Player); w.Write(v.ActorNumber); break;
                case Hashtable v:
                    w.Write((byte)Tag.Hashtable); w.Write(v.Count);
                    foreach (var kv in v) { Write(w, kv.Key); Write(w, kv.Value); }
                    break;
                case Array v:
                    w.Write((byte)Tag.Array); WriteType(w, v.GetType().GetElementType()); w.Write(v.Length);
                    foreach (object item in v) Write(w, item);
                    break;
                // Types outside this list throw unless registered with PhotonPeer.RegisterType,
                // including Dictionary types, which Photon's own serializer carries natively.
                default: throw new NotSupportedException("the network cannot carry a " + value.GetType().FullName + " (register it with PhotonPeer.RegisterType)");
            }
        }

        static void WriteType(BinaryWriter w, Type type)
        {
            if (PhotonPeer.customTypes.TryGetValue(type, out var custom)) { w.Write((byte)Tag.Custom); w.Write(custom.code); }
            else if (type.IsArray) { w.Write((byte)Tag.Array); WriteType(w, type.GetElementType()); }
            else if (tags.TryGetValue(type, out Tag tag)) w.Write((byte)tag);
            else throw new NotSupportedException("the network cannot carry arrays of " + type.FullName);
        }

        static Type ReadType(BinaryReader r)
        {
            var tag = (Tag)r.ReadByte();
            if (tag == Tag.Custom) return CustomByCode(r.ReadByte()).Key;
            if (tag == Tag.Array) return ReadType(r).MakeArrayType();
            foreach (var kv in tags) if (kv.Value == tag) return kv.Key;
            throw new InvalidDataException("unknown element type tag " + tag);
        }

        static KeyValuePair<Type, (byte code, SerializeMethod serialize, DeserializeMethod deserialize)> CustomByCode(byte code)
        {
            foreach (var kv in PhotonPeer.customTypes) if (kv.Value.code == code) return kv;
            throw new InvalidDataException("custom type code " + code + " is not registered here (PhotonPeer.RegisterType)");
        }

        static object Read(BinaryReader r)
        {
            var tag = (Tag)r.ReadByte();
            switch (tag)
            {
                case Tag.Null: return null;
                case Tag.Bool: return r.ReadBoolean();
                case Tag.Byte: return r.ReadByte();
                case Tag.Short: return r.ReadInt16();
                case Tag.Int: return r.ReadInt32();
                case Tag.Long: return r.ReadInt64();
                case Tag.Float: return r.ReadSingle();
                case Tag.Double: return r.ReadDouble();
                case Tag.String: return r.ReadString();
                case Tag.Bytes: return r.Block();
                case Tag.Vector2: return new Vector2(r.ReadSingle(), r.ReadSingle());
                case Tag.Vector3: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case Tag.Quaternion: return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case Tag.View: return PhotonNetwork.GetPhotonView(r.ReadInt32());
                case Tag.Player: return PhotonNetwork.CurrentRoom?.GetPlayer(r.ReadInt32());
                case Tag.Custom: { var custom = CustomByCode(r.ReadByte()); return custom.Value.deserialize(r.Block()); }
                case Tag.Hashtable:
                {
                    int count = r.ReadInt32();
                    var table = new Hashtable(count);
                    for (int i = 0; i < count; i++) { object key = Read(r); table[key] = Read(r); }
                    return table;
                }
                case Tag.Array:
                {
                    Type element = ReadType(r);
                    var array = Array.CreateInstance(element, r.ReadInt32());
                    for (int i = 0; i < array.Length; i++) array.SetValue(Read(r), i);
                    return array;
                }
                default: throw new InvalidDataException("unknown value tag " + tag);
            }
        }

        /// <summary>Property changes travel as (key block, value block) pairs; a null value block removes the key.</summary>
        public static List<(byte[] key, byte[] value)> Blocks(Hashtable changes) => changes.Select(kv => (Encode(kv.Key), Encode(kv.Value))).ToList();
        public static Hashtable Table(List<(byte[] key, byte[] value)> blocks)
        {
            var table = new Hashtable();
            foreach (var (key, value) in blocks) table[Decode(key)] = Decode(value);
            return table;
        }
        public static void WriteBlocks(this BinaryWriter w, ICollection<(byte[] key, byte[] value)> blocks)
        {
            w.Write(blocks.Count);
            foreach (var (key, value) in blocks) { w.Block(key); w.Block(value); }
        }
        public static List<(byte[] key, byte[] value)> ReadBlocks(this BinaryReader r)
        {
            int count = r.ReadInt32();
            var list = new List<(byte[], byte[])>(count);
            for (int i = 0; i < count; i++) list.Add((r.Block(), r.Block()));
            return list;
        }
    }

    /// <summary>
    /// The client side: one TCP connection to the relay. A reader thread queues what arrives (answering the clock
    /// pongs itself) and a timer pings every second, so an idle launcher stays connected; Service() applies the
    /// queue on the main thread. Time is the relay's clock (offset taken from the fastest ping round trip).
    /// </summary>
    public sealed class RelayTransport : IPhotonTransport
    {
        sealed class Link
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
            public readonly ConcurrentQueue<byte[]> Inbox = new ConcurrentQueue<byte[]>();
            public Timer Pinger;
            public volatile bool Closing;
        }

        static readonly byte[] Lost = new byte[0];
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly object clockLock = new object();
        double offset, bestRoundTrip = double.MaxValue;
        Link link;

        public double Time { get { lock (clockLock) return clock.Elapsed.TotalSeconds + offset; } }

        public void Connect(AppSettings settings, string nickName)
        {
            var l = new Link();
            try
            {
                l.Tcp = new TcpClient { NoDelay = true, ReceiveTimeout = 5000, SendTimeout = 5000 };
                l.Tcp.Connect(settings.Server, settings.Port);
                l.Stream = l.Tcp.GetStream();
                // Connecting blocks the caller until the TCP connect and three ping round trips
                // finish, each wait capped at 5 seconds, and NetworkInbound.Connected or
                // Disconnected runs before Connect returns; Photon instead connects in the
                // background and reports through callbacks during later service calls.
                for (int i = 0; i < 3; i++)
                {
                    Send(l, Ping());
                    byte[] pong = Wire.Read(l.Stream) ?? throw new EndOfStreamException("the relay closed the connection");
                    OnPong(pong);
                }
                l.Tcp.ReceiveTimeout = 30000; // the relay answers every ping within a second
            }
            catch (Exception e)
            {
                l.Tcp?.Close();
                Debug.LogError("[Photon] relay " + settings.Server + ":" + settings.Port + " not reachable: " + e.Message);
                NetworkInbound.Disconnected(DisconnectCause.ExceptionConnect);
                return;
            }
            link = l;
            new Thread(() => ReadLoop(l)) { IsBackground = true, Name = "relay reader" }.Start();
            l.Pinger = new Timer(_ => Send(l, Ping()), null, 1000, 1000);
            Debug.Log("[Photon] connected to relay " + settings.Server + ":" + settings.Port);
            NetworkInbound.Connected();
        }

        public void Disconnect()
        {
            Link l = link;
            link = null;
            if (l == null) return;
            Send(l, Wire.Message(Op.Leave));
            Close(l);
        }

        static void Close(Link l)
        {
            l.Closing = true;
            l.Pinger?.Dispose();
            try { l.Tcp.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
            l.Tcp.Close();
        }

        byte[] Ping() { double now; lock (clockLock) now = clock.Elapsed.TotalSeconds; return Wire.Message(Op.Ping, w => w.Write(now)); }

        void OnPong(byte[] message)
        {
            BinaryReader r = Wire.Reader(message, out Op op);
            if (op != Op.Pong) throw new InvalidDataException("expected a pong, got " + op);
            double sent = r.ReadDouble(), relayTime = r.ReadDouble();
            lock (clockLock)
            {
                double now = clock.Elapsed.TotalSeconds, roundTrip = now - sent;
                if (roundTrip > bestRoundTrip) return;
                bestRoundTrip = roundTrip;
                offset = relayTime + roundTrip / 2 - now;
            }
        }

        void ReadLoop(Link l)
        {
            try
            {
                byte[] message;
                while ((message = Wire.Read(l.Stream)) != null)
                {
                    if ((Op)message[0] == Op.Pong) OnPong(message); else l.Inbox.Enqueue(message);
                }
            }
            catch (Exception e) { if (!l.Closing) Console.WriteLine("[Photon] relay connection lost: " + e.Message); }
            l.Inbox.Enqueue(Lost);
        }

        static void Send(Link l, byte[] message)
        {
            if (l == null || l.Closing) return;
            try { lock (l) l.Stream.Write(message, 0, message.Length); }
            catch (Exception) { l.Closing = true; l.Pinger?.Dispose(); l.Inbox.Enqueue(Lost); }
        }

        void Send(Op op, Action<BinaryWriter> write)
        {
            if (link == null) return;
            byte[] message;
            try { message = Wire.Message(op, write); }
            catch (Exception e) { Debug.LogError("[Photon] " + op + " not sent: " + e.Message); return; }
            Send(link, message);
        }

        public void JoinRoom(string roomName, bool create, string nickName, Hashtable playerProperties)
            => Send(Op.Join, w => { w.Write(roomName); w.Write(create); w.Write(nickName ?? ""); w.WriteBlocks(NetCodec.Blocks(playerProperties ?? new Hashtable())); });

        /// <summary>
        /// Only the changes travel, with no expected values, so the relay applies every change as
        /// it arrives; Photon's server can instead reject a change whose expected values no longer
        /// match (compare-and-set).
        /// </summary>
        public void SetRoomProperties(Hashtable changes) => Send(Op.RoomProps, w => w.WriteBlocks(NetCodec.Blocks(changes)));
        public void SetPlayerProperties(int actor, Hashtable changes) => Send(Op.PlayerProps, w => { w.Write(actor); w.WriteBlocks(NetCodec.Blocks(changes)); });
        /// <summary>
        /// Only TargetActors and Receivers reach the relay. The caching option and interest group
        /// in RaiseEventOptions are dropped, so no raised event is kept for late joiners or
        /// filtered by group, unlike Photon's server, which honours both.
        /// </summary>
        public void RaiseEvent(byte code, object content, RaiseEventOptions options)
            => Send(Op.Event, w => { w.Write(code); w.Ints(options.TargetActors); w.Write((byte)options.Receivers); w.Block(NetCodec.Encode(content)); });
        public void Rpc(Hashtable rpcData, RpcTarget target, int targetActor)
            => Send(Op.Rpc, w => { w.Write((byte)target); w.Write(targetActor); w.Write(rpcData[(byte)0] is int id ? id : 0); w.Block(NetCodec.Encode(rpcData)); });
        public void Instantiate(NetInstantiation m)
            => Send(Op.Instantiate, w => { w.Ints(m.ViewIds); w.Write(m.Owner); w.Write(m.Creator); w.Block(NetCodec.Encode(new object[] { m.Prefab, m.Position, m.Rotation, m.Group, m.Data })); });
        public void Destroy(int viewId) => Send(Op.Destroy, w => w.Write(viewId));

        public void Service()
        {
            Link l = link;
            while (l != null && link == l && l.Inbox.TryDequeue(out byte[] message))
            {
                if (message == Lost)
                {
                    link = null;
                    Close(l);
                    Debug.LogWarning("[Photon] disconnected from the relay");
                    NetworkInbound.Disconnected(DisconnectCause.DisconnectByServerLogic);
                    return;
                }
                try { Apply(message); }
                catch (Exception e) { Debug.LogError("[Photon] relay message " + (Op)message[0] + " failed: " + e); }
            }
        }

        static void Apply(byte[] message)
        {
            BinaryReader r = Wire.Reader(message, out Op op);
            switch (op)
            {
                case Op.Joined:
                {
                    string room = r.ReadString();
                    int actor = r.ReadInt32(), master = r.ReadInt32();
                    bool created = r.ReadBoolean();
                    Hashtable roomProperties = NetCodec.Table(r.ReadBlocks());
                    var others = new Player[r.ReadInt32()];
                    for (int i = 0; i < others.Length; i++) others[i] = new Player(r.ReadInt32(), r.ReadString(), NetCodec.Table(r.ReadBlocks()));
                    Debug.Log("[Photon] " + (created ? "created" : "joined") + " room " + room + " as actor " + actor + (actor == master ? " (master client)" : ""));
                    NetworkInbound.Joined(room, actor, master, roomProperties, others, created);
                    break;
                }
                case Op.JoinFailed:
                {
                    bool create = r.ReadBoolean();
                    short code = r.ReadInt16();
                    NetworkInbound.JoinFailed(create, code, r.ReadString());
                    break;
                }
                case Op.PlayerEntered: NetworkInbound.PlayerEntered(new Player(r.ReadInt32(), r.ReadString(), NetCodec.Table(r.ReadBlocks()))); break;
                case Op.PlayerLeft: { int actor = r.ReadInt32(); NetworkInbound.PlayerLeft(actor, r.ReadInt32()); break; }
                case Op.RoomProps: { int sender = r.ReadInt32(); NetworkInbound.RoomProperties(NetCodec.Table(r.ReadBlocks()), sender); break; }
                case Op.PlayerProps: { int sender = r.ReadInt32(), actor = r.ReadInt32(); NetworkInbound.PlayerProperties(actor, NetCodec.Table(r.ReadBlocks()), sender); break; }
                case Op.Event: { int sender = r.ReadInt32(); byte code = r.ReadByte(); NetworkInbound.Event(code, NetCodec.Decode(r.Block()), sender); break; }
                case Op.Rpc: { int sender = r.ReadInt32(); NetworkInbound.Rpc(NetCodec.Decode(r.Block()) as Hashtable, sender); break; }
                case Op.Instantiate:
                {
                    int[] ids = r.Ints();
                    int owner = r.ReadInt32(), creator = r.ReadInt32();
                    var rest = (object[])NetCodec.Decode(r.Block());
                    NetworkInbound.Instantiate(new NetInstantiation
                    {
                        ViewIds = ids, Owner = owner, Creator = creator, Prefab = (string)rest[0], Position = (Vector3)rest[1],
                        Rotation = (Quaternion)rest[2], Group = (byte)rest[3], Data = (object[])rest[4],
                    });
                    break;
                }
                case Op.Destroy: NetworkInbound.Destroy(r.ReadInt32()); break;
                default: throw new InvalidDataException("unexpected message " + op);
            }
        }
    }

    /// <summary>
    /// The relay: listens on 127.0.0.1 only, keeps rooms (actors in join order, the first is master, room and player
    /// properties, the instantiations and buffered RPCs a late joiner gets replayed) and routes events and RPCs.
    /// It understands only the message envelopes; every payload stays an opaque block.
    /// </summary>
    public sealed class RelayServer : IDisposable
    {
        sealed class Client
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
            public RoomState Room;
            public int Actor;
            public string Nick = "";
            public readonly Props Props = new Props();
            public override string ToString() => "actor " + Actor + " (" + Nick + ")";
        }

        sealed class RoomState
        {
            public string Name;
            public int NextActor = 1, Master;
            public readonly List<Client> Players = new List<Client>(); // in join order
            public readonly Props Props = new Props();
            public readonly List<Cached> Cache = new List<Cached>();  // replayed to joiners, in order
        }

        /// <summary>An instantiation (Owner, Creator, all its view ids) or a buffered RPC (Sender, its view id).</summary>
        sealed class Cached { public int Sender, Owner, Creator; public bool IsRpc; public int[] ViewIds; public byte[] Message; }

        /// <summary>Properties as encoded key and value blocks, in the order first set.</summary>
        sealed class Props
        {
            readonly List<(string id, byte[] key, byte[] value)> entries = new List<(string, byte[], byte[])>();
            public void Apply(List<(byte[] key, byte[] value)> changes)
            {
                foreach (var (key, value) in changes)
                {
                    string id = Convert.ToBase64String(key);
                    int at = entries.FindIndex(e => e.id == id);
                    if (value.SequenceEqual(NetCodec.NullBlock)) { if (at >= 0) entries.RemoveAt(at); }
                    else if (at >= 0) entries[at] = (id, key, value);
                    else entries.Add((id, key, value));
                }
            }
            public List<(byte[] key, byte[] value)> Blocks => entries.Select(e => (e.key, e.value)).ToList();
        }

        readonly TcpListener listener;
        readonly Action<string> log;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Dictionary<string, RoomState> rooms = new Dictionary<string, RoomState>();
        readonly object gate = new object();
        volatile bool stopped;

        public int Port { get; }

        RelayServer(int port, Action<string> log)
        {
            this.log = log ?? (_ => { });
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "relay accept" }.Start();
        }

        /// <summary>Starts serving on 127.0.0.1:port (0 = a free port, see Port); log gets one line per join, leave and master change.</summary>
        public static RelayServer Start(int port, Action<string> log) => new RelayServer(port, log);

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
            lock (gate) foreach (RoomState room in rooms.Values.ToArray()) foreach (Client c in room.Players.ToArray()) c.Tcp.Close();
        }

        void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); } catch (Exception) { if (stopped) return; continue; }
                tcp.NoDelay = true;
                tcp.ReceiveTimeout = 30000; // clients ping every second, even when their game is idle
                tcp.SendTimeout = 5000;
                var client = new Client { Tcp = tcp, Stream = tcp.GetStream() };
                new Thread(() => ReadLoop(client)) { IsBackground = true, Name = "relay client" }.Start();
            }
        }

        void ReadLoop(Client client)
        {
            try
            {
                byte[] message;
                while ((message = Wire.Read(client.Stream)) != null)
                {
                    if ((Op)message[0] == Op.Leave) break;
                    if ((Op)message[0] == Op.Ping)
                    {
                        double sent = Wire.Reader(message, out _).ReadDouble(), now = clock.Elapsed.TotalSeconds;
                        Send(client, Wire.Message(Op.Pong, w => { w.Write(sent); w.Write(now); }));
                        continue;
                    }
                    lock (gate) Handle(client, message);
                }
            }
            catch (Exception e) { if (!stopped && client.Room != null) log("[Relay] " + client + ": " + e.Message); }
            lock (gate) Remove(client);
            client.Tcp.Close();
        }

        void Send(Client client, byte[] message)
        {
            try { lock (client) client.Stream.Write(message, 0, message.Length); }
            catch (Exception) { client.Tcp.Close(); } // its reader then ends and removes it
        }

        void Handle(Client c, byte[] message)
        {
            BinaryReader r = Wire.Reader(message, out Op op);
            if (op == Op.Join) { Join(c, r.ReadString(), r.ReadBoolean(), r.ReadString(), r.ReadBlocks()); return; }
            RoomState room = c.Room;
            if (room == null) return;
            switch (op)
            {
                case Op.RoomProps:
                {
                    var changes = r.ReadBlocks();
                    room.Props.Apply(changes);
                    Others(c, Wire.Message(Op.RoomProps, w => { w.Write(c.Actor); w.WriteBlocks(changes); }));
                    break;
                }
                case Op.PlayerProps:
                {
                    int actor = r.ReadInt32();
                    var changes = r.ReadBlocks();
                    Client target = room.Players.FirstOrDefault(p => p.Actor == actor);
                    if (target == null) return;
                    target.Props.Apply(changes);
                    Others(c, Wire.Message(Op.PlayerProps, w => { w.Write(c.Actor); w.Write(actor); w.WriteBlocks(changes); }));
                    break;
                }
                case Op.Event:
                {
                    byte code = r.ReadByte();
                    int[] targets = r.Ints();
                    var receivers = (ReceiverGroup)r.ReadByte();
                    byte[] content = r.Block();
                    byte[] outgoing = Wire.Message(Op.Event, w => { w.Write(c.Actor); w.Write(code); w.Block(content); });
                    // The sender is always skipped, so ReceiverGroup.All never echoes back to the
                    // sender as it does on Photon's server, and All and Others route the same. A
                    // master client that sends to MasterClient reaches nobody here, whereas Photon
                    // delivers the event to it.
                    foreach (Client p in room.Players)
                        if (p != c && (targets != null ? targets.Contains(p.Actor) : receivers != ReceiverGroup.MasterClient || p.Actor == room.Master))
                            Send(p, outgoing);
                    break;
                }
                case Op.Rpc:
                {
                    var target = (RpcTarget)r.ReadByte();
                    int actor = r.ReadInt32(), viewId = r.ReadInt32();
                    byte[] data = r.Block();
                    byte[] outgoing = Wire.Message(Op.Rpc, w => { w.Write(c.Actor); w.Block(data); });
                    // The sender is skipped even for AllViaServer and AllBufferedViaServer, which
                    // Photon's server also returns to the sender. A target actor above zero gets
                    // the only copy, and a master client that targets MasterClient reaches nobody.
                    foreach (Client p in room.Players)
                        if (p != c && (actor > 0 ? p.Actor == actor : target != RpcTarget.MasterClient || p.Actor == room.Master))
                            Send(p, outgoing);
                    if (actor <= 0 && (target == RpcTarget.AllBuffered || target == RpcTarget.OthersBuffered || target == RpcTarget.AllBufferedViaServer))
                        room.Cache.Add(new Cached { IsRpc = true, Sender = c.Actor, ViewIds = new[] { viewId }, Message = outgoing });
                    break;
                }
                case Op.Instantiate:
                {
                    int[] ids = r.Ints();
                    int owner = r.ReadInt32(), creator = r.ReadInt32();
                    byte[] rest = r.Block();
                    if (ids == null || ids.Length == 0) return;
                    byte[] outgoing = Wire.Message(Op.Instantiate, w => { w.Ints(ids); w.Write(owner); w.Write(creator); w.Block(rest); });
                    room.Cache.Add(new Cached { Sender = c.Actor, Owner = owner, Creator = creator, ViewIds = ids, Message = outgoing });
                    Others(c, outgoing);
                    break;
                }
                case Op.Destroy:
                {
                    int viewId = r.ReadInt32();
                    Cached made = room.Cache.FirstOrDefault(e => !e.IsRpc && e.ViewIds.Contains(viewId));
                    int[] ids = made?.ViewIds ?? new[] { viewId };
                    room.Cache.RemoveAll(e => e == made || (e.IsRpc && ids.Contains(e.ViewIds[0])));
                    Others(c, Wire.Message(Op.Destroy, w => w.Write(viewId)));
                    break;
                }
            }
        }

        void Others(Client sender, byte[] message) { foreach (Client p in sender.Room.Players) if (p != sender) Send(p, message); }

        void Join(Client c, string name, bool create, string nick, List<(byte[] key, byte[] value)> properties)
        {
            if (c.Room != null) return;
            rooms.TryGetValue(name, out RoomState room);
            // Only the room's existence is checked. There is no player limit, open flag or
            // expected users, so a join never fails for a full or closed room as it can on
            // Photon's servers.
            if (create == (room != null))
            {
                string why = create ? "A game with the specified id already exist." : "Game does not exist";
                Send(c, Wire.Message(Op.JoinFailed, w => { w.Write(create); w.Write(create ? (short)32766 : (short)32758); w.Write(why); }));
                return;
            }
            if (room == null) rooms[name] = room = new RoomState { Name = name };
            c.Room = room;
            c.Actor = room.NextActor++;
            c.Nick = nick;
            c.Props.Apply(properties);
            if (room.Players.Count == 0) room.Master = c.Actor;
            Client[] others = room.Players.ToArray();
            room.Players.Add(c);
            Send(c, Wire.Message(Op.Joined, w =>
            {
                w.Write(name); w.Write(c.Actor); w.Write(room.Master); w.Write(create);
                w.WriteBlocks(room.Props.Blocks);
                w.Write(others.Length);
                foreach (Client o in others) { w.Write(o.Actor); w.Write(o.Nick); w.WriteBlocks(o.Props.Blocks); }
            }));
            foreach (Cached cached in room.Cache) Send(c, cached.Message);
            byte[] entered = Wire.Message(Op.PlayerEntered, w => { w.Write(c.Actor); w.Write(c.Nick); w.WriteBlocks(c.Props.Blocks); });
            foreach (Client o in others) Send(o, entered);
            log("[Relay] " + c + " joined room " + name + (c.Actor == room.Master ? " as master client" : "") + "; players: " + room.Players.Count);
        }

        void Remove(Client c)
        {
            RoomState room = c.Room;
            if (room == null || !room.Players.Remove(c)) return;
            c.Room = null;
            room.Cache.RemoveAll(e => e.IsRpc ? e.Sender == c.Actor : e.Creator == c.Actor && e.Owner != 0);
            int master = 0;
            if (room.Master == c.Actor && room.Players.Count > 0) master = room.Master = room.Players[0].Actor;
            byte[] left = Wire.Message(Op.PlayerLeft, w => { w.Write(c.Actor); w.Write(master); });
            foreach (Client o in room.Players) Send(o, left);
            if (room.Players.Count == 0) rooms.Remove(room.Name);
            log("[Relay] " + c + " left room " + room.Name + (master != 0 ? "; actor " + master + " is master client now" : "") + "; players: " + room.Players.Count);
        }
    }
}
