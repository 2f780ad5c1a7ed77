namespace Connect2.Models.Network
{
    /// <summary>
    /// Produced by NetworkManager.NetworkManagerStatus, whose getter never returns Unknown.
    /// </summary>
    public enum NetworkManagerStatus
    {
        /// <summary>
        /// init
        /// </summary>
        Unknown,
        /// <summary>
        /// has a connection
        /// </summary>
        HasConnection,
        /// <summary>
        /// no network adapter
        /// </summary>
        NoAdapter,
        /// <summary>
        /// if soft AP feature is enabled and start succeed
        /// </summary>
        SoftAPSuccess,
        /// <summary>
        /// if soft APfeature is enabled and start failed
        /// </summary>
        SoftAPFailed
    }

}
