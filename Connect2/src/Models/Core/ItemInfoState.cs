/*
 * Defines seven item states, with Idle as 0 and two error kinds.
 */
namespace Connect2.Models.Core
{
    public enum ItemInfoState
    {
        Idle = 0,
        Pending,
        Transfering,
        Cancel,
        Completed,
        FileIOError,
        SocketError,
    }
}
