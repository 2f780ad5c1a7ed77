/*
 * Enumerations for whether a transfer item is a file or a directory, and for its transfer
 * lifecycle state.
 */
using System.IO;

using Newtonsoft.Json;

namespace Connect2.Models.Core
{
    public enum ItemInfoType
    {
        Directory,
        File
    }

    public enum ItemInfoState
    {
        Idle,

        Pending,

        Transfering,

        Cancel,

        Completed,

        Error
    }
}
