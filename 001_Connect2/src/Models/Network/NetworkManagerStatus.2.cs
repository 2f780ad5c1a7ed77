namespace Connect2.Models.Network
{
    /// <summary>
    /// Idle is zero, so a default value reads as Idle.
    /// </summary>
    public enum NetworkManagerStatus
    {
        Idle,
        HasConnection,
        NoAdapter,
        SoftAPFailed,
        SoftAPSuccess,
    }
}
