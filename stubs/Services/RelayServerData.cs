// Stand-in for Unity Transport's RelayServerData (no Unity here): the relay endpoint (a loopback port) and
// whether this side hosts; UnityTransport listens on it (host) or connects to it (client).
using System;
using Unity.Services.Relay.Models;

namespace Unity.Networking.Transport.Relay
{
    public struct RelayServerData
    {
        internal string Address;
        internal ushort Port;
        internal bool IsHost;
        internal Guid AllocationId;

        public RelayServerData(Allocation allocation, string connectionType)
        {
            if (allocation == null) throw new ArgumentNullException(nameof(allocation));
            Check(connectionType);
            Address = allocation.RelayServer.IpV4; Port = (ushort)allocation.RelayServer.Port;
            IsHost = true; AllocationId = allocation.AllocationId;
        }

        public RelayServerData(JoinAllocation allocation, string connectionType)
        {
            if (allocation == null) throw new ArgumentNullException(nameof(allocation));
            Check(connectionType);
            Address = allocation.RelayServer.IpV4; Port = (ushort)allocation.RelayServer.Port;
            IsHost = false; AllocationId = allocation.AllocationId;
        }

        static void Check(string connectionType)
        {
            if (connectionType != "udp" && connectionType != "dtls" && connectionType != "ws" && connectionType != "wss")
                throw new ArgumentException("Invalid connection type: " + connectionType + ". Must be udp, dtls, ws or wss.");
        }
    }
}
