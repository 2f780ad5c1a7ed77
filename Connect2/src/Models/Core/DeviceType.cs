using System;

namespace Connect2.Models.Core
{
    /// <summary>
    /// Describes the device type.
    /// </summary>
    [Flags]
    public enum DeviceType
    {
        /// <summary>
        /// No member is zero, so an unset value matches no type. Desktop|Mobile is 3.
        /// </summary>
        Desktop = 1,
        Mobile = 1 << 1,
    }
}
