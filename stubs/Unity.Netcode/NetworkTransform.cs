// Stand-in for Unity.Netcode.Components' NetworkTransform, owner authority and nothing more: while
// spawned, the owner writes its pose (and its Rigidbody's velocity) each frame into a NetworkVariable;
// every other peer puts the last one received on the transform and the Rigidbody.
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        struct State
        {
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 velocity;
        }

        readonly NetworkVariable<State> state = new NetworkVariable<State>(default,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        bool received;

        public override void OnNetworkSpawn()
        {
            state.OnValueChanged += (previous, current) => received = !IsOwner;
        }

        // After the frame's messages: the owner sends, the others show what they last received.
        void LateUpdate()
        {
            TryGetComponent(out Rigidbody body);
            if (IsOwner)
            {
                state.Value = new State
                {
                    position = transform.position,
                    rotation = transform.rotation,
                    velocity = body != null ? body.linearVelocity : Vector3.zero
                };
            }
            else if (received)
            {
                transform.SetPositionAndRotation(state.Value.position, state.Value.rotation);
                if (body != null)
                {
                    body.linearVelocity = state.Value.velocity;
                }
            }
        }
    }
}
