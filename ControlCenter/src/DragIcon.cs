/*
 * Lets a user start a drag of a launcher icon with a single click and finish it with a second
 * click anywhere in the main window, instead of holding the mouse button down. Releasing the left
 * button over an icon asks the AppLaunchDragDropAdvisor for a data object and a cursor image, then
 * hooks the main window's preview mouse-down and key-down events. The next left-button press hands
 * the data to the nearest IDropTargetAdvisor above the clicked element, and Escape cancels the
 * mode. The session state is static, so every DragIcon instance shares one session. A routed
 * EasyModeDnd event reports when the mode starts and when it ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ControlCenter.DragDrop;

namespace ControlCenter
{
    public class DragIcon : Control
    {
        public DragIcon()
        {
        }

        /// <summary>
        /// Overriding the default style key makes the control take its template from the theme
        /// style keyed by the DragIcon type, not from Control's style.
        /// </summary>
        static DragIcon()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DragIcon),
                new FrameworkPropertyMetadata(typeof(DragIcon)));
        }

        #region PrivateData

        /// <summary>
        /// StartEasyModeDnd dereferences this without a null check, so SetAppLaunchAdvisor must be
        /// called before the icon can be clicked.
        /// </summary>
        AppLaunchDragDropAdvisor _appLaunchAdvisor = null;

        /// <summary>
        /// These three fields are static, so the data being dropped, the on/off flag and the
        /// element to ignore are shared by all icons rather than owned by the one that was clicked.
        /// </summary>
        static bool _easyModeDnd = false;
        static DataObject _dataObject = null;
        /// <summary>
        /// Holds the element whose mouse-down finished the last session, so that the button-up from
        /// the same click is not taken as a request to start a new session.
        /// </summary>
        static object _cancelElement = null;
        #endregion

        public void SetAppLaunchAdvisor(AppLaunchDragDropAdvisor appLaunchAdvisor)
        {
            _appLaunchAdvisor = appLaunchAdvisor;
        }

        #region Dependency Properties

        /// <summary>
        /// Image, Action, Text, Description and Parameter are registered with no default value and
        /// no change callback, and this class never reads them itself, so they only carry values
        /// for templates, bindings and the advisor.
        /// </summary>
        public static DependencyProperty ImageProperty = DependencyProperty.Register(
            "Image", typeof(BitmapSource), typeof(DragIcon));
        public BitmapSource Image
        {
            get
            {
                return (BitmapSource)GetValue(ImageProperty);
            }
            set
            {
                SetValue(ImageProperty, value);
            }
        }

        public static DependencyProperty ActionProperty = DependencyProperty.Register(
            "Action", typeof(string), typeof(DragIcon));
        public string Action
        {
            get
            {
                return (string)GetValue(ActionProperty);
            }
            set
            {
                SetValue(ActionProperty, value);
            }
        }

        public static DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(DragIcon));
        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
            }
        }

        public static DependencyProperty DescriptionProperty = DependencyProperty.Register(
            "Description", typeof(string), typeof(DragIcon));
        public string Description
        {
            get
            {
                return (string)GetValue(DescriptionProperty);
            }
            set
            {
                SetValue(DescriptionProperty, value);
            }
        }

        public static DependencyProperty ParameterProperty = DependencyProperty.Register(
            "Parameter", typeof(string), typeof(DragIcon));
        public string Parameter
        {
            get
            {
                return (string)GetValue(ParameterProperty);
            }
            set
            {
                SetValue(ParameterProperty, value);
            }
        }
        #endregion

        #region EasyModeDndEvent
        /// <summary>
        /// Carries a single flag: IsStarting is true when the session begins and false when it
        /// ends, whether by a drop or by Escape.
        /// </summary>
        public class EasyModeDndEventArgs : RoutedEventArgs
        {
            bool _isStarting;

            internal EasyModeDndEventArgs(object source, bool isStarting)
                : base(EasyModeDndEvent, source)
            {
                _isStarting = isStarting;
            }

            public bool IsStarting
            {
                get
                {
                    return _isStarting;
                }
            }
        }

        public delegate void EasyModeDndEventHandler(object sender, EasyModeDndEventArgs e);

        /// <summary>
        /// The event bubbles, so a container above the icon can listen once for every icon inside
        /// it, for example to change its look while a session is running.
        /// </summary>
        public static readonly RoutedEvent EasyModeDndEvent = EventManager.RegisterRoutedEvent("EasyModeDnd",
            RoutingStrategy.Bubble, typeof(EasyModeDndEventHandler), typeof(DragIcon));

        public event EasyModeDndEventHandler EasyModeDnd
        {
            add
            {
                AddHandler(EasyModeDndEvent, value);
            }
            remove
            {
                RemoveHandler(EasyModeDndEvent, value);
            }
        }

        #endregion
        #region Event Handlers

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            // The click that completed a drop also ends in a button-up. When that button-up lands
            // on the same element that was recorded as the cancel element, the flag is only
            // cleared and no new session starts.
            if (e.OriginalSource != _cancelElement)
                StartEasyModeDnd();
            else
                _cancelElement = null;
        }

        #endregion
        #region Easy mode DND
        /// <summary>
        /// This handler is attached to the main window only while a session is active. The flag
        /// check also covers a press that arrives after the mode has already ended.
        /// </summary>
        void OnLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_easyModeDnd)
                return;

            FrameworkElement el = e.OriginalSource as FrameworkElement;
            while (el != null)
            {
                if (el is IDropTargetAdvisor)
                {
                    break;
                }

                // The walk follows the logical parent and falls back to the templated parent for
                // elements that live inside a control template. It stops at the first
                // IDropTargetAdvisor, or at null when none is found.
                el = (el.Parent ?? el.TemplatedParent) as FrameworkElement;
            }

            // If no advisor is found, el and dta are both null, so no drop happens but the session
            // still ends. The position is taken relative to the advisor element, which matches the
            // coordinates its OnDropCompleted expects.
            FinishEasyModeDnd(el as IDropTargetAdvisor, e.MouseDevice.GetPosition(el));
            // Marking the press handled keeps the element under the mouse from also reacting to
            // the click that completes the drop.
            e.Handled = true;
            _cancelElement = e.OriginalSource;
        }

        void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Passing null for both arguments ends the session without a drop.
            if (e.Key == Key.Escape)
                FinishEasyModeDnd(null, null);
        }

        /// <summary>
        /// The data object and cursor are taken from the advisor once, at the start. The cursor's
        /// hotspot is set to 0,0.
        /// </summary>
        void StartEasyModeDnd()
        {
            _dataObject = _appLaunchAdvisor.GetDataObject(this);
                         
            Mouse.OverrideCursor = CursorHelper.CreateCursor(_appLaunchAdvisor.GetVisualFeedback(this), 0, 0);
            // Both handlers are attached to the main window's preview events, so the finishing
            // click or Escape is seen before any child element gets it.
            Application.Current.MainWindow.PreviewMouseLeftButtonDown += OnLeftButtonDown;
            Application.Current.MainWindow.PreviewKeyDown += new KeyEventHandler(OnKeyDown);
            _easyModeDnd = true;
            RaiseEvent(new EasyModeDndEventArgs(this, true));
        }

        /// <summary>
        /// Undoes every step of StartEasyModeDnd in reverse order: it clears the flag, detaches
        /// both handlers and restores the cursor, then optionally drops and finally raises the end
        /// event.
        /// </summary>
        void FinishEasyModeDnd(IDropTargetAdvisor dta, Point? dropPoint)
        {
            // The guard makes repeated calls harmless, so a second Escape press or a click after
            // the end does nothing.
            if (!_easyModeDnd)
                return;
            _easyModeDnd = false;
            // Removing a newly created KeyEventHandler works because delegates are compared by
            // target and method, not by instance.
            Application.Current.MainWindow.PreviewKeyDown -= new KeyEventHandler(OnKeyDown);
            Application.Current.MainWindow.PreviewMouseLeftButtonDown -= OnLeftButtonDown;
            Mouse.OverrideCursor = null;
            // The drop happens only when an advisor was found, a position is known and the advisor
            // accepts the data object. Otherwise the session ends silently, but the end event is
            // still raised.
            if (dta != null && dropPoint != null && dta.IsValidDataObject(_dataObject))
                dta.OnDropCompleted(_dataObject, dropPoint.Value);
            RaiseEvent(new EasyModeDndEventArgs(this, false));
        }
        #endregion
    }
}
