// Stand-in for Netcode's CustomMessagingManager (no Unity here): named messages between server and clients.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager m_Manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> m_Handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { m_Manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => m_Handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => m_Handlers.Remove(name);

        // The writer's bytes are copied at once, so it may be disposed right after.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => m_Manager.SendNamed(messageName, clientId, messageStream.ToArray());

        internal void Deliver(string name, ulong sender, byte[] data, int offset, int count)
        {
            if (!m_Handlers.TryGetValue(name, out var handler) || handler == null) return;
            var reader = new FastBufferReader(data, Allocator.None, count, offset);
            try { handler(sender, reader); }
            catch (Exception e) { Debug.LogException(e); }
            finally { reader.Dispose(); }
        }
    }
}
