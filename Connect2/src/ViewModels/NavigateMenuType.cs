/*
 * Names the six navigation menu targets, with Home first at 0.
 */
namespace Connect2.ViewModels
{
	public enum NavigateMenuType
	{
	    Home,
        FileTransfers,
        AutoSync,
        SMS,
        AllTransfers,
        Settings,
	}
}
