using System.Collections.Generic;

namespace WeTank
{
    /// <summary>
    /// The whole match state a client needs besides the tanks' motion: the phase and its time left,
    /// the score limit, the round's winner and every seat. Sent whole on every change.
    /// </summary>
    public sealed class LobbySnapshot
    {
        public readonly List<PlayerEntry> Players = new List<PlayerEntry>();
        public MatchPhase Phase = MatchPhase.Lobby;
        /// <summary>Seconds left in the phase when the snapshot was made (0 for untimed phases).</summary>
        public float SecondsLeft;
        public int ScoreLimit = MatchServer.ScoreLimit;
        /// <summary>-1 until someone reaches the score limit.</summary>
        public int WinnerId = -1;

        public PlayerEntry Find(int actorId)
        {
            for (int i = 0; i < Players.Count; i++)
                if (Players[i].ActorId == actorId) return Players[i];
            return null;
        }
    }
}
