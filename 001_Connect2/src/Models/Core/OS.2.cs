using System;

namespace Connect2.Models.Core
{
    /// <summary>
    /// Flags attribute: values are powers of two so platforms can combine bitwise.
    /// </summary>
    [Flags]
    public enum OS
    {
        Windows = 1,
        Android = 2,
        iOS = 4,
    }
}
