using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ControlCenter.Controls
{
	/// <summary>
	/// A text shown as a label that turns into a text box to be edited in place. Enter, or leaving
	/// the box, commits: Text takes the typed value and TextChanging is raised. A handler (or the
	/// setter Text is bound to) that refuses the value sets RevertChange, which puts back the text
	/// from before the edit, or CancelChange, which goes on editing. Escape abandons the edit.
	/// </summary>
	public class InPlaceEditBox : UserControl
	{
		public static readonly DependencyProperty TextProperty =
			DependencyProperty.Register("Text", typeof(string), typeof(InPlaceEditBox), new PropertyMetadata(""));

		public event TextChangedEventHandler TextChanging;

		TextBlock _label;
		TextBox _box;
		string _originalText;
		bool _editing;

		public InPlaceEditBox()
		{
			_label = new TextBlock();
			_label.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = this });
			_box = new TextBox() { Visibility = Visibility.Collapsed };
			_box.KeyDown += OnBoxKeyDown;
			_box.LostKeyboardFocus += delegate { FinishInPlaceEditing(true); };
			Grid grid = new Grid();
			grid.Children.Add(_label);
			grid.Children.Add(_box);
			Content = grid;
		}

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		public bool RevertChange { get; set; }

		public bool CancelChange { get; set; }

		public void StartInPlaceEditing()
		{
			if (!_editing)
				_originalText = Text;
			_editing = true;
			_box.Text = Text;
			_label.Visibility = Visibility.Collapsed;
			_box.Visibility = Visibility.Visible;
			// The box can take the focus once it has been laid out.
			Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate
			{
				Keyboard.Focus(_box);
				_box.SelectAll();
			}));
		}

		public void FinishInPlaceEditing(bool commit)
		{
			if (!_editing)
				return;
			_editing = false;
			_box.Visibility = Visibility.Collapsed;
			_label.Visibility = Visibility.Visible;
			if (!commit || _box.Text == _originalText)
			{
				Text = _originalText;
				return;
			}

			RevertChange = CancelChange = false;
			Text = _box.Text;
			TextChangedEventHandler handler = TextChanging;
			if (handler != null)
				handler(this, new TextChangedEventArgs(TextBox.TextChangedEvent, UndoAction.None));
			if (RevertChange)
				Text = _originalText;
			else if (CancelChange)
			{
				string original = _originalText;
				StartInPlaceEditing();
				_originalText = original;
			}
		}

		void OnBoxKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter || e.Key == Key.Escape)
			{
				FinishInPlaceEditing(e.Key == Key.Enter);
				e.Handled = true;
			}
		}

		/// <summary>
		/// The edit box named elementName in the row that shows item, or null when the row does
		/// not exist (yet) or has none.
		/// </summary>
		public static InPlaceEditBox FindInListBox(ItemsControl list, object item, string elementName)
		{
			DependencyObject container = list.ItemContainerGenerator.ContainerFromItem(item);
			return container == null ? null : Find(container, elementName);
		}

		static InPlaceEditBox Find(DependencyObject parent, string elementName)
		{
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
			{
				DependencyObject child = VisualTreeHelper.GetChild(parent, i);
				InPlaceEditBox box = child as InPlaceEditBox;
				if (box == null || box.Name != elementName)
					box = Find(child, elementName);
				if (box != null)
					return box;
			}
			return null;
		}
	}
}
