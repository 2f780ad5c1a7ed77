namespace Connect2.Views
{
    /// <summary>
    /// Messenger tokens: sender and receiver must use the same string.
    /// </summary>
    public static class Tokens
    {
        public const string OpenMenu = "OpenMenuToken";

        public const string CloseDialog = "CloseDialogToken";

        public const string MetricsDisable = "MetricsDisableToken";

        public const string Navigation = "NavigationToken";

        /// <summary>
        /// Connecting and ConnectingRequest hold different strings, so messages sent on one never
        /// reach listeners on the other.
        /// </summary>
        public const string Connecting = "ConnectingToken";
        public const string ConnectingRequest = "ConnectingRequestToken";

        public const string Rejected = "RejectedToken";
    }
}
