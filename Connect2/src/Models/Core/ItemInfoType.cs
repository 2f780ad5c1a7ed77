/*
 * Numbers item kinds from 1, so the default value 0 matches none.
 */
namespace Connect2.Models.Core
{
    public enum ItemInfoType
    {
        File = 1,
        Directory,
        AutoSync
    }
}
