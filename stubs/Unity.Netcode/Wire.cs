// Stand-in part of Unity.Netcode: the wire under the stand-in NetworkManager, loopback TCP only.
// A frame is an int length and a body whose first byte is its Kind; each socket is read on a
// background thread into the manager's inbox, which the game thread drains once a frame.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode
{
    enum Kind : byte
    {
        Clients,    // server -> client: your id, then the connected ids
        Full,       // server -> client: refused, the session is full
        Named,      // both ways: a named message
        Spawn,      // server -> client: object id, prefab, owner, pose, variable values
        Despawn,    // server -> client: object id
        Variable    // both ways: object id, variable index, value
    }

    sealed class NetPeer
    {
        // Inbox markers: a peer was accepted (server side); null: the peer's socket closed.
        internal static readonly byte[] Accepted = new byte[0];

        internal ulong Id;
        readonly TcpClient tcp;
        readonly ConcurrentQueue<(NetPeer, byte[])> inbox;

        internal NetPeer(TcpClient tcp, ConcurrentQueue<(NetPeer, byte[])> inbox)
        {
            tcp.NoDelay = true;
            this.tcp = tcp;
            this.inbox = inbox;
        }

        internal static byte[] Frame(Kind kind, Action<BinaryWriter> fill)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(body);
            writer.Write((byte)kind);
            fill?.Invoke(writer);
            return body.ToArray();
        }

        internal void StartReading()
        {
            new Thread(() =>
            {
                try
                {
                    BinaryReader reader = new BinaryReader(tcp.GetStream());
                    while (true)
                    {
                        int length = reader.ReadInt32();
                        byte[] body = reader.ReadBytes(length);
                        if (body.Length < length)
                        {
                            break;
                        }
                        inbox.Enqueue((this, body));
                    }
                }
                catch (Exception)
                {
                    // Closed by either side.
                }
                inbox.Enqueue((this, null));
            }) { IsBackground = true }.Start();
        }

        internal void Send(byte[] body)
        {
            lock (tcp)
            {
                try
                {
                    NetworkStream stream = tcp.GetStream();
                    stream.Write(BitConverter.GetBytes(body.Length));
                    stream.Write(body);
                }
                catch (Exception)
                {
                    // A closed peer: its reader reports the close.
                }
            }
        }

        internal void Close()
        {
            tcp.Close();
        }
    }
}
