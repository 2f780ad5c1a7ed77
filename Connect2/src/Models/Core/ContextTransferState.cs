namespace Connect2.Models.Core
{
    /// <summary>
    /// Describes the Context's transfer state.
    /// </summary>
    public enum ContextTransferState
    {
        /// <summary>
        /// Implicitly numbered from zero, so Idle is the default value.
        /// </summary>
        Idle,
        Transfering,
        Error,
        Complete,
        Connected,
    }
}
