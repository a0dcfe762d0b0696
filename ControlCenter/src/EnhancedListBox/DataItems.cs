using System.Collections.ObjectModel;

namespace ControlCenter.EnhancedListBox
{
	/// <summary>
	/// The flat list an EnhancedListBox shows: every item of a tree in display order.
	/// </summary>
	public class DataItems : ObservableCollection<Item>
	{
		/// <summary>
		/// The item with that Id, or null.
		/// </summary>
		public Item Find(int id)
		{
			foreach (Item item in this)
				if (item.Id == id)
					return item;
			return null;
		}

		/// <summary>
		/// The number of entries below the top level: a top-level (level 0) folder is shown but
		/// holds no data of its own, so a list with only its root counts 0.
		/// </summary>
		public new int Count
		{
			get
			{
				int count = 0;
				foreach (Item item in this)
					if (item.Level > 0)
						count++;
				return count;
			}
		}
	}
}
