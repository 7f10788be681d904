using System;
using System.Collections.Generic;

namespace WeTank
{
    /// <summary>
    /// Orders the lobby's players for the HUD's tables. Both orders end on the actor id, so equal
    /// scores keep a steady order (List.Sort alone is not stable).
    /// </summary>
    public static class HudSort
    {
        /// <summary>Clears the list, fills it with the current lobby's players and sorts it.</summary>
        public static void Fill(List<PlayerEntry> into, Comparison<PlayerEntry> order)
        {
            into.Clear();
            var lobby = MatchClient.Lobby;
            if (lobby != null) into.AddRange(lobby.Players);
            into.Sort(order);
        }

        /// <summary>The scoreboard chips: most kills first, then join order.</summary>
        public static int ByKills(PlayerEntry a, PlayerEntry b)
        {
            int c = b.Kills.CompareTo(a.Kills);
            return c != 0 ? c : a.ActorId.CompareTo(b.ActorId);
        }

        /// <summary>The standings: the round's winner first, then by kills.</summary>
        public static int Standings(PlayerEntry a, PlayerEntry b)
        {
            var lobby = MatchClient.Lobby;
            int winner = lobby != null ? lobby.WinnerId : -1;
            if (a.ActorId != b.ActorId && winner >= 0)
            {
                if (a.ActorId == winner) return -1;
                if (b.ActorId == winner) return 1;
            }
            return ByKills(a, b);
        }
    }
}
