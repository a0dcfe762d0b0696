/*
 * Shared helpers that look at a column's locally set dependency property. They count either a
 * value of the property's own type or a binding as set, and read it back as a width.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;

namespace ControlCenter.Controls.ColumnsLayout
{
    public abstract class LayoutColumn
    {
        #region Protected Methods

        protected static bool HasPropertyValue(GridViewColumn column, DependencyProperty dp)
        {
            if (column == null) {
                throw new ArgumentNullException("column");
            }
            // ReadLocalValue yields DependencyProperty.UnsetValue when nothing is set locally.
            // That matches neither type, so the result is false.
            object propertyValue = column.ReadLocalValue(dp);
            if (propertyValue != null && (
                propertyValue.GetType() == dp.PropertyType ||
                propertyValue.GetType() == typeof(BindingExpression)))
                return true;
            return false;
        }

        protected static double? GetColumnWidth(GridViewColumn column, DependencyProperty dp)
        {
            if (column == null) {
                throw new ArgumentNullException("column");
            }

            object propertyValue = column.ReadLocalValue(dp);
            if (propertyValue != null) {
                if (propertyValue.GetType() == dp.PropertyType)
                    return (double)propertyValue;
                // For a binding the local value is the expression itself, so the effective value
                // is read with GetValue. Anything else, including an unset value, gives null.
                if (propertyValue.GetType() == typeof(BindingExpression))
                    return (double)column.GetValue(dp);
            }
            return null;
        }

        #endregion Protected Methods
    }
}
