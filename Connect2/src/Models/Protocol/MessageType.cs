using System;

namespace Connect2.Models.Protocol
{
    /// <summary>
    /// Backed by a byte, so every value must fit in 0 to 255. Codes are grouped in ranges: 0 to 15
    /// for connection, 32 to 39 for transfers, 48 to 53 for browsing, 54 and 55 for auto sync, 80
    /// for removal, 96 to 100 for the password check, and 127 for discovery broadcast. Numbers in
    /// the gaps have no name, and casting such a byte yields an unnamed value. Since the numbers
    /// are explicit, members can be moved or added without renumbering the others, but existing
    /// numbers must stay unchanged.
    /// </summary>
    public enum MessageType : byte
    {
        // No operation is available.
        Ignore = 0,

        // Server sends the Connect invitation to client.
        Connect = 1,
        // Server cancels the Connect invitation.
        Cancel = 2,
        // Server sends the disconnect notification to client.
        Disconnect = 3,
        // Server sends the accept invitation to client.
        Accept = 4,
        // Server sends the reject invitation to client.
        Reject = 5,
        // Server sends the unpair invitation to client.
        Unpair = 15,

        // Server sends the list of files to client
        FileList = 32,
        // Server sends a single file to client when either user accepts transfer or
        // accepts invitation if in "remote" mode (client and server swapped).
        FileData = 33,
        // Server sends the folder files to client.
        FolderData = 34,
        // Server or Client sends that the sync folder process was canceled.
        CancelTransfer = 35,
        // Server or Client sends that an transfer error occurred.
        TransferError = 36,
        // Server sends TransferComplete to client when either remote file request is accepted and
        // all files are transferred or a single file transfer request is accepted.
        TransferComplete = 37,
        // Server sends the list of resume files to client
        ResumeList = 38,
        // Server sends a single resume file to client
        Resume = 39,
        // Client starts transfering a single file to server, timer starts sending progress(Entity + Progress)) back to client.
        // Upon completion, we send TransferComplete back to client.

        // Server sends the count of browse message to client
        BrowseCount = 48,
        // Client sends the count message to server
        BrowseCountResult = 49,
        // Server sends the items message to client
        BrowseItems = 50,
        // Client sends the items message to server
        BrowseItemsResult = 51,
        // Client sends the pull request for media or file to server
        Pull = 52,
        // Client sends the pull request to server for get Thumbnail of media
        Thumbnail = 53,

        // Server sends the Auto sync request to client
        AutoSync = 54,
        // Server sends the Auto sync initializing message to client
        PhoneInfo = 55,

        // Remove a file or multiple files
        Remove = 80,

        //pc |<===>| phone
        //   |     |
        //   |<----| PasswordCheckRequire
        //   |     |
        //   |-----|
        //   |     | PasswordCheckCancel
        //   |     |
        //   |-----|
        //   |     | PasswordCheckContent
        //   | ERROR TIME CHECK
        //   | THEN GO TO FINISHPWDCHECK = IDLE
        //   |     | ERROR
        //   |     |
        //   | 3s TIMEOUT, THEN DISCONNECT
        //   |----->
        //   |     | PasswordCheckOK
        //   |     |
        PasswordCheckRequire = 96,
        PasswordCheckCancel = 97,
        ///<summary>First Data contains PhoneName, Second binary data is encrypted String.Empty.</summary>
        PasswordCheckContent = 98,
        ///<summary>Status message to Client with  empty data string</summary>
        PasswordCheckOK = 99,
        ///<summary>Status message to Client with empty data string</summary>
        PasswordCheckError = 100,

        // Broadcast message for UDP-based discovery.
        Broadcast = 127,
    }
}
