// Stand-in for Unity.Netcode's NetworkManager (with NetworkConfig, NetworkSpawnManager and
// CustomMessagingManager): host and clients over loopback TCP (see Wire.cs). Connections are
// accepted on the listener's thread; every message is handled on the game's thread, in the frame.
// The Multiplayer stand-in starts it (StartHost, StartClient).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityStandIn;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        /// <summary>
        /// Traffic here goes over loopback TCP peers, and nothing in this stub reads this
        /// transport; in Unity.Netcode, the configured transport carries every message.
        /// </summary>
        public NetworkTransport NetworkTransport;
        public bool EnableSceneManagement = true;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        readonly NetworkManager manager;

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        // A client sends to the server whatever the id, as clients only talk to the server.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream)
        {
            byte[] data = messageStream.ToArray();
            manager.Send(clientId, NetPeer.Frame(Kind.Named, w =>
            {
                w.Write(messageName);
                w.Write(data.Length);
                w.Write(data);
            }));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        // Managers with a link open, drained each frame.
        static readonly List<NetworkManager> running = new List<NetworkManager>();

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public event Action OnServerStarted;
        public event Action OnClientStarted;
        public event Action<bool> OnClientStopped;
        public event Action<ulong> OnClientDisconnectCallback;

        readonly List<GameObject> prefabs = new List<GameObject>();
        // Guards ids, peers and inbox, which the listener's thread changes too.
        readonly object gate = new object();
        ulong[] ids = new ulong[0];
        readonly List<NetPeer> peers = new List<NetPeer>();
        ConcurrentQueue<(NetPeer, byte[])> inbox;
        TcpListener listener;
        NetPeer server;
        TaskCompletionSource joining;
        int maxPlayers;
        ulong nextClientId;
        ulong nextObjectId;

        static NetworkManager()
        {
            Host.ResetHooks.Add(() =>
            {
                foreach (NetworkManager manager in running.ToArray())
                {
                    manager.Stop(false);
                }
                Singleton = null;
            });
        }

        public bool IsServer { get; private set; }

        public bool IsClient { get; private set; }

        public bool IsHost => IsServer && IsClient;

        public bool IsListening => IsServer || IsClient;

        public ulong LocalClientId { get; private set; }

        public IReadOnlyList<ulong> ConnectedClientsIds => ids;

        public NetworkSpawnManager SpawnManager { get; private set; } = new NetworkSpawnManager();

        public CustomMessagingManager CustomMessagingManager { get; private set; }

        void Awake()
        {
            if (Singleton == null)
            {
                Singleton = this;
            }
        }

        void OnDestroy()
        {
            Stop(true);
            if (ReferenceEquals(Singleton, this))
            {
                Singleton = null;
            }
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            NetworkObject obj = prefab.GetComponent<NetworkObject>();
            if (obj == null)
            {
                throw new ArgumentException(prefab.name + " has no NetworkObject.");
            }
            obj.prefabName = prefab.name;
            if (!prefabs.Contains(prefab))
            {
                prefabs.Add(prefab);
            }
        }

        public void Shutdown()
        {
            Stop(true);
        }

        // ---- start and stop ----

        void Begin()
        {
            if (inbox != null)
            {
                throw new InvalidOperationException("The NetworkManager is already running.");
            }
            Awake();
            inbox = new ConcurrentQueue<(NetPeer, byte[])>();
            SpawnManager = new NetworkSpawnManager();
            CustomMessagingManager = new CustomMessagingManager(this);
            nextClientId = 1;
            nextObjectId = 1;
            running.Add(this);
            if (!Host.EveryFrame.Contains(PollAll))
            {
                Host.EveryFrame.Add(PollAll);
            }
        }

        /// <summary>Starts as host on 127.0.0.1 (a free port), for at most maxPlayers with the host; returns the port.</summary>
        internal int StartHost(int maxPlayers)
        {
            Begin();
            this.maxPlayers = maxPlayers;
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpListener accepting = listener;
            ConcurrentQueue<(NetPeer, byte[])> box = inbox;
            new Thread(() => Accept(accepting, box)) { IsBackground = true }.Start();
            ids = new ulong[] { ServerClientId };
            LocalClientId = ServerClientId;
            IsServer = true;
            IsClient = true;
            OnServerStarted?.Invoke();
            OnClientStarted?.Invoke();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        // Listener thread: approves or refuses each connection at once, so a join does not wait for the host's frames.
        void Accept(TcpListener accepting, ConcurrentQueue<(NetPeer, byte[])> box)
        {
            try
            {
                while (true)
                {
                    NetPeer peer = new NetPeer(accepting.AcceptTcpClient(), box);
                    lock (gate)
                    {
                        if (inbox != box)
                        {
                            peer.Close();
                            return;
                        }
                        if (ids.Length >= maxPlayers)
                        {
                            peer.Send(NetPeer.Frame(Kind.Full, null));
                            peer.Close();
                            continue;
                        }
                        peer.Id = nextClientId++;
                        Array.Resize(ref ids, ids.Length + 1);
                        ids[ids.Length - 1] = peer.Id;
                        peer.Send(ClientsFrame(peer.Id));
                        peers.Add(peer);
                        box.Enqueue((peer, NetPeer.Accepted));
                    }
                    peer.StartReading();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        /// <summary>Connects as a client of 127.0.0.1:port; fails when no host answers or the session is full.</summary>
        internal async Task StartClient(int port)
        {
            TcpClient tcp = new TcpClient();
            try
            {
                tcp.Connect(IPAddress.Loopback, port);
            }
            catch (Exception)
            {
                tcp.Dispose();
                throw;
            }
            Begin();
            joining = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Task joined = joining.Task;
            server = new NetPeer(tcp, inbox);
            server.StartReading();
            if (await Task.WhenAny(joined, Task.Delay(10000)) != joined && !joined.IsCompleted)
            {
                Fail(new TimeoutException("No answer from the host."));
            }
            await joined;
        }

        void Fail(Exception error)
        {
            TaskCompletionSource failed = joining;
            joining = null;
            Stop(false);
            failed?.TrySetException(error);
        }

        void Stop(bool notify)
        {
            if (inbox == null)
            {
                return;
            }
            bool wasClient = IsClient;
            bool wasHost = IsHost;
            lock (gate)
            {
                inbox = null;
                ids = new ulong[0];
                foreach (NetPeer peer in peers)
                {
                    peer.Close();
                }
                peers.Clear();
            }
            listener?.Stop();
            listener = null;
            server?.Close();
            server = null;
            joining?.TrySetException(new OperationCanceledException("Shut down while joining."));
            joining = null;
            IsServer = false;
            IsClient = false;
            LocalClientId = 0;
            running.Remove(this);
            // Spawned objects go with the network, on every peer.
            foreach (NetworkObject obj in SpawnManager.SpawnedObjects.Values)
            {
                obj.manager = null;
                if (obj != null)
                {
                    Destroy(obj.gameObject);
                }
            }
            SpawnManager.SpawnedObjects.Clear();
            if (notify && wasClient)
            {
                OnClientStopped?.Invoke(wasHost);
            }
        }

        // ---- sending ----

        NetPeer[] Peers()
        {
            lock (gate)
            {
                return peers.ToArray();
            }
        }

        // The server sends to that client; a client sends to the server.
        internal void Send(ulong clientId, byte[] body)
        {
            if (!IsServer)
            {
                server?.Send(body);
                return;
            }
            foreach (NetPeer peer in Peers())
            {
                if (peer.Id == clientId)
                {
                    peer.Send(body);
                }
            }
        }

        void SendToClients(byte[] body, NetPeer except)
        {
            foreach (NetPeer peer in Peers())
            {
                if (peer != except)
                {
                    peer.Send(body);
                }
            }
        }

        byte[] ClientsFrame(ulong clientId)
        {
            ulong[] list = ids;
            return NetPeer.Frame(Kind.Clients, w =>
            {
                w.Write(clientId);
                w.Write(list.Length);
                foreach (ulong id in list)
                {
                    w.Write(id);
                }
            });
        }

        // Each client gets its id and the connected ids.
        void SendClientLists()
        {
            foreach (NetPeer peer in Peers())
            {
                peer.Send(ClientsFrame(peer.Id));
            }
        }

        internal void SendVariable(NetworkVariableBase variable)
        {
            byte[] value = variable.Save();
            byte[] body = NetPeer.Frame(Kind.Variable, w =>
            {
                w.Write(variable.NetObject.NetworkObjectId);
                w.Write(variable.Index);
                w.Write(value.Length);
                w.Write(value);
            });
            if (IsServer)
            {
                SendToClients(body, null);
            }
            else
            {
                server?.Send(body);
            }
        }

        // ---- spawning ----

        internal void Spawn(NetworkObject obj, ulong owner)
        {
            obj.Register(this, nextObjectId++, owner);
            SpawnManager.SpawnedObjects[obj.NetworkObjectId] = obj;
            obj.RaiseSpawned();
            // Sent after OnNetworkSpawn, so the values written there travel with the spawn.
            if (obj.manager == this)
            {
                SendToClients(SpawnFrame(obj), null);
            }
        }

        byte[] SpawnFrame(NetworkObject obj)
        {
            Vector3 p = obj.transform.position;
            Quaternion q = obj.transform.rotation;
            return NetPeer.Frame(Kind.Spawn, w =>
            {
                w.Write(obj.NetworkObjectId);
                w.Write(obj.prefabName ?? "");
                w.Write(obj.OwnerClientId);
                foreach (float f in new[] { p.x, p.y, p.z, q.x, q.y, q.z, q.w })
                {
                    w.Write(f);
                }
                w.Write(obj.variables.Count);
                foreach (NetworkVariableBase variable in obj.variables)
                {
                    byte[] value = variable.Save();
                    w.Write(value.Length);
                    w.Write(value);
                }
            });
        }

        // The object leaves the network (despawned or destroyed); the server tells the clients.
        internal void Forget(NetworkObject obj)
        {
            SpawnManager.SpawnedObjects.Remove(obj.NetworkObjectId);
            obj.manager = null;
            if (IsServer)
            {
                ulong id = obj.NetworkObjectId;
                SendToClients(NetPeer.Frame(Kind.Despawn, w => w.Write(id)), null);
            }
        }

        // ---- receiving, on the game's thread ----

        static void PollAll()
        {
            foreach (NetworkManager manager in running.ToArray())
            {
                ConcurrentQueue<(NetPeer, byte[])> box = manager.inbox;
                while (box != null && box == manager.inbox && box.TryDequeue(out (NetPeer peer, byte[] body) item))
                {
                    try
                    {
                        manager.Receive(item.peer, item.body);
                    }
                    catch (Exception error)
                    {
                        Debug.LogException(error);
                    }
                }
            }
        }

        void Receive(NetPeer peer, byte[] body)
        {
            if (body == NetPeer.Accepted)
            {
                // Everyone learns the new list; the newcomer gets the objects already spawned.
                SendClientLists();
                foreach (NetworkObject obj in SpawnManager.SpawnedObjects.Values)
                {
                    peer.Send(SpawnFrame(obj));
                }
                return;
            }
            if (body == null)
            {
                Closed(peer);
                return;
            }
            BinaryReader r = new BinaryReader(new MemoryStream(body));
            NetworkObject target;
            switch ((Kind)r.ReadByte())
            {
                case Kind.Clients:
                    LocalClientId = r.ReadUInt64();
                    ulong[] list = new ulong[r.ReadInt32()];
                    for (int i = 0; i < list.Length; i++)
                    {
                        list[i] = r.ReadUInt64();
                    }
                    ids = list;
                    if (joining != null)
                    {
                        IsClient = true;
                        OnClientStarted?.Invoke();
                        joining.TrySetResult();
                        joining = null;
                    }
                    break;
                case Kind.Full:
                    Fail(new InvalidOperationException("The session is full."));
                    break;
                case Kind.Named:
                    string name = r.ReadString();
                    byte[] data = r.ReadBytes(r.ReadInt32());
                    if (CustomMessagingManager.handlers.TryGetValue(name, out CustomMessagingManager.HandleNamedMessageDelegate handler))
                    {
                        handler(IsServer ? peer.Id : ServerClientId, new FastBufferReader(data));
                    }
                    break;
                case Kind.Spawn:
                    ReceiveSpawn(r);
                    break;
                case Kind.Despawn:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out target))
                    {
                        Forget(target);
                        Destroy(target.gameObject);
                    }
                    break;
                case Kind.Variable:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out target))
                    {
                        NetworkVariableBase variable = target.variables[r.ReadInt32()];
                        // The server takes a client's value only from its writer, then passes it on.
                        if (IsServer && !variable.CanWrite(peer.Id))
                        {
                            break;
                        }
                        variable.Load(r.ReadBytes(r.ReadInt32()), true);
                        if (IsServer)
                        {
                            SendToClients(body, peer);
                        }
                    }
                    break;
            }
        }

        void ReceiveSpawn(BinaryReader r)
        {
            ulong id = r.ReadUInt64();
            string prefabName = r.ReadString();
            ulong owner = r.ReadUInt64();
            Vector3 position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            Quaternion rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (SpawnManager.SpawnedObjects.ContainsKey(id))
            {
                return;
            }
            GameObject prefab = prefabs.Find(p => p != null && p.name == prefabName);
            if (prefab == null)
            {
                Debug.LogError("[Netcode] No network prefab named " + prefabName + " is registered.");
                return;
            }
            NetworkObject obj = Instantiate(prefab, position, rotation).GetComponent<NetworkObject>();
            obj.Register(this, id, owner);
            SpawnManager.SpawnedObjects[id] = obj;
            // Values received with the spawn do not raise OnValueChanged.
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                obj.variables[i].Load(r.ReadBytes(r.ReadInt32()), false);
            }
            obj.RaiseSpawned();
        }

        void Closed(NetPeer peer)
        {
            if (!IsServer)
            {
                // The host left (or refused us while joining).
                if (joining != null)
                {
                    Fail(new IOException("The host closed the connection."));
                }
                else
                {
                    // In this stub, a client that loses the host only stops and raises
                    // OnClientStopped; Unity.Netcode also raises OnClientDisconnectCallback on
                    // that client.
                    Stop(true);
                }
                return;
            }
            lock (gate)
            {
                if (!peers.Remove(peer))
                {
                    return;
                }
                ids = Array.FindAll(ids, id => id != peer.Id);
            }
            // As in Unity, the objects the client owned go with it.
            foreach (NetworkObject obj in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
            {
                if (obj.OwnerClientId == peer.Id)
                {
                    obj.Despawn();
                }
            }
            OnClientDisconnectCallback?.Invoke(peer.Id);
            SendClientLists();
        }
    }
}
