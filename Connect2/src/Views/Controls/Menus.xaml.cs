namespace Connect2.Views.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// The menu flyout over MenusViewModel: pages, help and feedback links, unpair and disconnect.
    /// MainWindow opens a new one on "OpenMenuToken", so the lists are read afresh each time.
    /// </summary>
    public partial class Menus : UserControl
    {
        public Menus()
        {
            this.InitializeComponent();
        }
    }
}
