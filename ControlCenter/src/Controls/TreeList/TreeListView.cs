using System.Windows;
using System.Windows.Controls;

namespace ControlCenter.Controls.TreeList
{
	/// <summary>
	/// A tree whose rows show the columns of a grid view under one header row (TreeListView.xaml).
	/// </summary>
	public partial class TreeListView : TreeView
	{
		GridViewColumnCollection _columns = new GridViewColumnCollection();

		public TreeListView()
		{
			InitializeComponent();
		}

		public GridViewColumnCollection Columns
		{
			get { return _columns; }
		}

		protected override DependencyObject GetContainerForItemOverride()
		{
			return new TreeListViewItem();
		}

		protected override bool IsItemItsOwnContainerOverride(object item)
		{
			return item is TreeListViewItem;
		}
	}

	/// <summary>
	/// A row of the TreeListView; its children are rows of the same kind.
	/// </summary>
	public class TreeListViewItem : TreeViewItem
	{
		protected override DependencyObject GetContainerForItemOverride()
		{
			return new TreeListViewItem();
		}

		protected override bool IsItemItsOwnContainerOverride(object item)
		{
			return item is TreeListViewItem;
		}
	}
}
