/*
 * Plays practice matches from start to finish on the one shared, booted game that Game drives.
 * Each test begins on the main menu through StartPractice or StartPlaying and then acts as a
 * player would, with held keys, mouse buttons and clicks on labelled buttons. Several tests also
 * call the MatchServer handlers directly, passing a sender client id, to check which fire, hit and
 * bomb reports the server accepts. Most tests end with Game.Reset. The helpers at the bottom read
 * the HUD by object names, canvas names and pip colours, and round-trip every Wire message through
 * a Netcode buffer.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using WeTank;
using Xunit;

namespace WeTank.Tests
{
    /// <summary>
    /// The match lives in statics, so each test builds its own practice session from the menu
    /// rather than relying on one left by an earlier test.
    /// </summary>
    public class MatchTests
    {
        [Fact]
        public void PracticeLobbyListsBotsAndReadyCountsDown()
        {
            StartPractice();
            Assert.True(Game.Shows("(you)"));
            // There are three "(bot)" rows because StartPractice set the bot counter to 3 before
            // it opened the lobby.
            Assert.Equal(3, Texts().Count(t => t.text.EndsWith("(bot)")));
            Game.Click("READY");
            foreach (var n in new[] { "3", "2", "1", "GO!" })
                Game.Until(() => Texts().Any(t => t.text == n && t.name != "Bot Count"), 2f, n);
            Assert.Equal(MatchPhase.Playing, Phase);
            Game.Reset();
        }

        [Fact]
        public void KeysDriveTurnFireAndBomb()
        {
            StartPlaying();
            var me = ActorRegistry.LocalPlayer;
            // Each tuple holds a key, the least distance to cover along the starting facing (its
            // sign gives the direction) and the least change in yaw in degrees. W must cover 1 m
            // forward, S 0.5 m back, D turn +20° and A turn −20°. A zero makes Sign give 0, so
            // that check reduces to 0 >= 0 and always passes.
            foreach (var (key, drive, turn) in new[] { (KeyCode.W, 1f, 0f), (KeyCode.S, -0.5f, 0f), (KeyCode.D, 0f, 20f), (KeyCode.A, 0f, -20f) })
            {
                Vector3 start = me.transform.position, ahead = me.transform.forward;
                float yaw = me.Motor.Yaw;
                // Thirty frames at 1/60 s each hold the key for half a second.
                Hold(key, 30);
                // The displacement is projected onto the facing taken before the move. S moving
                // 0.8 m backwards gives −0.8 × −1 = 0.8, which is at least 0.5.
                Assert.True(Vector3.Dot(me.transform.position - start, ahead) * System.Math.Sign(drive) >= Mathf.Abs(drive), key + " drives");
                // DeltaAngle wraps to ±180°, so a turn from 350° to 12° measures as +22° and not
                // −338°.
                Assert.True(Mathf.DeltaAngle(yaw, me.Motor.Yaw) * System.Math.Sign(turn) >= Mathf.Abs(turn), key + " turns");
                Game.Seconds(1f);
            }

            // One shot per press; the pips and the reload bar follow.
            Hold(KeyCode.Space, 3);
            // After one press, one bullet is in flight and four ammo pips are still yellow.
            Assert.Equal(1, me.Gun.LiveBullets);
            Assert.Equal(4, Pips("Pip ", UIKit.Yellow));
            // Reload reads the fill bar's right anchor, which is below 1 while the gun is
            // reloading.
            Assert.True(Reload() < 1f);
            Hold(KeyCode.R, 3);
            Assert.Equal(1, me.Gun.LiveBullets);          // still reloading: 0.5 s between shots
            Game.Until(() => Reload() >= 1f, 1f, "reload");
            Hold(KeyCode.R, 3);
            // The pointer moves half a second before the left click, and that wait also clears the
            // 0.5 s gap after the R shot.
            Input.SetMousePosition(new Vector2(960f, 300f));
            Game.Seconds(0.5f);
            Hold(KeyCode.Mouse0, 3);
            Assert.Equal(3, me.Gun.LiveBullets);
            // Held fire goes at the gun's pace and stops at 5 alive.
            int most = 0;
            Input.SetKey(KeyCode.Space, true);
            // 150 frames make 2.5 s. The peak is sampled every frame, so it must reach 5 and never
            // pass it.
            for (int i = 0; i < 150; i++) { Game.Frames(1); most = Mathf.Max(most, me.Gun.LiveBullets); }
            Input.SetKey(KeyCode.Space, false);
            Assert.Equal(5, most);
            // With five bullets alive, no ammo pip is left yellow.
            Assert.Equal(0, Pips("Pip ", UIKit.Yellow));

            // E or a right click drops a bomb, two at most; the bomb icons follow.
            Hold(KeyCode.E, 3);
            Assert.Equal(1, me.Bomber.LiveBombs);
            // A bomb icon in the translucent black s_Empty colour marks one bomb in use.
            Assert.Equal(1, Pips("Bomb ", s_Empty));
            Game.Seconds(1.1f);
            Hold(KeyCode.Mouse1, 3);
            Game.Seconds(1.1f);
            Hold(KeyCode.E, 3);
            // The third drop, made with E, finds two bombs already alive and adds none.
            Assert.Equal(2, me.Bomber.LiveBombs);
            Assert.Equal(2, Pips("Bomb ", s_Empty));
            Game.Reset();
        }

        [Fact]
        public void ShotsKillAndTheVictimRespawnsShielded()
        {
            StartPlaying();
            var me = ActorRegistry.LocalPlayer;
            var bot = Bots().First();
            string myName = me.DisplayName;
            // The bot is placed 14 m straight ahead of the player, so a shot fired without turning
            // hits it.
            bot.transform.position = me.transform.position + me.transform.forward * 14f;
            Game.Frames(2);
            Assert.True(On("WeTank Name Tags", bot.DisplayName));
            Hold(KeyCode.Space, 3);
            Game.Until(() => !bot.IsAlive, 2f, "kill");
            Game.Frames(2);
            // The kill-feed line follows the killer's coloured name, so it is found by the text
            // right after "</color>".
            Assert.Contains(bot.DisplayName, Game.ShownText(myName + "</color>  ").text);
            // The name tag leaves the tags canvas once the bot is destroyed.
            Assert.False(On("WeTank Name Tags", bot.DisplayName));
            Assert.Equal("1", Chip(myName));
            // The scoreboard with the win rule shows only while Tab is held.
            Input.SetKey(KeyCode.Tab, true);
            Game.Frames(2);
            Assert.True(Game.Shows("First to 5 kills wins"));
            Input.SetKey(KeyCode.Tab, false);
            Game.Frames(2);
            Assert.False(Game.Shows("First to 5 kills wins"));

            // A bot's shot destroys the player: DESTROYED!, the killer, the count-down, then the shield.
            var shooter = Bots().First(b => b.IsAlive);
            var trigger = new Trigger();
            // Handing the bot a Trigger makes it fire on command; it never drives or turns,
            // because only Fire is set on its commands.
            shooter.InputSource = trigger;
            me.transform.position = shooter.transform.position + shooter.transform.forward * 8f;
            trigger.Fire = true;
            Game.Until(() => !me.IsAlive, 2f, "player killed");
            trigger.Fire = false;
            Game.Frames(2);
            Assert.True(Game.Shows("DESTROYED!"));
            Assert.Contains(shooter.DisplayName, Game.ShownText("by <color").text);
            // Two frames after the death, the 2.5 s countdown reads "2." followed by its tenths.
            Assert.StartsWith("Respawn in 2.", Game.ShownText("Respawn in").text);
            Game.Seconds(2.4f);
            Assert.False(me.IsAlive);
            // The player must still be dead 2.4 s on and alive within 0.3 s more, so the respawn
            // falls at 2.5 s.
            Game.Until(() => me.IsAlive, 0.3f, "respawn");
            Game.Frames(2);
            Assert.False(Game.Shows("DESTROYED!"));
            Assert.True(Game.Shows("SHIELD"));
            // The shield lasts 3 s, so it is gone after 3.1 s.
            Game.Seconds(3.1f);
            Assert.False(Game.Shows("SHIELD"));
            Game.Reset();
        }

        [Fact]
        public void FiveKillsWinTheRoundThenBackToTheLobby()
        {
            StartPlaying();
            var me = ActorRegistry.LocalPlayer;
            var bots = Bots().ToList();
            // The first line gives three kills; after the wait, two more bots make the fifth.
            ShootLineOf(bots);
            Game.Seconds(5.6f);                            // respawn 2.5 s, then 3 s of shield
            ShootLineOf(bots.Take(2).ToList());
            Until(MatchPhase.RoundOver, 1f);
            Game.Frames(2);
            Assert.True(Game.Shows(me.DisplayName.ToUpperInvariant() + " WINS!"));
            Assert.All(bots, b => Assert.True(On("WeTank Round Over", b.DisplayName)));
            Assert.StartsWith("Back to the lobby in ", Game.ShownText("Back to the lobby").text);
            // The button returns to the lobby at once, without waiting for the countdown.
            Game.Click("BACK TO LOBBY");
            Assert.Equal(MatchPhase.Lobby, Phase);
            Assert.True(Game.Shows("LOBBY"));

            // A new round, then END MATCH from the pause menu.
            Game.Click("READY");
            Until(MatchPhase.Playing, 5f);
            // The new round starts every kill count at zero.
            Assert.Equal("0", Chip(me.DisplayName));
            Game.Key(KeyCode.Escape);
            Game.Click("END MATCH");
            Assert.Equal(MatchPhase.Lobby, Phase);
            Game.Frames(2);
            Assert.True(Game.Shows("LOBBY"));
            Assert.False(HudPauseMenu.IsOpen);
            Game.Reset();
        }

        [Fact]
        public void LeaveGameClearsTheArenaAndMenuTanksDriveBehindTheMenu()
        {
            Game.Reset();
            // The four menu tanks must be driving behind the main menu before any match is
            // started.
            AssertMenuTanksDrive();
            StartPlaying();
            Assert.Empty(Object.FindObjectsOfType<TankActor>().Where(t => t.Kind == TankKind.MenuBot));
            Hold(KeyCode.Space, 3);
            Hold(KeyCode.E, 3);
            var me = ActorRegistry.LocalPlayer;
            // One bullet and one bomb are left in flight, so leaving has live objects to clear.
            Assert.Equal((1, 1), (me.Gun.LiveBullets, me.Bomber.LiveBombs));
            Game.Key(KeyCode.Escape);
            Game.Click("LEAVE GAME");
            Assert.Equal(FlowState.MainMenu, GameFlow.State);
            Assert.True(Game.Shows("PRACTICE VS BOTS"));
            // Bullets and bombs live as children of their systems, so both child counts must drop
            // to zero.
            Assert.Equal(0, BulletSystem.Instance.transform.childCount + BombSystem.Instance.transform.childCount);
            Assert.All(Object.FindObjectsOfType<TankActor>(), t => Assert.Equal(TankKind.MenuBot, t.Kind));
            AssertMenuTanksDrive();
        }

        [Fact]
        public void EveryMessageReadsBackAsWritten()
        {
            Game.Reset();
            // Each component is a binary fraction that a float holds exactly, so an exact compare
            // after the round trip is fair.
            var v = new Vector3(1.5f, -2f, 3.25f);
            // Seq 65535 is the largest ushort, so it tests the top of that field's range.
            Same(MsgType.State, new TankState { ActorId = 3, Seq = 65535, Time = 12.5, Position = v, Yaw = 270f, Speed = -3f, TurnRate = 110f, Alive = true, Teleport = 9 },
                (ref w, x) => Wire.WriteTankState(ref w, x), Wire.ReadTankState);
            Same(MsgType.FireRelay, new FireEvent { ShooterId = 2, ShotId = 0x7FFF, Origin = v, Yaw = 45f, Age = 0.06f },
                (ref w, x) => Wire.WriteFire(ref w, x), Wire.ReadFire);
            Same(MsgType.Hit, new HitReport { VictimId = 4, ShooterId = 1, ShotId = 77, Position = v },
                (ref w, x) => Wire.WriteHit(ref w, x), Wire.ReadHit);
            // ShooterId −1 and a ShotId with the 0x8000 bit set are the form a bomb kill takes
            // (see the blast check below).
            Same(MsgType.Kill, new KillEvent { VictimId = 4, ShooterId = -1, ShotId = 0x8003, Position = v },
                (ref w, x) => Wire.WriteKill(ref w, x), Wire.ReadKill);
            Same(MsgType.Respawn, new RespawnEvent { ActorId = 5, Position = v, Yaw = 225f, Protection = 3f, Teleport = 200 },
                (ref w, x) => Wire.WriteRespawn(ref w, x), Wire.ReadRespawn);
            Same(MsgType.BombDropped, new BombDrop { OwnerId = 1, BombId = 12, Position = v, Age = 0.2f, ColorIndex = 9 },
                (ref w, x) => Wire.WriteBombDrop(ref w, x), Wire.ReadBombDrop);
            Same(MsgType.BombTrigger, new BombTrigger { OwnerId = 1, BombId = 12, TriggererId = 6 },
                (ref w, x) => Wire.WriteBombTrigger(ref w, x), Wire.ReadBombTrigger);
            Same(MsgType.BombDetonated, new BombDetonation { OwnerId = 1, BombId = 12, Position = v, CauseShooterId = -1, CauseShotId = 5, Fizzle = true },
                (ref w, x) => Wire.WriteBombDetonation(ref w, x), Wire.ReadBombDetonation);
            // The string carries markup and spaces, so it must come back unchanged.
            Same(MsgType.Notice, "Ann <b>joined</b>", (ref w, x) => Wire.WriteString(ref w, x), Wire.ReadString);
            Same(MsgType.Ready, true, (ref w, x) => Wire.WriteBool(ref w, x), Wire.ReadBool);
            Same(MsgType.Profile, (byte)7, (ref w, x) => Wire.WriteByte(ref w, x), Wire.ReadByte);

            var lobby = new LobbySnapshot { Phase = MatchPhase.RoundOver, SecondsLeft = 7.5f, ScoreLimit = 5, WinnerId = 2 };
            lobby.Players.Add(new PlayerEntry { ActorId = 1, ClientId = 0, Kind = TankKind.Player, Name = "Ann", ColorIndex = 3, Kills = 2, Alive = false, Ready = true });
            lobby.Players.Add(new PlayerEntry { ActorId = 2, ClientId = 5, Kind = TankKind.Bot, Name = "Rusty", ColorIndex = 9, Kills = 5, Alive = true });
            // A lobby snapshot holds a list, so it is compared field by field instead of with
            // Same.
            var back = Trip(MsgType.Lobby, lobby, (ref w, x) => Wire.WriteLobby(ref w, x), Wire.ReadLobby);
            Assert.Equal((lobby.Phase, lobby.SecondsLeft, lobby.ScoreLimit, lobby.WinnerId), (back.Phase, back.SecondsLeft, back.ScoreLimit, back.WinnerId));
            // The second player never sets Ready, so it must come back false.
            Assert.Equal(lobby.Players.Select(Fields), back.Players.Select(Fields));

            // "Zoë" has a non-ASCII letter, which tests how the name is encoded in the payload.
            Assert.True(Wire.ReadConnectPayload(Wire.BuildConnectPayload("Zoë", 8), out string name, out int colour));
            Assert.Equal(("Zoë", 8), (name, colour));
            Assert.False(Wire.ReadConnectPayload(new byte[] { 200, 1 }, out name, out colour));
            Assert.False(Wire.ReadConnectPayload(null, out name, out colour));
            // Rejecting null still sets the out values to "" and 0.
            Assert.Equal(("", 0), (name, colour));
        }

        [Fact]
        public void ServerCapsShotsAndBombsAndShotsBounceOffTheEdges()
        {
            StartPlaying();
            var me = ActorRegistry.LocalPlayer;
            int id = me.ActorId;
            // One shot at each edge; half a second on, each is back inside, 2 m from its edge.
            for (int i = 0; i < 4; i++)
                MatchServer.OnFire(0, new FireEvent { ShooterId = id, ShotId = (ushort)(100 + i), Yaw = 90f * i,
                    Origin = Quaternion.Euler(0f, 90f * i, 0f) * new Vector3(0f, 0.6f, 18f) });
            Game.Seconds(0.5f);
            for (int i = 0; i < 4; i++)
            {
                // Shots are found by the name "Shot {actor}/{shot id}" under the bullet system.
                Vector3 at = BulletSystem.Instance.GetComponentsInChildren<Transform>().First(t => t.name == "Shot " + id + "/" + (100 + i)).position;
                // After bouncing, each shot's largest horizontal coordinate must lie between 15.5
                // and 16.5.
                Assert.InRange(Mathf.Max(Mathf.Abs(at.x), Mathf.Abs(at.z)), 15.5f, 16.5f);
            }
            for (int i = 0; i < 4; i++)
                MatchServer.OnFire(0, new FireEvent { ShooterId = id, ShotId = (ushort)(200 + i), Origin = Vector3.zero });
            // Sender 9 is not the client that drives the bot, so the fire report is dropped and
            // the bot's gun stays empty.
            MatchServer.OnFire(9, new FireEvent { ShooterId = Bots().First().ActorId, ShotId = 1 });  // not the sender's tank
            // With the four bounced shots still alive, four more would make eight, but the count
            // stops at five.
            Assert.Equal(5, me.Gun.LiveBullets);
            Assert.Equal(0, Bots().First().Gun.LiveBullets);
            for (int i = 0; i < 3; i++)
                MatchServer.OnDropBomb(0, new BombDrop { OwnerId = id, BombId = (ushort)(50 + i), Position = new Vector3(0f, 0f, 10f * i) });
            // Of three drops, only two bombs are kept.
            Assert.Equal(2, me.Bomber.LiveBombs);
            Game.Reset();
        }

        [Fact]
        public void HitsAndBlastsScoreRespawnsAreShieldedAndFiveKillsEndTheRound()
        {
            StartPlaying();
            int me = MatchClient.LocalActorId;
            var bots = Bots().ToList();
            var kills = new List<KillEvent>();
            System.Action<KillEvent> seen = kills.Add;
            // The handler is removed in finally, so a failed assert does not leave it on the
            // shared static event.
            MatchClient.Killed += seen;
            Vector3 p = new Vector3(0f, 0f, 10f);
            try
            {
                // A hit counts once, only from the machine driving the victim and from a shooter in the match.
                Hit(0, bots[0], me);
                Hit(0, bots[0], me);
                Hit(9, bots[1], me);
                Hit(0, bots[1], 999);
                // Four reports give one kill: a repeat on a dead tank, one from sender 9 and one
                // from the unknown shooter 999 all count for nothing.
                Assert.Single(kills);
                Assert.False(bots[0].IsAlive);
                Assert.Equal(1, Entry(me).Kills);
                Assert.False(Entry(bots[0].ActorId).Alive);

                // Back 2.5 s later, shielded: a hit and a blast in reach do nothing then.
                Game.Seconds(2.45f);
                Assert.False(bots[0].IsAlive);
                Game.Seconds(0.1f);
                // Dead at 2.45 s and back with a shield by 2.55 s.
                Assert.True(bots[0].IsAlive && bots[0].IsProtected && Entry(bots[0].ActorId).Alive);
                Hit(0, bots[0], me);
                bots[1].transform.position = p;
                // bots[1] stands on the bomb and bots[0] waits 2.5 m away, inside the blast but
                // shielded.
                bots[0].transform.position = p + Vector3.right * 2.5f;
                MatchServer.OnDropBomb(0, new BombDrop { OwnerId = me, BombId = 40, Position = p });
                MatchServer.OnBombTrigger(0, new BombTrigger { OwnerId = me, BombId = 40, TriggererId = bots[1].ActorId });
                Assert.Single(kills);                          // not armed yet
                // Armed after a second, the bot standing on it sets it off.
                Game.Until(() => kills.Count == 2, 1.5f, "blast");
                Assert.Equal((bots[1].ActorId, me), (kills[1].VictimId, kills[1].ShooterId));
                // Blast kills carry a ShotId with the 0x8000 bit set.
                Assert.NotEqual(0, kills[1].ShotId & 0x8000);
                Assert.Equal(0, ActorRegistry.LocalPlayer.Bomber.LiveBombs);
                Assert.True(bots[0].IsAlive);
                Assert.Equal(2, Entry(me).Kills);
                // The victim's kill-feed line names the bomb as the cause.
                Assert.Contains("BOMB", Game.ShownText(bots[1].DisplayName + "</color>  <size").text);
                Game.Until(() => !bots[0].IsProtected, 3f, "shield off");
                Hit(0, bots[0], me);
                Assert.Equal(3, Entry(me).Kills);
                // Destroying yourself scores nothing.
                Hit(0, ActorRegistry.LocalPlayer, me);
                Game.Frames(1);
                Assert.Equal(3, Entry(me).Kills);
                Assert.True(Game.Shows("by your own bullet"));
            }
            finally { MatchClient.Killed -= seen; }

            // The blast that makes the fifth kill ends the round: the next tank in reach lives.
            Game.Until(() => bots.All(b => b.IsAlive && !b.IsProtected), 6f, "all back");
            // This hit is the fourth kill, so the blast that follows is the fifth.
            Hit(0, bots[2], me);
            bots[0].transform.position = p;
            bots[1].transform.position = p + Vector3.right * 2.5f;
            MatchServer.OnDropBomb(0, new BombDrop { OwnerId = me, BombId = 41, Position = p });
            // No trigger report is sent here; bots[0], standing on the bomb, sets it off once it
            // arms.
            Until(MatchPhase.RoundOver, 1.5f);
            Assert.Equal((5, me), (Entry(me).Kills, MatchClient.Lobby.WinnerId));
            Assert.True(bots[1].IsAlive);
            Hit(0, bots[1], me);
            // After the round is over, hits are ignored.
            Assert.True(bots[1].IsAlive);
            // Eight seconds on, everyone is back in the lobby; the player must ready up again.
            Game.Seconds(7.9f);
            // About eight seconds after the round ends, the game returns to the lobby.
            Assert.Equal(MatchPhase.RoundOver, Phase);
            Game.Seconds(0.2f);
            Assert.Equal(MatchPhase.Lobby, Phase);
            // In the lobby every bot is ready again and the player is not.
            Assert.True(MatchClient.Lobby.Players.All(e => e.Alive && e.Ready == (e.Kind == TankKind.Bot)));
            Assert.True(ActorRegistry.LocalPlayer.IsAlive && bots.All(b => b.IsAlive));
            Game.Click("READY");
            Until(MatchPhase.Countdown, 1f);
            // Starting the countdown resets the kills and clears the winner to −1.
            Assert.Equal((0, -1), (Entry(me).Kills, MatchClient.Lobby.WinnerId));
            Game.Reset();
        }

        [Fact]
        public void APlayerLeavingMidRoundLeavesTheRoundGoingOn()
        {
            StartPractice();
            // Client 7 connecting adds a guest entry that the lobby lists.
            MatchServer.OnClientConnected(7);
            var guest = MatchClient.Lobby.Players.Single(e => e.ClientId == 7);
            Game.Frames(2);
            Assert.True(Game.Shows(guest.Name));
            Game.Click("READY");
            Game.Seconds(0.5f);
            // The round waits for every entry to be ready, including the guest.
            Assert.Equal(MatchPhase.Lobby, Phase);     // the guest isn't ready yet
            MatchServer.OnReady(7, true);
            Until(MatchPhase.Playing, 5f);
            int me = MatchClient.LocalActorId, g = guest.ActorId;
            // Sender 0 drives the local player, so the guest's kill counts.
            Hit(0, ActorRegistry.LocalPlayer, g);
            Assert.Equal(1, Entry(g).Kills);
            MatchServer.OnClientDisconnected(7);
            Game.Frames(2);
            // The guest's lobby entry and its tank are both gone.
            Assert.Null(Entry(g));
            Assert.Null(ActorRegistry.Get(g));
            Assert.True(Game.Shows(guest.Name + "</color> left"));
            Assert.Equal(MatchPhase.Playing, Phase);
            // A hit credited to a tank that has left is ignored.
            Hit(0, Bots().First(), g);                              // a shot from a tank that left
            Assert.True(Bots().First().IsAlive);
            Game.Until(() => ActorRegistry.LocalPlayer.IsAlive, 3f, "respawn");
            Hit(0, Bots().First(), me);
            Assert.Equal(1, Entry(me).Kills);
            Game.Reset();
        }

        // ---------------- helpers ----------------
        static PlayerEntry Entry(int id) => MatchClient.Lobby.Find(id);
        static MatchPhase Phase => MatchClient.Phase;
        static void Until(MatchPhase phase, float seconds) => Game.Until(() => Phase == phase, seconds, phase.ToString());

        /// <summary>
        /// Every report uses ShotId 1 and the victim's current position.
        /// </summary>
        static void Hit(ulong sender, TankActor victim, int shooter) =>
            MatchServer.OnHit(sender, new HitReport { VictimId = victim.ActorId, ShooterId = shooter, ShotId = 1, Position = victim.transform.position });

        delegate void Writer<T>(ref FastBufferWriter w, T value);
        /// <summary>
        /// FastBufferWriter and FastBufferReader are structs, so they are passed by ref to keep
        /// each write's or read's advance.
        /// </summary>
        delegate T Reader<T>(ref FastBufferReader r);

        /// Writes a message as its sender does and reads it back as Session does, to the last byte.
        static T Trip<T>(MsgType type, T value, Writer<T> write, Reader<T> read)
        {
            // Begin writes the type byte, which is read back first below.
            var w = Wire.Begin(type);
            write(ref w, value);
            // The bytes are copied into a Temp reader before the writer is disposed.
            var r = new FastBufferReader(w.ToArray(), Allocator.Temp);
            w.Dispose();
            Assert.Equal(type, (MsgType)Wire.ReadByte(ref r));
            T back = read(ref r);
            // Stopping exactly at the end proves the reader used every byte the writer wrote, no
            // more and no fewer.
            Assert.Equal(r.Length, r.Position);
            return back;
        }

        static void Same<T>(MsgType type, T value, Writer<T> write, Reader<T> read) =>
            Assert.Equal(value, Trip(type, value, write, read));

        /// <summary>
        /// All eight fields are joined, so entries compare as plain strings.
        /// </summary>
        static string Fields(PlayerEntry p) => string.Join("|", p.ActorId, p.ClientId, p.Kind, p.Name, p.ColorIndex, p.Kills, p.Alive, p.Ready);

        static void AssertMenuTanksDrive()
        {
            var tanks = ActorRegistry.All.Where(t => t.Kind == TankKind.MenuBot).ToList();
            var at = tanks.Select(t => (t.transform.position, t.transform.rotation)).ToList();
            Game.Seconds(0.5f);
            Assert.Equal(4, tanks.Count);
            // Each of the four menu tanks must have moved or turned during the half second.
            for (int i = 0; i < tanks.Count; i++) Assert.NotEqual(at[i], (tanks[i].transform.position, tanks[i].transform.rotation));
        }

        /// Stands the tanks in a line ahead of the player and fires till each is destroyed.
        static void ShootLineOf(List<TankActor> line)
        {
            var me = ActorRegistry.LocalPlayer;
            for (int i = 0; i < line.Count; i++)
                line[i].transform.position = me.transform.position + me.transform.forward * (10f + 4f * i);
            Input.SetKey(KeyCode.Space, true);
            // Leaving Playing also ends the wait, because the fifth kill closes the round partway
            // through the line.
            Game.Until(() => line.All(b => !b.IsAlive) || Phase != MatchPhase.Playing, 4f, "kills");
            Input.SetKey(KeyCode.Space, false);
        }

        sealed class Trigger : ITankInput
        {
            public bool Fire;
            /// <summary>
            /// Only Fire is set; the command's other fields keep their default values.
            /// </summary>
            public TankCommand ReadCommand(TankActor tank) => new TankCommand { Fire = Fire };
        }

        /// Whether a text on the named canvas shows the string.
        static bool On(string canvas, string text) =>
            Texts().Any(t => t.text.Contains(text) && t.GetComponentInParent<Canvas>().name == canvas);

        /// The kill count on the score chip of the player with the name.
        static string Chip(string name) => Texts().First(t => t.name == "Name" && t.text == name)
            .transform.parent.Find("Kills").GetComponent<TMP_Text>().text;

        /// <summary>
        /// This translucent black marks an empty pip, and a bomb icon in this colour means a bomb
        /// in use.
        /// </summary>
        static readonly Color s_Empty = new Color(0f, 0f, 0f, 0.4f);

        /// Holds a key (or a mouse button, Mouse0/Mouse1) down for some frames.
        static void Hold(KeyCode key, int frames)
        {
            for (int down = 1; down >= 0; down--)
            {
                // Mouse key codes map to button indices by their offset from Mouse0: Mouse0 is 0
                // and Mouse1 is 1.
                if (key >= KeyCode.Mouse0) Input.SetMouseButton(key - KeyCode.Mouse0, down == 1);
                else Input.SetKey(key, down == 1);
                // The key is pressed for the given number of frames, then released for one frame.
                Game.Frames(down == 1 ? frames : 1);
            }
        }

        /// The HUD's pips (ammo "Pip " or bomb icons "Bomb ") painted in the colour.
        static int Pips(string prefix, Color c) => Object.FindObjectsOfType<UnityEngine.UI.Image>()
            .Count(i => i.isActiveAndEnabled && i.name.StartsWith(prefix) && i.color == c);

        /// <summary>
        /// The fill's right anchor runs up to 1, which means fully reloaded.
        /// </summary>
        static float Reload() => Object.FindObjectsOfType<UnityEngine.UI.Image>()
            .First(i => i.name == "Reload Fill").rectTransform.anchorMax.x;

        static void StartPlaying()
        {
            StartPractice();
            Game.Click("READY");
            Until(MatchPhase.Playing, 5f);
        }

        static IEnumerable<TMP_Text> Texts() =>
            Object.FindObjectsOfType<TMP_Text>().Where(t => t.isActiveAndEnabled && t.text != null);

        /// Practice vs 3 bots from the main menu, bots held still so they don't interfere.
        static void StartPractice()
        {
            Game.Reset();
            while (Game.ShownText("BOTS") != null && Texts().First(t => t.name == "Bot Count").text != "3")
                Game.Click(int.Parse(Texts().First(t => t.name == "Bot Count").text) > 3 ? "-" : "+");
            Game.Click("PRACTICE VS BOTS");
            // Waits for the lobby and for all three bot tanks to be registered.
            Game.Until(() => Game.Shows("LOBBY") && Bots().Count() == 3, 5f, "lobby");
            foreach (var b in Bots()) b.InputSource = null;
        }

        static IEnumerable<TankActor> Bots() =>
            ActorRegistry.All.Where(t => t != null && t.Kind == TankKind.Bot);
    }
}
