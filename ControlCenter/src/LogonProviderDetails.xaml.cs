/*
 * Window with an empty constructor and an IsDirty property that always returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
    public partial class LogonProviderDetails : Window
    {
        public LogonProviderDetails()
        {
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
