namespace ControlCenter.EnhancedListBox
{
	/// <summary>
	/// A line between groups of operations in a menu; it runs nothing.
	/// </summary>
	public class OperationSeparator : EnhancedListBoxOperation
	{
	}
}
