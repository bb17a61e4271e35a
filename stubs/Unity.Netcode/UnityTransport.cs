// Stand-in for Unity.Netcode's NetworkTransport and Unity Transport (UTP): the stand-in
// NetworkManager carries its own loopback TCP wire, so these only hold their place in the config.
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour
    {
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : Unity.Netcode.NetworkTransport
    {
    }
}
