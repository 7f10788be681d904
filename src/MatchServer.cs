/*
 * Runs the match rules on the hosting machine. Approve reserves a place in s_Pending, and
 * OnClientConnected turns that reservation into a Seat; bots are seats under the host's client id.
 * Tick, called repeatedly, moves the phase along: all humans ready starts the countdown, the
 * countdown opens play, dead seats respawn after their delay, stale bombs fizzle, and a finished
 * round returns to the lobby. Client reports pass through LiveInPlay, which checks the phase, that
 * the actor is alive and that the sender drives it, before Kill or Detonate act. Each change is
 * written to every client and applied to MatchClient on the host in the same call.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The match's authority, on the host only. It owns the seats (humans by connection, bots),
    /// the phase (Lobby, a 3 s Countdown, Playing, RoundOver, back to Lobby), kills and the score
    /// limit, respawns with spawn protection, and the checks on what clients report. Every change
    /// goes to the clients and, on the host itself, straight into MatchClient. Nothing here needs
    /// a network: practice runs the same rules on the host alone.
    /// </summary>
    public static class MatchServer
    {
        public const int ScoreLimit = 5;
        /// <summary>
        /// Counts human seats plus approved connections not yet seated. The host's own connection
        /// is exempt from this check.
        /// </summary>
        public const int MaxHumans = 4;
        /// <summary>
        /// Caps humans and bots together, and only HostAddBot enforces it.
        /// </summary>
        public const int MaxTanks = 6;
        public const float CountdownSeconds = 3f;
        public const float RoundOverSeconds = 8f;
        public const float RespawnDelay = 2.5f;
        public const float SpawnProtection = 3f;
        /// <summary>
        /// Kill events for bombs carry the bomb id with this bit set, and MatchClient.ApplyKill
        /// tests it to tell bomb kills from shot kills.
        /// </summary>
        internal const ushort BombKillBit = 0x8000;

        /// <summary>A seat with what only the server keeps about it.</summary>
        sealed class Seat
        {
            public PlayerEntry Entry;
            /// <summary>
            /// Time.time after which Tick brings a dead seat back. Kill sets it RespawnDelay ahead.
            /// </summary>
            public float RespawnAt;
            /// <summary>
            /// Time.time until which hits and blasts ignore this seat. Place sets it to now plus
            /// that placement's protection, which is zero outside respawns.
            /// </summary>
            public float ProtectedUntil;
            /// <summary>
            /// Bumped on every Place. As a byte it wraps from 255 back to 0.
            /// </summary>
            public byte Teleport;
        }

        static readonly string[] s_BotNames = { "Rusty", "Sprocket", "Dozer", "Gizmo", "Bolt", "Tread" };

        static bool s_Running;
        static bool s_Practice;
        static MatchPhase s_Phase;
        static float s_PhaseEndsAt;
        static int s_WinnerId = -1;
        static int s_NextActorId = 1;
        static readonly List<Seat> s_Seats = new List<Seat>();
        /// <summary>
        /// Profiles from approved connections, held until OnClientConnected seats them, and dropped
        /// on disconnect.
        /// </summary>
        static readonly Dictionary<ulong, (string name, int color)> s_Pending = new Dictionary<ulong, (string, int)>();
        /// <summary>
        /// Reused buffers, so a tick with old bombs or a blast allocates no new lists.
        /// </summary>
        static readonly List<BombSystem.Bomb> s_Expired = new List<BombSystem.Bomb>();
        static readonly List<Seat> s_Caught = new List<Seat>();

        public static bool IsRunning => s_Running;

        public static void Begin(bool practice, string joinCode)
        {
            // End clears the old seats and reservations first. The fields after it restart the
            // phase, winner and actor ids, so ids begin at 1 again for the new match.
            End();
            s_Running = true;
            s_Practice = practice;
            s_Phase = MatchPhase.Lobby;
            s_PhaseEndsAt = 0f;
            s_WinnerId = -1;
            s_NextActorId = 1;
        }

        public static void End()
        {
            s_Running = false;
            s_Seats.Clear();
            s_Pending.Clear();
        }

        // ---------------- Connections ----------------
        public static void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            ulong id = request.ClientNetworkId;
            Wire.ReadConnectPayload(request.Payload, out string name, out int color);
            string refusal = null;
            // A request arriving after the match ended is refused, even from the host's own
            // connection.
            if (!s_Running) refusal = "That game isn't running any more.";
            else if (id != NetworkManager.ServerClientId)
            {
                if (s_Practice) refusal = "That is a practice game.";
                else if (s_Phase != MatchPhase.Lobby) refusal = "That game has already started. Try again when the round is over.";
                else if (HumanCount() + s_Pending.Count >= MaxHumans) refusal = "That game is full (" + MaxHumans + " players).";
            }
            // No Netcode player object is made, because tanks come from MatchClient.Spawn once the
            // lobby lists the seat.
            response.CreatePlayerObject = false;
            // Answered at once rather than left pending.
            response.Pending = false;
            response.Approved = refusal == null;
            response.Reason = refusal ?? "";
            if (refusal == null) s_Pending[id] = (name, color);
        }

        public static void OnClientConnected(ulong clientId)
        {
            // A client that already has a human seat is ignored, so a repeated connect callback
            // can't add a second seat.
            if (!s_Running || FindHuman(clientId) != null) return;
            string name;
            int color;
            if (s_Pending.TryGetValue(clientId, out var profile)) { name = profile.name; color = profile.color; }
            else if (clientId == NetworkManager.ServerClientId) { name = GameSettings.PlayerName; color = GameSettings.ColorIndex; }
            else { name = ""; color = 0; }
            s_Pending.Remove(clientId);
            name = GameSettings.SanitizeName(name);
            // An empty name becomes "Player " plus the id AddSeat is about to hand out. For
            // example, with s_NextActorId at 3 the seat is called "Player 3" and gets actor id 3.
            if (string.IsNullOrEmpty(name)) name = "Player " + s_NextActorId;

            var seat = AddSeat(TankKind.Player, clientId, name, color, ready: false);
            if (clientId != NetworkManager.ServerClientId) Notice(seat.Entry, " joined");
            // The lobby goes out before the placement, so the new tank is listed and spawned ahead
            // of the respawn event that moves it. The new seat is last in s_Seats, hence Count -
            // 1.
            SendLobby();
            Place(seat, SpawnFor(s_Seats.Count - 1), 0f);
        }

        public static void OnClientDisconnected(ulong clientId)
        {
            // The reservation is dropped even if the client never got a seat or the match has
            // ended.
            s_Pending.Remove(clientId);
            var seat = FindHuman(clientId);
            if (!s_Running || seat == null) return;
            // The round goes on without them; their tank leaves with the next lobby.
            s_Seats.Remove(seat);
            Notice(seat.Entry, " left");
            SendLobby();
        }

        // ---------------- Lobby ----------------
        public static void OnProfile(ulong sender, string name, int color)
        {
            var seat = FindHuman(sender);
            // Profiles change only in the lobby, and only for human seats.
            if (!s_Running || seat == null || s_Phase != MatchPhase.Lobby) return;
            name = GameSettings.SanitizeName(name);
            // A name that sanitizes to empty leaves the old name in place.
            if (!string.IsNullOrEmpty(name)) seat.Entry.Name = name;
            color = Palette.Clamp(color);
            // A colour another seat already wears stays theirs.
            if (!ColorTaken(color, seat)) seat.Entry.ColorIndex = color;
            SendLobby();
        }

        public static void OnReady(ulong sender, bool ready)
        {
            var seat = FindHuman(sender);
            if (!s_Running || seat == null || s_Phase != MatchPhase.Lobby) return;
            seat.Entry.Ready = ready;
            SendLobby();
        }

        public static void HostAddBot(int count)
        {
            if (!s_Running || s_Phase != MatchPhase.Lobby) return;
            // Adding stops early once the seats reach MaxTanks. Each bot is listed and placed
            // before the next is added, like a joining human.
            for (int i = 0; i < count && s_Seats.Count < MaxTanks; i++)
            {
                // Names follow the bot count, so the first bot takes the first name, the second
                // bot the second, and the list repeats after six.
                string name = s_BotNames[CountKind(TankKind.Bot) % s_BotNames.Length];
                // A bot is ready from the start, so it never holds up the countdown. It is filed
                // under the host's client id, so LiveInPlay accepts its reports only from the
                // host.
                var seat = AddSeat(TankKind.Bot, NetworkManager.ServerClientId, name, FreeColor(0, null), ready: true);
                SendLobby();
                Place(seat, SpawnFor(s_Seats.Count - 1), 0f);
            }
        }

        /// <summary>The host's BACK TO LOBBY and END MATCH: to the lobby at once.</summary>
        public static void HostReturnToLobby()
        {
            if (!s_Running || s_Phase == MatchPhase.Lobby) return;
            foreach (var seat in s_Seats)
            {
                // Humans must ready up again, while bots stay ready. Everyone is alive for the
                // next placement.
                seat.Entry.Ready = seat.Entry.Kind != TankKind.Player;
                seat.Entry.Alive = true;
            }
            SetPhase(MatchPhase.Lobby, 0f);
            // SetPhase sends the lobby before PlaceAll, so on the host the phase change clears
            // shots and bombs before the tanks jump back to their start points.
            PlaceAll();
        }

        // ---------------- The clock ----------------
        public static void Tick()
        {
            if (!s_Running) return;
            float now = Time.time;
            switch (s_Phase)
            {
                case MatchPhase.Lobby:
                    // Polled each tick, so the countdown starts on the first tick after the last
                    // human readies.
                    if (AllReady()) StartCountdown();
                    break;
                case MatchPhase.Countdown:
                    if (now >= s_PhaseEndsAt) SetPhase(MatchPhase.Playing, 0f);
                    break;
                case MatchPhase.Playing:
                    for (int i = 0; i < s_Seats.Count; i++)
                    {
                        var seat = s_Seats[i];
                        // Each dead seat whose delay has passed comes back at the spawn point
                        // farthest from the others, with SpawnProtection seconds of immunity, and
                        // a lobby follows each respawn.
                        if (!seat.Entry.Alive && now >= seat.RespawnAt)
                        {
                            seat.Entry.Alive = true;
                            Place(seat, SafestSpawn(seat), SpawnProtection);
                            SendLobby();
                        }
                    }
                    // Bombs age out only while playing, and the lobby clears the rest.
                    FizzleOldBombs();
                    break;
                case MatchPhase.RoundOver:
                    if (now >= s_PhaseEndsAt) HostReturnToLobby();
                    break;
            }
        }

        static bool AllReady()
        {
            int humans = 0;
            foreach (var seat in s_Seats)
            {
                if (seat.Entry.Kind != TankKind.Player) continue;
                if (!seat.Entry.Ready) return false;
                humans++;
            }
            // A lobby of bots alone never starts, because at least one human must be ready.
            return humans > 0;
        }

        static void StartCountdown()
        {
            // Kills and the winner are cleared only here, so the scores of a finished round stay
            // visible through RoundOver and the lobby until the next countdown.
            s_WinnerId = -1;
            foreach (var seat in s_Seats)
            {
                seat.Entry.Kills = 0;
                seat.Entry.Alive = true;
                seat.ProtectedUntil = 0f;
            }
            SetPhase(MatchPhase.Countdown, CountdownSeconds);
            // Every seat is placed at the spawn point of its list index with no protection.
            PlaceAll();
        }

        static void SetPhase(MatchPhase phase, float seconds)
        {
            s_Phase = phase;
            // A seconds value of 0 marks an untimed phase: the snapshot's SecondsLeft then reads
            // 0.
            s_PhaseEndsAt = Time.time + seconds;
            SendLobby();
        }

        // ---------------- What the tanks' machines report ----------------
        public static void OnState(ulong sender, TankState state)
        {
            var seat = Find(state.ActorId);
            // A state counts only for an actor whose seat belongs to the sending connection. It is
            // checked in every phase, unlike the other reports.
            if (!s_Running || seat == null || seat.Entry.ClientId != sender) return;
            // The host's own tanks are already simulated here, so only states from other machines
            // are applied locally.
            if (sender != Session.LocalClientId) MatchClient.ApplyState(state);
            var w = Wire.Begin(MsgType.StateRelay);
            Wire.WriteTankState(ref w, state);
            Session.SendToAllClients(ref w, NetworkDelivery.Unreliable, sender);
        }

        public static void OnFire(ulong sender, FireEvent fire)
        {
            if (LiveInPlay(fire.ShooterId, sender) == null) return;
            var bullets = BulletSystem.Instance;
            // A shooter already at TankGun.MaxLive bullets gets no new shot.
            if (bullets != null && bullets.CountOf(fire.ShooterId) >= TankGun.MaxLive) return;
            // A guest's shot is aged by that guest's one-way latency, so everyone else spawns it
            // farther along its path, about where it was by the time the report arrived.
            if (sender != Session.LocalClientId) fire.Age += Session.OneWayLatencyTo(sender);
            MatchClient.ApplyFire(fire);
            var w = Wire.Begin(MsgType.FireRelay);
            Wire.WriteFire(ref w, fire);
            Session.SendToAllClients(ref w, NetworkDelivery.ReliableSequenced, sender);
        }

        /// <summary>A hit counts when it comes from the machine that drives the victim, the victim is
        /// alive and unprotected, and the shooter is still in the match.</summary>
        public static void OnHit(ulong sender, HitReport hit)
        {
            var victim = LiveInPlay(hit.VictimId, sender);
            // The shooter only needs a seat: a dead shooter's shot still kills, but one whose seat
            // has left doesn't.
            if (victim == null || Time.time < victim.ProtectedUntil || Find(hit.ShooterId) == null) return;
            Kill(victim, hit.ShooterId, hit.ShotId, hit.Position);
        }

        public static void OnDropBomb(ulong sender, BombDrop drop)
        {
            var seat = LiveInPlay(drop.OwnerId, sender);
            if (seat == null) return;
            var bombs = BombSystem.Instance;
            // Bombs are capped per owner at TankBomber.MaxLive.
            if (bombs != null && bombs.CountOf(drop.OwnerId) >= TankBomber.MaxLive) return;
            // The server's own record of the owner's colour overrides the colour in the report.
            drop.ColorIndex = seat.Entry.ColorIndex;
            if (sender != Session.LocalClientId) drop.Age += Session.OneWayLatencyTo(sender);
            MatchClient.ApplyBombDropped(drop);
            var w = Wire.Begin(MsgType.BombDropped);
            Wire.WriteBombDrop(ref w, drop);
            Session.SendToAllClients(ref w, NetworkDelivery.ReliableSequenced, sender);
        }

        /// <summary>An armed bomb set off by a live tank that the sender drives blasts.</summary>
        public static void OnBombTrigger(ulong sender, BombTrigger trigger)
        {
            if (LiveInPlay(trigger.TriggererId, sender) == null) return;
            var bomb = BombSystem.Instance != null ? BombSystem.Instance.Find(trigger.OwnerId, trigger.BombId) : null;
            // Unknown or not-yet-armed bombs are ignored.
            if (bomb == null || !bomb.Armed) return;
            Detonate(bomb.Owner, bomb.Id, bomb.Position, fizzle: false);
        }

        // ---------------- Kills, blasts, respawns ----------------
        static void Kill(Seat victim, int shooterId, ushort shotId, Vector3 position)
        {
            // The victim is marked dead first, so later checks in the same tick, such as a
            // blast's, skip this seat.
            victim.Entry.Alive = false;
            victim.RespawnAt = Time.time + RespawnDelay;
            var shooter = Find(shooterId);
            // Destroying yourself scores nothing.
            bool scores = shooter != null && shooter != victim;
            // A shooter whose seat has left scores nothing either.
            if (scores) shooter.Entry.Kills++;

            var kill = new KillEvent { VictimId = victim.Entry.ActorId, ShooterId = shooterId, ShotId = shotId, Position = position };
            var w = Wire.Begin(MsgType.Kill);
            Wire.WriteKill(ref w, kill);
            Session.SendToAllClients(ref w, NetworkDelivery.ReliableSequenced);
            // The kill is sent and applied before any phase change, so every machine removes the
            // tank and spent shot ahead of the RoundOver lobby.
            MatchClient.ApplyKill(kill);

            // For example, a shooter on 4 kills who gets another reaches 5, meets ScoreLimit,
            // becomes the winner, and RoundOver runs for 8 s. SetPhase sends the lobby in that
            // case, and the else branch sends it otherwise.
            if (scores && shooter.Entry.Kills >= ScoreLimit)
            {
                s_WinnerId = shooter.Entry.ActorId;
                SetPhase(MatchPhase.RoundOver, RoundOverSeconds);
            }
            else SendLobby();
        }

        static void Detonate(int ownerId, ushort bombId, Vector3 position, bool fizzle)
        {
            var d = new BombDetonation
            {
                OwnerId = ownerId, BombId = bombId, Position = position,
                CauseShooterId = -1, CauseShotId = 0, Fizzle = fizzle,
            };
            var w = Wire.Begin(MsgType.BombDetonated);
            Wire.WriteBombDetonation(ref w, d);
            Session.SendToAllClients(ref w, NetworkDelivery.ReliableSequenced);
            MatchClient.ApplyBombDetonated(d);
            // A fizzle only removes the bomb, and no one is hurt.
            if (fizzle) return;

            // Every live, unprotected tank in reach dies; the kills name the bomb (bit 15).
            s_Caught.Clear();
            foreach (var seat in s_Seats)
            {
                var tank = ActorRegistry.Get(seat.Entry.ActorId);
                if (!seat.Entry.Alive || Time.time < seat.ProtectedUntil || tank == null) continue;
                Vector3 delta = tank.transform.position - position;
                delta.y = 0f;
                // Reach is measured on the ground plane only, since y was zeroed, and squared
                // values are compared to avoid a square root.
                if (delta.sqrMagnitude <= BombSystem.BlastRadius * BombSystem.BlastRadius) s_Caught.Add(seat);
            }
            foreach (var seat in s_Caught)
            {
                // Everyone is gathered before any Kill. A blast whose kill ends the round stops
                // here, so no one dies after the winner is decided.
                if (s_Phase != MatchPhase.Playing) break;
                Kill(seat, ownerId, (ushort)(bombId | BombKillBit), position);
            }
        }

        static void FizzleOldBombs()
        {
            if (BombSystem.Instance == null) return;
            // Bombs older than BombSystem.Lifetime are gathered into s_Expired, then each fizzles.
            BombSystem.Instance.CollectOlderThan(BombSystem.Lifetime, s_Expired);
            foreach (var b in s_Expired) Detonate(b.Owner, b.Id, b.Position, fizzle: true);
            s_Expired.Clear();
        }

        static void PlaceAll()
        {
            for (int i = 0; i < s_Seats.Count; i++) Place(s_Seats[i], SpawnFor(i), 0f);
        }

        /// <summary>Puts a seat's tank at a spawn point; the new teleport count marks the jump.</summary>
        static void Place(Seat seat, SpawnPose pose, float protection)
        {
            // With protection 0 this leaves the seat unprotected from now on.
            seat.ProtectedUntil = Time.time + protection;
            seat.Teleport++;
            var e = new RespawnEvent
            {
                ActorId = seat.Entry.ActorId, Position = pose.Position, Yaw = pose.Yaw,
                Protection = protection, Teleport = seat.Teleport,
            };
            var w = Wire.Begin(MsgType.Respawn);
            Wire.WriteRespawn(ref w, e);
            Session.SendToAllClients(ref w, NetworkDelivery.ReliableSequenced);
            // A protection of 0 still sends a respawn event, which is how lobby and countdown
            // placements move tanks.
            MatchClient.ApplyRespawn(e);
        }

        // ---------------- Spawn points ----------------
        /// <summary>The four corners first, then the middles of the left and right edges; all face the centre.</summary>
        static SpawnPose SpawnFor(int index)
        {
            Rect a = SceneRefs.PlayArea;
            // The corners sit 4 units in, or a quarter of the shorter side if that is less. A 20
            // by 12 area, for example, gets an inset of min(4, 3) = 3.
            float inset = Mathf.Min(4f, Mathf.Min(a.width, a.height) * 0.25f);
            float x0 = a.xMin + inset, x1 = a.xMax - inset, z0 = a.yMin + inset, z1 = a.yMax - inset;
            Vector3 p;
            // This wraps any index into 0 to 5, including negatives. For example, -1 % 6 is -1,
            // and (-1 + 6) % 6 gives 5, the right edge's middle.
            switch (((index % 6) + 6) % 6)
            {
                case 0: p = new Vector3(x0, 0f, z0); break;
                case 1: p = new Vector3(x1, 0f, z1); break;
                case 2: p = new Vector3(x1, 0f, z0); break;
                case 3: p = new Vector3(x0, 0f, z1); break;
                case 4: p = new Vector3(x0, 0f, a.center.y); break;
                default: p = new Vector3(x1, 0f, a.center.y); break;
            }
            p.y = SceneRefs.TankRootY;
            Vector3 toCentre = new Vector3(a.center.x - p.x, 0f, a.center.y - p.z);
            // The angle is measured from +z toward +x. For a square area, the lower-left corner
            // faces the centre at 45 degrees. A point within 0.1 of the centre keeps yaw 0 instead
            // of taking the angle of a near-zero vector.
            float yaw = toCentre.sqrMagnitude > 0.01f ? Mathf.Atan2(toCentre.x, toCentre.z) * Mathf.Rad2Deg : 0f;
            return new SpawnPose { Position = p, Yaw = yaw };
        }

        /// <summary>The spawn point farthest from every other live tank.</summary>
        static SpawnPose SafestSpawn(Seat seat)
        {
            SpawnPose best = SpawnFor(0);
            float bestDistance = -1f;
            for (int i = 0; i < 6; i++)
            {
                var pose = SpawnFor(i);
                // Squared distances are kept, which orders the spawn points the same as true
                // distances. With no other live tank, every point scores MaxValue, and point 0
                // wins because later ties don't replace it.
                float nearest = float.MaxValue;
                foreach (var other in s_Seats)
                {
                    var tank = ActorRegistry.Get(other.Entry.ActorId);
                    if (other == seat || !other.Entry.Alive || tank == null) continue;
                    // The seat being respawned and dead tanks are not counted.
                    nearest = Mathf.Min(nearest, (tank.transform.position - pose.Position).sqrMagnitude);
                }
                // Strictly greater, so among equally safe points the lowest index wins.
                if (nearest > bestDistance) { bestDistance = nearest; best = pose; }
            }
            return best;
        }

        // ---------------- Seats ----------------
        static Seat AddSeat(TankKind kind, ulong clientId, string name, int color, bool ready)
        {
            // Actor ids only grow within a match, so a removed seat's id is never handed to a new
            // one.
            var seat = new Seat
            {
                Entry = new PlayerEntry
                {
                    ActorId = s_NextActorId++, ClientId = clientId, Kind = kind, Name = name,
                    ColorIndex = FreeColor(Palette.Clamp(color), null), Alive = true, Ready = ready,
                },
            };
            s_Seats.Add(seat);
            return seat;
        }

        static Seat Find(int actorId)
        {
            foreach (var seat in s_Seats) if (seat.Entry.ActorId == actorId) return seat;
            return null;
        }

        /// <summary>The seat of a live tank that the sender drives, while a round is being played; else null.</summary>
        static Seat LiveInPlay(int actorId, ulong sender)
        {
            var seat = s_Running && s_Phase == MatchPhase.Playing ? Find(actorId) : null;
            // Null when not playing, when the actor is unknown or dead, or when the sender isn't
            // the connection that drives the actor.
            return seat != null && seat.Entry.ClientId == sender && seat.Entry.Alive ? seat : null;
        }

        static Seat FindHuman(ulong clientId)
        {
            foreach (var seat in s_Seats)
                if (seat.Entry.Kind == TankKind.Player && seat.Entry.ClientId == clientId) return seat;
            return null;
        }

        static int HumanCount() => CountKind(TankKind.Player);

        static int CountKind(TankKind kind)
        {
            int n = 0;
            foreach (var seat in s_Seats) if (seat.Entry.Kind == kind) n++;
            return n;
        }

        static bool ColorTaken(int color, Seat except)
        {
            foreach (var seat in s_Seats) if (seat != except && seat.Entry.ColorIndex == color) return true;
            return false;
        }

        static int FreeColor(int preferred, Seat except)
        {
            // Picks the preferred colour if no other seat has it, then the lowest free index, and
            // finally the preferred one again when all are taken. For example, with 2 preferred
            // and 0 and 2 taken, the result is 1.
            if (!ColorTaken(preferred, except)) return preferred;
            for (int i = 0; i < Palette.Count; i++) if (!ColorTaken(i, except)) return i;
            return preferred;
        }

        // ---------------- Telling everyone ----------------
        static void Notice(PlayerEntry who, string what)
        {
            Color c = Palette.Get(who.ColorIndex);
            // The name is wrapped in a rich-text colour tag in its seat's colour. For example, a
            // pure red seat gives <color=#FF0000>.
            string text = "<color=#" + Hex(c.r) + Hex(c.g) + Hex(c.b) + ">" + who.Name + "</color>" + what;
            var w = Wire.Begin(MsgType.Notice);
            Wire.WriteString(ref w, text);
            Session.SendToAllClients(ref w, NetworkDelivery.ReliableSequenced);
            MatchClient.ApplyNotice(text);
        }

        /// <summary>
        /// A channel is clamped to 0..1 and scaled to two uppercase hex digits. For example, 0.2
        /// gives 51, which is 33.
        /// </summary>
        static string Hex(float channel) => Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f).ToString("X2");

        /// <summary>Sends the whole lobby to every client and applies a copy on the host.</summary>
        static void SendLobby()
        {
            var w = Wire.Begin(MsgType.Lobby);
            Wire.WriteLobby(ref w, Snapshot());
            Session.SendToAllClients(ref w, NetworkDelivery.ReliableSequenced);
            // The host applies a second Snapshot rather than the one just written, so
            // MatchClient's lobby is a separate object from the one sent.
            MatchClient.ApplyLobby(Snapshot());
        }

        static LobbySnapshot Snapshot()
        {
            var snapshot = new LobbySnapshot
            {
                Phase = s_Phase,
                SecondsLeft = Mathf.Max(0f, s_PhaseEndsAt - Time.time),
                ScoreLimit = ScoreLimit,
                WinnerId = s_WinnerId,
            };
            // Players follow seat order, and each one comes from the seat's Clone.
            foreach (var seat in s_Seats) snapshot.Players.Add(seat.Entry.Clone());
            return snapshot;
        }
    }
}
