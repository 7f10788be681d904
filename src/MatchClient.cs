/*
 * Mirrors the match state on every machine and carries this machine's reports to the server. Each
 * Send method either calls MatchServer directly when the server runs here, or writes a Wire
 * message to the server. The Apply methods take what the server sends back, and on the host
 * MatchServer calls them itself, so both paths end in the same code. ApplyLobby is the hub: it
 * swaps in the snapshot, restarts the local phase clock, finds this machine's human seat and calls
 * SyncTanks, which spawns or despawns tanks until s_Tanks matches the lobby. Events fire only once
 * that state is in place, and Reset returns everything to an empty lobby.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeTank
{
    /// <summary>
    /// The match as this machine sees it: the phase and its clock, the lobby, and the events the
    /// HUD listens to. It spawns and removes the tanks the lobby lists, and sends this machine's
    /// part (its tanks' states, shots, hits and bombs, ready and profile) to the server. On the
    /// host it calls MatchServer directly, which applies every change back here.
    /// </summary>
    public static class MatchClient
    {
        public static MatchPhase Phase { get; private set; } = MatchPhase.Lobby;
        /// <summary>
        /// Counts down on this machine's own Time.time from the end time that ApplyLobby sets, and
        /// clamps at zero once the phase has run over.
        /// </summary>
        public static float PhaseSecondsLeft => Mathf.Max(0f, s_PhaseEndsAt - Time.time);
        public static LobbySnapshot Lobby { get; private set; } = new LobbySnapshot();
        /// <summary>The local human's actor id, -1 before the lobby lists them.</summary>
        public static int LocalActorId { get; private set; } = -1;

        /// <summary>
        /// Gets the previous phase first and the new one second. It fires only when a lobby
        /// actually changes the phase, or when Reset leaves a phase other than Lobby.
        /// </summary>
        public static event Action<MatchPhase, MatchPhase> PhaseChanged;
        public static event Action LobbyChanged;
        public static event Action<KillEvent> Killed;
        public static event Action<RespawnEvent> Respawned;
        public static event Action<string> Noticed;

        /// <summary>
        /// An end time on this machine's clock, not the server's, so the countdown is the
        /// snapshot's SecondsLeft measured from when the snapshot was applied.
        /// </summary>
        static float s_PhaseEndsAt;
        /// <summary>
        /// Only the tanks this class spawned, keyed by actor id. An entry can hold a destroyed
        /// object, which SyncTanks and RemoveBots both treat as missing.
        /// </summary>
        static readonly Dictionary<int, TankActor> s_Tanks = new Dictionary<int, TankActor>();
        /// <summary>
        /// Ids are gathered here first and despawned afterwards, because Despawn removes entries
        /// from s_Tanks, and a dictionary can't change while it is being enumerated.
        /// </summary>
        static readonly List<int> s_Scratch = new List<int>();

        /// <summary>The host talks to MatchServer directly instead of messaging itself.</summary>
        static bool OnHost => MatchServer.IsRunning;

        /// <summary>
        /// Tries the lobby first and then any registered tank, so a tank that has left the lobby
        /// but still exists keeps its name. It returns "?" only when neither knows the id.
        /// </summary>
        public static string NameOf(int actorId)
        {
            var p = Lobby.Find(actorId);
            if (p != null) return p.Name;
            var tank = ActorRegistry.Get(actorId);
            return tank != null ? tank.DisplayName : "?";
        }

        /// <summary>
        /// Follows the same lookup order as NameOf, falling back to white when neither the lobby
        /// nor the registry knows the actor.
        /// </summary>
        public static Color ColorOf(int actorId)
        {
            var p = Lobby.Find(actorId);
            if (p != null) return Palette.Get(p.ColorIndex);
            var tank = ActorRegistry.Get(actorId);
            return tank != null ? Palette.Get(tank.ColorIndex) : Color.white;
        }

        // ---------------- Sending (this machine -> server) ----------------
        public static void SendState(in TankState state)
        {
            if (OnHost) { MatchServer.OnState(Session.LocalClientId, state); return; }
            var w = Wire.Begin(MsgType.State);
            Wire.WriteTankState(ref w, state);
            // States go out unreliable, while every other report here goes reliable and sequenced.
            Session.SendToServer(ref w, NetworkDelivery.Unreliable);
        }

        public static void SendReady(bool ready)
        {
            if (OnHost) { MatchServer.OnReady(Session.LocalClientId, ready); return; }
            var w = Wire.Begin(MsgType.Ready);
            Wire.WriteBool(ref w, ready);
            Session.SendToServer(ref w, NetworkDelivery.ReliableSequenced);
        }

        public static void SendProfile(string name, int colorIndex)
        {
            if (OnHost) { MatchServer.OnProfile(Session.LocalClientId, name, colorIndex); return; }
            var w = Wire.Begin(MsgType.Profile);
            Wire.WriteString(ref w, name);
            // The colour is clamped to the palette before being cut to a byte, so an out-of-range
            // index can't wrap when it is cast.
            Wire.WriteByte(ref w, (byte)Palette.Clamp(colorIndex));
            Session.SendToServer(ref w, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>A guest flies its own shot at once; the server relays it to everyone else.</summary>
        internal static void SendFire(in FireEvent fire)
        {
            if (OnHost) { MatchServer.OnFire(Session.LocalClientId, fire); return; }
            // Only guests draw their own shot here. On the host, MatchServer.OnFire applies it
            // itself once the shot passes its checks.
            ApplyFire(fire);
            var w = Wire.Begin(MsgType.Fire);
            Wire.WriteFire(ref w, fire);
            Session.SendToServer(ref w, NetworkDelivery.ReliableSequenced);
        }

        internal static void SendHit(in HitReport hit)
        {
            if (OnHost) { MatchServer.OnHit(Session.LocalClientId, hit); return; }
            var w = Wire.Begin(MsgType.Hit);
            Wire.WriteHit(ref w, hit);
            Session.SendToServer(ref w, NetworkDelivery.ReliableSequenced);
        }

        internal static void SendDropBomb(in BombDrop drop)
        {
            if (OnHost) { MatchServer.OnDropBomb(Session.LocalClientId, drop); return; }
            // As with shots, a guest shows its own bomb at once, while the host's bomb appears
            // through MatchServer.OnDropBomb.
            ApplyBombDropped(drop);
            var w = Wire.Begin(MsgType.DropBomb);
            Wire.WriteBombDrop(ref w, drop);
            Session.SendToServer(ref w, NetworkDelivery.ReliableSequenced);
        }

        internal static void SendBombTrigger(in BombTrigger trigger)
        {
            if (OnHost) { MatchServer.OnBombTrigger(Session.LocalClientId, trigger); return; }
            var w = Wire.Begin(MsgType.BombTrigger);
            Wire.WriteBombTrigger(ref w, trigger);
            Session.SendToServer(ref w, NetworkDelivery.ReliableSequenced);
        }

        // ---------------- Applying (server -> this machine) ----------------
        public static void ApplyLobby(LobbySnapshot lobby)
        {
            if (lobby == null) return;
            MatchPhase previous = Phase;
            Lobby = lobby;
            Phase = lobby.Phase;
            // For example, SecondsLeft 3 applied at Time.time 100 gives an end of 103, so
            // PhaseSecondsLeft reads 3 and falls to 0 by then.
            s_PhaseEndsAt = Time.time + lobby.SecondsLeft;
            // Recomputed from scratch on every lobby. It stays -1 if no Player seat carries this
            // machine's client id, for example after a disconnect removes the seat.
            LocalActorId = -1;
            foreach (var p in lobby.Players)
                if (p.Kind == TankKind.Player && p.ClientId == Session.LocalClientId) LocalActorId = p.ActorId;
            // Tanks are brought in line before any event fires, so handlers of PhaseChanged and
            // LobbyChanged already see the new tanks.
            SyncTanks();
            if (previous != Phase)
            {
                // Each round starts, and the lobby waits, on an empty arena.
                if (Phase == MatchPhase.Lobby || Phase == MatchPhase.Countdown) ClearShots();
                PhaseChanged?.Invoke(previous, Phase);
            }
            // Fires on every snapshot, even one that changed nothing visible, such as a plain
            // respawn refresh.
            LobbyChanged?.Invoke();
        }

        public static void ApplyState(in TankState state)
        {
            var tank = ActorRegistry.Get(state.ActorId);
            // A tank without a Sync component ignores states. An unknown actor id is dropped.
            if (tank != null && tank.Sync != null) tank.Sync.OnRemoteState(state);
        }

        public static void ApplyFire(in FireEvent fire)
        {
            BulletSystem.Ensure().Spawn(fire);
        }

        public static void ApplyKill(in KillEvent kill)
        {
            var tank = ActorRegistry.Get(kill.VictimId);
            if (tank != null) tank.SetAlive(false);
            // A shot that killed is spent everywhere (bomb kills carry bit 15 and no shot).
            if ((kill.ShotId & MatchServer.BombKillBit) == 0 && BulletSystem.Instance != null)
                BulletSystem.Instance.Remove(kill.ShooterId, kill.ShotId);
            Sfx.Play(SfxId.Explode, kill.Position);
            // Only the local human's own death shakes the controllers.
            if (kill.VictimId == LocalActorId) XrInput.Rumble(1f, 0.4f);
            Killed?.Invoke(kill);
        }

        public static void ApplyRespawn(in RespawnEvent respawn)
        {
            var tank = ActorRegistry.Get(respawn.ActorId);
            if (tank != null) tank.Respawn(respawn);
            // Placements during the lobby and countdown move tanks silently, and only a respawn in
            // play makes a sound.
            if (Phase == MatchPhase.Playing) Sfx.Play(SfxId.Respawn, respawn.Position);
            Respawned?.Invoke(respawn);
        }

        public static void ApplyNotice(string text)
        {
            Noticed?.Invoke(text);
        }

        public static void ApplyBombDropped(in BombDrop drop)
        {
            BombSystem.Ensure().Spawn(drop);
        }

        public static void ApplyBombDetonated(in BombDetonation detonation)
        {
            if (BombSystem.Instance != null) BombSystem.Instance.Detonate(detonation);
        }

        // ---------------- Session lifetime ----------------
        /// <summary>Back to no match: every tank, shot and bomb gone, the lobby empty.</summary>
        public static void Reset()
        {
            // The ids are copied first, because Despawn edits s_Tanks.
            s_Scratch.Clear();
            s_Scratch.AddRange(s_Tanks.Keys);
            foreach (int id in s_Scratch) Despawn(id);
            s_Tanks.Clear();
            ClearShots();
            MatchPhase previous = Phase;
            Lobby = new LobbySnapshot();
            Phase = MatchPhase.Lobby;
            s_PhaseEndsAt = 0f;
            LocalActorId = -1;
            // PhaseChanged reports the drop to Lobby only if the match wasn't already there, while
            // LobbyChanged always fires so the HUD redraws the empty lobby.
            if (previous != Phase) PhaseChanged?.Invoke(previous, Phase);
            LobbyChanged?.Invoke();
        }

        /// <summary>
        /// Removes bot tanks and dead entries from the world only. Lobby is untouched, so a later
        /// ApplyLobby that still lists those bots spawns them again through SyncTanks.
        /// </summary>
        public static void RemoveBots()
        {
            s_Scratch.Clear();
            foreach (var pair in s_Tanks)
                if (pair.Value == null || pair.Value.Kind == TankKind.Bot) s_Scratch.Add(pair.Key);
            foreach (int id in s_Scratch) Despawn(id);
        }

        static void ClearShots()
        {
            if (BulletSystem.Instance != null) BulletSystem.Instance.Clear();
            if (BombSystem.Instance != null) BombSystem.Instance.Clear();
        }

        /// <summary>Makes the tanks in the world match the lobby's list.</summary>
        static void SyncTanks()
        {
            foreach (var p in Lobby.Players)
            {
                // Existing tanks only take the new name and colour. A missing or destroyed one is
                // spawned afresh under the same actor id.
                if (s_Tanks.TryGetValue(p.ActorId, out var tank) && tank != null)
                    tank.SetProfile(p.Name, p.ColorIndex);
                else
                    s_Tanks[p.ActorId] = Spawn(p);
            }
            s_Scratch.Clear();
            // A second pass despawns each tank whose actor id the new lobby no longer lists, such
            // as the seat of someone who left.
            foreach (var id in s_Tanks.Keys)
                if (Lobby.Find(id) == null) s_Scratch.Add(id);
            foreach (int id in s_Scratch) Despawn(id);
        }

        static TankActor Spawn(PlayerEntry p)
        {
            GameObject go;
            // The scene's prefab is used when present. Otherwise the object is built from the
            // three components the code needs.
            if (SceneRefs.TankPrefab != null) go = Object.Instantiate(SceneRefs.TankPrefab);
            else
            {
                // No scene (a bare test): a plain tank with the parts that matter.
                go = new GameObject("Tank");
                go.AddComponent<Rigidbody>();
                go.AddComponent<TankActor>();
                go.AddComponent<TankSync>();
            }
            go.name = "Tank " + p.ActorId + " " + p.Name;
            TankVisuals.Upgrade(go.transform.Find("Tank"), false);
            var tank = go.GetComponent<TankActor>();
            // A tank is local only for the Player seat whose client id is this machine's, which is
            // the same test ApplyLobby uses for LocalActorId.
            bool local = p.Kind == TankKind.Player && p.ClientId == Session.LocalClientId;
            // Bots are driven where the server runs; every human drives their own tank.
            bool authority = local || (p.Kind == TankKind.Bot && OnHost);
            tank.Bind(p.ActorId, p.Kind, local, authority, p.Name, p.ColorIndex);
            tank.SetAlive(p.Alive);
            // The local human reads the keyboard and VR controls, and host-run bots get a
            // ScriptedDriver. Every other tank has no input source and moves only through the
            // states ApplyState passes to its Sync.
            if (local) tank.InputSource = new LocalTankInput();
            else if (authority) tank.InputSource = new ScriptedDriver();
            return tank;
        }

        static void Despawn(int actorId)
        {
            if (s_Tanks.TryGetValue(actorId, out var tank) && tank != null)
            {
                tank.Unbind();
                // Object.Destroy takes effect only at the end of the frame, so deactivating first
                // hides the tank and stops its components at once.
                tank.gameObject.SetActive(false);
                Object.Destroy(tank.gameObject);
            }
            // The entry is dropped even when its object was already destroyed.
            s_Tanks.Remove(actorId);
        }
    }
}
