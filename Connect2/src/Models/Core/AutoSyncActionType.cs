namespace Connect2.Models.Core
{
    /// <summary>
    /// Describes the auto sync action.
    /// </summary>
    public enum AutoSyncActionType
    {
        /// <summary>
        /// Stored as an integer in SyncAction; keep the existing values unchanged.
        /// </summary>
        None = 0,
        Copy,
        Move,
    }
}
