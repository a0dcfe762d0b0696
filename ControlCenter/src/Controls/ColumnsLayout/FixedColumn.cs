/*
 * Marks GridView columns as fixed-width through an attached Width property. SetWidth or ApplyWidth
 * sets it, and IsFixedColumn tells whether a column has it set locally or bound. GetFixedWidth
 * reads it back through the LayoutColumn helpers and gives null when it is unset.
 */
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter.Controls.ColumnsLayout
{
    public sealed class FixedColumn : LayoutColumn
    {
        #region Fields

        public static readonly DependencyProperty WidthProperty =
             DependencyProperty.RegisterAttached("Width", typeof(double), typeof(FixedColumn));

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Private, so the class is used only through its static members.
        /// </summary>
        private FixedColumn()
        {
        }

        #endregion Constructor

        #region WidthProperty

        public static double GetWidth(DependencyObject obj)
        {
            return (double)obj.GetValue(WidthProperty);
        }

        public static void SetWidth(DependencyObject obj, double width)
        {
            obj.SetValue(WidthProperty, width);
        }

        public static bool IsFixedColumn(GridViewColumn column)
        {
            if (column == null)
                return false;
            return HasPropertyValue(column, WidthProperty);
        }

        public static double? GetFixedWidth(GridViewColumn column)
        {
            return GetColumnWidth(column, WidthProperty);
        }

        /// <summary>
        /// Returns the same column so the call can wrap a column at the point where it is created.
        /// </summary>
        public static GridViewColumn ApplyWidth(GridViewColumn gridViewColumn, double width)
        {
            SetWidth(gridViewColumn, width);
            return gridViewColumn;
        }

        #endregion WidthProperty
    }
}
