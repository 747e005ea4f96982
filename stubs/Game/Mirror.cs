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

        public bool isLocalPlayer
        {
            get
            {
                if (identity == null)
                    identity = GetComponent<NetworkIdentity>();
                return identity != null && identity.isLocalPlayer;
            }
        }
    }
}
