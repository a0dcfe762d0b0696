using System.ComponentModel;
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
			DataContextChanged += OnDataContextChanged;
		}

		void OnDataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
		{
			DataSource ds = e.OldValue as DataSource;
			if ( ds != null )
				ds.PropertyChanged -= OnDataSourceChanged;

			ds = e.NewValue as DataSource;
			if ( ds != null )
			{
				ds.PropertyChanged += OnDataSourceChanged;
				Refresh( ds );
			}
		}

		void OnDataSourceChanged( object sender, PropertyChangedEventArgs e )
		{
			if ( e.PropertyName == "NavigatorList" || e.PropertyName == "CurrentPage" || e.PropertyName == "IsSinglePage" )
				Refresh( (DataSource)sender );
		}

		void Refresh( DataSource ds )
		{
			Items.Clear();

			if ( ds.IsSinglePage )
				return;

			for ( int i = 0; i < ds.NavigatorList.Count && i <= byte.MaxValue; i++ )
			{
				IPage page = ds.NavigatorList[i];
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
			RaiseEvent( new RoutedPropertyChangedEventArgs<byte>( index, index, LinkActivatedEvent ) );
		}
	}
}
