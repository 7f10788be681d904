// Stand-in for Netcode for GameObjects' small types (no Unity here): delivery kinds, config, approval,
// the transport base class and NetworkBehaviour.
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
        public uint TickRate = 30;
        public int ClientConnectionBufferTimeout = 10;
    }

    public struct ConnectionApprovalRequest
    {
        public byte[] Payload;
        public ulong ClientNetworkId;
    }

    public class ConnectionApprovalResponse
    {
        public bool Approved;
        public bool CreatePlayerObject;
        public uint? PlayerPrefabHash;
        public Vector3? Position;
        public Quaternion? Rotation;
        // While true the manager waits; approval completes in the frame after it is cleared.
        public bool Pending;
        public string Reason;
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
