/*
 * Holds a snapshot of a network link's state and prints it as one line, such as "up, relay, 3
 * packets (1200 bytes) queued" or "down, error 5".
 */
namespace InsideCoop.Net
{
    // State of the network link, readable as one line.
    public struct LinkInfo
    {
        public bool Relay;           // the link goes over a relay

        /// <summary>
        /// Active wins over Connecting; with neither set, the link reads as down.
        /// </summary>
        public bool Active, Connecting;
        public int  Error, QueuedPackets, QueuedBytes;
        public override string ToString() =>
            (Active ? "up" : Connecting ? "connecting" : "down")
            + (Relay ? ", relay" : "")
            + (QueuedPackets > 0 ? ", " + QueuedPackets + " packets (" + QueuedBytes + " bytes) queued" : "")
            + (Error != 0 ? ", error " + Error : "");
    }
}
