/*
 * Names the transfer directions, with None as the default value 0.
 */
namespace Connect2.ViewModels
{
	public enum TransferOpeationType
	{
		None,
		ToPhone,
		FormPhone,
		ToPC,
	}
}
