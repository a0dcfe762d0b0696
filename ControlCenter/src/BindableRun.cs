/*
 * Wraps a WPF Run so its text can be set through the BoundText dependency property, which data
 * binding can target; each new value is copied into the inherited Text.
 */
using System.Windows;
using System.Windows.Documents;
using QlClr.Bio;

namespace ControlCenter
{
    public class BindableRun : Run
    {
        public static readonly DependencyProperty BoundTextProperty =
            DependencyProperty.Register("BoundText", typeof(string), typeof(BindableRun), new PropertyMetadata(new PropertyChangedCallback(onBoundTextChanged)));

        /// <summary>
        /// This only runs when BoundText changes, so text set directly on Text is not copied back
        /// into BoundText.
        /// </summary>
        static void onBoundTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Run)d).Text = (string)e.NewValue;
        }

        public string BoundText
        {
            get { return (string)GetValue(BoundTextProperty); }
            set { SetValue(BoundTextProperty, value); }
        }
    }
}
