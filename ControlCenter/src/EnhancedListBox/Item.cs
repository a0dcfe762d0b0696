using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Xml;

namespace ControlCenter.EnhancedListBox
{
	/// <summary>
	/// One entry of an EnhancedListBox: icon, name, the operations of its context menu, the folder
	/// it sits in and its depth (0 for the top). Id is unique in the process; commands name the
	/// items they act on by it (CommandParameter).
	/// </summary>
	public abstract class Item : INotifyPropertyChanged
	{
		static int _lastId;

		BitmapSource _icon;
		string _name;
		string _description;
		Operations _operations;
		Folder _parent;
		int _level;
		int _id;

		protected Item(BitmapSource icon, string name, string description, Operations operations, Folder parent, int level)
		{
			_icon = icon;
			_name = name;
			_description = description;
			_operations = operations;
			_parent = parent;
			_level = level;
			_id = Interlocked.Increment(ref _lastId);
		}

		public int Id
		{
			get { return _id; }
		}

		public string Name
		{
			get { return _name; }
			set { _name = value; OnPropertyChanged("Name"); }
		}

		/// <summary>
		/// Shown as the item's tool tip; null for none.
		/// </summary>
		public string Description
		{
			get { return _description; }
		}

		public BitmapSource Icon
		{
			get { return _icon; }
			set { _icon = value; OnPropertyChanged("Icon"); }
		}

		public Operations Operations
		{
			get { return _operations; }
			set { _operations = value; OnPropertyChanged("Operations"); }
		}

		public Folder Parent
		{
			get { return _parent; }
			set { _parent = value; }
		}

		public int Level
		{
			get { return _level; }
			internal set { _level = value; OnPropertyChanged("Level"); }
		}

		#region XML export

		/// <summary>
		/// The item as an element named by GetXmlTagName, with the attributes of GetXmlAttributes
		/// and the child elements of GetXmlSubelements.
		/// </summary>
		public XmlElement XmlExport(XmlDocument doc)
		{
			XmlElement element = doc.CreateElement(GetXmlTagName());
			foreach (KeyValuePair<string, string> attribute in GetXmlAttributes())
				element.SetAttribute(attribute.Key, attribute.Value);
			foreach (XmlElement child in GetXmlSubelements(doc))
				element.AppendChild(child);
			return element;
		}

		protected abstract string GetXmlTagName();

		/// <summary>
		/// The base writes the item's Name.
		/// </summary>
		protected virtual Dictionary<string, string> GetXmlAttributes()
		{
			Dictionary<string, string> attributes = new Dictionary<string, string>();
			attributes.Add("Name", Name);
			return attributes;
		}

		protected virtual List<XmlElement> GetXmlSubelements(XmlDocument doc)
		{
			return new List<XmlElement>();
		}

		#endregion

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string name)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(name));
		}
	}
}
