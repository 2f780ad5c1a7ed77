/*
 * Fixes the browse categories at 1 to 4, leaving 0 unnamed.
 */
namespace Connect2.Models.Protocol
{
    public enum BrowseType
    {
        Audio = 1,
        Image = 2,
        Video = 3,
        Files = 4,
    }
}
