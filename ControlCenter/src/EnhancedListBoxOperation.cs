using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace ControlCenter
{
    /// <summary>
    /// Represents a single operation that can be performed on items/itemsets in an EnhancedListBox
    /// </summary>
    public class EnhancedListBoxOperation : DependencyObject
    {
        /// <summary>
        /// Assigns each property the same value its registered metadata default already holds. That
        /// makes these values local values, which take precedence over styles and inherited values.
        /// </summary>
        public EnhancedListBoxOperation()
        {
            Title = "";
            // Null, not an empty string, marks that no description is available.
            Description = null;
            Icon = null;
            Command = null;
            ButtonId = -1;
            IsInContextMenu = true;
            IsOnDoubleClick = false;
            IsSingleExecutable = false;
        }

        /// <summary>
        /// Arguments are stored as given, with no validation; a null title or command is accepted.
        /// </summary>
        public EnhancedListBoxOperation(
            string title,
            string description,
            BitmapSource icon,
            ICommand command,
            int buttonId,
            bool isInContextMenu,
            bool isOnDoubleClick,
            bool isSingleExecutable)
        {
            Title              = title;
            Description        = description;
            Icon               = icon;
            Command            = command;
            ButtonId           = buttonId;
            IsInContextMenu    = isInContextMenu;
            IsOnDoubleClick    = isOnDoubleClick;
            IsSingleExecutable = isSingleExecutable;
        }

        /// <summary>
        /// Copies the flags and references into a new instance; Icon and Command are shared with
        /// the original, not cloned. TargetId is not copied, so the copy always starts with
        /// TargetId 0.
        /// </summary>
        public EnhancedListBoxOperation GetCopy()
        {
            return new EnhancedListBoxOperation(
                Title, Description, Icon,
                Command, ButtonId,
                IsInContextMenu, IsOnDoubleClick, IsSingleExecutable);
        }

        /// <summary>
        /// Id of the target of this operation
        /// Only set this to something other than -1 if you want the operation to have a specific target set.
        /// This is needed for operations on the list box that do no operate on a specific list box item or item set
        /// </summary>
        public int TargetId
        {
            get { return _targetId; }
            set { _targetId = value; }
        }

        /// <summary>
        /// Text displayed to user
        /// </summary>
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Description that may be displayed to user
        /// </summary>
        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        /// <summary>
        /// Icon for this operation
        /// For context menu this should be 16x16
        /// </summary>
        public BitmapSource Icon
        {
            get { return (BitmapSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        /// <summary>
        /// Identifies action to be performed
        /// Cannot be of class EnhancedListBoxCommand
        /// </summary>
        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        /// <summary>
        /// Control center command id to be run via command line
        /// </summary>
        public int ButtonId
        {
            // -1 is the default, used when the operation has no command line id.
            get { return (int)GetValue(ButtonIdProperty); }
            set { SetValue(ButtonIdProperty, value); }
        }

        /// <summary>
        /// Specifies if the icon is displayed in the context menu
        /// </summary>
        public bool IsInContextMenu
        {
            get { return (bool)GetValue(IsInContextMenuProperty); }
            set { SetValue(IsInContextMenuProperty, value); }
        }

        /// <summary>
        /// Specifies if this is the operation that should be executed when an item is double clicked
        /// </summary>
        public bool IsOnDoubleClick
        {
            // Nothing here keeps this flag unique; several operations can have it set at once.
            get { return (bool)GetValue(IsOnDoubleClickProperty); }
            set { SetValue(IsOnDoubleClickProperty, value); }
        }

        /// <summary>
        /// Set this to true for operations that act on only one item set and not an arbitrary selection
        /// </summary>
        public bool IsSingleExecutable
        {
            get { return (bool)GetValue(IsSingleExecutableProperty); }
            set { SetValue(IsSingleExecutableProperty, value); }
        }

        /// <summary>
        /// Plain field rather than a dependency property, so it cannot be bound or styled. It
        /// defaults to 0, not -1, unless a caller sets it.
        /// </summary>
        int _targetId;

        /// <summary>
        /// Registered without change callbacks or validation, so any value, including null, is
        /// accepted.
        /// </summary>
        private static DependencyProperty TitleProperty =
            DependencyProperty.Register(
                "Title", typeof(string), typeof(EnhancedListBoxOperation),
                new PropertyMetadata(""));
        private static DependencyProperty DescriptionProperty =
            DependencyProperty.Register(
                "Description", typeof(string), typeof(EnhancedListBoxOperation),
                new PropertyMetadata(null));
        private static DependencyProperty IconProperty =
            DependencyProperty.Register(
                "Icon", typeof(BitmapSource), typeof(EnhancedListBoxOperation),
                new PropertyMetadata(null));
        private static DependencyProperty CommandProperty =
            DependencyProperty.Register(
                "Command", typeof(ICommand), typeof(EnhancedListBoxOperation),
                new PropertyMetadata(null));
        /// <summary>
        /// Default -1 matches the constructor and the multi-operation base call, so an unset id
        /// always reads as -1.
        /// </summary>
        private static DependencyProperty ButtonIdProperty =
            DependencyProperty.Register(
                "ButtonId", typeof(int), typeof(EnhancedListBoxOperation),
                new PropertyMetadata(-1));
        /// <summary>
        /// New operations appear in the context menu unless a caller opts out.
        /// </summary>
        private static DependencyProperty IsInContextMenuProperty =
            DependencyProperty.Register(
                "IsInContextMenu", typeof(bool), typeof(EnhancedListBoxOperation),
                new PropertyMetadata(true));
        private static DependencyProperty IsOnDoubleClickProperty =
            DependencyProperty.Register(
                "IsOnDoubleClick", typeof(bool), typeof(EnhancedListBoxOperation),
                new PropertyMetadata(false));
        private static DependencyProperty IsSingleExecutableProperty =
            DependencyProperty.Register(
                "IsSingleExecutable", typeof(bool), typeof(EnhancedListBoxOperation),
                new PropertyMetadata(false));
    }
}
