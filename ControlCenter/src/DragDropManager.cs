using System;
using System.Windows;
using System.Windows.Input;

namespace ControlCenter.DragDrop
{
	/// <summary>
	/// Decides what is dragged from the element it is attached to (SourceUI).
	/// </summary>
	public interface IDragSourceAdvisor
	{
		UIElement SourceUI { get; set; }

		DragDropEffects SupportedEffects { get; }

		/// <summary>
		/// The element that is dragged when the mouse was pressed at mouse (relative to element).
		/// </summary>
		UIElement GetElementToDrag( UIElement element, Point mouse );

		bool IsDraggable( UIElement dragElt );

		DataObject GetDataObject( UIElement draggedElt );

		void FinishDrag( UIElement draggedElt, DragDropEffects finalEffects );
	}

	/// <summary>
	/// Decides what is dropped on the element it is attached to (TargetUI).
	/// </summary>
	public interface IDropTargetAdvisor
	{
		UIElement TargetUI { get; set; }

		bool IsValidDataObject( IDataObject obj );

		/// <summary>
		/// dropPoint is relative to TargetUI; true when the drop was taken.
		/// </summary>
		bool OnDropCompleted( IDataObject obj, Point dropPoint );
	}

	/// <summary>
	/// The attached properties DragSourceAdvisor and DropTargetAdvisor. A mouse drag from a source
	/// starts once the mouse moved the system drag distance with the left button down; the
	/// target's own AllowDrop decides whether it takes drops at all.
	/// </summary>
	public static class DragDropManager
	{
		public static readonly DependencyProperty DragSourceAdvisorProperty = DependencyProperty.RegisterAttached( "DragSourceAdvisor",
			typeof( IDragSourceAdvisor ), typeof( DragDropManager ), new PropertyMetadata( OnDragSourceAdvisorChanged ) );

		public static readonly DependencyProperty DropTargetAdvisorProperty = DependencyProperty.RegisterAttached( "DropTargetAdvisor",
			typeof( IDropTargetAdvisor ), typeof( DragDropManager ), new PropertyMetadata( OnDropTargetAdvisorChanged ) );

		// The source pressed last and where, until the drag starts or the button is released.
		static UIElement _pressedSource;
		static Point _pressPoint;

		public static IDragSourceAdvisor GetDragSourceAdvisor( DependencyObject depObj )
		{
			return (IDragSourceAdvisor)depObj.GetValue( DragSourceAdvisorProperty );
		}

		public static void SetDragSourceAdvisor( DependencyObject depObj, IDragSourceAdvisor advisor )
		{
			depObj.SetValue( DragSourceAdvisorProperty, advisor );
		}

		public static IDropTargetAdvisor GetDropTargetAdvisor( DependencyObject depObj )
		{
			return (IDropTargetAdvisor)depObj.GetValue( DropTargetAdvisorProperty );
		}

		public static void SetDropTargetAdvisor( DependencyObject depObj, IDropTargetAdvisor advisor )
		{
			depObj.SetValue( DropTargetAdvisorProperty, advisor );
		}

		static void OnDragSourceAdvisorChanged( DependencyObject depObj, DependencyPropertyChangedEventArgs e )
		{
			UIElement elt = (UIElement)depObj;
			elt.PreviewMouseLeftButtonDown -= OnSourceMouseDown;
			elt.PreviewMouseMove -= OnSourceMouseMove;
			IDragSourceAdvisor advisor = e.NewValue as IDragSourceAdvisor;
			if ( advisor == null )
				return;
			elt.PreviewMouseLeftButtonDown += OnSourceMouseDown;
			elt.PreviewMouseMove += OnSourceMouseMove;
			WhenLoaded( elt, delegate { advisor.SourceUI = elt; } );
		}

		static void OnDropTargetAdvisorChanged( DependencyObject depObj, DependencyPropertyChangedEventArgs e )
		{
			UIElement elt = (UIElement)depObj;
			elt.DragOver -= OnTargetDragOver;
			elt.Drop -= OnTargetDrop;
			IDropTargetAdvisor advisor = e.NewValue as IDropTargetAdvisor;
			if ( advisor == null )
				return;
			elt.DragOver += OnTargetDragOver;
			elt.Drop += OnTargetDrop;
			WhenLoaded( elt, delegate { advisor.TargetUI = elt; } );
		}

		/// <summary>
		/// An element of a template knows its parents (and templated parent) only once it is
		/// loaded, so the advisor is told its element then.
		/// </summary>
		static void WhenLoaded( UIElement elt, Action action )
		{
			FrameworkElement fe = elt as FrameworkElement;
			if ( fe == null || fe.IsLoaded )
				action();
			else
				fe.Loaded += delegate { action(); };
		}

		static void OnSourceMouseDown( object sender, MouseButtonEventArgs e )
		{
			_pressedSource = (UIElement)sender;
			_pressPoint = e.GetPosition( _pressedSource );
		}

		static void OnSourceMouseMove( object sender, MouseEventArgs e )
		{
			UIElement source = (UIElement)sender;
			if ( source != _pressedSource || e.LeftButton != MouseButtonState.Pressed )
				return;
			Point p = e.GetPosition( source );
			if ( Math.Abs( p.X - _pressPoint.X ) < SystemParameters.MinimumHorizontalDragDistance &&
				 Math.Abs( p.Y - _pressPoint.Y ) < SystemParameters.MinimumVerticalDragDistance )
				return;

			_pressedSource = null;
			IDragSourceAdvisor advisor = GetDragSourceAdvisor( source );
			UIElement dragged = advisor.GetElementToDrag( source, _pressPoint );
			if ( !advisor.IsDraggable( dragged ) )
				return;
			DragDropEffects effects = System.Windows.DragDrop.DoDragDrop( source, advisor.GetDataObject( dragged ), advisor.SupportedEffects );
			advisor.FinishDrag( dragged, effects );
		}

		static void OnTargetDragOver( object sender, DragEventArgs e )
		{
			if ( !GetDropTargetAdvisor( (DependencyObject)sender ).IsValidDataObject( e.Data ) )
				e.Effects = DragDropEffects.None;
			e.Handled = true;
		}

		static void OnTargetDrop( object sender, DragEventArgs e )
		{
			UIElement target = (UIElement)sender;
			IDropTargetAdvisor advisor = GetDropTargetAdvisor( target );
			if ( !advisor.IsValidDataObject( e.Data ) || !advisor.OnDropCompleted( e.Data, e.GetPosition( target ) ) )
				e.Effects = DragDropEffects.None;
			e.Handled = true;
		}
	}
}
