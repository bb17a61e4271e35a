// Stand-in for Unity.Netcode's NetworkVariable<T>: a value its writer (owner or server) changes and
// every peer receives, raising OnValueChanged; T's bytes travel as they are (unmanaged structs).
// The read permission is kept for the shape only: every peer receives every value.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission
    {
        Everyone,
        Owner
    }

    public enum NetworkVariableWritePermission
    {
        Server,
        Owner
    }

    public abstract class NetworkVariableBase
    {
        // Set when the object spawns: the variable's object and its index among the object's variables.
        internal NetworkObject NetObject;
        internal int Index;
        internal readonly NetworkVariableWritePermission WritePermission;

        internal NetworkVariableBase(NetworkVariableWritePermission writePermission)
        {
            WritePermission = writePermission;
        }

        internal bool CanWrite(ulong clientId)
        {
            return clientId == (WritePermission == NetworkVariableWritePermission.Owner ? NetObject.OwnerClientId : NetworkManager.ServerClientId);
        }

        internal abstract byte[] Save();

        internal abstract void Load(byte[] data, bool notify);
    }

    public class NetworkVariable<T> : NetworkVariableBase where T : unmanaged
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;

        T value;

        /// <summary>
        /// All three arguments are required here, unlike Unity, where each is optional and defaults
        /// to the type's default value, Everyone read permission and Server write permission.
        /// </summary>
        public NetworkVariable(T value, NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
            : base(writePerm)
        {
            this.value = value;
        }

        public T Value
        {
            get { return value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }
                NetworkManager manager = NetObject == null ? null : NetObject.manager;
                if (manager != null && !CanWrite(manager.LocalClientId))
                {
                    throw new InvalidOperationException("Client " + manager.LocalClientId + " may not write this NetworkVariable (" + WritePermission + " writes it).");
                }
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
                if (manager != null)
                {
                    manager.SendVariable(this);
                }
            }
        }

        internal override byte[] Save() => MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)).ToArray();

        internal override void Load(byte[] data, bool notify)
        {
            T previous = value;
            value = MemoryMarshal.Read<T>(data);
            if (notify)
            {
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }
}
