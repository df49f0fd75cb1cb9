namespace InsideCoop.Net
{
    /// <summary>
    /// Receives one packet from a peer, with the lane it arrived on.
    /// </summary>
    public delegate void PacketHandler(ulong peer, byte[] buffer, int offset, int length, bool reliable);

    public interface ITransport
    {
        string Name { get; }
        /// <summary>Largest packet this transport's unreliable lane takes.</summary>
        int MaxUnreliableSize { get; }
        /// <summary>Drains received packets through the handler.</summary>
        void Poll(PacketHandler onReceive);
        /// <summary>
        /// Queues a packet, reliable or unreliable. Returns false when the
        /// packet could not be queued.
        /// </summary>
        bool Send(ulong peer, byte[] data, int length, bool reliable);
        /// <summary>Sends a liveness packet.</summary>
        void SendAlive(byte[] data, int length);
        /// <summary>Drops a peer.</summary>
        void ClosePeer(ulong peer);
        void Shutdown();
        /// <summary>A readable name for a peer, for log lines and the menu.</summary>
        string DescribePeer(ulong peer);
        LinkInfo GetLinkInfo(ulong peer);
    }

    /// <summary>
    /// Application protocol that rides on top of a transport. Versioned so a
    /// mismatched mod fails with a message rather than with corrupted game
    /// state.
    /// </summary>
    public static class Proto
    {
        public const int Version = 5;
        public const int MaxClients = 1;    // game locked to host + one client

        public const byte MsgHello = 1;
        public const byte MsgWelcome = 2;
        public const byte MsgReject = 3;
        public const byte MsgBye = 4;
        public const byte MsgBoy = 6;
        public const byte MsgInput = 7;     // boy controller input
        public const byte MsgSignal = 8;
        public const byte MsgBodies = 9;
        public const byte MsgDeath = 10;    // a boy died
        public const byte MsgPing = 11;     // round trip measurement
        public const byte MsgPong = 12;
        public const byte MsgRegroup = 13;
        public const byte MsgSub = 14;
        public const byte MsgDigest = 15;
        public const byte MsgEnemyKill = 16;
        public const byte MsgEnemies = 17;
        public const byte MsgEnemyCatch = 18;
        public const byte MsgBoyAnim = 19;
        public const byte MsgBusy = 20;
        public const byte MsgAlive = 21;
        public const byte MsgLoad = 5;  // host scene load + savepoint
    }
}
