// Stand-in for the Facepunch transport for Netcode (Netcode.Transports.Facepunch): it holds the
// Steam id that a client connects to.
using Unity.Netcode;

namespace Netcode.Transports.Facepunch
{
    public class FacepunchTransport : NetworkTransport
    {
        public ulong targetSteamId;
    }
}
