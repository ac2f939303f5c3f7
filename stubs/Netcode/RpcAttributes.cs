// Stand-in for Unity Netcode: the RPC markers and parameters. Here RPC methods are ordinary methods that run on this peer.
using System;

namespace Unity.Netcode
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
    }

    public struct ServerRpcParams
    {
    }

    public struct ClientRpcParams
    {
    }
}
