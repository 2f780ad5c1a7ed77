/*
 * Assigns each protocol message kind a fixed byte code, so every value fits in 0–255; codes are
 * grouped in numeric ranges for session control, file transfer, browsing and password checks.
 */
namespace Connect2.Models.Protocol
{
    public enum MessageType : byte
    {
        Ignore = 0,
        Connect = 1,
        Cancel = 2,
        Disconnect = 3,
        Accept = 4,
        Reject = 5,
        Unpair = 15,
        FileList = 32,

        FileData = 33,
        FolderData = 34,
        CancelTransfer = 35,
        TransferError = 36,
        TransferComplete = 37,
        /// <summary>
        /// Each browse request is followed by its Result code one higher, e.g. BrowseCount 48 then
        /// BrowseCountResult 49.
        /// </summary>
        BrowseCount = 48,
        BrowseCountResult = 49,
        BrowseItems = 50,
        BrowseItemsResult = 51,
        Pull = 52,
        Thumbnail = 53,

        PasswordCheckRequire = 96,
        PasswordCheckCancel = 97,
        PasswordCheckContent = 98,
        PasswordCheckOK = 99,
        PasswordCheckError = 100,

        Broadcast = 127,
    }
}
