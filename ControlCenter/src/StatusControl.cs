using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ControlCenter
{
	/// <summary>
	/// One row of the Status page: a caption, a state text and a LED (0 off, 1 on, 2 attention).
	/// A click on a row that names a page raises ActivateEvent with that page id.
	/// </summary>
	public class StatusControl : Control
	{
		public static readonly RoutedEvent ActivateEvent = EventManager.RegisterRoutedEvent( "Activate", RoutingStrategy.Bubble, typeof( RoutedPropertyChangedEventHandler<string> ), typeof( StatusControl ) );
		public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register( "Caption", typeof( string ), typeof( StatusControl ) );
		public static readonly DependencyProperty StateProperty = DependencyProperty.Register( "State", typeof( string ), typeof( StatusControl ) );
		public static readonly DependencyProperty LEDProperty = DependencyProperty.Register( "LED", typeof( int ), typeof( StatusControl ) );
		public static readonly DependencyProperty PageNameProperty = DependencyProperty.Register( "PageName", typeof( string ), typeof( StatusControl ) );

		static StatusControl()
		{
			DefaultStyleKeyProperty.OverrideMetadata( typeof( StatusControl ), new FrameworkPropertyMetadata( typeof( StatusControl ) ) );
		}

		public string Caption
		{
			get { return (string)GetValue( CaptionProperty ); }
			set { SetValue( CaptionProperty, value ); }
		}

		public string State
		{
			get { return (string)GetValue( StateProperty ); }
			set { SetValue( StateProperty, value ); }
		}

		public int LED
		{
			get { return (int)GetValue( LEDProperty ); }
			set { SetValue( LEDProperty, value ); }
		}

		/// <summary>
		/// The id of the page that changes this state, or null.
		/// </summary>
		public string PageName
		{
			get { return (string)GetValue( PageNameProperty ); }
			set { SetValue( PageNameProperty, value ); }
		}

		protected override void OnMouseLeftButtonUp( MouseButtonEventArgs e )
		{
			base.OnMouseLeftButtonUp( e );
			if ( !string.IsNullOrEmpty( PageName ) )
				RaiseEvent( new RoutedPropertyChangedEventArgs<string>( null, PageName, ActivateEvent ) );
		}
	}
}
