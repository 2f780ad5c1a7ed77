namespace Connect2.Models.Core
{
    /// <summary>
    /// Secure connection states are declared before the plain connection states.
    /// </summary>
    public enum ContextState
    {
        Idle,

        SecureConnecting,

        SecuredConnected,

        SecuredVerifyFailed,

        Connecting,

        Connected,

        LosingConnection,

        Disconnected,

        Rejected,

        Canceled,

        Failed
    }
}
