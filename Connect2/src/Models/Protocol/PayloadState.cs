/*
 * Numbers four rounds from 0, followed by RoundFinished as 4.
 */
namespace Connect2.Models.Protocol
{
    public enum PayloadState
    {
        Round1 = 0,
        Round2,
        Round3,
        Round4,
        RoundFinished,
    }
}
