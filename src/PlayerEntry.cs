namespace WeTank
{
    /// <summary>
    /// One seat of the match as the lobby lists it: a human (by network client id) or a bot.
    /// The server owns the master copy; every snapshot carries clones.
    /// </summary>
    public sealed class PlayerEntry
    {
        public int ActorId;
        /// <summary>The owning connection; bots belong to the server.</summary>
        public ulong ClientId;
        public TankKind Kind;
        public string Name;
        public int ColorIndex;
        public int Kills;
        public bool Alive;
        /// <summary>Bots are always ready; a human readies up in the lobby.</summary>
        public bool Ready;

        public PlayerEntry Clone()
        {
            return (PlayerEntry)MemberwiseClone();
        }
    }
}
