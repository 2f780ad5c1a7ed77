namespace Connect2.Models.Protocol
{
    /// <summary>
    /// Rounds run in declared order, with RoundFinished last.
    /// </summary>
    public enum PayloadState
    {
        Round1,
        Round2,
        Round3,
        Round4,
        RoundFinished,
    }
}
