/*
 * Shows ten finger check boxes above a second, collapsed row of pre-boot boxes, and keeps both
 * rows in step with the Fingers, TBXFingers and ToolTips collections. Assigning any of these
 * collections moves the CollectionChanged subscription to the new one. Every assignment,
 * collection change or click ends in Refresh, which rebuilds the checked and enabled state of all
 * twenty boxes from the collections. Clicks do not keep the toggle the CheckBox made itself: the
 * click handlers edit a collection and raise the routed events, then Refresh overwrites the box.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
	/// <summary>
	/// The ten fingers (0 to 9) and, below them, their pre-boot (TBX) registration. Fingers and
	/// TBXFingers are the page's collections: the control changes them and raises the events with
	/// the finger in NewValue. A handled Preview event cancels the change.
	/// </summary>
	public class Hands : UserControl
	{
		/// <summary>
		/// The preview events tunnel, so handlers on the control's ancestors see them before any
		/// handler on the control itself. The other events bubble up from it.
		/// </summary>
		public static readonly RoutedEvent PreviewFingerAddedEvent = EventManager.RegisterRoutedEvent( "PreviewFingerAdded", RoutingStrategy.Tunnel, typeof( RoutedPropertyChangedEventHandler<byte> ), typeof( Hands ) );
		public static readonly RoutedEvent PreviewFingerRemovedEvent = EventManager.RegisterRoutedEvent( "PreviewFingerRemoved", RoutingStrategy.Tunnel, typeof( RoutedPropertyChangedEventHandler<byte> ), typeof( Hands ) );
		public static readonly RoutedEvent FingerRemovedEvent = EventManager.RegisterRoutedEvent( "FingerRemoved", RoutingStrategy.Bubble, typeof( RoutedPropertyChangedEventHandler<byte> ), typeof( Hands ) );
		public static readonly RoutedEvent TBXFingerAddedEvent = EventManager.RegisterRoutedEvent( "TBXFingerAdded", RoutingStrategy.Bubble, typeof( RoutedPropertyChangedEventHandler<byte> ), typeof( Hands ) );
		public static readonly RoutedEvent TBXFingerRemovedEvent = EventManager.RegisterRoutedEvent( "TBXFingerRemoved", RoutingStrategy.Bubble, typeof( RoutedPropertyChangedEventHandler<byte> ), typeof( Hands ) );

		/// <summary>
		/// All three collection properties share OnCollectionChanged, so replacing any one of them
		/// rewires its subscription and redraws every box.
		/// </summary>
		public static readonly DependencyProperty FingersProperty = DependencyProperty.Register( "Fingers", typeof( ObservableCollection<byte> ), typeof( Hands ), new PropertyMetadata( OnCollectionChanged ) );
		public static readonly DependencyProperty TBXFingersProperty = DependencyProperty.Register( "TBXFingers", typeof( ObservableCollection<byte> ), typeof( Hands ), new PropertyMetadata( OnCollectionChanged ) );
		public static readonly DependencyProperty ToolTipsProperty = DependencyProperty.Register( "ToolTips", typeof( ObservableCollection<string> ), typeof( Hands ), new PropertyMetadata( OnCollectionChanged ) );
		public static readonly DependencyProperty PowerOnVisibleProperty = DependencyProperty.Register( "PowerOnVisible", typeof( bool ), typeof( Hands ), new PropertyMetadata( OnPowerOnVisibleChanged ) );

		/// <summary>
		/// Indexed by finger number, 0 to 9. Refresh and the click handlers rely on both arrays
		/// holding ten boxes.
		/// </summary>
		CheckBox[] _fingers = new CheckBox[10];
		CheckBox[] _tbxFingers = new CheckBox[10];
		StackPanel _tbxRow;

		public Hands()
		{
			StackPanel fingerRow = new StackPanel { Orientation = Orientation.Horizontal };
			_tbxRow = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
			for ( byte i = 0; i < 10; i++ )
			{
				// Each handler needs its own copy. Otherwise every lambda would capture the single
				// loop variable and report finger 10 after the loop ends.
				byte finger = i;
				// Labels run from 1 to 10, while the finger values kept in the collections run
				// from 0 to 9.
				_fingers[i] = new CheckBox { Content = i + 1, Margin = new Thickness( 2 ) };
				_fingers[i].Click += delegate { OnFingerClick( finger ); };
				fingerRow.Children.Add( _fingers[i] );
				_tbxFingers[i] = new CheckBox { Margin = new Thickness( 2 ) };
				_tbxFingers[i].Click += delegate { OnTBXFingerClick( finger ); };
				_tbxRow.Children.Add( _tbxFingers[i] );
			}
			StackPanel rows = new StackPanel();
			rows.Children.Add( fingerRow );
			rows.Children.Add( _tbxRow );
			Content = rows;
		}

		public event RoutedPropertyChangedEventHandler<byte> PreviewFingerAdded
		{
			add { AddHandler( PreviewFingerAddedEvent, value ); }
			remove { RemoveHandler( PreviewFingerAddedEvent, value ); }
		}

		public event RoutedPropertyChangedEventHandler<byte> PreviewFingerRemoved
		{
			add { AddHandler( PreviewFingerRemovedEvent, value ); }
			remove { RemoveHandler( PreviewFingerRemovedEvent, value ); }
		}

		public event RoutedPropertyChangedEventHandler<byte> FingerRemoved
		{
			add { AddHandler( FingerRemovedEvent, value ); }
			remove { RemoveHandler( FingerRemovedEvent, value ); }
		}

		public event RoutedPropertyChangedEventHandler<byte> TBXFingerAdded
		{
			add { AddHandler( TBXFingerAddedEvent, value ); }
			remove { RemoveHandler( TBXFingerAddedEvent, value ); }
		}

		public event RoutedPropertyChangedEventHandler<byte> TBXFingerRemoved
		{
			add { AddHandler( TBXFingerRemovedEvent, value ); }
			remove { RemoveHandler( TBXFingerRemovedEvent, value ); }
		}

		public ObservableCollection<byte> Fingers
		{
			get { return (ObservableCollection<byte>)GetValue( FingersProperty ); }
			set { SetValue( FingersProperty, value ); }
		}

		public ObservableCollection<byte> TBXFingers
		{
			get { return (ObservableCollection<byte>)GetValue( TBXFingersProperty ); }
			set { SetValue( TBXFingersProperty, value ); }
		}

		/// <summary>
		/// One tooltip per finger.
		/// </summary>
		public ObservableCollection<string> ToolTips
		{
			get { return (ObservableCollection<string>)GetValue( ToolTipsProperty ); }
			set { SetValue( ToolTipsProperty, value ); }
		}

		/// <summary>
		/// Shows the pre-boot row.
		/// </summary>
		public bool PowerOnVisible
		{
			get { return (bool)GetValue( PowerOnVisibleProperty ); }
			set { SetValue( PowerOnVisibleProperty, value ); }
		}

		static void OnCollectionChanged( DependencyObject sender, DependencyPropertyChangedEventArgs e )
		{
			Hands hands = (Hands)sender;
			// Unhooking the old collection stops it from refreshing this control once it is
			// replaced. A null old or new value is skipped.
			if ( e.OldValue is INotifyCollectionChanged )
				( (INotifyCollectionChanged)e.OldValue ).CollectionChanged -= hands.OnItemsChanged;
			if ( e.NewValue is INotifyCollectionChanged )
				( (INotifyCollectionChanged)e.NewValue ).CollectionChanged += hands.OnItemsChanged;
			hands.Refresh();
		}

		static void OnPowerOnVisibleChanged( DependencyObject sender, DependencyPropertyChangedEventArgs e )
		{
			( (Hands)sender )._tbxRow.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
		}

		void OnItemsChanged( object sender, NotifyCollectionChangedEventArgs e )
		{
			Refresh();
		}

		/// <summary>
		/// The boxes show the collections; a pre-boot box needs its finger enrolled.
		/// </summary>
		void Refresh()
		{
			for ( byte i = 0; i < 10; i++ )
			{
				// Example: with Fingers {2} and TBXFingers {2, 5}, box 2 is checked and its
				// pre-boot box is enabled and checked. Pre-boot box 5 shows checked but disabled.
				bool enrolled = Fingers != null && Fingers.Contains( i );
				_fingers[i].IsChecked = enrolled;
				// If ToolTips has fewer than ten entries, the remaining boxes get no tooltip.
				_fingers[i].ToolTip = ToolTips != null && ToolTips.Count > i ? ToolTips[i] : null;
				_tbxFingers[i].IsChecked = TBXFingers != null && TBXFingers.Contains( i );
				_tbxFingers[i].IsEnabled = enrolled;
			}
		}

		void OnFingerClick( byte finger )
		{
			if ( Fingers != null )
			{
				RoutedPropertyChangedEventArgs<byte> e;
				// Example: clicking finger 3 while it is absent raises PreviewFingerAdded with 3
				// as both old and new value. If a handler marks it handled, 3 is not added and the
				// final Refresh unchecks the box. An add that goes through raises no further
				// routed event, only the collection's own change.
				if ( !Fingers.Contains( finger ) )
				{
					e = new RoutedPropertyChangedEventArgs<byte>( finger, finger, PreviewFingerAddedEvent );
					RaiseEvent( e );
					if ( !e.Handled )
						Fingers.Add( finger );
				}
				else
				{
					// The finger leaves the list first; FingerRemoved follows unless a handler
					// cancels, and a cancelled finger is back in the list.
					Fingers.Remove( finger );
					// The removal runs first, so Refresh has already cleared the box before
					// handlers run. The re-add below is guarded because a handler may have put the
					// finger back already.
					e = new RoutedPropertyChangedEventArgs<byte>( finger, finger, PreviewFingerRemovedEvent );
					RaiseEvent( e );
					if ( !e.Handled )
						RaiseEvent( new RoutedPropertyChangedEventArgs<byte>( finger, finger, FingerRemovedEvent ) );
					else if ( !Fingers.Contains( finger ) )
						Fingers.Add( finger );
				}
			}
			// This runs even when Fingers is null, because the CheckBox toggled itself on the
			// click and must be reset to the collection state.
			Refresh();
		}

		/// <summary>
		/// The change is made first; a handler whose registration fails undoes it.
		/// </summary>
		void OnTBXFingerClick( byte finger )
		{
			if ( TBXFingers != null )
			{
				if ( !TBXFingers.Contains( finger ) )
				{
					// No preview is raised here, so a pre-boot change cannot be cancelled in
					// advance. These boxes can only be clicked for enrolled fingers, since Refresh
					// disables the rest.
					TBXFingers.Add( finger );
					RaiseEvent( new RoutedPropertyChangedEventArgs<byte>( finger, finger, TBXFingerAddedEvent ) );
				}
				else
				{
					TBXFingers.Remove( finger );
					RaiseEvent( new RoutedPropertyChangedEventArgs<byte>( finger, finger, TBXFingerRemovedEvent ) );
				}
			}
			// This resets the box to match TBXFingers, including after a handler has undone the
			// change.
			Refresh();
		}
	}
}
