/*
 * Fixed width and height constants for sizing the main window.
 */
namespace Connect2.Views.Styles
{
    class Connect2WindowSize
    {
        public const double WindowWidth = 750;
        public const double WindowHeight = 600;
    }
}
