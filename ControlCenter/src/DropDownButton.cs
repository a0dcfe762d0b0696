/*
 * A toggle button that opens a ContextMenu below itself when clicked. Its checked state is bound
 * to the menu's IsOpen, so it appears pressed exactly while the menu is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;


namespace ControlCenter
{
    public class DropDownButton : ToggleButton
    {
        public DropDownButton()
        {
            // The path is resolved against the button itself, so if DropDown is replaced, the
            // binding follows the new menu's IsOpen.
            Binding isChecked = new Binding("DropDown.IsOpen");
            isChecked.Source = this;
            this.SetBinding(IsCheckedProperty, isChecked);
        }

        public static readonly DependencyProperty DropDownProperty = DependencyProperty.Register("DropDown", typeof(ContextMenu), typeof(DropDownButton), new UIPropertyMetadata(null));

        public ContextMenu DropDown
        {
            get
            {
                return (ContextMenu)GetValue(DropDownProperty);
            }
            set
            {
                SetValue(DropDownProperty, value);
            }
        }

        /// <summary>
        /// The base OnClick is not called, so the button never toggles itself. IsChecked changes
        /// only through the binding when the menu opens or closes.
        /// </summary>
        protected override void OnClick()
        {
            if (DropDown != null)
            {
                DropDown.PlacementTarget = this;
                DropDown.Placement = PlacementMode.Bottom;
                DropDown.IsOpen = true;
            }
        }
    }

}
