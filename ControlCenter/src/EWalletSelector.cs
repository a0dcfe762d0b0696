/*
 * Presents a wallet as a menu of categories, records and items parsed from XML, and tracks one
 * selected item. Setting ItemsSource rebuilds the menu and restores a selection. The selection is
 * kept both as an item object and as a "category,record,item" GUID string, and changing either
 * property updates the other through the property-changed callbacks. Display strings for the
 * selection, a validity flag and an error message are published through PropertyChanged for
 * binding, and clicks or keys on an empty wallet raise ProblemClicked.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Xml;

namespace ControlCenter
{
	public partial class EWalletSelector : UserControl, System.ComponentModel.INotifyPropertyChanged
	{
		public EWalletSelector()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Copies the item's display data into the bindable properties; the item must have a record
		/// and a category above it. The icon falls back from item to record to category, and
		/// SelectedIcon then falls back to the stock folder icon if all three are null.
		/// </summary>
		public void SelectItem(EWalletItem selectedItem)
		{
			SelectedName = selectedItem.Name;
			SelectedValue = selectedItem.Value;
			SelectedRecord = selectedItem.Parent.Name;
			SelectedCategory = selectedItem.Parent.Parent.Name;
			SelectedIcon = selectedItem.Icon ?? selectedItem.Parent.Icon ?? selectedItem.Parent.Parent.Icon;

			OnSelectionChanged(null);
		}

		/// <summary>
		/// Resolves a "category,record,item" GUID string by walking the tree: "c,r,i" splits into
		/// three GUIDs that must match a category, one of its records and one of that record's
		/// items. A string without exactly three parts, or with no match, clears the selection, and
		/// a part that is not a GUID makes the Guid constructor throw. An empty or null string
		/// selects the default item, and nothing happens while ItemsSource is null.
		/// </summary>
		public void SelectItem(string guidString)
		{
			if(ItemsSource == null)
				return;

			if(String.IsNullOrEmpty(guidString)) {
				SelectDefaultItem();
			}
			else {
				char[] commaSeparator = new char[] { ',' };
				string[] guidParts = guidString.Split(commaSeparator);
				if(guidParts.Length == 3) {
					Guid guidCategory = new Guid(guidParts[0]);
					Guid guidRecord = new Guid(guidParts[1]);
					Guid guidItem = new Guid(guidParts[2]);

					foreach(EWalletCategory category in ItemsSource) {
						if(category.ItemGuid.CompareTo(guidCategory) == 0) {
							foreach(EWalletRecord record in category.Records) {
								if(record.ItemGuid.CompareTo(guidRecord) == 0) {
									foreach(EWalletItem item in record.RecordItems) {
										if(item.ItemGuid.CompareTo(guidItem) == 0) {
											// Setting the item runs OnSelectedEWalletItemChanged,
											// which rebuilds the same GUID string, so the GUID
											// property is not set again and the two callbacks do
											// not loop.
											SelectedEWalletItem = item;
											return;
										}
									}
								}
							}
						}
					}
				}

				SelectedEWalletItem = null;
			}
		}

		/// <summary>
		/// Picks the first item of the first record that has any, in document order; when there are
		/// no items at all, the current selection is left as it is.
		/// </summary>
		public void SelectDefaultItem()
		{
			if(ItemsSource == null)
				return;

			foreach(EWalletCategory category in ItemsSource) {
				foreach(EWalletRecord record in category.Records) {
					if(record.RecordItems.Count > 0) {
						SelectedEWalletItem = record.RecordItems[0];
						return;
					}
				}
			}
		}

		/// <summary>
		/// Changing any of these three properties runs its static callback below, which keeps the
		/// menu, the item and the GUID string consistent.
		/// </summary>
		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(EWalletData), typeof(EWalletSelector), new PropertyMetadata(OnItemsSourceChanged));
		public static DependencyProperty SelectedEWalletGuidProperty = DependencyProperty.Register("SelectedEWalletGuid", typeof(string), typeof(EWalletSelector), new PropertyMetadata(OnSelectedEWalletGuidChanged));
		public static DependencyProperty SelectedEWalletItemProperty = DependencyProperty.Register("SelectedEWalletItem", typeof(EWalletItem), typeof(EWalletSelector), new PropertyMetadata(OnSelectedEWalletItemChanged));

		public EWalletData ItemsSource
		{
			get { return (EWalletData)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public string SelectedEWalletGuid
		{
			get { return (string)GetValue(SelectedEWalletGuidProperty); }
			set { SetValue(SelectedEWalletGuidProperty, value); }
		}

		/// <summary>
		/// The string and icon properties below are plain properties, not dependency properties;
		/// each setter raises PropertyChanged so bindings see the change.
		/// </summary>
		public string SelectedCategory
		{
			get { return _selectedCategory; }
			set { _selectedCategory = value; OnPropertyChanged("SelectedCategory"); }
		}

		public string SelectedRecord
		{
			get { return _selectedRecord; }
			set { _selectedRecord = value; OnPropertyChanged("SelectedRecord"); }
		}

		public EWalletItem SelectedEWalletItem
		{
			get { return (EWalletItem)GetValue(SelectedEWalletItemProperty); }
			set { SetValue(SelectedEWalletItemProperty, value); }
		}

		public string SelectedName
		{
			get { return _selectedName; }
			set { _selectedName = value; OnPropertyChanged("SelectedName"); }
		}

		public string SelectedValue
		{
			get { return _selectedValue; }
			set { _selectedValue = value; OnPropertyChanged("SelectedValue"); }
		}

		public BitmapSource SelectedIcon
		{
			get { return _selectedIcon; }
			// A null icon is replaced by the stock folder icon, so after the first assignment
			// SelectedIcon is never null.
			set { _selectedIcon = value ?? VistaBridge.UI.StockIcons.Folder; OnPropertyChanged("SelectedIcon"); }
		}

		private string _selectedCategory = "";
		private string _selectedRecord = "";
		private string _selectedName = "";
		private string _selectedValue = "";
		private BitmapSource _selectedIcon = null;

		/// <summary>
		/// Common part of categories, records and items. The constructor throws unless the XML
		/// element has the expected name, and it reads the Name and GUID attributes; the optional
		/// Icon attribute names an image file under the current skin path. Parent links an item to
		/// its record and a record to its category; a category has no parent.
		/// </summary>
		public class EWalletDataBase
		{
			public EWalletDataBase(XmlNode node, string xmlNodeName, EWalletDataBase parent)
			{
				if(node.Name != xmlNodeName)
					throw new Exception(String.Format("invld-ew-xml ({0})", xmlNodeName));

				_name = node.Attributes["Name"].Value;
				_guid = new Guid(node.Attributes["GUID"].Value);

				if(node.Attributes["Icon"] != null)
					_icon = new BitmapImage(new Uri(Skin.GetSkinPath() + "/" + node.Attributes["Icon"].Value));

				_parent = parent;
			}

			public string Name { get { return _name; } }
			public Guid ItemGuid { get { return _guid; } }

			public BitmapSource Icon { get { return _icon; } }

			/// <summary>
			/// Builds a square image of the given size from the node's icon, or from the stock
			/// folder icon when there is none.
			/// </summary>
			public Image CreateImage(int size)
			{
				Image image = new Image();
				image.Source = Icon ?? VistaBridge.UI.StockIcons.Folder;
				image.Height = image.Width = size;
				return image;
			}

			public EWalletDataBase Parent { get { return _parent; } }

			private string _name;
			private EWalletDataBase _parent;
			private BitmapSource _icon;
			private Guid _guid;
		}

		public class EWalletItem : EWalletDataBase
		{
			public EWalletItem(XmlNode node, EWalletRecord parent)
					: base(node, "item", parent)
			{
				// The item's value is the element's text content.
				_value = node.InnerText;
			}

			public string Value { get { return _value; } }

			/// <summary>
			/// Adds a menu entry for this item and counts it in the selector's _itemCount; the icon
			/// falls back to the record's icon and then to the folder icon. The selector is stored
			/// so a click can set the selection.
			/// </summary>
			public void BuildMenu(MenuItem menu, EWalletSelector selector)
			{
				EWalletMenuItem item = new EWalletMenuItem(Name, Value, Icon ?? Parent.Icon ?? VistaBridge.UI.StockIcons.Folder);
				item.SetResourceReference(Control.StyleProperty, "EWSelectMenuItemStyle");
				item.Click += new RoutedEventHandler(OnClick);
				_selector = selector;
				_selector._itemCount++;
				menu.Items.Add(item);
			}

			protected void OnClick(object sender, RoutedEventArgs e)
			{
				// Setting the selection here starts the item-changed callback, which updates the
				// display data and the GUID string.
				_selector.SelectedEWalletItem = this;
			}

			private string _value;
			private EWalletSelector _selector;
		}

		public class EWalletRecord : EWalletDataBase
		{
			public EWalletRecord(XmlNode node, EWalletCategory parent)
					: base(node, "record", parent)
			{
				_items = new System.Collections.ObjectModel.ObservableCollection<EWalletItem>();

				// Every child node is parsed as an item element, so any other child, including an
				// XML comment, makes the base constructor throw.
				foreach(XmlNode childNode in node.ChildNodes) {
					EWalletItem walletItem = new EWalletItem(childNode, this);
					_items.Add(walletItem);
				}
			}

			public System.Collections.ObjectModel.ObservableCollection<EWalletItem> RecordItems { get { return _items; } }

			/// <summary>
			/// Creates a submenu for this record with one entry per item and adds it under the
			/// category's entry.
			/// </summary>
			public void BuildMenu(MenuItem menu, EWalletSelector selector)
			{
				MenuItem record = new MenuItem();
				record.Header = Name;
				record.Icon = CreateImage(16);
				foreach(EWalletItem item in RecordItems)
					item.BuildMenu(record, selector);
				menu.Items.Add(record);
			}

			private System.Collections.ObjectModel.ObservableCollection<EWalletItem> _items;
		}

		public class EWalletCategory : EWalletDataBase
		{
			public EWalletCategory(XmlNode node)
				: base(node, "category", null)
			{
				_records = new System.Collections.ObjectModel.ObservableCollection<EWalletRecord>();

				// Every child node must be a record element, for the same reason as in
				// EWalletRecord.
				foreach(XmlNode childNode in node.ChildNodes) {
					EWalletRecord walletRecord = new EWalletRecord(childNode, this);
					_records.Add(walletRecord);
				}
			}

			public bool IsItemSelected { get { return false; } }

			public System.Collections.ObjectModel.ObservableCollection<EWalletRecord> Records { get { return _records; } }

			/// <summary>
			/// Top level of the menu: one submenu per category, each holding one submenu per
			/// record.
			/// </summary>
			public void BuildMenu(ContextMenu menu, EWalletSelector selector)
			{
				MenuItem category = new MenuItem();
				category.Header = Name;
				category.Icon = CreateImage(16);
				foreach(EWalletRecord record in Records)
					record.BuildMenu(category, selector);
				menu.Items.Add(category);
			}

			private System.Collections.ObjectModel.ObservableCollection<EWalletRecord> _records;
		}

		public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble, typeof(SelectionChangedEventHandler), typeof(EWalletSelector));

		public event SelectionChangedEventHandler SelectionChanged;

		/// <summary>
		/// Called after each refresh of the display data in SelectItem, including when the same
		/// item is shown again after a menu rebuild.
		/// </summary>
		protected void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			SelectionChangedEventHandler handler = SelectionChanged;
			if(handler != null)
				SelectionChanged(this, e);
		}

		public static readonly RoutedEvent ProblemClickedEvent = EventManager.RegisterRoutedEvent("ProblemClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(EWalletSelector));

		public event RoutedEventHandler ProblemClicked;

		protected void OnProblemClicked(RoutedEventArgs e)
		{
			RoutedEventHandler handler = ProblemClicked;
			if(handler != null)
				ProblemClicked(this, e);
		}

		/// <summary>
		/// The menu is rebuilt from the new source, and IsValid and InvalidMessage are re-announced
		/// because both depend on the source and the item count.
		/// </summary>
		private static void OnItemsSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			EWalletSelector ctlWesel = (EWalletSelector)sender;
			ctlWesel.BuildMenu();
			ctlWesel.OnPropertyChanged("IsValid");
			ctlWesel.OnPropertyChanged("InvalidMessage");
		}

		/// <summary>
		/// Re-resolves the selection whenever the GUID string changes from outside, for example
		/// through a binding.
		/// </summary>
		private static void OnSelectedEWalletGuidChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			EWalletSelector ctlWesel = (EWalletSelector)sender;
			ctlWesel.SelectItem(ctlWesel.SelectedEWalletGuid);
		}

		/// <summary>
		/// A null item leaves the display strings and the GUID string unchanged and only
		/// re-announces validity, so InvalidMessage can report the missing item.
		/// </summary>
		private static void OnSelectedEWalletItemChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			EWalletSelector ctlWesel = (EWalletSelector)sender;
			EWalletItem wi = ctlWesel.SelectedEWalletItem;
			if(wi != null) {
				ctlWesel.SelectItem(wi);
				// Three GUIDs in category, record, item order, joined with commas: the same form
				// SelectItem(string) parses.
				string guidString = String.Format("{0},{1},{2}", wi.Parent.Parent.ItemGuid.ToString(), wi.Parent.ItemGuid.ToString(), wi.ItemGuid.ToString());
				if(guidString != ctlWesel.SelectedEWalletGuid)
					ctlWesel.SelectedEWalletGuid = guidString;
			}
			ctlWesel.OnPropertyChanged("IsValid");
			ctlWesel.OnPropertyChanged("InvalidMessage");
		}

		/// <summary>
		/// With an empty wallet the menu has nothing to pick, so a left click, or Return or Space
		/// in the key handler below, raises ProblemClicked instead.
		/// </summary>
		private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if(_itemCount == 0)
				OnProblemClicked(e);
		}

		private void OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			if(_itemCount == 0 && (e.Key == Key.Return || e.Key == Key.Space))
				OnProblemClicked(e);
		}

		/// <summary>
		/// Clears the menu and the item count and refills both from ItemsSource. It then restores a
		/// selection in this order: the current item object, else the GUID string, else the first
		/// available item.
		/// </summary>
		protected void BuildMenu()
		{
			menu.Items.Clear();
			_itemCount = 0;
			if(ItemsSource != null)
				foreach(EWalletCategory category in ItemsSource)
					category.BuildMenu(menu, this);
			if(ItemsSource != null)
				if(SelectedEWalletItem != null)
					SelectItem(SelectedEWalletItem);
				else if(!String.IsNullOrEmpty(SelectedEWalletGuid))
					SelectItem(SelectedEWalletGuid);
				else
					SelectDefaultItem();
		}

		/// <summary>
		/// Uses the currently identified user when none is given and parses that user's wallet XML.
		/// </summary>
		public static EWalletData GetEWalletData(QlClr.User user)
		{
			if(user == null) {
				QlClr.BioFrame bf = QlClr.BioFrame.GetBioFrame();
				user = bf.CurrentIdentifiedUser;
			}

			return new EWalletData(user.EWallet);
		}

		public bool IsValid
		{
			get
			{
				return SelectedEWalletItem != null;
			}
		}

		public string InvalidMessage
		{
			get
			{
				// Empty while an item is selected or before a source is set. Otherwise it gives
				// the empty-wallet message when no items were added to the menu, and the
				// deleted-item message when the selection could not be resolved.
				if(IsValid || ItemsSource == null)
					return "";

				if(_itemCount == 0)
					return InfraTools.GetString("EwsEmptyWallet");

				if(SelectedEWalletItem == null)
					return InfraTools.GetString("EwsDeletedItem");

				return "";
			}
		}

		public BitmapSource InvalidIcon { get { return VistaBridge.UI.StockIcons.Warning; } }

		#region INotifyPropertyChanged Members

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged(string name)
		{
			if(PropertyChanged != null)
				PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
		}

		#endregion

		/// <summary>
		/// Number of items added by the most recent BuildMenu; zero marks an empty wallet for
		/// InvalidMessage and the ProblemClicked handlers.
		/// </summary>
		public int _itemCount = 0;

	}

	public class EWalletData : System.Collections.ObjectModel.ObservableCollection<EWalletSelector.EWalletCategory>
	{
		/// <summary>
		/// An empty string yields an empty collection. Each child of the root element becomes a
		/// category, and with XmlResolver set to null, external resources referenced by the XML are
		/// not loaded.
		/// </summary>
		public EWalletData(string xml)
		{
			if(xml.Length == 0)
				return;
			XmlDocument document = new XmlDocument();
			document.XmlResolver = null;
			document.InnerXml = xml;
			// loop the children
			foreach(XmlNode node in document.DocumentElement.ChildNodes) {
				EWalletSelector.EWalletCategory category = new EWalletSelector.EWalletCategory(node);
				Add(category);
			}
		}
	}
}
