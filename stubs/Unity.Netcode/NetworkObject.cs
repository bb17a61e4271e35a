// Stand-in for Unity.Netcode's NetworkObject and NetworkBehaviour: the server spawns an instance
// of a registered prefab (with an owner), every peer gets its copy at the same position and
// rotation and runs OnNetworkSpawn; despawning destroys it everywhere.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        // The registered prefab's name, stamped by AddNetworkPrefab; Instantiate copies it.
        internal string prefabName;
        [NonSerialized] internal NetworkManager manager;
        [NonSerialized] internal ulong id;
        [NonSerialized] internal ulong ownerId;
        internal readonly List<NetworkVariableBase> variables = new List<NetworkVariableBase>();

        public ulong NetworkObjectId => id;

        public ulong OwnerClientId => ownerId;

        internal bool IsOwner => manager != null && ownerId == manager.LocalClientId;

        public void Spawn(bool destroyWithScene)
        {
            SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);
        }

        // destroyWithScene: a scene swap destroys the object anyway (it is not kept across loads).
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene)
        {
            NetworkManager server = NetworkManager.Singleton;
            if (server == null || !server.IsServer)
            {
                throw new InvalidOperationException("Only the server can spawn network objects.");
            }
            if (manager != null)
            {
                throw new InvalidOperationException(name + " is already spawned.");
            }
            server.Spawn(this, clientId);
        }

        public void Despawn()
        {
            if (manager == null || !manager.IsServer)
            {
                throw new InvalidOperationException("Only the server can despawn a spawned network object.");
            }
            manager.Forget(this);
            Destroy(gameObject);
        }

        // Marks the object spawned and finds the NetworkVariable fields of its NetworkBehaviours.
        internal void Register(NetworkManager manager, ulong id, ulong owner)
        {
            this.manager = manager;
            this.id = id;
            ownerId = owner;
            variables.Clear();
            foreach (NetworkBehaviour behaviour in GetComponents<NetworkBehaviour>())
            {
                for (Type type = behaviour.GetType(); type != typeof(NetworkBehaviour); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(behaviour) is NetworkVariableBase variable)
                        {
                            variable.NetObject = this;
                            variable.Index = variables.Count;
                            variables.Add(variable);
                        }
                    }
                }
            }
        }

        internal void RaiseSpawned()
        {
            foreach (NetworkBehaviour behaviour in GetComponents<NetworkBehaviour>())
            {
                behaviour.OnNetworkSpawn();
            }
        }

        void OnDestroy()
        {
            // Destroyed while spawned (a scene swap): the server tells the clients.
            if (manager != null)
            {
                manager.Forget(this);
            }
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;

        public ulong OwnerClientId => NetworkObject == null ? 0 : NetworkObject.OwnerClientId;

        public ulong NetworkObjectId => NetworkObject == null ? 0 : NetworkObject.NetworkObjectId;

        public virtual void OnNetworkSpawn()
        {
        }
    }
}
