/*
 * Supplies an ICommand and its parameter for a dialog's cancel action.
 */
using System.Windows.Input;

namespace Connect2.Views
{
    public interface IDialogCancel
    {
        ICommand Command { get; }
        object CommandParameter { get; }
    }
}
