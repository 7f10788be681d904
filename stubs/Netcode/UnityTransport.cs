// Stand-in for Unity Transport's UnityTransport (no Unity here): TCP on 127.0.0.1 with length-prefixed frames,
// a reader thread per connection, events handed to NetworkManager on the main thread, ping/pong frames that
// measure the round trip (answered once a frame), and the relay allocation's port when relay data is set.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };
        public int MaxConnectAttempts = 60;
        public int ConnectTimeoutMS = 1000;
        public int DisconnectTimeoutMS = 30000;
        public int HeartbeatTimeoutMS = 500;

        const byte k_Data = 0, k_Ping = 1, k_Pong = 2;
        const int k_MaxFrame = 1 << 24;
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();

        RelayServerData m_Relay;
        bool m_UseRelay;
        Run m_Run;

        sealed class Conn
        {
            public ulong Id;
            public Socket Socket;
            public readonly object SendLock = new object();
            public volatile bool Closing;   // closed by this side: nothing more is reported for it
            public long LastReceive;        // clock ms
            public long NextPing;
            public long PingToAnswer = -1;  // the peer's latest ping stamp, answered from the main thread
            public double Rtt = -1;
        }

        // One start's state; threads keep their own Run, so nothing of an old start leaks into a new one.
        sealed class Run
        {
            public volatile bool Stopped;
            public bool Server;
            public TcpListener Listener;
            public Guid RelayAllocation;
            public ulong NextId = 1;
            public readonly ConcurrentDictionary<ulong, Conn> Conns = new ConcurrentDictionary<ulong, Conn>();
            public readonly ConcurrentQueue<(NetworkEvent ev, ulong id, byte[] data)> Events = new ConcurrentQueue<(NetworkEvent, ulong, byte[])>();
        }

        static long Now => s_Clock.ElapsedMilliseconds;

        public override ulong ServerClientId => NetworkManager.ServerClientId;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
            m_UseRelay = false;
        }

        public void SetRelayServerData(RelayServerData serverData)
        {
            m_Relay = serverData;
            m_UseRelay = true;
        }

        /// <summary>
        /// Initialize does nothing in this stub. The real transport prepares its driver and
        /// settings here, while this stub does all setup in StartServer and StartClient.
        /// </summary>
        public override void Initialize(NetworkManager networkManager = null) { }

        public override bool StartServer()
        {
            Shutdown();
            var run = new Run { Server = true };
            // With relay data set, the host listens directly on the allocation's loopback port in
            // this stub. The real transport instead binds to the relay server, and the relay
            // forwards the clients to it.
            ushort port = m_UseRelay ? m_Relay.Port : ConnectionData.Port;
            try
            {
                // Loopback only, whatever listen address was asked for.
                run.Listener = new TcpListener(IPAddress.Loopback, port);
                run.Listener.Start();
            }
            catch (SocketException e)
            {
                UnityEngine.Debug.LogError("[UnityTransport] Couldn't listen on 127.0.0.1:" + port + ": " + e.Message);
                return false;
            }
            if (m_UseRelay && m_Relay.IsHost) run.RelayAllocation = m_Relay.AllocationId;
            m_Run = run;
            new Thread(() => AcceptLoop(run)) { IsBackground = true, Name = "UnityTransport accept" }.Start();
            return true;
        }

        public override bool StartClient()
        {
            Shutdown();
            string address = m_UseRelay ? m_Relay.Address : ConnectionData.Address;
            ushort port = m_UseRelay ? m_Relay.Port : ConnectionData.Port;
            if (!IPAddress.TryParse(address, out var ip))
            {
                UnityEngine.Debug.LogError("[UnityTransport] Invalid address " + address);
                return false;
            }
            var run = new Run();
            m_Run = run;
            int attempts = Math.Max(1, MaxConnectAttempts), timeout = Math.Max(1, ConnectTimeoutMS);
            new Thread(() => ConnectLoop(run, new IPEndPoint(ip, port), attempts, timeout)) { IsBackground = true, Name = "UnityTransport connect" }.Start();
            return true;
        }

        void AcceptLoop(Run run)
        {
            try
            {
                while (!run.Stopped)
                {
                    var s = run.Listener.AcceptSocket();
                    var c = Add(run, run.NextId++, s);
                    // Connect is queued before the reader starts, so it always comes before that client's data.
                    run.Events.Enqueue((NetworkEvent.Connect, c.Id, null));
                    new Thread(() => ReadLoop(run, c)) { IsBackground = true, Name = "UnityTransport read" }.Start();
                }
            }
            catch (Exception)
            {
                if (!run.Stopped) run.Events.Enqueue((NetworkEvent.TransportFailure, 0, null));
            }
        }

        // Retries every ConnectTimeoutMS up to MaxConnectAttempts times, then reports the server gone.
        void ConnectLoop(Run run, IPEndPoint ep, int attempts, int timeoutMs)
        {
            for (int i = 0; i < attempts && !run.Stopped; i++)
            {
                long start = Now;
                var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    if (s.ConnectAsync(ep).Wait(timeoutMs) && !run.Stopped)
                    {
                        var c = Add(run, ServerClientId, s);
                        run.Events.Enqueue((NetworkEvent.Connect, c.Id, null));
                        ReadLoop(run, c);
                        return;
                    }
                }
                catch (Exception) { }
                s.Dispose();
                while (!run.Stopped && Now - start < timeoutMs) Thread.Sleep(20);
            }
            if (!run.Stopped) run.Events.Enqueue((NetworkEvent.Disconnect, ServerClientId, null));
        }

        static Conn Add(Run run, ulong id, Socket s)
        {
            s.NoDelay = true;
            s.SendTimeout = 5000;
            var c = new Conn { Id = id, Socket = s, LastReceive = Now, NextPing = Now + 100 };
            run.Conns[id] = c;
            if (run.Stopped) Close(c); // lost a race with Shutdown
            return c;
        }

        void ReadLoop(Run run, Conn c)
        {
            var head = new byte[5];
            try
            {
                while (ReadExact(c.Socket, head, 5))
                {
                    int len = BinaryPrimitives.ReadInt32LittleEndian(head);
                    if (len < 0 || len > k_MaxFrame) break;
                    var body = new byte[len];
                    if (!ReadExact(c.Socket, body, len)) break;
                    Interlocked.Exchange(ref c.LastReceive, Now);
                    if (head[4] == k_Ping && len == 8) Interlocked.Exchange(ref c.PingToAnswer, BinaryPrimitives.ReadInt64LittleEndian(body));
                    else if (head[4] == k_Pong && len == 8)
                    {
                        double sample = (s_Clock.ElapsedTicks - BinaryPrimitives.ReadInt64LittleEndian(body)) * 1000.0 / Stopwatch.Frequency;
                        c.Rtt = c.Rtt < 0 ? sample : c.Rtt * 0.875 + sample * 0.125;
                    }
                    else if (head[4] == k_Data && !c.Closing) run.Events.Enqueue((NetworkEvent.Data, c.Id, body));
                }
            }
            catch (Exception) { }
            Lost(run, c);
        }

        // The far side went away (or timed out): report it once, unless this side closed it first.
        void Lost(Run run, Conn c)
        {
            bool report = !c.Closing && !run.Stopped;
            c.Closing = true;
            run.Conns.TryRemove(c.Id, out _);
            try { c.Socket.Dispose(); } catch (Exception) { }
            if (report) run.Events.Enqueue((NetworkEvent.Disconnect, c.Id, null));
        }

        static bool ReadExact(Socket s, byte[] buf, int n)
        {
            int got = 0;
            while (got < n)
            {
                int r = s.Receive(buf, got, n - got, SocketFlags.None);
                if (r <= 0) return false;
                got += r;
            }
            return true;
        }

        static bool SendFrame(Conn c, byte kind, ReadOnlySpan<byte> body)
        {
            var frame = new byte[5 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            frame[4] = kind;
            body.CopyTo(new Span<byte>(frame, 5, body.Length));
            try
            {
                lock (c.SendLock)
                {
                    for (int sent = 0; sent < frame.Length;) sent += c.Socket.Send(frame, sent, frame.Length - sent, SocketFlags.None);
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        // Half-closes so what was sent still arrives; the reader closes the socket when the far side does.
        static void Close(Conn c)
        {
            c.Closing = true;
            try { c.Socket.Shutdown(SocketShutdown.Send); } catch (Exception) { }
            var s = c.Socket;
            Task.Delay(2000).ContinueWith(_ => { try { s.Dispose(); } catch (Exception) { } });
        }

        /// <summary>
        /// networkDelivery is ignored in this stub, and every payload goes as one reliable, ordered
        /// TCP frame. The real transport picks a pipeline for each delivery kind, so unreliable
        /// sends there can be dropped or reordered.
        /// </summary>
        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery)
        {
            var run = m_Run;
            if (run == null || !run.Conns.TryGetValue(clientId, out var c) || c.Closing) return;
            // A failed send breaks the socket; its reader then reports the disconnect.
            if (!SendFrame(c, k_Data, payload)) try { c.Socket.Dispose(); } catch (Exception) { }
        }

        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
        {
            clientId = 0; payload = default; receiveTime = Time.realtimeSinceStartup;
            var run = m_Run;
            if (run == null) return NetworkEvent.Nothing;
            Heartbeat(run);
            if (!run.Events.TryDequeue(out var e)) return NetworkEvent.Nothing;
            clientId = e.id;
            payload = e.data != null ? new ArraySegment<byte>(e.data) : default;
            return e.ev;
        }

        // Pings every HeartbeatTimeoutMS and answers the peer's pings here, on the main thread once a frame as
        // the real transport does, so the round trip includes the frame delay; a peer silent for
        // DisconnectTimeoutMS counts as gone.
        void Heartbeat(Run run)
        {
            long now = Now;
            Span<byte> stamp = stackalloc byte[8];
            foreach (var c in run.Conns.Values)
            {
                if (c.Closing) continue;
                if (now - Interlocked.Read(ref c.LastReceive) > DisconnectTimeoutMS)
                {
                    try { c.Socket.Dispose(); } catch (Exception) { }
                    continue; // the reader fails and reports the disconnect
                }
                long answer = Interlocked.Exchange(ref c.PingToAnswer, -1);
                if (answer >= 0)
                {
                    BinaryPrimitives.WriteInt64LittleEndian(stamp, answer);
                    SendFrame(c, k_Pong, stamp);
                }
                if (now < c.NextPing) continue;
                c.NextPing = now + Math.Max(50, HeartbeatTimeoutMS);
                BinaryPrimitives.WriteInt64LittleEndian(stamp, s_Clock.ElapsedTicks);
                SendFrame(c, k_Ping, stamp);
            }
        }

        public override ulong GetCurrentRtt(ulong clientId)
        {
            var run = m_Run;
            if (run == null || !run.Conns.TryGetValue(clientId, out var c) || c.Rtt < 0) return 0;
            return (ulong)Math.Round(c.Rtt);
        }

        public override void DisconnectRemoteClient(ulong clientId)
        {
            var run = m_Run;
            if (run != null && run.Conns.TryRemove(clientId, out var c)) Close(c);
        }

        public override void DisconnectLocalClient()
        {
            var run = m_Run;
            if (run != null && run.Conns.TryRemove(ServerClientId, out var c)) Close(c);
        }

        public override void Shutdown()
        {
            var run = m_Run;
            m_Run = null;
            if (run == null) return;
            run.Stopped = true;
            try { run.Listener?.Stop(); } catch (Exception) { }
            foreach (var c in run.Conns.Values) Close(c);
            run.Conns.Clear();
            // The relay allocation dies with its host: the join code stops working.
            if (run.RelayAllocation != Guid.Empty) Unity.Services.Relay.RelayRegistry.Release(run.RelayAllocation);
        }

        void OnDestroy() => Shutdown();
    }
}
