// Stand-in for Netcode for GameObjects' small types (no Unity here): delivery kinds, config, approval,
// the transport base class and NetworkBehaviour (the approval types are nested in NetworkManager.cs).
using System;
using UnityEngine;

namespace Unity.Netcode
{
    // Every kind travels reliably and in order here (the stand-in transport is TCP on loopback).
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public enum NetworkEvent { Data, Connect, Disconnect, TransportFailure, Nothing }

    [Serializable]
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public bool ConnectionApproval;
        public byte[] ConnectionData = new byte[0];
    }

    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract ulong ServerClientId { get; }
        public abstract void Initialize(NetworkManager networkManager = null);
        public abstract bool StartServer();
        public abstract bool StartClient();
        public abstract void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery);
        public abstract NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime);
        public abstract void DisconnectRemoteClient(ulong clientId);
        public abstract void DisconnectLocalClient();
        public abstract ulong GetCurrentRtt(ulong clientId);
        public abstract void Shutdown();
    }

    public abstract class NetworkBehaviour : MonoBehaviour { }
}
