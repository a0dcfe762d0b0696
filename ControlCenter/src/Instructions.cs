using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ControlCenter.Util
{
	/// <summary>
	/// Shows DataSource.Instructions and the links of DataSource.Links. Links are entries
	/// "/Text|Target/" separated by "\r"; an empty entry leaves a gap. A click on a link bubbles
	/// LinkActivatedEvent with its target, a page id or an action such as "RegisterProduct".
	/// </summary>
	public class Instructions : StackPanel
	{
		public static readonly RoutedEvent LinkActivatedEvent = EventManager.RegisterRoutedEvent( "LinkActivated", RoutingStrategy.Bubble, typeof( RoutedPropertyChangedEventHandler<string> ), typeof( Instructions ) );

		public Instructions()
		{
			DataSourceFollower.Follow( this, Refresh, "Instructions", "Links", "IsSinglePage" );
		}

		void Refresh( DataSource ds )
		{
			Children.Clear();

			if ( !string.IsNullOrEmpty( ds.Instructions ) )
				Children.Add( new TextBlock { Text = ds.Instructions, TextWrapping = TextWrapping.Wrap } );

			if ( string.IsNullOrEmpty( ds.Links ) || ds.IsSinglePage )
				return;

			foreach ( string entry in ds.Links.Split( '\r' ) )
			{
				TextBlock line = new TextBlock();
				string link = entry.Trim( '/' );
				int bar = link.IndexOf( '|' );

				if ( bar < 0 )
					line.Text = link;
				else
				{
					Hyperlink hyperlink = new Hyperlink( new Run( link.Substring( 0, bar ) ) );
					hyperlink.Tag = link.Substring( bar + 1 );
					hyperlink.Click += OnLinkClick;
					line.Inlines.Add( hyperlink );
				}
				Children.Add( line );
			}
		}

		void OnLinkClick( object sender, RoutedEventArgs e )
		{
			RaiseEvent( new RoutedPropertyChangedEventArgs<string>( null, (string)( (Hyperlink)sender ).Tag, LinkActivatedEvent ) );
		}
	}
}
