namespace Connect2.Models.Core
{
    /// <summary>
    /// Describes the Context's state.
    /// </summary>
    public enum ContextState
    {
        /// <summary>
        /// Idle is zero, so a fresh context starts here. The three Secure states cover pin
        /// validation.
        /// </summary>
        Idle = 0,

        SecureConnecting,      // Pin validation channel finish
        SecuredConnected,      // Pin validated success
        SecuredVerifyFailed,   // Pin verify failed

        Connecting,
        Connected,
        LosingConnection,
        Disconnected,

        Rejected,
        Canceled,
        Failed,
    }
}
