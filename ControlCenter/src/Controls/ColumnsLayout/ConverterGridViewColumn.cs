using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace ControlCenter.Controls.ColumnsLayout
{
    /// <summary>
    /// Generic class that converts a source value into a displayable string.
    /// </summary>
    public abstract class ConverterGridViewColumn : GridViewColumn, IValueConverter
    {
        /// <summary>
        /// Method used to convert from the data Source value type into a string.
        /// </summary>
        protected abstract object ConvertValue(object value);

        private readonly Type bindingType;
        /// <summary>
        /// Gets the source type of target binding.
        /// </summary>
        public Type BindingType
        {
            get { return bindingType; }
        }

        /// <summary>
        /// Creates a ConverterGridViewColumn that accepts a specified
        /// source binding type.
        /// </summary>
        protected ConverterGridViewColumn(Type bindingType)
        {
            if (bindingType == null) {
                throw new ArgumentNullException("bindingType");
            }
            this.bindingType = bindingType;
            // The binding has no Path, so each cell receives the whole row item, and this column
            // serves as its own converter. The mode is OneWay because ConvertBack is not
            // supported.
            DisplayMemberBinding = new Binding() {
                Mode = BindingMode.OneWay,
                Converter = this
            };
        }

        #region IValueConverter Interface

        /// <summary>
        /// A row item not assignable to BindingType throws here. ConvertValue therefore only ever
        /// sees values of that type.
        /// </summary>
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // value cannot be null
            if (!bindingType.IsAssignableFrom(value.GetType()))
                throw new InvalidOperationException();
            return ConvertValue(value);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
