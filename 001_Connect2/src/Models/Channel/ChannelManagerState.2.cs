namespace Connect2.Models.Channel
{
    /// <summary>
    /// Channel manager lifecycle; Faulted is a separate state from Closing and Closed.
    /// </summary>
    public enum ChannelManagerState
    {
        Idle,
        Running,
        Closing,
        Closed,
        Faulted
    }
}
