using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
	/// <summary>
	/// Shows the current page of the DataSource it gets as DataContext.
	/// </summary>
	public class Content : ContentControl
	{
		public Content()
		{
			Focusable = false;
			DataSourceFollower.Follow( this, ShowPage, "CurrentPage" );
		}

		void ShowPage( DataSource ds )
		{
			// pages come as proxies; the page itself is the element shown
			Content = ProxyPage.NoProxy( ds.CurrentPage );
		}
	}
}
