namespace Connect2.Views
{
    using System.Windows.Controls;
}
