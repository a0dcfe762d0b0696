/*
 * Scrolling settings page: it shows speed and acceleration sliders and a hotkey picker, loads
 * their values from the shared DataSource settings each time it is activated, and writes them back
 * on Apply or when the user agrees to save while leaving the page. Slider change handlers and the
 * two dependency-property callbacks raise IsDirty, which IsChangePossible checks before navigation
 * is allowed. SaveSettings writes only when IsElevated is true, and Apply then sets a named system
 * event. Initialize must run before OnActivated, because both that method and the save path read
 * the DataSource back from DataContext.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using ControlCenter;
using System.Threading;
using System.Windows.Media;
using System.Windows.Input;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for Scrolling.xaml
    /// </summary>
    public partial class Scrolling : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Registered once for the type; the change callbacks set the dirty flag of the instance
        /// that changed.
        /// </summary>
        public static readonly DependencyProperty HotkeyProperty = DependencyProperty.Register(
                    "Hotkey", typeof(Key), typeof(Scrolling),
                    new FrameworkPropertyMetadata(Key.None,
                        new PropertyChangedCallback(OnHotkeyChanged)));
        /// <summary>
        /// Holds the modifier half of the hotkey; like HotkeyProperty, any change runs a callback
        /// that marks the instance dirty.
        /// </summary>
        public static readonly DependencyProperty ModifiersProperty = DependencyProperty.Register(
                    "Modifiers", typeof(ModifierKeys), typeof(Scrolling),
                    new FrameworkPropertyMetadata(ModifierKeys.None,
                        new PropertyChangedCallback(OnModifiersChanged)));

        /// <summary>
        /// True when the shown values differ from what was last loaded or saved; IsChangePossible
        /// prompts only while it is set.
        /// </summary>
        private bool mIsDirty;
        /// <summary>
        /// Slider-bound values; their setters only notify bindings and never mark the page dirty,
        /// which is left to the slider change handlers.
        /// </summary>
        private double mScrollSpeed;
        private double mScrollAccel;
        public bool NeedsUserVerified()
        {
            return false;
        }
        
        public bool IsDirty
        {
            get { return mIsDirty; }
            // Raises PropertyChanged on every assignment, even when the value does not change.
            set 
            {
                mIsDirty = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsDirty"));
            }
        }

        public double ScrollSpeed    
        {
            get { return mScrollSpeed; }
            set 
            {
                mScrollSpeed = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ScrollSpeed"));
            }
        }

        public double ScrollAccel
        {
            get { return mScrollAccel; }
            set 
            {
                mScrollAccel = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ScrollAccel"));
            }
        }
        /// <summary>
        /// Backed by HotkeyProperty, so an assignment runs OnHotkeyChanged; WPF invokes that
        /// callback only when the new value differs from the old.
        /// </summary>
        public Key Hotkey
        {
            get { return (Key)GetValue(HotkeyProperty); }
            set { SetValue(HotkeyProperty, value); }
        }

        public ModifierKeys Modifiers
        {
            get { return (ModifierKeys) GetValue(ModifiersProperty); }
            set { SetValue(ModifiersProperty, value); }
        } 

        /// <summary>
        /// The field is set directly, so no PropertyChanged is raised before the XAML bindings
        /// exist.
        /// </summary>
        public Scrolling()
        {
            mIsDirty = false;
            InitializeComponent();
        }
        public void LinkFired(byte number)
        {
        }

        /// <summary>
        /// Lets navigation proceed at once when nothing is dirty; otherwise asks the user whether
        /// to save first.
        /// </summary>
        public bool IsChangePossible(ref object page)
        {
            if (mIsDirty)
            {
                switch (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("SavePageConirm"), InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel))
                {
                    case MessageBoxResult.No:
                        IsDirty = false;
                        return true;
                    case MessageBoxResult.Yes:
                        // A failed save keeps the page dirty and blocks the change; a successful
                        // one clears the flag and allows it.
                        IsDirty = !SaveSettings();
                        return !IsDirty;
                    case MessageBoxResult.Cancel:
                        return false;
                    // Any other result, such as closing the box, keeps the user on the page just
                    // as Cancel does.
                    default:
                        return false;
                }
            }
            return true;
        }
        public string GetName()
        {
            return InfraTools.GetString("Scrolling");
        }

        public string GetDescription()
        {
            return InfraTools.GetString("ScrollingDesc");
        }
        /// <summary>
        /// Ten null entries: this page offers no side links of its own.
        /// </summary>
        public Array GetLinks()
        {
            return new string[10];
        }
        
        /// <summary>
        /// Builds a new image from the current skin folder on every call, so a skin change is
        /// picked up the next time the icon is requested.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource GetIcon()
        {
            System.Windows.Media.Imaging.BitmapImage icon = new System.Windows.Media.Imaging.BitmapImage();
            icon.BeginInit();
            icon.UriSource = new Uri(Skin.GetSkinPath() + "/csscrol.png", UriKind.RelativeOrAbsolute);
            icon.EndInit();
            return icon;
        }
        public System.Windows.Media.Imaging.BitmapSource GetIcon2()
        {
            return null;
        }
        public PagePresenter GetPresenter()
        {
            return new PagePresenter() { ChildPage = this };
        }
        /// <summary>
        /// Stores the DataSource that OnActivated, OnEdit, SaveSettings and IsElevated read back,
        /// then gives both sliders a 0 to 10 range with eleven whole-number ticks.
        /// </summary>
        public void Initialize(DataSource ds)
        {
            this.DataContext = ds;

            speedSlider.Minimum = 0;
            speedSlider.Maximum = 10;
            System.Windows.Media.DoubleCollection speedTicks = new System.Windows.Media.DoubleCollection();
            for (double tick = 0; tick <= 10; tick++)
                speedTicks.Add(tick);
            speedSlider.Ticks = speedTicks;

            accelSlider.Minimum = 0;
            accelSlider.Maximum = 10;
            System.Windows.Media.DoubleCollection accelTicks = new System.Windows.Media.DoubleCollection();
            for (double tick = 0; tick <= 10; tick++)
                accelTicks.Add(tick);
            accelSlider.Ticks = accelTicks;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
        /// <summary>
        /// Measuring against infinite space returns the size the content wants with no constraint;
        /// the whole page is remeasured on each call.
        /// </summary>
        public virtual double GetMaxHeight()
        {
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Height;
        }
        public virtual double GetMaxWidth()
        {
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Width;
        }
        public virtual string GetId()
        {
            return "Scrolling";
        }
        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)this.DataContext;
            ds.Instructions = string.Empty;
            // Each link is written as "/name|PageId/", separated by carriage returns. The
            // Applications segment appears only if that page will activate, and it carries the
            // slash that opens the Settings segment, so Settings stays well formed either way.
            ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/\r\r"
                        + "/" + ds.GetPage("Identity").GetName() + "|Identity/\r"
                        + "/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/\r/" : "")
                        + ds.GetPage("Settings").GetName() + "|Settings/\r"
                        + "/" + ds.GetPage("Help").GetName() + "|Help/";
            
            // Get navigation settings
            ScrollSpeed = ds.Settings.ScrollSpeed;
            ScrollAccel = ds.Settings.ScrollAccel;

            // The stored int packs the modifiers in the high 16 bits and a Win32 virtual key in
            // the low 16 bits; for example 0x00020074 gives modifiers 2 (Control) and virtual key
            // 0x74 (F5).
            int key = ds.Settings.ScrollHotkey;
            Hotkey = KeyInterop.KeyFromVirtualKey(key & 0xFFFF);
            Modifiers = (ModifierKeys)(key >> 16);

            // IsElevated is computed rather than stored, so bindings are told to read it again.
            OnPropertyChanged(new PropertyChangedEventArgs("IsElevated"));

            // Must stay last: the hotkey assignments above can run the change callbacks and set
            // the flag, and loading saved values should not count as an edit.
            IsDirty = false;
        }
        public virtual bool WillActivate()
        {
            return true;
        }
        public virtual void CustomAction(string param)
        {
        }
        /// <summary>
        /// The page is offered only while the NavEnabled policy equals 1, which is also its
        /// default.
        /// </summary>
        public virtual bool IsAvailable()
        {
            return InfraTools.GetPolicy<int>("NavEnabled", 1) == 1;
        }

        /// <summary>
        /// After elevating, bindings that depend on IsElevated are refreshed and focus returns to
        /// the helper button.
        /// </summary>
        private void OnEdit(object sender, RoutedEventArgs e)
        {
            DataSource ds = (DataSource)this.DataContext;
            ds.Elevate();
			OnPropertyChanged(new PropertyChangedEventArgs("IsElevated"));
            FocusHelper.Focus(FocusHelperButton);
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            // The flag is cleared once a save succeeds.
            IsDirty = !SaveSettings();

            // Notification: nav_setchange
            EventWaitHandle hNavSetChgEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"PSQL::Gui::NavSetChgEvent");
            // Opens the named auto-reset event, creating it if it does not exist; Set releases one
            // waiter, and Close frees only this handle.
            hNavSetChgEvent.Set();
            hNavSetChgEvent.Close();

            FocusHelper.Focus(FocusHelperButton);
        }

        /// <summary>
        /// Copies the page values into SettingsStorage and saves them. Doubles are truncated, so
        /// 3.7 is stored as 3. Without elevation nothing is written, and true is still returned.
        /// </summary>
        private bool SaveSettings()
        {
            if (!IsElevated)
            {
                return true;
            }
            DataSource ds = (DataSource)this.DataContext;
            SettingsStorage store = ds.Settings;
            store.ScrollSpeed = (int)ScrollSpeed;
            store.ScrollAccel = (int)ScrollAccel;
            // This is the inverse of the unpacking in OnActivated: modifiers 2 with virtual key
            // 0x74 give (2 << 16) | 0x74 = 0x00020074.
            store.ScrollHotkey = (((int)Modifiers) << 16) | (KeyInterop.VirtualKeyFromKey(Hotkey) & 0xFFFF);
            store.Save();
            return true;
        }                          
                        
        /// <summary>
        /// Shared by all instances, so the sender is cast back to the page whose hotkey changed.
        /// </summary>
        private static void OnHotkeyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((Scrolling)sender).IsDirty = true;
        }

        private static void OnModifiersChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((Scrolling)sender).IsDirty = true;
        }

        /// <summary>
        /// True for an administrator or when the settings report elevation; any exception, such as
        /// a DataContext that is not a DataSource, yields false.
        /// </summary>
        public bool IsElevated
        {
            get
            {
				try
				{
					DataSource ds = (DataSource)this.DataContext;
					return InfraTools.IsAdministrator || (ds != null && ds.Settings.IsElevated);
				}
				catch (Exception)
				{
					return false;
				}
            }
        }

        public bool IsVista
        {
            get
            {
                return onlyconnect.VistaTools.IsVista();
            }
        }

        /// <summary>
        /// Slider movement, not the ScrollSpeed setter, is what marks unsaved changes.
        /// </summary>
        private void OnScrollSpeedChanged(object sender, RoutedEventArgs e)
        {
            IsDirty = true;
        }

        private void OnScrollAccelChanged(object sender, RoutedEventArgs e)
        {
            IsDirty = true;
        }

        /// <summary>
        /// Moves focus back to the helper button whenever the page is shown or hidden.
        /// </summary>
        private void OnVisibilityChanges(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(FocusHelperButton);
        }
    }
}
