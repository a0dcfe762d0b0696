using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace ControlCenter
{
    public delegate void ReleasedEventHandler(IPagePresenter sender);
    /// <summary>
    /// Signature of OnRelease; the handler receives only the presenter being released.
    /// </summary>
    public class PagePresenter : Control, IPagePresenter
    {
        #region Events
        public event ReleasedEventHandler OnRelease;
        #endregion

        #region Public Event Handlers
        /// <summary>
        /// CLR wrapper over the routed ActivateEvent, so subscribers go through the element's
        /// routed handler store rather than a delegate field.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<UIElement> ActivateFired
        {
            add { this.AddHandler(ActivateEvent, value); }
            remove { this.RemoveHandler(ActivateEvent, value); }
        }
        #endregion

        #region Routed Events
        //Define our Routed Event
        public static readonly RoutedEvent ActivateEvent = EventManager.RegisterRoutedEvent("Activate", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<UIElement>), typeof(PagePresenter));
        #endregion

        #region Dependency Properties
        /// <summary>
        /// Represents the mounted IPage
        /// </summary>
        public IPage ChildPage
        {
            // Returns null while nothing is mounted.
            get { return GetValue(ChildPageProperty) as IPage; }
            set { SetValue(ChildPageProperty, value); }
        }
        /// <summary>
        /// Holds whenever this page was activated.
        /// </summary>
        public bool WasActivated
        {
            get { return (bool)GetValue(WasActivatedProperty); }
            set { SetValue(WasActivatedProperty, value); }
        }
        /// <summary>
        /// Holds the public name of the mounted page.
        /// </summary>
        public string PageName
        {
            get { return (string)GetValue(PageNameProperty); }
            set { SetValue(PageNameProperty, value); }
        }
        /// <summary>
        /// Holds the public description of the mounted page.
        /// </summary>
        public string PageDescription
        {
            get { return (string)GetValue(PageDescriptionProperty); }
            set { SetValue(PageDescriptionProperty, value); }
        }
        /// <summary>
        /// Holds the public icon of the page.
        /// </summary>
        public BitmapSource PageIcon
        {
            get { return (BitmapSource)GetValue(PageIconProperty); }
            set { SetValue(PageIconProperty, value); }
        }
        /// <summary>
        /// Holds the public indication of the page.
        /// </summary>
        public BitmapSource PageIcon2
        {
            get { return (BitmapSource)GetValue(PageIcon2Property); }
            set { SetValue(PageIcon2Property, value); }
        }
        /// <summary>
        /// Holds the names for 10 linked buttons.
        /// </summary>
        public string PageLink0
        {
            // PageLink0..PageLink9 each wrap the PageLinkProperty entry whose index equals the
            // digit in the name.
            get { return (string)GetValue(PageLinkProperty[0]); }
            set { SetValue(PageLinkProperty[0], value); }
        }
        /// <summary>
        /// Holds the names for 10 linked buttons.
        /// </summary>
        public string PageLink1
        {
            get { return (string)GetValue(PageLinkProperty[1]); }
            set { SetValue(PageLinkProperty[1], value); }
        }
        /// <summary>
        /// Holds the names for 10 linked buttons.
        /// </summary>
        public string PageLink2
        {
            get { return (string)GetValue(PageLinkProperty[2]); }
            set { SetValue(PageLinkProperty[2], value); }
        }
        /// <summary>
        /// Holds the names for 10 linked buttons.
        /// </summary>
        public string PageLink3
        {
            get { return (string)GetValue(PageLinkProperty[3]); }
            set { SetValue(PageLinkProperty[3], value); }
        }
        /// <summary>
        /// Holds the names for 10 linked buttons.
        /// </summary>
        public string PageLink4
        {
            get { return (string)GetValue(PageLinkProperty[4]); }
            set { SetValue(PageLinkProperty[4], value); }
        }
        /// <summary>
        /// Holds the names for 10 linked buttons.
        /// </summary>
        public string PageLink5
        {
            get { return (string)GetValue(PageLinkProperty[5]); }
            set { SetValue(PageLinkProperty[5], value); }
        }
        /// <summary>
        /// Holds the names for 10 linked buttons.
        /// </summary>
        public string PageLink6
        {
            get { return (string)GetValue(PageLinkProperty[6]); }
            set { SetValue(PageLinkProperty[6], value); }
        }
        /// <summary>
        /// Holds the names for 10 linked buttons.
        /// </summary>
        public string PageLink7
        {
            get { return (string)GetValue(PageLinkProperty[7]); }
            set { SetValue(PageLinkProperty[7], value); }
        }
        /// <summary>
        /// Holds the names for 10 linked buttons.
        /// </summary>
        public string PageLink8
        {
            get { return (string)GetValue(PageLinkProperty[8]); }
            set { SetValue(PageLinkProperty[8], value); }
        }
        /// <summary>
        /// Holds the names for 10 linked buttons.
        /// </summary>
        public string PageLink9
        {
            get { return (string)GetValue(PageLinkProperty[9]); }
            set { SetValue(PageLinkProperty[9], value); }
        }
        #endregion

        #region DependencyProperty Registrations
        /// <summary>
        /// Holds the dependency property for ChildPage
        /// </summary>
        public static DependencyProperty ChildPageProperty;
        /// <summary>
        /// Holds the dependency property for WasActivated
        /// </summary>
        public static DependencyProperty WasActivatedProperty;
        /// <summary>
        /// Holds the dependency property for PageName
        /// </summary>
        public static DependencyProperty PageNameProperty;
        /// <summary>
        /// Holds the dependency property for PageIcon
        /// </summary>
        public static DependencyProperty PageIconProperty;
        /// <summary>
        /// Holds the dependency property for PageIcon2
        /// </summary>
        public static DependencyProperty PageIcon2Property;
        /// <summary>
        /// Holds the dependency property for PageDescription
        /// </summary>
        public static DependencyProperty PageDescriptionProperty;
        /// <summary>
        /// Holds the dependency property for the list of links.
        /// </summary>
        public static List<DependencyProperty> PageLinkProperty;
        #endregion

        #region Commands
        public static readonly ICommand Activated = new RoutedCommand("Activated", typeof(PagePresenter));
        public static readonly ICommand LinkActivated = new RoutedCommand("LinkActivated", typeof(PagePresenter));
        #endregion

        /// <summary>
        /// Dependency properties are registered once per type here. Registering the same name twice
        /// throws, so these registrations must not be moved into instance code.
        /// </summary>
        static PagePresenter()
        {
            //OverrideMetadata for DefaultStyleKeyProperty so the control can lookup the correct style in Themes/Generic.xaml
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PagePresenter), new FrameworkPropertyMetadata(typeof(PagePresenter)));
            // OnPageChanged runs on every ChildPage assignment, so assigning the page is what
            // fills name, description, icons and links.
            ChildPageProperty = DependencyProperty.Register("ChildPage", typeof(UIElement), typeof(PagePresenter), new FrameworkPropertyMetadata(null, OnPageChanged));
            WasActivatedProperty = DependencyProperty.Register("WasActivated", typeof(bool), typeof(PagePresenter));
            PageNameProperty = DependencyProperty.Register("PageName", typeof(string), typeof(PagePresenter));
            PageDescriptionProperty = DependencyProperty.Register("PageDescription", typeof(string), typeof(PagePresenter));
            PageIconProperty = DependencyProperty.Register("PageIcon", typeof(BitmapSource), typeof(PagePresenter));
            PageIcon2Property = DependencyProperty.Register("PageIcon2", typeof(BitmapSource), typeof(PagePresenter));
            PageLinkProperty = new List<DependencyProperty>(10);
            // Insert at index i on a list holding i items appends, so list index i is always
            // "PageLink" + i; the wrappers, OnPageChanged and SetLinks rely on that.
            for (int i = 0; i < 10; i++) PageLinkProperty.Insert(i, DependencyProperty.Register("PageLink" + i.ToString(), typeof(string), typeof(PagePresenter)));
        }
        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Old value is always null; handlers read the mounted page from NewValue.
            RoutedPropertyChangedEventArgs<UIElement> args = new RoutedPropertyChangedEventArgs<UIElement>(null, ChildPage as UIElement);
            args.RoutedEvent = PagePresenter.ActivateEvent;
            RaiseEvent(args);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            // Return and Space activate the page the same way a mouse click does.
            if (e.Key == Key.Return | e.Key == Key.Space)
            {
                RoutedPropertyChangedEventArgs<UIElement> args = new RoutedPropertyChangedEventArgs<UIElement>(null, ChildPage as UIElement);
                args.RoutedEvent = PagePresenter.ActivateEvent;
                RaiseEvent(args);
            }
        }

        private static void OnPageChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            PagePresenter pp = (PagePresenter)sender;
            // Direct cast, so the new value must implement IPage.
            IPage page = (IPage)e.NewValue;
            pp.PageName = page.GetName();
            pp.PageDescription = page.GetDescription();
            pp.PageIcon = page.GetIcon();
            pp.PageIcon2 = page.GetIcon2();
            // GetLinks must return at least ten elements, each a string or null. Fewer elements
            // make GetValue throw, and a null entry clears that link.
            Array links = page.GetLinks();
            //Write the buttons.
            for (byte i = 0; i < 10; i++)
            {
                pp.SetValue(PageLinkProperty[i], (string)links.GetValue(i));
            }
        }

        /// <summary>
        /// Lets template elements route the Activated and LinkActivated commands to this presenter.
        /// </summary>
        public PagePresenter()
        {
            this.CommandBindings.Add(new CommandBinding(PagePresenter.Activated, Activate));
            this.CommandBindings.Add(new CommandBinding(PagePresenter.LinkActivated, LinkActivate));

        }
        /// <summary>
        /// Raises the same event as a click, for command sources inside the template.
        /// </summary>
        public virtual void Activate(object sender, ExecutedRoutedEventArgs e)
        {
            RoutedPropertyChangedEventArgs<UIElement> args = new RoutedPropertyChangedEventArgs<UIElement>(null, ChildPage as UIElement);
            args.RoutedEvent = PagePresenter.ActivateEvent;
            RaiseEvent(args);
        }
        /// <summary>
        /// If a link gets clicked, then propertly the mounted page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public virtual void LinkActivate(object sender, ExecutedRoutedEventArgs e)
        {
            // The command parameter is the link index, numeric or a numeric string such as "3".
            // Null converts to 0, and a value outside 0..255 throws OverflowException.
            ChildPage.LinkFired(Convert.ToByte(e.Parameter));
        }

        ///<summary>
        ///Gets the presented page
        ///</summary>
        public virtual IPage GetPage()
        {
            return ChildPage;
        }

        /// <summary>
        /// Sets new links
        /// </summary>
        /// <param name="links"></param>
        public virtual void SetLinks(string[] links)
        {
            // Same ten-element rule as in OnPageChanged.
            for (byte i = 0; i < 10; i++)
            {
                SetValue(PageLinkProperty[i], (string)links.GetValue(i));
            }
        }

        /// <summary>
        /// Notifies OnRelease listeners; does nothing when there are none.
        /// </summary>
        public void Release()
        {
            if (OnRelease != null) OnRelease(this);
        }
    }
}
