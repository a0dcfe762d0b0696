using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ControlCenter.EnhancedListBox
{
	/// <summary>
	/// A list box of Items. Right-clicking an item opens the menu of its Operations (of
	/// EmptyAreaOperations outside any item), double-clicking runs its IsOnDoubleClick operation;
	/// commands get a CommandParameter naming the selected items. Items can be dragged onto each
	/// other: the Drop event's data holds them under DataFormats.DragDropItems and the item under
	/// the mouse under DataFormats.DropTarget.
	/// </summary>
	public class EnhancedListBox : ListBox
	{
		public static readonly DependencyProperty EmptyAreaOperationsProperty =
			DependencyProperty.Register("EmptyAreaOperations", typeof(Operations), typeof(EnhancedListBox));

		List<object> _savedSelection;
		Point _dragStart;
		Item _dragItem;

		public EnhancedListBox()
		{
			SelectionMode = SelectionMode.Extended;
			AllowDrop = true;
		}

		public Operations EmptyAreaOperations
		{
			get { return (Operations)GetValue(EmptyAreaOperationsProperty); }
			set { SetValue(EmptyAreaOperationsProperty, value); }
		}

		/// <summary>
		/// Remembers the selection, so RestoreSelectedItems can select again those of its items
		/// that are still listed after an operation.
		/// </summary>
		public void SaveSelectedItems()
		{
			_savedSelection = new List<object>();
			foreach (object item in SelectedItems)
				_savedSelection.Add(item);
		}

		public void RestoreSelectedItems()
		{
			if (_savedSelection == null)
				return;
			SelectedItems.Clear();
			foreach (object item in _savedSelection)
				if (Items.Contains(item))
					SelectedItems.Add(item);
			_savedSelection = null;
		}

		/// <summary>
		/// The item whose row holds the element, or null.
		/// </summary>
		Item ItemAt(object element)
		{
			DependencyObject source = element as DependencyObject;
			DependencyObject container = source == null ? null : ContainerFromElement(source);
			return container == null ? null : ItemContainerGenerator.ItemFromContainer(container) as Item;
		}

		/// <summary>
		/// True within a text box, e.g. of an item being renamed, where the mouse selects text.
		/// </summary>
		static bool IsInTextBox(object element)
		{
			for (DependencyObject e = element as DependencyObject; e is Visual; e = VisualTreeHelper.GetParent(e))
				if (e is TextBoxBase)
					return true;
			return false;
		}

		/// <summary>
		/// The Ids of the selection, or of the item alone when it is not selected.
		/// </summary>
		List<int> IdsFor(Item item)
		{
			List<int> ids = new List<int>();
			if (item == null)
				return ids;
			if (!SelectedItems.Contains(item))
				SelectedItem = item;
			foreach (Item selected in SelectedItems)
				ids.Add(selected.Id);
			return ids;
		}

		protected override void OnContextMenuOpening(ContextMenuEventArgs e)
		{
			base.OnContextMenuOpening(e);
			Item item = ItemAt(e.OriginalSource);
			Operations operations = item == null ? EmptyAreaOperations : item.Operations;
			if (e.Handled || operations == null || operations.Count == 0)
				return;

			ContextMenu menu = new ContextMenu();
			AddOperations(menu.Items, operations, IdsFor(item));
			menu.PlacementTarget = this;
			menu.IsOpen = true;
			e.Handled = true;
		}

		static void AddOperations(ItemCollection menuItems, Operations operations, List<int> ids)
		{
			foreach (EnhancedListBoxOperation operation in operations)
			{
				if (!operation.IsInContextMenu)
					continue;
				if (operation is OperationSeparator)
				{
					menuItems.Add(new Separator());
					continue;
				}

				MenuItem menuItem = new MenuItem();
				menuItem.Header = operation.Title;
				menuItem.ToolTip = operation.Description;
				if (operation.Icon != null)
					menuItem.Icon = new Image() { Source = operation.Icon, Width = 16, Height = 16 };
				EnhancedListBoxMultiOperation multi = operation as EnhancedListBoxMultiOperation;
				if (multi != null)
				{
					if (multi.SubOperations != null)
						AddOperations(menuItem.Items, multi.SubOperations, ids);
				}
				else
				{
					menuItem.Command = operation.Command;
					menuItem.CommandParameter = new CommandParameter(ids, operation.TargetId);
					menuItem.CommandTarget = operations.CommandTarget;
					if (operation.IsSingleExecutable && ids.Count > 1)
						menuItem.IsEnabled = false;
				}
				menuItems.Add(menuItem);
			}
		}

		protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			Item item = ItemAt(e.OriginalSource);
			if (item == null || item.Operations == null || IsInTextBox(e.OriginalSource))
				return;
			foreach (EnhancedListBoxOperation operation in item.Operations)
				if (operation.IsOnDoubleClick && operation.Command != null)
				{
					CommandParameter parameter = new CommandParameter(new int[] { item.Id }, operation.TargetId);
					RoutedCommand routed = operation.Command as RoutedCommand;
					if (routed == null)
					{
						if (operation.Command.CanExecute(parameter))
							operation.Command.Execute(parameter);
					}
					else if (routed.CanExecute(parameter, item.Operations.CommandTarget))
						routed.Execute(parameter, item.Operations.CommandTarget);
					e.Handled = true;
					return;
				}
		}

		#region Drag and drop

		protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseLeftButtonDown(e);
			_dragStart = e.GetPosition(this);
			_dragItem = IsInTextBox(e.OriginalSource) ? null : ItemAt(e.OriginalSource);
		}

		/// <summary>
		/// Starts dragging the selection (or the item pressed, when it is not selected) once the
		/// mouse has moved the system's drag distance with the button down.
		/// </summary>
		protected override void OnPreviewMouseMove(MouseEventArgs e)
		{
			base.OnPreviewMouseMove(e);
			if (_dragItem == null || e.LeftButton != MouseButtonState.Pressed)
				return;
			Vector moved = e.GetPosition(this) - _dragStart;
			if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
				&& Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
				return;

			List<Item> items = new List<Item>();
			if (SelectedItems.Contains(_dragItem))
				foreach (Item item in SelectedItems)
					items.Add(item);
			else
				items.Add(_dragItem);
			_dragItem = null;

			DataObject data = new DataObject();
			data.SetData(DataFormats.DragDropItems, items);
			System.Windows.DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
		}

		protected override void OnPreviewDrop(DragEventArgs e)
		{
			Item target = ItemAt(e.OriginalSource);
			if (target != null)
				e.Data.SetData(DataFormats.DropTarget, target);
			base.OnPreviewDrop(e);
		}

		#endregion
	}
}
