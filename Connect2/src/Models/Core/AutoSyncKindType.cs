using System;

namespace Connect2.Models.Core
{
    /// <summary>
    /// Describes the auto sync kind.
    /// </summary>
    [Flags]
    public enum AutoSyncKindType
    {
        /// <summary>
        /// Bit flags: Photo|Video is 1|4 = 5, the integer stored in SyncKind.
        /// </summary>
        None = 0,

        Photo = 1,
        Audio = 1 << 1,
        Video = 1 << 2,
    }
}
