using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    /// Online play. The shared game hosts (HOST ONLINE) or joins (JOIN), and the test is the other
    /// machine: its own NetworkManager + UnityTransport in this process, reached through the relay
    /// stand-in's join code and speaking the game's Wire messages.
    public class OnlineTests
    {
        /// The other machine.
        sealed class Peer : IDisposable
        {
            public readonly NetworkManager NM;
            public LobbySnapshot Lobby;
            public readonly List<(MsgType type, int actor)> Got = new List<(MsgType, int)>();

            public Peer()
            {
                var go = new GameObject("Test Peer");
                NM = go.AddComponent<NetworkManager>();
                NM.NetworkConfig.NetworkTransport = go.AddComponent<UnityTransport>();
            }

            UnityTransport Transport => (UnityTransport)NM.NetworkConfig.NetworkTransport;
            public int MyId => Lobby.Players.First(p => p.ClientId == NM.LocalClientId).ActorId;

            /// Hosts on a fresh relay allocation, as HOST ONLINE does, and gives its join code.
            public string Host()
            {
                Answer(RelayConnector.SignInAsync());
                var (allocation, code) = Answer(RelayConnector.CreateAsync(3));
                Transport.SetRelayServerData(new RelayServerData(allocation, "dtls"));
                Assert.True(NM.StartServer());
                Listen();
                return code;
            }

            public void Join(string code, string name)
            {
                Transport.SetRelayServerData(new RelayServerData(Answer(RelayConnector.JoinAsync(code)), "dtls"));
                NM.NetworkConfig.ConnectionData = Wire.BuildConnectPayload(name, 3);
                Assert.True(NM.StartClient());
                Listen();
            }

            void Listen() => NM.CustomMessagingManager.RegisterNamedMessageHandler("wtt", (sender, r) =>
            {
                var type = (MsgType)Wire.ReadByte(ref r);
                int actor = -1;
                if (type == MsgType.Lobby) Lobby = Wire.ReadLobby(ref r);
                else if (type == MsgType.StateRelay) actor = Wire.ReadTankState(ref r).ActorId;
                else if (type == MsgType.Kill) actor = Wire.ReadKill(ref r).VictimId;
                Got.Add((type, actor));
            });

            public void Send(MsgType type, object body, ulong to = NetworkManager.ServerClientId)
            {
                var w = Wire.Begin(type);
                switch (body)
                {
                    case bool b: Wire.WriteBool(ref w, b); break;
                    case TankState s: Wire.WriteTankState(ref w, s); break;
                    case FireEvent f: Wire.WriteFire(ref w, f); break;
                    case HitReport h: Wire.WriteHit(ref w, h); break;
                    case BombDrop d: Wire.WriteBombDrop(ref w, d); break;
                    case LobbySnapshot l: Wire.WriteLobby(ref w, l); break;
                }
                NM.CustomMessagingManager.SendNamedMessage("wtt", to, w);
                w.Dispose();
            }

            public void Dispose() { if (NM) UnityEngine.Object.DestroyImmediate(NM.gameObject); }
        }

        /// The shared game hosts online and the test's guest "Bea" joins with the code.
        static Peer HostWithGuest()
        {
            Game.Reset();
            Game.Click("HOST ONLINE");
            Game.Until(() => GameFlow.InSession, 60f, "the lobby");
            var guest = new Peer();
            try
            {
                guest.Join(Session.JoinCode, "Bea");
                Game.Until(() => guest.Lobby?.Players.Count == 2 && Game.Shows("Bea"), what: "the guest in both lobbies");
                return guest;
            }
            catch (Exception) { guest.Dispose(); throw; }
        }

        static void StartRound(Peer guest)
        {
            Game.Click("READY");
            Game.Frames(5);
            Assert.Equal(MatchPhase.Lobby, MatchClient.Phase); // the guest isn't ready yet
            guest.Send(MsgType.Ready, true);
            Game.Until(() => MatchClient.Phase == MatchPhase.Playing && guest.Lobby.Phase == MatchPhase.Playing, what: "the round on both");
        }

        /// Types the code into the main menu's join field and presses JOIN; gives the statuses shown
        /// until the services have answered (connecting to the host, or back on the main menu).
        static List<string> JoinWith(string code)
        {
            var field = UnityEngine.Object.FindObjectsOfType<TMP_InputField>().First(f => f.name == "Join Code" && f.isActiveAndEnabled);
            Game.Click(field);
            Game.Type(code);
            return Statuses(() =>
            {
                Game.Click("JOIN");
                Game.Until(() => GameFlow.State != FlowState.Connecting || Session.Status == "Connecting to the host...", 60f, "the services");
            });
        }

        /// The statuses the connecting overlay shows, frame by frame, while the action runs, from a
        /// player not signed in yet (as in a fresh process).
        static List<string> Statuses(Action act)
        {
            if (UnityServices.State == ServicesInitializationState.Initialized) AuthenticationService.Instance.SignOut();
            var status = UnityEngine.Object.FindObjectsOfType<TMP_Text>(true).First(t => t.name == "Status" && t.transform.root.name == "WeTank Connecting");
            var shown = new List<string>();
            UnityEngine.Events.UnityAction look = () => { if (status.isActiveAndEnabled && (shown.Count == 0 || shown[^1] != status.text)) shown.Add(status.text); };
            Application.onBeforeRender += look;
            try { act(); }
            finally { Application.onBeforeRender -= look; }
            return shown;
        }

        /// A service call's answer: it comes back after a round trip, on the frame loop's thread.
        static void Answer(Task task)
        {
            Game.Until(() => task.IsCompleted, 60f, "the service");
            task.GetAwaiter().GetResult();
        }

        static T Answer<T>(Task<T> task)
        {
            Answer((Task)task);
            return task.Result;
        }

        /// A live join code whose port nobody listens on: a host that never answers.
        static string UnansweredCode()
        {
            Answer(RelayConnector.SignInAsync());
            return Answer(RelayConnector.CreateAsync(3)).code;
        }

        /// Game time in quarter-second frames, for the 25 s connect deadline.
        static void Coarse(float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.25f) EngineLoop.Step(0.25f);
        }

        static float YawFrom(Vector3 from, Vector3 to) => Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;

        [Fact]
        public void HostOnlineSignsInCreatesTheGameShowsItsCodeThenHosting()
        {
            Game.Reset();
            var shown = Statuses(() => { Game.Click("HOST ONLINE"); Game.Until(() => GameFlow.InSession, 60f, "the lobby"); });
            Assert.Equal(new[] { "Signing in...", "Creating your game..." }, shown);
            Assert.Matches("^[6789BCDFGHJKLMNPQRTW]{6}$", Session.JoinCode);
            Game.Until(() => Game.Shows("JOIN CODE  " + Session.JoinCode), what: "the lobby with the code");
            Game.Click("READY"); // the only human is ready: the round starts
            Game.Until(() => Game.Shows("HOSTING"), what: "HOSTING");
        }

        [Fact]
        public void AGuestJoinsWithTheCodeAndReadyOnBothStartsTheRound()
        {
            using var guest = HostWithGuest();
            string host = MatchClient.NameOf(MatchClient.LocalActorId);
            Assert.Equal(new[] { host, "Bea" }, guest.Lobby.Players.Select(p => p.Name));
            Assert.True(Game.Shows(host + "  (you)"));
            StartRound(guest);

            // A second guest is refused once the round runs, and told why.
            using (var late = new Peer())
            {
                late.Join(Session.JoinCode, "Cy");
                Game.Until(() => !late.NM.IsListening, what: "the refusal");
                Assert.StartsWith("That game has already started", late.NM.DisconnectReason);
            }
            // The guest leaving takes its seat and tank off the host.
            int guestId = guest.MyId;
            guest.Dispose();
            Game.Until(() => MatchClient.Lobby.Players.Count == 1 && ActorRegistry.Get(guestId) == null, what: "the guest gone");
            Assert.True(GameFlow.InSession);
        }

        [Fact]
        public void TheGuestsMovesBombsShotsAndHitsReachTheHostAndTheScoresReachBoth()
        {
            using var guest = HostWithGuest();
            StartRound(guest);
            int hostId = MatchClient.LocalActorId, guestId = guest.MyId;
            TankActor hostTank = ActorRegistry.Get(hostId), guestTank = ActorRegistry.Get(guestId);

            // The guest's states move its tank on the host's screen (through TankSync), and the host's
            // own tank reaches the guest.
            Vector3 start = guestTank.transform.position;
            for (int i = 1; i <= 30; i++)
            {
                guest.Send(MsgType.State, new TankState
                {
                    ActorId = guestId, Seq = (ushort)i, Time = Time.timeAsDouble, Position = start + Vector3.right * (0.1f * i),
                    Yaw = 90f, Speed = 6f, Alive = true, Teleport = guestTank.TeleportCounter,
                });
                Game.Frames(2);
            }
            Game.Frames(20);
            Assert.InRange(guestTank.transform.position.x - start.x, 2.5f, 3.5f);
            Assert.Contains(guest.Got, g => g.type == MsgType.StateRelay && g.actor == hostId);

            // A guest can't claim a hit on a tank it doesn't drive.
            guest.Send(MsgType.Hit, new HitReport { VictimId = hostId, ShooterId = guestId, ShotId = 1 });
            Game.Frames(5);
            Assert.True(hostTank.IsAlive);

            // The guest's bomb at the host's tank arms, the host's tank sets it off, and the blast
            // is the guest's kill (bit 15 names the bomb).
            var killed = new List<KillEvent>();
            Action<KillEvent> onKill = killed.Add;
            MatchClient.Killed += onKill;
            try
            {
                guest.Send(MsgType.DropBomb, new BombDrop { OwnerId = guestId, BombId = 1, Position = hostTank.transform.position });
                Game.Until(() => guest.Lobby.Find(guestId).Kills == 1, what: "the bomb kill");
                Assert.False(hostTank.IsAlive);
                Assert.Equal(0x8001, killed.Single().ShotId);
                Assert.Contains(guest.Got, g => g.type == MsgType.BombDetonated);

                // Respawned and past its protection, the host's tank is shot by the guest.
                Game.Until(() => hostTank.IsAlive && !hostTank.IsProtected, what: "the respawn");
                Vector3 target = hostTank.transform.position;
                Vector3 from = target + (new Vector3(SceneRefs.PlayArea.center.x, target.y, SceneRefs.PlayArea.center.y) - target).normalized * 4f;
                guest.Send(MsgType.Fire, new FireEvent { ShooterId = guestId, ShotId = 1, Origin = from, Yaw = YawFrom(from, target) });
                Game.Until(() => guest.Lobby.Find(guestId).Kills == 2, what: "the shot kill");
                Assert.Equal(2, MatchClient.Lobby.Find(guestId).Kills);
                Assert.Equal(2, guest.Got.Count(g => g.type == MsgType.Kill && g.actor == hostId));
            }
            finally { MatchClient.Killed -= onKill; }

            // The guest's machine reports its own tank hit by the host's shot: the host scores.
            guest.Send(MsgType.Hit, new HitReport { VictimId = guestId, ShooterId = hostId, ShotId = 1, Position = guestTank.transform.position });
            Game.Until(() => MatchClient.Lobby.Find(hostId).Kills == 1 && guest.Lobby.Find(hostId).Kills == 1, what: "the host's kill");
            Assert.False(guestTank.IsAlive);
        }

        [Fact]
        public void JoiningAHostShowsItsLobbyItsTankAndPingUntilTheHostGoes()
        {
            Game.Reset();
            using var host = new Peer();
            string code = host.Host();
            var statuses = JoinWith(code);
            Assert.Equal(new[] { "Signing in...", "Joining " + code + "...", "Connecting to the host..." }, statuses);
            Game.Until(() => GameFlow.State == FlowState.InSession && host.NM.ConnectedClientsIds.Count == 1, what: "connected");

            ulong me = host.NM.ConnectedClientsIds[0];
            var lobby = new LobbySnapshot();
            lobby.Players.Add(new PlayerEntry { ActorId = 1, ClientId = 0, Name = "Hal", Alive = true, Ready = true });
            lobby.Players.Add(new PlayerEntry { ActorId = 2, ClientId = me, Name = GameSettings.PlayerName, ColorIndex = 1, Alive = true });
            host.Send(MsgType.Lobby, lobby, me);
            Game.Until(() => Game.Shows("Hal") && Game.Shows(GameSettings.PlayerName + "  (you)"), what: "both in the lobby");
            Assert.True(Game.Shows("JOIN CODE  " + code));
            Game.Click("READY");
            Game.Until(() => host.Got.Any(g => g.type == MsgType.Ready), what: "the guest's ready");

            lobby.Phase = MatchPhase.Playing;
            host.Send(MsgType.Lobby, lobby, me);
            // The host's tank moves on the guest's screen.
            var hostTank = ActorRegistry.Get(1);
            Vector3 start = hostTank.transform.position;
            for (int i = 1; i <= 30; i++)
            {
                host.Send(MsgType.StateRelay, new TankState { ActorId = 1, Seq = (ushort)i, Time = Time.timeAsDouble, Position = start + Vector3.forward * (0.1f * i), Alive = true }, me);
                Game.Frames(2);
            }
            Game.Frames(20);
            Assert.InRange(hostTank.transform.position.z - start.z, 2.5f, 3.5f);

            // The round trip is measured in real time, so frames are paced for it.
            Game.Until(() => { Thread.Sleep(10); return System.Text.RegularExpressions.Regex.IsMatch(Game.ShownText("PING ")?.text ?? "", "^PING [1-9][0-9]* ms$"); }, 30f, "the ping");

            host.Dispose();
            Game.Until(() => GameFlow.State == FlowState.MainMenu, what: "back on the main menu");
            Assert.True(Game.Shows("Lost connection to the host."));
        }

        [Fact]
        public void AHostThatRefusesTheGuestSaysWhyOnTheMainMenu()
        {
            Game.Reset();
            using var host = new Peer();
            host.NM.NetworkConfig.ConnectionApproval = true;
            host.NM.ConnectionApprovalCallback = (request, response) => { response.Approved = false; response.Reason = "That game is full (4 players)."; };
            JoinWith(host.Host());
            Game.Until(() => GameFlow.State == FlowState.MainMenu, what: "back on the main menu");
            Assert.True(Game.Shows("That game is full (4 players)."));
        }

        [Fact]
        public void ACodeNobodyHostsSaysSoOnTheMainMenu()
        {
            Game.Reset();
            Assert.Equal(new[] { "Signing in...", "Joining ZZZZZZ..." }, JoinWith("ZZZZZZ").Take(2));
            Game.Frames(5);
            Assert.Equal(FlowState.MainMenu, GameFlow.State);
            Assert.True(Game.Shows("No game found with that code. Check it and try again."));
        }

        [Fact]
        public void CancelWhileConnectingGoesBackAndAHostThatNeverAnswersTimesOut()
        {
            Game.Reset();
            string code = UnansweredCode();
            JoinWith(code);
            Assert.Equal(FlowState.Connecting, GameFlow.State);
            Assert.True(Game.Shows("Connecting to the host..."));
            Game.Click("CANCEL");
            Assert.Equal(FlowState.MainMenu, GameFlow.State);
            Game.Until(() => Session.CanStartNewSession, what: "the menu ready again");
            Assert.False(Game.Shows("Couldn't connect"));

            // CANCEL while signing in: the services' late answers are dropped and the menu stays.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Assert.Equal(new[] { "Signing in..." }, Statuses(() =>
            {
                Game.Click("JOIN");
                Game.Click("CANCEL");
                Game.Until(() => clock.ElapsedMilliseconds > 1500, 60f, "the services' answers");
            }));
            Assert.Equal(FlowState.MainMenu, GameFlow.State);
            Assert.Equal("", Session.Status);
            Assert.True(Session.CanStartNewSession);
            Assert.False(Game.Shows("Couldn't"));

            JoinWith(code);
            Coarse(24f);
            Assert.Equal(FlowState.Connecting, GameFlow.State);
            Coarse(1.5f);
            Assert.Equal(FlowState.MainMenu, GameFlow.State);
            Assert.True(Game.Shows("Couldn't connect to the host (timed out)."));
        }
    }
}
