/*
 * Rebuilds a wrapping row of buttons from the data source's page list on every change to that
 * list, the current page or the single-page flag, and turns each click into a bubbled index.
 */
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
	/// <summary>
	/// Shows the path of pages that led to the current page (DataSource.NavigatorList); a click on
	/// an entry bubbles LinkActivatedEvent with the entry's index.
	/// </summary>
	public class PageNavigator : ItemsControl
	{
		public static readonly RoutedEvent LinkActivatedEvent = EventManager.RegisterRoutedEvent( "LinkActivated", RoutingStrategy.Bubble, typeof( RoutedPropertyChangedEventHandler<byte> ), typeof( PageNavigator ) );

		public PageNavigator()
		{
			Focusable = false;
			ItemsPanel = new ItemsPanelTemplate( new FrameworkElementFactory( typeof( WrapPanel ) ) );
			DataSourceFollower.Follow( this, Refresh, "NavigatorList", "CurrentPage", "IsSinglePage" );
		}

		void Refresh( DataSource ds )
		{
			Items.Clear();

			if ( ds.IsSinglePage )
				return;

			// The loop stops at index 255 so each index fits the byte tag; in a 300-entry list
			// only 0 to 255 get buttons.
			for ( int i = 0; i < ds.NavigatorList.Count && i <= byte.MaxValue; i++ )
			{
				IPage page = ds.NavigatorList[i];
				// A null entry gets no button but still uses its index, so later buttons keep
				// their list positions.
				if ( page == null )
					continue;

				Button entry = new Button();
				entry.Content = page.GetName();
				entry.Tag = (byte)i;
				entry.Click += OnEntryClick;
				Items.Add( entry );
			}
		}

		void OnEntryClick( object sender, RoutedEventArgs e )
		{
			byte index = (byte)( (Button)sender ).Tag;
			// Old and new value both carry the index.
			RaiseEvent( new RoutedPropertyChangedEventArgs<byte>( index, index, LinkActivatedEvent ) );
		}
	}
}
