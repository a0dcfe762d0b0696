using System;
using System.Windows;
using System.Windows.Threading;

namespace ControlCenter
{
	public static class FocusHelper
	{
		/// <summary>
		/// Focuses the element once the pending layout is done, e.g. after it became visible.
		/// </summary>
		public static void Focus(UIElement element)
		{
			element.Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)delegate
			{
				element.Focus();
			});
		}
	}
}
