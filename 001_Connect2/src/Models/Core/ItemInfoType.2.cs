namespace Connect2.Models.Core
{
    /// <summary>
    /// Values start at one, so a default zero matches neither kind.
    /// </summary>
    public enum ItemInfoType
    {
        File = 1,
        Directory = 2,
    }
}
