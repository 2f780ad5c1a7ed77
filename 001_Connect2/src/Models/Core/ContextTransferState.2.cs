namespace Connect2.Models.Core
{
    /// <summary>
    /// Transfer status of a whole context, separate from the per-item ItemInfoState.
    /// </summary>
    public enum ContextTransferState
    {
        Idle,

        Transfering,

        Error,

        Complete
    }
}
