namespace Connect2.Models.Core
{
    /// <summary>
    /// Describes the Device's state.
    /// </summary>
    public enum DeviceState
    {
        /// <summary>
        /// Offline comes first, so an unset value reads as Offline.
        /// </summary>
        Offline,
        Online,
    }
}
