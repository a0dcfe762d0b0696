/*
 * Describes an operation that only groups other operations: it holds a collection of sub
 * operations and no icon or command of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
    /// <summary>
    /// Represents an operations that has a collection of sub operations
    /// </summary>
    public class EnhancedListBoxMultiOperation : EnhancedListBoxOperation
    {
        public EnhancedListBoxMultiOperation()
            : base()
        {
            SubOperations = null;
        }

        /// <summary>
        /// Hands the base a null icon and command, button id -1, and flags that show it in the
        /// context menu but not on double click and not as single-executable.
        /// </summary>
        public EnhancedListBoxMultiOperation(
            string name,
            string description,
            EnhancedListBox.Operations subOperations)
            // Operations are always contained in the context menu
            : base(name, description, null, null, -1, true, false, false)
        {
            SubOperations = subOperations;
        }

        public EnhancedListBox.Operations SubOperations
        {
            get { return (EnhancedListBox.Operations)GetValue(SubOperationsProperty); }
            set { SetValue(SubOperationsProperty, value); }
        }

        /// <summary>
        /// Defaults to null, matching what the parameterless constructor assigns.
        /// </summary>
        private static DependencyProperty SubOperationsProperty =
            DependencyProperty.Register(
                "SubOperations", typeof(EnhancedListBox.Operations), typeof(EnhancedListBoxMultiOperation),
                new PropertyMetadata(null));
    }
}
