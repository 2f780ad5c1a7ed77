namespace Connect2.Models.Protocol
{
    /// <summary>
    /// Values start at one, so a default zero matches no browse category.
    /// </summary>
    public enum BrowseType
    {
        Audio = 1,
        Image = 2,
        Video = 3,
        Files = 4,
    }
}
