/*
 * Lists network manager outcomes, including no adapter and soft AP success or failure.
 */
namespace Connect2.Models.Network
{
    public enum NetworkManagerStatus
    {
        Idle,
        HasConnection,
        NoAdapter,
        SoftAPFailed,
        SoftAPSuccess,
    }
}
