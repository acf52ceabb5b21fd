// Stand-in of the game: the client's mod network channels and its packet reader, written from the add-on's calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf
{
    /// <summary>A mod network channel: handlers indexed by message id.</summary>
    public class NetworkChannel
    {
        public int ChannelId;
        public string ChannelName;
        public Delegate[] handlers = new Delegate[0];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnPacket(Packet_CustomPacket p)
        {
            if (p.MessageId >= 0 && p.MessageId < handlers.Length) handlers[p.MessageId]?.DynamicInvoke(p.Data);
        }
    }

    /// <summary>A channel whose messages come by UDP (positions); handled alike.</summary>
    public class UdpNetworkChannel : NetworkChannel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnPacket(Packet_CustomPacket p) => base.OnPacket(p);
    }

    /// <summary>Packets from the server: read in the background, handed to their channel on the main thread each frame.</summary>
    public class SystemNetworkProcess : ClientSystem
    {
        public readonly ConcurrentQueue<Packet_CustomPacket> Incoming = new ConcurrentQueue<Packet_CustomPacket>();
        public readonly Dictionary<int, NetworkChannel> Channels = new Dictionary<int, NetworkChannel>();
        private readonly ServerConnection connection;

        public SystemNetworkProcess(ClientMain game) : base(game) { connection = new ServerConnection(this); }

        private class ServerConnection
        {
            private readonly SystemNetworkProcess owner;
            public readonly ConcurrentQueue<Packet_CustomPacket> Received = new ConcurrentQueue<Packet_CustomPacket>();

            public ServerConnection(SystemNetworkProcess owner) { this.owner = owner; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void ProcessInBackground()
            {
                while (owner.Incoming.TryDequeue(out var p)) Received.Enqueue(p);
            }
        }

        public override void OnSeperateThreadGameTick(float dt) => connection.ProcessInBackground();

        public override void OnNewFrameReadOnlyMainThread(float dt)
        {
            while (TryReadPacket()) { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryReadPacket()
        {
            if (!connection.Received.TryDequeue(out var p)) return false;
            if (Channels.TryGetValue(p.ChannelId, out var channel)) channel.OnPacket(p);
            return true;
        }
    }
}
