/*
 * Gives a flyout control a single hook that is called when it is cancelled.
 */
namespace Connect2.Views.Controls
{
    public interface IFlyout
    {
        void OnCancel();
    }
}
