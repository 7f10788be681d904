/*
 * Runs one session at a time on the shared NetworkManager. Each start method calls Begin, which
 * bumps s_Attempt; async starts compare their captured number after each await, so a Leave in the
 * meantime makes them stop quietly. Hosting prepares MatchServer and then starts the host. Joining
 * starts the client and waits for the connected callback, and Tick enforces a timeout. Every game
 * message travels as the named message "wtt", whose first byte gives its type. The server hands
 * client messages to MatchServer, while clients accept only the server's messages, into
 * MatchClient. Leave is the common exit: it invalidates the attempt, tears down and returns to the
 * main menu.
 */
using System;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// Connection management and message plumbing for every session type:
    ///   - Online: Relay host (create code) or Relay join (enter code). Authoritative server.
    ///   - Practice: listen host on localhost with bots.
    /// MatchServer / MatchClient do the per-session work once connected.
    /// </summary>
    public static class Session
    {
        /// <summary>
        /// Seconds a client waits after StartClient before Tick gives up.
        /// </summary>
        const float ClientConnectTimeout = 25f;

        public static event Action<string> StatusChanged;
        public static event Action<string> Failed;

        public static string JoinCode { get; private set; } = "";
        public static string Status { get; private set; } = "";
        public static bool IsPractice { get; private set; }

        public static NetworkManager NM => SceneRefs.Network;
        /// <summary>
        /// False once shutdown begins, and false while listening outside both the session and the
        /// connect wait.
        /// </summary>
        public static bool IsActive => NM != null && NM.IsListening && !NM.ShutdownInProgress
                                       && (GameFlow.InSession || s_WaitingForConnect);
        public static bool IsServer => NM != null && NM.IsServer;
        public static bool IsHost => NM != null && NM.IsHost;
        public static ulong LocalClientId => NM != null ? NM.LocalClientId : 0;

        static bool s_Initialized;
        static bool s_Busy;              // a connect attempt is in flight (guards double clicks/re-entry)
        static bool s_Cancelled;         // user aborted the in-flight attempt
        static bool s_WaitingForConnect; // client attempt: waiting for the transport to actually connect
        static float s_ConnectDeadline;
        static bool s_HandlerRegistered;
        static bool s_Quitting;
        static int s_Attempt;            // bumped on every new connect attempt / teardown (async invalidation)

        /// <summary>
        /// Also covers the client connect wait, so CanStartNewSession stays false until the client
        /// connects or leaves.
        /// </summary>
        public static bool IsBusy => s_Busy || s_WaitingForConnect;

        /// <summary>True when the last connect/teardown is fully finished and NetworkManager can be reused.</summary>
        public static bool CanStartNewSession => !IsBusy
                                                 && NM != null && !NM.IsListening
                                                 && !NM.ShutdownInProgress;

        /// <summary>
        /// Set from the message of a Leave that carries one, and cleared by Begin.
        /// </summary>
        public static string LastError;

        internal static void Initialize()
        {
            // Runs once. If NetworkManager is missing it stays uninitialized, so a later call can
            // try again.
            if (s_Initialized || NM == null) return;
            s_Initialized = true;

            NM.OnClientConnectedCallback += OnClientConnected;
            NM.OnClientDisconnectCallback += OnClientDisconnected;
            NM.OnTransportFailure += OnTransportFailure;
            // Records that the app is quitting, so Leave raises no failure message for the
            // disconnects that follow, and still allows the quit.
            Application.wantsToQuit += () =>
            {
                s_Quitting = true;
                return true;
            };
            // Keeps the player loop, and with it networking, running while the window is
            // unfocused.
            Application.runInBackground = true;
        }

        // ---------------- Starting sessions ----------------
        public static async void HostOnline()
        {
            if (!CanStartNewSession) return;
            Begin("Signing in...");
            // Captured after Begin incremented the counter; any later Begin or Leave makes it
            // stale.
            int attempt = s_Attempt;
            try
            {
                await RelayConnector.SignInAsync();
                // A stale attempt returns without touching shared state, and the finally block
                // then leaves s_Busy to whichever attempt is current.
                if (attempt != s_Attempt) return;
                SetStatus("Creating your game...");
                var (allocation, code) = await RelayConnector.CreateAsync(3);
                if (attempt != s_Attempt) return;

                // The transport must hold the relay data, with the dtls connection type, before
                // StartHost reads it.
                SceneRefs.Transport.SetRelayServerData(new Unity.Networking.Transport.Relay.RelayServerData(allocation, "dtls"));
                PrepareNetworkManager();
                JoinCode = code;
                IsPractice = false;

                // Server state is set up before StartHost, since starting the host raises the
                // approval and connect callbacks that MatchServer handles.
                MatchServer.Begin(practice: false, joinCode: code);
                // A refused start becomes an exception so it goes through the same failure path as
                // relay errors.
                if (!NM.StartHost()) throw new Exception("Couldn't start hosting (the network layer refused to start).");
                AfterStart();
                GameFlow.Set(FlowState.InSession);
                GameSettings.LastJoinCode = code;
            }
            catch (System.Exception e)
            {
                // Relay exceptions become user-readable text; FailAttempt drops the failure if the
                // attempt is already stale.
                FailAttempt(attempt, RelayConnector.Friendly(e), e);
            }
            finally
            {
                if (attempt == s_Attempt) s_Busy = false;
            }
        }

        public static async void Join(string code)
        {
            if (!CanStartNewSession) return;
            code = NormalizeCode(code);
            // Checked after normalizing, before any sign-in: " ab-1 " becomes "AB1", three
            // characters, so it is rejected.
            if (code.Length < 4)
            {
                // Clears a cancel left by an earlier Leave, which would otherwise make Fail
                // swallow this message.
                s_Cancelled = false;
                Fail("Enter the join code the host sees in their lobby.", null);
                return;
            }
            Begin("Signing in...");
            int attempt = s_Attempt;
            try
            {
                await RelayConnector.SignInAsync();
                if (attempt != s_Attempt) return;
                SetStatus("Joining " + code + "...");
                var joinAllocation = await RelayConnector.JoinAsync(code);
                if (attempt != s_Attempt) return;

                SceneRefs.Transport.SetRelayServerData(new Unity.Networking.Transport.Relay.RelayServerData(joinAllocation, "dtls"));
                PrepareNetworkManager();
                JoinCode = code;
                IsPractice = false;

                // Unlike hosting, the flow stays in Connecting here. OnClientConnected switches to
                // InSession, and Tick calls Leave if that has not happened within 25 s.
                if (!NM.StartClient()) throw new Exception("Couldn't start the network client.");
                AfterStart();
                SetStatus("Connecting to the host...");
                s_WaitingForConnect = true;
                s_ConnectDeadline = Time.time + ClientConnectTimeout;
                GameSettings.LastJoinCode = code;
            }
            catch (System.Exception e)
            {
                FailAttempt(attempt, RelayConnector.Friendly(e), e);
            }
            finally
            {
                if (attempt == s_Attempt) s_Busy = false;
            }
        }

        public static void HostPractice(int bots)
        {
            if (!CanStartNewSession) return;
            Begin("Starting practice...");
            try
            {
                // Random loopback port from 20000 up to 39999, since the integer Range excludes
                // its maximum.
                ushort port = (ushort)UnityEngine.Random.Range(20000, 40000);
                SceneRefs.Transport.SetConnectionData("127.0.0.1", port, "127.0.0.1");
                PrepareNetworkManager();
                JoinCode = "";
                IsPractice = true;

                MatchServer.Begin(practice: true, joinCode: "");
                if (!NM.StartHost()) throw new Exception("Couldn't start the practice game.");
                AfterStart();
                GameFlow.Set(FlowState.InSession);
                // Bots are added only after the host is running and the flow is in session.
                for (int i = 0; i < bots; i++) MatchServer.HostAddBot(1);
            }
            catch (System.Exception e)
            {
                // Practice is synchronous, with no attempt to go stale, so the raw exception
                // message is shown.
                Fail(e.Message, e);
            }
            finally
            {
                s_Busy = false;
            }
        }

        public static void Leave(string message = null)
        {
            // Setting the cancel flag makes a Fail from an attempt still in flight stay silent.
            // Bumping the counter makes its pending awaits return.
            s_Cancelled = true;
            s_Attempt++;
            s_Busy = false;
            s_WaitingForConnect = false;
            Teardown();
            // No message is raised during application quit.
            if (!string.IsNullOrEmpty(message) && !s_Quitting)
            {
                LastError = message;
                Failed?.Invoke(message);
            }
            GameFlow.Set(FlowState.MainMenu);
        }

        // ---------------- Messaging ----------------
        public static void SendToServer(ref FastBufferWriter writer, NetworkDelivery delivery)
        {
            try
            {
                var cmm = NM != null ? NM.CustomMessagingManager : null;
                if (cmm != null && NM.IsConnectedClient)
                    cmm.SendNamedMessage("wtt", NetworkManager.ServerClientId, writer, delivery);
            }
            catch (Exception e) { Debug.LogWarning("[WeTank] Send to host failed: " + e.Message); }
            finally { writer.Dispose(); }
        }

        /// <summary>
        /// The same writer is sent to each remote client. The host's own client and the id in
        /// except are skipped, and the default ulong.MaxValue skips no real client.
        /// </summary>
        public static void SendToAllClients(ref FastBufferWriter writer, NetworkDelivery delivery, ulong except = ulong.MaxValue)
        {
            try
            {
                if (NM == null || !NM.IsServer || NM.CustomMessagingManager == null) return;
                ulong local = NM.LocalClientId;
                foreach (var c in NM.ConnectedClientsIds)
                {
                    if (c == local || c == except) continue;
                    NM.CustomMessagingManager.SendNamedMessage("wtt", c, writer, delivery);
                }
            }
            catch (Exception e) { Debug.LogWarning("[WeTank] Broadcast failed: " + e.Message); }
            finally { writer.Dispose(); }
        }

        public static void SendToClient(ulong clientId, ref FastBufferWriter writer, NetworkDelivery delivery)
        {
            try
            {
                // Sending to the local client is skipped, because the host handles its own state
                // directly.
                if (NM == null || !NM.IsServer || NM.CustomMessagingManager == null || clientId == NM.LocalClientId) return;
                NM.CustomMessagingManager.SendNamedMessage("wtt", clientId, writer, delivery);
            }
            catch (Exception e) { Debug.LogWarning("[WeTank] Send to client " + clientId + " failed: " + e.Message); }
            finally { writer.Dispose(); }
        }

        // ---------------- Latency ----------------
        public static float OneWayLatencyTo(ulong clientId)
        {
            if (NM == null || SceneRefs.Transport == null || clientId == NM.LocalClientId) return 0f;
            // RTT in milliseconds divided by 2000 gives one-way seconds, so 120 ms becomes 0.06 s,
            // clamped to 0–0.5. Lookup errors count as zero latency.
            try { return Mathf.Clamp(SceneRefs.Transport.GetCurrentRtt(clientId) / 2000f, 0f, 0.5f); }
            catch (Exception) { return 0f; }
        }

        /// <summary>Round-trip latency to the host in milliseconds, for the HUD.</summary>
        public static int PingMs
        {
            get
            {
                // Zero on the host, when not connected, or without a transport.
                if (NM == null || !NM.IsConnectedClient || NM.IsServer || SceneRefs.Transport == null) return 0;
                try
                {
                    return (int)SceneRefs.Transport.GetCurrentRtt(NetworkManager.ServerClientId);
                }
                catch (Exception) { return 0; }
            }
        }

        // ---------------- Internals ----------------
        internal static void Tick()
        {
            // The client connect timeout is checked first; leaving ends this tick.
            if (s_WaitingForConnect && Time.time > s_ConnectDeadline)
            {
                Leave("Couldn't connect to the host (timed out).");
                return;
            }
            if (IsServer && GameFlow.InSession)
                MatchServer.Tick();
        }

        static void Begin(string status)
        {
            // Runs before the caller captures the attempt number and resets the cancel and error
            // from the previous attempt.
            s_Attempt++;
            s_Busy = true;
            s_Cancelled = false;
            LastError = null;
            GameFlow.Set(FlowState.Connecting);
            SetStatus(status);
        }

        static void SetStatus(string status)
        {
            Status = status;
            StatusChanged?.Invoke(status);
        }

        static void FailAttempt(int attempt, string message, Exception e)
        {
            if (attempt != s_Attempt)
            {
                // A stale attempt only logs, so a newer session or the menu is not disturbed.
                Debug.Log("[WeTank] Abandoned connection attempt ended: " + (e != null ? e.Message : message));
                return;
            }
            Fail(message, e);
        }

        static void Fail(string message, Exception e)
        {
            // The exception is logged even when the user has already left; only the user-facing
            // message is suppressed.
            if (e != null) Debug.LogWarning("[WeTank] Session failed: " + e);
            if (s_Cancelled) return; // user already left; don't pop a failure toast
            Leave(message);
        }

        static void PrepareNetworkManager()
        {
            // Must run before StartHost or StartClient: it turns on approval through
            // MatchServer.Approve and fills the connect payload with name and colour.
            NM.NetworkConfig.ConnectionApproval = true;
            NM.ConnectionApprovalCallback = MatchServer.Approve;
            NM.NetworkConfig.ConnectionData = Wire.BuildConnectPayload(GameSettings.PlayerName, GameSettings.ColorIndex);
            MatchClient.Reset();
        }

        static void AfterStart()
        {
            // Registered after the start call. The flag tells Teardown whether there is a handler
            // to remove.
            if (NM.CustomMessagingManager != null)
            {
                NM.CustomMessagingManager.RegisterNamedMessageHandler("wtt", OnNamedMessage);
                s_HandlerRegistered = true;
            }
            MenuBots.Stop();
        }

        static void Teardown()
        {
            try
            {
                // Unregister errors are ignored so teardown always continues.
                if (s_HandlerRegistered && NM != null && NM.CustomMessagingManager != null)
                    NM.CustomMessagingManager.UnregisterNamedMessageHandler("wtt");
            }
            catch (Exception) { }
            s_HandlerRegistered = false;

            // Match state and bots are cleared before the network shuts down; projectiles and
            // client state are cleared after. Shutdown is skipped when not listening or already
            // shutting down.
            MatchServer.End();
            MatchClient.RemoveBots();
            if (NM != null && NM.IsListening && !NM.ShutdownInProgress) NM.Shutdown();
            BulletSystem.Instance?.Clear();
            BombSystem.Instance?.Clear();
            MatchClient.Reset();
            IsPractice = false;
            SetStatus("");
        }

        static void OnClientConnected(ulong clientId)
        {
            // The server forwards every connection to MatchServer, including its own host client.
            if (NM.IsServer)
            {
                MatchServer.OnClientConnected(clientId);
                return;
            }
            // A client reacts only to its own connection and only during the connect wait.
            if (clientId == NM.LocalClientId && s_WaitingForConnect)
            {
                s_WaitingForConnect = false;
                GameFlow.Set(FlowState.InSession);
            }
        }

        static void OnClientDisconnected(ulong clientId)
        {
            if (NM.IsServer)
            {
                // The server ignores its own id; only remote clients are passed on.
                if (clientId != NM.LocalClientId) MatchServer.OnClientDisconnected(clientId);
                return;
            }
            // Local transport went away (host quit / kicked us / failed to connect).
            if (clientId == NM.LocalClientId || clientId == NetworkManager.ServerClientId)
            {
                // Ignored once the flow has left the session and no connect is pending. Without a
                // reason from the network, the message depends on whether the connect was still
                // pending.
                if (!GameFlow.InSession && !s_WaitingForConnect) return;
                string reason = NM.DisconnectReason;
                if (string.IsNullOrEmpty(reason)) reason = s_WaitingForConnect ? "The host didn't accept the connection." : "Lost connection to the host.";
                Leave(reason);
            }
        }

        static void OnTransportFailure()
        {
            Leave("Network connection failed.");
        }

        static void OnNamedMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                // The first byte selects the message type, and unknown types fall through both
                // switches.
                var type = (MsgType)Wire.ReadByte(ref reader);
                if (NM.IsServer)
                {
                    // Clients only ever talk to the server.
                    switch (type)
                    {
                        case MsgType.Profile:
                        {
                            string name = Wire.ReadString(ref reader);
                            int color = Wire.ReadByte(ref reader);
                            MatchServer.OnProfile(sender, name, color);
                            break;
                        }
                        case MsgType.Ready: MatchServer.OnReady(sender, Wire.ReadBool(ref reader)); break;
                        case MsgType.State: MatchServer.OnState(sender, Wire.ReadTankState(ref reader)); break;
                        case MsgType.Fire: MatchServer.OnFire(sender, Wire.ReadFire(ref reader)); break;
                        case MsgType.Hit: MatchServer.OnHit(sender, Wire.ReadHit(ref reader)); break;
                        case MsgType.DropBomb: MatchServer.OnDropBomb(sender, Wire.ReadBombDrop(ref reader)); break;
                        case MsgType.BombTrigger: MatchServer.OnBombTrigger(sender, Wire.ReadBombTrigger(ref reader)); break;
                    }
                }
                else if (sender == NetworkManager.ServerClientId)
                {
                    switch (type)
                    {
                        case MsgType.Lobby: MatchClient.ApplyLobby(Wire.ReadLobby(ref reader)); break;
                        case MsgType.StateRelay: MatchClient.ApplyState(Wire.ReadTankState(ref reader)); break;
                        case MsgType.FireRelay:
                        {
                            var f = Wire.ReadFire(ref reader);
                            // The projectile's age is advanced by the one-way latency, so the
                            // client places it where the server has it now.
                            f.Age += OneWayLatencyTo(NetworkManager.ServerClientId);
                            MatchClient.ApplyFire(f);
                            break;
                        }
                        case MsgType.Kill: MatchClient.ApplyKill(Wire.ReadKill(ref reader)); break;
                        case MsgType.Respawn: MatchClient.ApplyRespawn(Wire.ReadRespawn(ref reader)); break;
                        case MsgType.Notice: MatchClient.ApplyNotice(Wire.ReadString(ref reader)); break;
                        case MsgType.BombDropped:
                        {
                            var b = Wire.ReadBombDrop(ref reader);
                            b.Age += OneWayLatencyTo(NetworkManager.ServerClientId);
                            MatchClient.ApplyBombDropped(b);
                            break;
                        }
                        case MsgType.BombDetonated: MatchClient.ApplyBombDetonated(Wire.ReadBombDetonation(ref reader)); break;
                    }
                }
            }
            catch (Exception e)
            {
                // A malformed or short message is logged and dropped rather than stopping message
                // handling.
                Debug.LogWarning(string.Format("[WeTank] Bad message from {0}: {1}", sender, e.Message));
            }
        }

        static string NormalizeCode(string code)
        {
            // Keeps only letters and digits, in upper case: "ab-12 c" becomes "AB12C", and null or
            // empty becomes "".
            if (string.IsNullOrEmpty(code)) return "";
            var sb = new System.Text.StringBuilder();
            foreach (char ch in code)
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToUpperInvariant(ch));
            return sb.ToString();
        }
    }
}
