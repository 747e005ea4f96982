// Stand-in for Mirror's networking components: NetworkIdentity (which client owns an object) and NetworkBehaviour
// (the base of the game's networked components). No network: whether an object is the local player is set directly.
using UnityEngine;

namespace Mirror
{
    /// <summary>A networked object's identity. Mirror sets isLocalPlayer on the client that owns the player; here the
    /// host (a test, the example) sets it.</summary>
    public class NetworkIdentity : MonoBehaviour
    {
        public bool isLocalPlayer { get; set; }
    }

    /// <summary>A networked component; it reads its object's NetworkIdentity.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkIdentity identity;

        public NetworkIdentity netIdentity => identity != null ? identity : identity = GetComponent<NetworkIdentity>();

        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
    }
}
