/*
 * Holds the fixed string keys used to tag core messages passed between components.
 */
namespace Connect2.Models.Core
{
    public class CoreMessageTokens
    {
        public const string PeerRequestedToken = "PeerRequested";
        public const string FileListReceivedToken = "FileListReceived";
        public const string BrowseResultToken = "BrowseResultToken";
    }
}
