/*
 * Menu entry for one wallet item that carries its name, value and icon as dependency properties,
 * so a style applied through a resource reference can bind to them; the constructor only copies
 * the three values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ControlCenter
{
	public class EWalletMenuItem : MenuItem
	{
		public EWalletMenuItem(string name, string value, BitmapSource icon)
		{
			ItemName = name;
			ItemValue = value;
			ItemIcon = icon;
		}

		/// <summary>
		/// Name and value default to the empty string; the icon has no default and stays null until
		/// set.
		/// </summary>
		public static DependencyProperty ItemNameProperty = DependencyProperty.Register("ItemName", typeof(string), typeof(EWalletMenuItem), new PropertyMetadata(""));
		public static DependencyProperty ItemValueProperty = DependencyProperty.Register("ItemValue", typeof(string), typeof(EWalletMenuItem), new PropertyMetadata(""));
		public static DependencyProperty ItemIconProperty = DependencyProperty.Register("ItemIcon", typeof(BitmapSource), typeof(EWalletMenuItem));

		public string ItemName
		{
			get { return (string)GetValue(ItemNameProperty); }
			set { SetValue(ItemNameProperty, value); }
		}

		public string ItemValue
		{
			get { return (string)GetValue(ItemValueProperty); }
			set { SetValue(ItemValueProperty, value); }
		}

		public BitmapSource ItemIcon
		{
			get { return (BitmapSource)GetValue(ItemIconProperty); }
			set { SetValue(ItemIconProperty, value); }
		}
	}
}
