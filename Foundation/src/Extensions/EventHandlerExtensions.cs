using System;

namespace Foundation.Extensions
{
	public static class EventHandlerExtensions
	{
		/// <summary>
		/// Raises the event when it has subscribers.
		/// </summary>
		public static void SafeInvoke(this EventHandler handler, object sender, EventArgs e)
		{
			handler?.Invoke(sender, e);
		}
	}
}
