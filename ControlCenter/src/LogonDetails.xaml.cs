/*
 * Draggable window whose IsDirty property reports true unconditionally, so any caller checking it
 * treats the details as changed.
 */
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for LogonDetails.xaml
    /// </summary>
    public partial class LogonDetails : Window
    {
        public LogonDetails()
        {
            InitializeComponent();
            InfraTools.PrepareForDragging(this);
        }

        public bool IsDirty
        {
            get
            {
                return true;
            }
        }
    }
}
