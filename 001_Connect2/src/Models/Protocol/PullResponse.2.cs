namespace Connect2.Models.Protocol
{
    /// <summary>
    /// Sent as one byte, where zero is OK.
    /// </summary>
    public enum PullResponse : byte
    {
        OK = 0,
        NotFound = 1,
    }
}
