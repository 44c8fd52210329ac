// Stand-in for the game's network: one server process and its client processes joined over
// loopback TCP. Each message is one length-prefixed string; a client's first is
// "hello <platformId> <name>". A joining client makes the server call
// ServerBootstrapSystem.OnUserConnected; chat a client creates reaches the server world as a
// ChatMessageEvent with FromCharacter; ServerChatUtils lines reach the addressed player's client
// world as ChatMessageServerEvent entities.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ProjectM;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

namespace Stunlock.Network
{
    /// <summary>One TCP connection: a reader thread queues what arrives.</summary>
    internal sealed class Peer : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly BinaryWriter _writer;
        internal readonly ConcurrentQueue<string> Inbox = new ConcurrentQueue<string>();
        internal volatile bool Closed;
        internal Entity User;
        internal ulong PlatformId;

        internal Peer(TcpClient tcp)
        {
            _tcp = tcp;
            var stream = tcp.GetStream();
            _writer = new BinaryWriter(stream);
            var reader = new BinaryReader(stream);
            new Thread(() =>
            {
                try { while (true) Inbox.Enqueue(reader.ReadString()); }
                catch (Exception) { Closed = true; }
            }) { IsBackground = true }.Start();
        }

        internal void Send(string message)
        {
            try { _writer.Write(message); _writer.Flush(); }
            catch (Exception) { Closed = true; }
        }

        public void Dispose() => _tcp.Dispose();
    }

    public sealed class LoopbackServer : IDisposable
    {
        private readonly World _world;
        private readonly Func<ulong, bool> _isAdmin;
        private readonly TcpListener _listener;
        private readonly List<Peer> _peers = new List<Peer>();
        private readonly EntityQuery _outbox;

        public LoopbackServer(World world, int port, Func<ulong, bool> isAdmin)
        {
            _world = world;
            _isAdmin = isAdmin;
            _outbox = world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>());
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
        }

        /// <summary>Takes in joins and chat, and delivers the queued lines to their players.</summary>
        public void Pump()
        {
            var em = _world.EntityManager;
            while (_listener.Pending()) _peers.Add(new Peer(_listener.AcceptTcpClient()));
            foreach (Peer peer in _peers.ToList())
            {
                while (peer.Inbox.TryDequeue(out string message))
                {
                    string[] parts = message.Split(' ', 3);
                    if (peer.User == Entity.Null && parts.Length == 3 && parts[0] == "hello" && ulong.TryParse(parts[1], out ulong id))
                    {
                        peer.PlatformId = id;
                        peer.User = _world.GetExistingSystemManaged<ServerBootstrapSystem>().ConnectUser(parts[2], id, _isAdmin(id));
                    }
                    else if (peer.User != Entity.Null)
                    {
                        Entity chat = em.CreateEntity(ComponentType.ReadWrite<ChatMessageEvent>(), ComponentType.ReadWrite<FromCharacter>());
                        em.SetComponentData(chat, new ChatMessageEvent { MessageText = new FixedString512Bytes(message) });
                        em.SetComponentData(chat, new FromCharacter { User = peer.User });
                    }
                }
                if (!peer.Closed) continue;
                if (peer.User != Entity.Null)
                {
                    var user = em.GetComponentData<User>(peer.User);
                    user.IsConnected = false;
                    em.SetComponentData(peer.User, user);
                }
                peer.Dispose();
                _peers.Remove(peer);
            }
            foreach (Entity e in _outbox.Entities.ToList())
            {
                var line = em.GetComponentData<ChatMessageServerEvent>(e);
                _peers.FirstOrDefault(p => p.User != Entity.Null && p.PlatformId == line.ToPlatformId)?.Send(line.MessageText.ToString());
                em.DestroyEntity(e);
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            foreach (Peer peer in _peers) peer.Dispose();
        }
    }

    public sealed class LoopbackClient : IDisposable
    {
        private readonly World _world;
        private readonly Peer _peer;
        private readonly EntityQuery _outbox;

        public LoopbackClient(World world, int port, string name, ulong platformId)
        {
            _world = world;
            _outbox = world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>());
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            _peer = new Peer(tcp);
            _peer.Send($"hello {platformId} {name}");
        }

        public bool Closed => _peer.Closed;

        /// <summary>Turns what the server sent into chat entities and sends the chat this client created.</summary>
        public void Pump()
        {
            var em = _world.EntityManager;
            while (_peer.Inbox.TryDequeue(out string message))
            {
                Entity e = em.CreateEntity(ComponentType.ReadWrite<ChatMessageServerEvent>());
                em.SetComponentData(e, new ChatMessageServerEvent { MessageText = new FixedString512Bytes(message) });
            }
            foreach (Entity e in _outbox.Entities.ToList())
            {
                _peer.Send(em.GetComponentData<ChatMessageEvent>(e).MessageText.ToString());
                em.DestroyEntity(e);
            }
        }

        public void Dispose() => _peer.Dispose();
    }
}
