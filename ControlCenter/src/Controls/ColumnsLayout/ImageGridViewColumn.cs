/*
 * Base for GridView columns whose cells show an image. The constructor builds a cell template
 * holding a single Image, whose Source is bound to the row item with this column acting as the
 * converter. A subclass therefore supplies only GetImageSource, which maps each item to an
 * ImageSource. Converting back throws NotSupportedException.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Globalization;

namespace ControlCenter.Controls.ColumnsLayout
{
    public abstract class ImageGridViewColumn : GridViewColumn, IValueConverter
    {
        protected ImageGridViewColumn()
            : this(Stretch.None)
        {
        }

        protected ImageGridViewColumn(Stretch imageStretch)
        {
            // Create a FrameworkElementFactory describing an Image that
            // is the UI for a cell in the column.
            FrameworkElementFactory template = new FrameworkElementFactory(typeof(Image));

            // Hook up a binding on the Image.Source for the cell
            Binding imageBinding = new Binding();
            // With no Path set, the binding passes the whole row item to GetImageSource.
            imageBinding.Converter = this;
            imageBinding.Mode = BindingMode.OneWay;

            template.SetBinding(Image.SourceProperty, imageBinding);

            // Apply the stretch mode
            Binding stretchBinding = new Binding();
            // Binding to a constant source gives every cell the same stretch mode, which defaults
            // to Stretch.None through the parameterless constructor.
            stretchBinding.Source = imageStretch;
            template.SetBinding(Image.StretchProperty, stretchBinding);

            DataTemplate dataTemplate = new DataTemplate();
            dataTemplate.VisualTree = template;

            CellTemplate = dataTemplate;
        }

        protected abstract ImageSource GetImageSource(object value);

        #region IValueConverter Interface

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return GetImageSource(value);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
