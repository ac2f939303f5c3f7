// Stand-in for Unity Netcode: named messages. One process is one peer: a message addressed to this peer runs its
// handler at once; one addressed to another peer is kept in SentMessages for the host's part to read and answer.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        public sealed class SentMessage
        {
            public string Name;
            public ulong TargetClientId;
            public byte[] Bytes;
            public NetworkDelivery Delivery;
        }

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        // Host's part: every message this peer addressed to another peer, oldest first.
        public readonly List<SentMessage> SentMessages = new List<SentMessage>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            _manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            _handlers[name ?? throw new ArgumentNullException(nameof(name))] = callback;
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            Route(messageName, clientId, CheckedPayload(messageStream), networkDelivery);
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = CheckedPayload(messageStream);
            foreach (ulong clientId in clientIds ?? throw new ArgumentNullException(nameof(clientIds)))
            {
                Route(messageName, clientId, payload, networkDelivery);
            }
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!_manager.IsServer)
            {
                throw new InvalidOperationException("Only the server can send a named message to all clients.");
            }
            SendNamedMessage(messageName, new List<ulong>(_manager.ConnectedClientsIds), messageStream, networkDelivery);
        }

        // Host's part: hands this peer a named message as if the peer `senderClientId` had sent it. False when no
        // handler is registered under the name (the message is dropped, as a peer drops unknown names).
        public bool DeliverNamedMessage(string messageName, ulong senderClientId, byte[] payload)
        {
            if (!_handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler) || handler == null)
            {
                return false;
            }
            var reader = new FastBufferReader(payload ?? Array.Empty<byte>(), Allocator.Temp);
            try
            {
                handler(senderClientId, reader);
            }
            catch (Exception exception)
            {
                // A receiver's failure stays on the receiving side, as it would on another machine.
                UnityEngine.Debug.LogError($"[Netcode] Named message handler '{messageName}' failed: {exception}");
            }
            finally
            {
                reader.Dispose();
            }
            return true;
        }

        private byte[] CheckedPayload(FastBufferWriter messageStream)
        {
            if (!_manager.IsListening)
            {
                throw new InvalidOperationException("Named messages can only be sent while a session is running.");
            }
            return messageStream.ToArray();
        }

        private void Route(string messageName, ulong clientId, byte[] payload, NetworkDelivery delivery)
        {
            if (string.IsNullOrEmpty(messageName))
            {
                throw new ArgumentException("A named message needs a name.", nameof(messageName));
            }
            if (clientId == _manager.LocalClientId)
            {
                DeliverNamedMessage(messageName, _manager.LocalClientId, payload);
                return;
            }
            if (!_manager.IsServer && clientId != NetworkManager.ServerClientId)
            {
                throw new InvalidOperationException($"A client can only send named messages to the server, not to client {clientId}.");
            }
            SentMessages.Add(new SentMessage { Name = messageName, TargetClientId = clientId, Bytes = payload, Delivery = delivery });
        }
    }
}
