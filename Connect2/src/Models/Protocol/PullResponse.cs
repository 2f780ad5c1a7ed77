/*
 * Byte-backed pull outcome: OK is 0 and NotFound is 1.
 */
namespace Connect2.Models.Protocol
{
    public enum PullResponse : byte
    {
        OK,
        NotFound,
    }
}
