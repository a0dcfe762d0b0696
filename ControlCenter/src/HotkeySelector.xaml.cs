using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ControlCenter
{
	/// <summary>
	/// A hotkey: the key pressed in the box with the modifiers held. Delete or Backspace alone
	/// clears it.
	/// </summary>
	public partial class HotkeySelector : UserControl
	{
		public static readonly DependencyProperty HotkeyProperty = DependencyProperty.Register("Hotkey", typeof(Key), typeof(HotkeySelector), new FrameworkPropertyMetadata(Key.None, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnChanged)));
		public static readonly DependencyProperty ModifiersProperty = DependencyProperty.Register("Modifiers", typeof(ModifierKeys), typeof(HotkeySelector), new FrameworkPropertyMetadata(ModifierKeys.None, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnChanged)));

		public HotkeySelector()
		{
			InitializeComponent();
		}

		public Key Hotkey
		{
			get { return (Key)GetValue(HotkeyProperty); }
			set { SetValue(HotkeyProperty, value); }
		}

		public ModifierKeys Modifiers
		{
			get { return (ModifierKeys)GetValue(ModifiersProperty); }
			set { SetValue(ModifiersProperty, value); }
		}

		/// <summary>
		/// Shows the hotkey as "Ctrl+Alt+X"; no key shows nothing.
		/// </summary>
		private static void OnChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			HotkeySelector selector = (HotkeySelector)sender;
			string text = "";
			if (selector.Hotkey != Key.None)
			{
				if (selector.Modifiers != ModifierKeys.None)
					text = new ModifierKeysConverter().ConvertToString(selector.Modifiers) + "+";
				text += new KeyConverter().ConvertToString(selector.Hotkey);
			}
			selector.textBox.Text = text;
		}

		/// <summary>
		/// A modifier alone is no hotkey, and Tab alone still moves the focus.
		/// </summary>
		private void OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			Key key = e.Key == Key.System ? e.SystemKey : e.Key;
			ModifierKeys modifiers = Keyboard.Modifiers;
			if (key == Key.Tab && modifiers == ModifierKeys.None)
				return;
			e.Handled = true;
			switch (key)
			{
				case Key.LeftCtrl: case Key.RightCtrl: case Key.LeftAlt: case Key.RightAlt:
				case Key.LeftShift: case Key.RightShift: case Key.LWin: case Key.RWin:
					return;
			}
			if ((key == Key.Delete || key == Key.Back) && modifiers == ModifierKeys.None)
				key = Key.None;
			Modifiers = modifiers;
			Hotkey = key;
		}
	}
}
