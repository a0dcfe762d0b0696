namespace ControlCenter.EnhancedListBox
{
	/// <summary>
	/// Formats of the data an EnhancedListBox drop carries: the dragged items (an IList of Item)
	/// and the item they were dropped on.
	/// </summary>
	public static class DataFormats
	{
		public const string DragDropItems = "ControlCenter.EnhancedListBox.Items";
		public const string DropTarget = "ControlCenter.EnhancedListBox.DropTarget";
	}
}
