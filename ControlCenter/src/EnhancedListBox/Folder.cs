using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using System.Xml;

namespace ControlCenter.EnhancedListBox
{
	/// <summary>
	/// An item that holds other items (Children), folders among them.
	/// </summary>
	public abstract class Folder : Item
	{
		ObservableCollection<Item> _children;

		protected Folder(BitmapSource icon, string name, string description, Operations operations, Folder parent, IEnumerable<Item> children, int level)
			: base(icon, name, description, operations, parent, level)
		{
			_children = children == null ? new ObservableCollection<Item>() : new ObservableCollection<Item>(children);
		}

		public ObservableCollection<Item> Children
		{
			get { return _children; }
		}

		/// <summary>
		/// The number of items below this folder at any depth: the non-folder items when
		/// countItems is set, plus the folders when countFolders is set.
		/// </summary>
		public int GetTotalSubItems(bool countItems, bool countFolders)
		{
			int count = 0;
			foreach (Item child in Children)
			{
				Folder folder = child as Folder;
				if (folder == null)
				{
					if (countItems)
						count++;
				}
				else
				{
					if (countFolders)
						count++;
					count += folder.GetTotalSubItems(countItems, countFolders);
				}
			}
			return count;
		}

		/// <summary>
		/// Sets the level of this folder from its parent's (0 without a parent), and of everything
		/// below it; for a folder that has just been moved under another.
		/// </summary>
		public void RefreshLevels()
		{
			Level = Parent == null ? 0 : Parent.Level + 1;
			foreach (Item child in Children)
			{
				if (child is Folder)
					((Folder)child).RefreshLevels();
				else
					child.Level = Level + 1;
			}
		}

		/// <summary>
		/// The children, each with its own subelements.
		/// </summary>
		protected override List<XmlElement> GetXmlSubelements(XmlDocument doc)
		{
			List<XmlElement> elements = base.GetXmlSubelements(doc);
			foreach (Item child in Children)
				elements.Add(child.XmlExport(doc));
			return elements;
		}
	}
}
