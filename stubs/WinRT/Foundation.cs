// Stand-in for the Windows Runtime's Windows.Foundation delegate that the Wi-Fi Direct publisher
// raises its events with.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
