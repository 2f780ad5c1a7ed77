using System;
using System.Windows;
using Connect2.Views.Styles;

namespace Connect2.Extensions
{
    /// <summary>
    /// Gives a window the app's fixed size (Connect2WindowSize), shrunk to fit the screen's work
    /// area when that is smaller.
    /// </summary>
    public static class ScaleWindow
    {
        public static void Scale(Window window)
        {
            double scale = Math.Min(1, Math.Min(SystemParameters.WorkArea.Width / Connect2WindowSize.WindowWidth, SystemParameters.WorkArea.Height / Connect2WindowSize.WindowHeight));
            window.Width = Connect2WindowSize.WindowWidth * scale;
            window.Height = Connect2WindowSize.WindowHeight * scale;
        }
    }
}
