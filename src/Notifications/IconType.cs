/*
 * Defines three icon kinds: Error (0), Warning (1) and Notification (2).
 */
namespace Tordadex.MsiEditor.Wpf.Notifications
{
	public enum IconType
	{
		Error,
		Warning,
		Notification
	}
}
