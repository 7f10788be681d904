// Stand-in for Unity Relay (no Unity here): an allocation is a free loopback port; its join code is a file
// <temp>/wetank-relay/CODE holding "port" and the hosting process id, so another process can join with it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Services.Core;
using Unity.Services.Relay.Models;

namespace Unity.Services.Relay
{
    public enum RelayExceptionReason
    {
        Unknown = 15999,
        InvalidRequest = 15001,
        AllocationNotFound = 15008,
        JoinCodeNotFound = 15009,
    }

    public class RelayServiceException : RequestFailedException
    {
        public RelayExceptionReason Reason { get; }
        public RelayServiceException(RelayExceptionReason reason, string message) : this(reason, message, null) { }
        public RelayServiceException(RelayExceptionReason reason, string message, Exception innerException) : base((int)reason, message, innerException) { Reason = reason; }
    }

    public interface IRelayService
    {
        Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null);
        Task<string> GetJoinCodeAsync(Guid allocationId);
        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    public static class RelayService
    {
        static readonly LocalRelay s_Instance = new LocalRelay();
        public static IRelayService Instance { get { UnityServices.Require(); return s_Instance; } }

        sealed class LocalRelay : IRelayService
        {
            // Each answers after a round trip (a failure as a faulted task, as the real calls give).
            public async Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null)
            {
                await UnityServices.RoundTrip();
                if (maxConnections < 1 || maxConnections > 100)
                    throw new RelayServiceException(RelayExceptionReason.InvalidRequest, "Bad Request: max connections must be between 1 and 100");
                return RelayRegistry.Create();
            }

            public async Task<string> GetJoinCodeAsync(Guid allocationId) { await UnityServices.RoundTrip(); return RelayRegistry.CodeFor(allocationId); }

            public async Task<JoinAllocation> JoinAllocationAsync(string joinCode) { await UnityServices.RoundTrip(); return RelayRegistry.Join(joinCode); }
        }
    }

    // The machine-wide record of live join codes; the transport releases a host's code when it stops.
    internal static class RelayRegistry
    {
        const string Alphabet = "6789BCDFGHJKLMNPQRTW"; // the real service's join-code characters
        static readonly string s_Dir = Path.Combine(Path.GetTempPath(), "wetank-relay");
        static readonly Dictionary<Guid, (ushort port, string code)> s_Mine = new Dictionary<Guid, (ushort, string)>();
        static readonly Random s_Random = new Random();

        static RelayRegistry()
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { lock (s_Mine) foreach (var a in s_Mine.Values) Delete(a.code); };
        }

        internal static Allocation Create()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            ushort port = (ushort)((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var id = Guid.NewGuid();
            lock (s_Mine) s_Mine[id] = (port, null);
            return new Allocation(id, new RelayServer("127.0.0.1", port));
        }

        internal static string CodeFor(Guid allocationId)
        {
            lock (s_Mine)
            {
                if (!s_Mine.TryGetValue(allocationId, out var a))
                    throw new RelayServiceException(RelayExceptionReason.AllocationNotFound, "Not Found: allocation not found");
                if (a.code != null) return a.code;
                Directory.CreateDirectory(s_Dir);
                while (true)
                {
                    var chars = new char[6];
                    for (int i = 0; i < chars.Length; i++) chars[i] = Alphabet[s_Random.Next(Alphabet.Length)];
                    string code = new string(chars);
                    try
                    {
                        using (var f = new FileStream(Path.Combine(s_Dir, code), FileMode.CreateNew))
                        using (var w = new StreamWriter(f)) w.Write(a.port + "\n" + Environment.ProcessId + "\n");
                    }
                    catch (IOException) when (File.Exists(Path.Combine(s_Dir, code))) { continue; }
                    s_Mine[allocationId] = (a.port, code);
                    return code;
                }
            }
        }

        internal static JoinAllocation Join(string joinCode)
        {
            string code = (joinCode ?? "").Trim().ToUpperInvariant();
            string path = Path.Combine(s_Dir, code);
            int port = 0, pid = 0;
            bool ok = code.Length > 0 && code.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && code.IndexOf('.') < 0 && File.Exists(path);
            if (ok)
            {
                try
                {
                    var lines = File.ReadAllLines(path);
                    ok = lines.Length >= 2 && int.TryParse(lines[0], out port) && int.TryParse(lines[1], out pid) && port > 0 && port < 65536;
                }
                catch (IOException) { ok = false; }
                // A code left behind by a host process that is gone is as dead as the allocation it named.
                if (ok && !Alive(pid)) { Delete(code); ok = false; }
            }
            if (!ok) throw new RelayServiceException(RelayExceptionReason.JoinCodeNotFound, "Not Found: join code not found");
            return new JoinAllocation(Guid.NewGuid(), new RelayServer("127.0.0.1", port));
        }

        internal static void Release(Guid allocationId)
        {
            lock (s_Mine)
            {
                if (s_Mine.TryGetValue(allocationId, out var a)) Delete(a.code);
                s_Mine.Remove(allocationId);
            }
        }

        static void Delete(string code)
        {
            if (code == null) return;
            try { File.Delete(Path.Combine(s_Dir, code)); } catch (Exception) { }
        }

        static bool Alive(int pid)
        {
            try { using (var p = Process.GetProcessById(pid)) return !p.HasExited; }
            catch (Exception) { return false; }
        }
    }
}

namespace Unity.Services.Relay.Models
{
    public class RelayServer
    {
        public string IpV4 { get; }
        public int Port { get; }
        public RelayServer(string ipV4, int port) { IpV4 = ipV4; Port = port; }
    }

    /// <summary>
    /// In this stub the allocation models carry only an id and an endpoint. The real Allocation and
    /// JoinAllocation also hold keys, connection data, server endpoints and a region.
    /// </summary>
    public class Allocation
    {
        public Guid AllocationId { get; }
        public RelayServer RelayServer { get; }
        public Allocation(Guid allocationId, RelayServer relayServer) { AllocationId = allocationId; RelayServer = relayServer; }
    }

    public class JoinAllocation
    {
        public Guid AllocationId { get; }
        public RelayServer RelayServer { get; }
        public JoinAllocation(Guid allocationId, RelayServer relayServer) { AllocationId = allocationId; RelayServer = relayServer; }
    }
}
