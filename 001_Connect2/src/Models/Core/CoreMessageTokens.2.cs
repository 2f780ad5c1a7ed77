namespace Connect2.Models.Core
{
    public class CoreMessageTokens
    {
        public const string PeerRequestedToken = "PeerRequested";

        public const string FileListReceivedToken = "FileListReceived";

        /// <summary>
        /// Its value keeps a Token suffix the other two lack, so compare by constant, never by a
        /// typed literal.
        /// </summary>
        public const string BrowseResultToken = "BrowseResultToken";
    }
}
