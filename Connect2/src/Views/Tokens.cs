/*
 * Holds string constants used as tokens; most of the values here are the field name followed by
 * Token.
 */
namespace Connect2.Views
{
    public static partial class Tokens
    {
        public const string MetricsDisable = "MetricsDisableToken";

        public const string Connecting = "ConnectingToken";
        public const string ConnectingRequest = "ConnectingRequestToken";
        public const string Rejected = "RejectedToken";
        public const string CancelConnect = "CancelConnectToken";
        public const string CancelConnectRequest = "CancelConnectRequestToken";
        public const string Disconnected = "DisconnectedToken";
        public const string DifferentVersionAccepted = "DifferentVersionAcceptedToken";
        /// <summary>
        /// This value and the three after it equal their field names with no Token suffix, so code
        /// that matches raw strings must use them exactly as written.
        /// </summary>
        public const string NetCheckSuccessed = "NetCheckSuccessed";
        public const string NetCheckFailed = "NetCheckFailed";
        public const string NetCheckNoAdapter = "NetCheckNoAdapter";
        public const string NoEnoughFreeSpace = "NoEnoughFreeSpace";
        public const string GoHome = "GoHomeToken";
    }
}
