// Stand-in for Unity Netcode: the delivery guarantees a message can be sent with (one process is one peer, so all arrive).
namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }
}
