namespace Connect2.Util
{
    public static class UriBase
    {
        /// <summary>
        /// The {0} placeholder takes the icon name without its png extension.
        /// </summary>
        public const string MenuIconUriBase = "/Connect2;component/Resources/Images/Menu/{0}.png";
        /// <summary>
        /// The {0} placeholder takes the page name, with Page.xaml appended.
        /// </summary>
        public const string NavigationUriBase = "/Connect2;component/Views/Pages/{0}Page.xaml";
    }
}
