using System;

namespace Connect2.Models.Core
{
    /// <summary>
    /// Describes the current Operative System.
    /// </summary>
    [Flags]
    public enum OS
    {
        /// <summary>
        /// Bit flags without a zero member, so Windows|Android is 3.
        /// </summary>
        Windows = 1,
        Android = 1 << 1,
        iOS = 1 << 2,
    }
}
