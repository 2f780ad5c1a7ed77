namespace Connect2.Views
{
    /// <summary>
    /// Messenger tokens: sender and receiver must use the same string.
    /// </summary>
    public static partial class Tokens
    {
        public const string OpenMenu = "OpenMenuToken";

        public const string CloseDialog = "CloseDialogToken";

        public const string Navigation = "NavigationToken";
    }
}
