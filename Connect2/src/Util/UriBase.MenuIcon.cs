/*
 * Pack URI format for menu icon images; {0} takes the icon name, and the .png extension is already
 * added.
 */
namespace Connect2.Util
{
    public static partial class UriBase
    {
        public const string MenuIconUriBase = "/Connect2;component/Resources/Images/Menu/{0}.png";
    }
}
