/*
 * User control whose constructor creates picture boxes tagged with names and product types,
 * loading their images from embedded resources.
 */
namespace PRIRETIA.ACE.ResourceManagement.Foundation.Implementation
{
    public partial class StringHolder : System.Windows.Forms.UserControl
    {
        public StringHolder()
        {
            InitializeComponent();
        }
    }
}
