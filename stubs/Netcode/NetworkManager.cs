// Stand-in for Netcode for GameObjects' NetworkManager (no Unity here): host/server/client over the
// transport, connection approval, client ids (server = 0, remote clients 1, 2, ...), named messages and the
// connect/disconnect callbacks, all raised on the main thread from Update.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// This stub has no static Singleton property, unlike the real NetworkManager.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public class NetworkManager : MonoBehaviour
    {
        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        /// <summary>
        /// Unlike the real response, this one has no PlayerPrefabHash, Position or Rotation to set.
        /// </summary>
        public class ConnectionApprovalResponse
        {
            public bool Approved;
            /// <summary>
            /// Read nowhere in this stub, which spawns no player object; the real manager spawns
            /// the player prefab for an approved client when this is true.
            /// </summary>
            public bool CreatePlayerObject;
            // While true the manager waits; approval completes in the frame after it is cleared.
            public bool Pending;
            public string Reason;
        }

        public const ulong ServerClientId = 0;

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnTransportFailure;

        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>What the server gave when it refused or dropped this client ("" when nothing).</summary>
        public string DisconnectReason { get; private set; } = "";
        public IReadOnlyList<ulong> ConnectedClientsIds => m_Clients;

        // Message kinds inside the transport's data frames.
        const byte k_Request = 1, k_Approved = 2, k_Reason = 3, k_Named = 4;

        readonly List<ulong> m_Clients = new List<ulong>();
        readonly List<ulong> m_Unapproved = new List<ulong>(); // connected, connect request not handled yet
        readonly List<(ulong id, ConnectionApprovalResponse response)> m_Pending = new List<(ulong, ConnectionApprovalResponse)>();
        readonly List<(string name, byte[] data)> m_ToSelf = new List<(string, byte[])>();
        NetworkTransport m_Transport;

        void OnDestroy() { if (IsListening) ShutdownInternal(); }

        void OnApplicationQuit() { if (IsListening) ShutdownInternal(); }

        public bool StartServer() => Begin(true, false);
        public bool StartClient() => Begin(false, true);

        public bool StartHost()
        {
            if (!Begin(true, true)) return false;
            // The host's own connection goes through approval too, but cannot be refused.
            var response = Approve(ServerClientId, NetworkConfig.ConnectionData);
            if (!response.Approved) Debug.LogWarning("You cannot decline the host connection. The connection was automatically approved.");
            m_Clients.Add(ServerClientId);
            IsConnectedClient = true;
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        bool Begin(bool server, bool client)
        {
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] Cannot start: this NetworkManager is already running.");
                return false;
            }
            m_Transport = NetworkConfig.NetworkTransport != null ? NetworkConfig.NetworkTransport : GetComponent<NetworkTransport>();
            if (m_Transport == null)
            {
                Debug.LogError("[Netcode] No transport has been selected!");
                return false;
            }
            m_Transport.Initialize(this);
            if (!(server ? m_Transport.StartServer() : m_Transport.StartClient())) return false;
            IsServer = server; IsClient = client; IsListening = true;
            IsConnectedClient = false; ShutdownInProgress = false;
            LocalClientId = ServerClientId;
            DisconnectReason = "";
            m_Clients.Clear(); m_Unapproved.Clear(); m_Pending.Clear(); m_ToSelf.Clear();
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        // The real manager finishes a shutdown at the end of the frame; until then ShutdownInProgress is true.
        public void Shutdown(bool discardMessageQueue = false)
        {
            // discardMessageQueue is ignored here; in the real manager it decides whether queued
            // outgoing messages are dropped rather than sent before the shutdown completes.
            if (IsListening) ShutdownInProgress = true;
        }

        void ShutdownInternal()
        {
            m_Transport?.Shutdown();
            IsServer = IsClient = IsListening = IsConnectedClient = ShutdownInProgress = false;
            m_Clients.Clear(); m_Unapproved.Clear(); m_Pending.Clear(); m_ToSelf.Clear();
            CustomMessagingManager = null;
        }

        public void DisconnectClient(ulong clientId) => DisconnectClient(clientId, null);

        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer) throw new InvalidOperationException("Only server can disconnect remote clients. Please use `Shutdown()` instead.");
            if (clientId == ServerClientId) throw new InvalidOperationException("Disconnecting the local server-host client is not allowed. Use NetworkManager.Shutdown instead.");
            bool approved = m_Clients.Remove(clientId);
            m_Unapproved.Remove(clientId);
            m_Pending.RemoveAll(p => p.id == clientId);
            Refuse(clientId, reason);
            if (approved) OnClientDisconnectCallback?.Invoke(clientId);
        }

        void Update()
        {
            while (IsListening && !ShutdownInProgress)
            {
                var ev = m_Transport.PollEvent(out ulong id, out var payload, out _);
                if (ev == NetworkEvent.Nothing) break;
                Handle(ev, id, payload);
            }
            if (!IsListening || ShutdownInProgress) return;
            // Approvals left pending by the callback complete once it clears Pending.
            foreach (var p in m_Pending.ToArray())
            {
                if (p.response.Pending) continue;
                m_Pending.Remove(p);
                Finish(p.id, p.response);
            }
            if (m_ToSelf.Count > 0)
            {
                var self = m_ToSelf.ToArray();
                m_ToSelf.Clear();
                foreach (var m in self) CustomMessagingManager?.Deliver(m.name, LocalClientId, m.data, 0, m.data.Length);
            }
        }

        void LateUpdate()
        {
            if (ShutdownInProgress) ShutdownInternal();
        }

        void Handle(NetworkEvent ev, ulong id, ArraySegment<byte> payload)
        {
            switch (ev)
            {
                case NetworkEvent.Connect:
                    if (IsServer) m_Unapproved.Add(id);
                    else Send(ServerClientId, k_Request, w => w.WriteBytesSafe(NetworkConfig.ConnectionData ?? new byte[0]));
                    break;
                case NetworkEvent.Data:
                    OnData(id, payload);
                    break;
                case NetworkEvent.Disconnect:
                    if (IsServer)
                    {
                        m_Unapproved.Remove(id);
                        m_Pending.RemoveAll(p => p.id == id);
                        if (m_Clients.Remove(id)) OnClientDisconnectCallback?.Invoke(id);
                    }
                    else
                    {
                        // The server went away, refused us, or never answered: the client stops.
                        OnClientDisconnectCallback?.Invoke(LocalClientId);
                        if (IsListening) ShutdownInternal();
                    }
                    break;
                case NetworkEvent.TransportFailure:
                    OnTransportFailure?.Invoke();
                    if (IsListening) ShutdownInternal();
                    break;
            }
        }

        void OnData(ulong sender, ArraySegment<byte> payload)
        {
            var r = new FastBufferReader(payload.Array, Allocator.None, payload.Count, payload.Offset);
            try
            {
                r.ReadValueSafe(out byte kind);
                if (IsServer && kind == k_Request && m_Unapproved.Remove(sender))
                {
                    var data = new byte[r.Length - r.Position];
                    r.ReadBytesSafe(ref data, data.Length);
                    var response = Approve(sender, data);
                    if (response.Pending) m_Pending.Add((sender, response));
                    else Finish(sender, response);
                }
                else if (!IsServer && kind == k_Approved)
                {
                    r.ReadValueSafe(out ulong id);
                    LocalClientId = id;
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(id);
                }
                else if (!IsServer && kind == k_Reason)
                {
                    r.ReadValueSafe(out string reason);
                    DisconnectReason = reason;
                }
                else if (kind == k_Named && (!IsServer || m_Clients.Contains(sender)))
                {
                    r.ReadValueSafe(out string name);
                    CustomMessagingManager?.Deliver(name, sender, payload.Array, payload.Offset + r.Position, r.Length - r.Position);
                }
            }
            catch (OverflowException) { Debug.LogWarning("[Netcode] Dropped a malformed message from " + sender); }
            finally { r.Dispose(); }
        }

        ConnectionApprovalResponse Approve(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = true };
            if (!NetworkConfig.ConnectionApproval || ConnectionApprovalCallback == null) return response;
            response.Approved = false;
            try { ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload }, response); }
            catch (Exception e) { Debug.LogException(e); response.Approved = false; response.Pending = false; }
            return response;
        }

        void Finish(ulong clientId, ConnectionApprovalResponse response)
        {
            if (!response.Approved)
            {
                Refuse(clientId, response.Reason);
                return;
            }
            m_Clients.Add(clientId);
            Send(clientId, k_Approved, w => w.WriteValueSafe(clientId));
            OnClientConnectedCallback?.Invoke(clientId);
        }

        // The reason goes first on the same ordered stream, so the client reads it before the close.
        void Refuse(ulong clientId, string reason)
        {
            if (!string.IsNullOrEmpty(reason)) Send(clientId, k_Reason, w => w.WriteValueSafe(reason));
            m_Transport.DisconnectRemoteClient(clientId);
        }

        internal void SendNamed(string name, ulong clientId, byte[] data)
        {
            if (!IsListening) return;
            if (clientId == LocalClientId && IsConnectedClient)
            {
                m_ToSelf.Add((name, data));
                return;
            }
            // Named messages go between the server and its clients only.
            if (IsServer ? !m_Clients.Contains(clientId) : (clientId != ServerClientId || !IsConnectedClient)) return;
            Send(clientId, k_Named, w => { w.WriteValueSafe(name); w.WriteBytesSafe(data); });
        }

        void Send(ulong clientId, byte kind, Action<FastBufferWriter> body)
        {
            var w = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
            try
            {
                w.WriteValueSafe(kind);
                body(w);
                m_Transport.Send(clientId, new ArraySegment<byte>(w.ToArray()), NetworkDelivery.ReliableSequenced);
            }
            finally { w.Dispose(); }
        }
    }
}
