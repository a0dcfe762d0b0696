using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using onlyconnect;
using System.IO;

namespace ControlCenter
{
	/// <summary> Interaction logic for Sound.xaml </summary>
	public partial class Sound : UserControl, IPage, INotifyPropertyChanged
	{
		public Sound()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Registered once for the type; the change callbacks set the dirty flag of the instance
		/// that changed.
		/// </summary>
		public static readonly DependencyProperty SuccessSoundProperty = DependencyProperty.Register("SuccessSoundFile", typeof(string), typeof(Sound), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnSuccessSoundFileChanged)));
		public static readonly DependencyProperty FailureSoundProperty = DependencyProperty.Register("FailureSoundFile", typeof(string), typeof(Sound), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnFailureSoundFileChanged)));
		bool mIsDirty = false;
		public bool IsDirty
		{
			get
			{
				return mIsDirty;
			}
			set
			{
				mIsDirty = value;
				OnPropertyChanged(new PropertyChangedEventArgs("IsDirty"));
			}
		}

		public bool NeedsUserVerified()
		{
			return false;
		}
		#region Properties
		public string SuccessSound
		{
			// Reads back null until a value is first set, since the registered default is null.
			get { return GetValue(SuccessSoundProperty) as String; }
			set { SetValue(SuccessSoundProperty, value); }
		} /// <summary> File name of the success sound file </summary>
		public string FailureSound
		{
			get { return GetValue(FailureSoundProperty) as String; }
			set { SetValue(FailureSoundProperty, value); }
		} /// <summary> File name of the failure sound file </summary>
		public bool IsSuccessSelectorEnabled
		{
			get { return SuccessCustom.IsChecked == true; }
		} /// <summary> Whether to enable controls regarding controling the success sound </summary>
		public bool IsFailureSelectorEnabled
		{
			get { return FailureCustom.IsChecked == true; }
		} /// <summary> Whether to enable controls regarding controling the failure sound </summary>
		/// <summary>
		/// True when the process runs as administrator or the settings report elevation. Any
		/// failure, such as a DataContext that is not a DataSource, counts as not elevated.
		/// </summary>
		public bool IsElevated
		{
			get
			{
				try
				{
					DataSource ds = (DataSource)DataContext;
					return InfraTools.IsAdministrator || (ds != null && ds.Settings.IsElevated);
				}
				catch (Exception) { return false; }
			}
		} /// <summary> Whether the app has received elevated access </summary>
		#endregion
		public void Initialize(DataSource ds)
		{
			DataContext = ds;
		} /// <summary> Initialize the page with the specific data. </summary>
		public void LinkFired(byte number)
		{
			//nothing special
		} /// <summary> Called when a link has been clicked by user </summary>
		/// <summary>
		/// Stops any preview before a confirmation prompt appears. Yes leaves only if the save
		/// succeeds, No drops the edits, and Cancel keeps the page.
		/// </summary>
		public bool IsChangePossible(ref object page)
		{
			SuccessSelector.StopSound();
			FailureSelector.StopSound();
			if (mIsDirty)
			{
				MessageBoxResult result = MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("SavePageConirm"), InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel);
				if (result == MessageBoxResult.No)
				{
					IsDirty = false;
					return true; //go to the page
				}
				else if (result == MessageBoxResult.Yes)
				{
					// A failed save leaves the page dirty and blocks navigation, so the
					// invalid-file message is not lost.
					IsDirty = !SaveSettings();
					return !IsDirty;
				}
				else return false; //stay on this page
			}
			return true;
		}
		public string GetName()
		{
			return InfraTools.GetString("Sound");
		} /// <summary> Returns page name. </summary>
		public string GetDescription()
		{
			return InfraTools.GetString("SoundDesc");
		} /// <summary> Returns page description. </summary>
		public Array GetLinks()
		{
			return new String[10]; //Not used
		}
		public BitmapSource GetIcon()
		{
			BitmapImage img = new BitmapImage();
			img.BeginInit();
			img.UriSource = new Uri(Skin.GetSkinPath() + "/cssound.png", UriKind.RelativeOrAbsolute);
			img.EndInit();
			return img;
		}
		public BitmapSource GetIcon2() { return null; }
		public PagePresenter GetPresenter()
		{
			return new PagePresenter { ChildPage = this };
		} /// <summary>Return PagePresenter for normal function</summary>

		public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null) PropertyChanged(this, e);
		}

		public virtual double GetMaxHeight() { Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); return DesiredSize.Height; }
		public virtual double GetMaxWidth() { Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); return DesiredSize.Width; }
		public virtual string GetId() { return "Sound"; }
		/// <summary>
		/// Rebuilds the link list and loads the saved choices. An empty stored value selects None,
		/// the system marker selects System, and anything else is a custom file path.
		/// </summary>
		public virtual void OnActivated(IPage lastPage)
		{
			DataSource ds = (DataSource)DataContext;
			ds.Instructions = String.Empty;
			// The Applications link and its separator appear only when that page will activate.
			ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/\r" +
											 "\r/" + ds.GetPage("Identity").GetName() + "|Identity/\r" +
											 "/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/\r/" : "") +
											 ds.GetPage("Settings").GetName() + "|Settings/\r" +
											 "/" + ds.GetPage("Help").GetName() + "|Help/";
			string success = ds.Settings.SuccessSound;
			if (success.Length == 0) SuccessNone.IsChecked = true;
			else if (success == Constants.SoundSystem)
			{
				// The system marker is cleared so it never shows in the file box as a file name.
				success = "";
				SuccessSystem.IsChecked = true;
			}
			else SuccessCustom.IsChecked = true;
			SuccessSound = success;
			string failure = ds.Settings.FailureSound;
			if (failure.Length == 0) FailureNone.IsChecked = true;
			else if (failure == Constants.SoundSystem)
			{
				failure = "";
				FailureSystem.IsChecked = true;
			}
			else FailureCustom.IsChecked = true;
			FailureSound = failure;
			// The enabled states are re-raised because elevation and the Custom radio state may
			// have changed since the page was last shown.
			OnPropertyChanged(new PropertyChangedEventArgs("IsElevated"));
			OnPropertyChanged(new PropertyChangedEventArgs("IsSuccessSelectorEnabled"));
			OnPropertyChanged(new PropertyChangedEventArgs("IsFailureSelectorEnabled"));
			// Loading the stored values fires the change callbacks and the radio handlers, so the
			// dirty flag is reset last.
			IsDirty = false;
		} /// <summary> Called when the page is activated. LastPage = page that preceded the activation of this page. </summary>
		public virtual bool WillActivate() { return true; } /// <summary> Check if this page actually should be shown </summary>
		public virtual void CustomAction(string param)
		{

		}
		public virtual bool IsAvailable() { return true; } /// <summary> Returns whether this page is available to the user. </summary>

		#region Functions
		private static void OnSuccessSoundFileChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{ ((Sound)sender).IsDirty = true; }
		private static void OnFailureSoundFileChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{ ((Sound)sender).IsDirty = true; }

		/// <summary>
		/// Handles both Checked and Unchecked, so switching between two options raises this twice;
		/// the Custom-dependent selector state is refreshed each time.
		/// </summary>
		private void OnChangedSuccessSoundType(object sender, RoutedEventArgs e)
		{
			OnPropertyChanged(new PropertyChangedEventArgs("IsSuccessSelectorEnabled"));
			IsDirty = true;
		}
		private void OnChangedFailureSoundType(object sender, RoutedEventArgs e)
		{
			OnPropertyChanged(new PropertyChangedEventArgs("IsFailureSelectorEnabled"));
			IsDirty = true;
		}

		private void OnMediaFailed(object sender, EventArgs e)
		{
			SuccessSelector.StopSound();
			FailureSelector.StopSound();
			MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("InvalidSound"), InfraTools.GetString("Caption"), MessageBoxButton.OK);
		}
		/// <summary>
		/// Only one preview plays at a time: starting one stops the other.
		/// </summary>
		private void OnSuccessPlayStarted(object sender, EventArgs e)
		{
			FailureSelector.StopSound();
		}
		private void OnFailurePlayStarted(object sender, EventArgs e)
		{
			SuccessSelector.StopSound();
		}

		private void OnApply(object sender, RoutedEventArgs e)
		{
			IsDirty = !SaveSettings();
			FocusHelper.Focus(SuccessNone);
		}

		/// <summary>
		/// Returns false only when a Custom choice has an invalid file; focus then moves to that
		/// file box and nothing is saved. When not elevated it returns true without writing, so the
		/// page counts as clean.
		/// </summary>
		bool SaveSettings()
		{
			if (!IsElevated)
			{
				return true; //Pretend it worked, we don't need to save anything
			}
			DataSource ds = (DataSource)DataContext;
			SettingsStorage stg = ds.Settings;
			// The success choice is written to the settings object before the failure choice is
			// checked. An invalid failure file can therefore leave the success value changed in
			// memory but not saved.
			if (SuccessNone.IsChecked == true)
			{
				stg.SuccessSound = Constants.SoundNone;
			}
			else if (SuccessSystem.IsChecked == true)
			{
				stg.SuccessSound = Constants.SoundSystem;
			}
			else if (SuccessCustom.IsChecked == true)
			{
				if (!SuccessSelector.IsValidSoundFile())
				{
					MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("InvalidSound"), InfraTools.GetString("Caption"), MessageBoxButton.OK);
					SuccessSelector.textBox.Focus();
					return false;
				}
				stg.SuccessSound = SuccessSound;
			}
			if (FailureNone.IsChecked == true)
			{
				stg.FailureSound = Constants.SoundNone;
			}
			else if (FailureSystem.IsChecked == true)
			{
				stg.FailureSound = Constants.SoundSystem;
			}
			else if (FailureCustom.IsChecked == true)
			{
				if (!FailureSelector.IsValidSoundFile())
				{
					MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("InvalidSound"), InfraTools.GetString("Caption"), MessageBoxButton.OK);
					FailureSelector.textBox.Focus();
					return false;
				}
				stg.FailureSound = FailureSound;
			}
			// Saved once, only after both choices pass validation.
			stg.Save();
			return true;
		}
		private void OnEdit(object sender, RoutedEventArgs e)
		{
			DataSource ds = (DataSource)DataContext;
			// After an elevation attempt, the bindings re-query IsElevated so the radios and
			// selectors can become enabled.
			ds.Elevate();
			OnPropertyChanged(new PropertyChangedEventArgs("IsElevated"));
			OnPropertyChanged(new PropertyChangedEventArgs("IsSuccessSelectorEnabled"));
			OnPropertyChanged(new PropertyChangedEventArgs("IsFailureSelectorEnabled"));
			// Focus goes to a zero-size invisible button, so no visible control looks focused.
			FocusHelper.Focus(Button_hidden);
		}

		public bool IsVista
		{
			get { return VistaTools.IsVista(); }
		} /// <summary> Whether the machine is running vista or later </summary>
		private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			FocusHelper.Focus(Button_hidden);
		}
		#endregion
	}
}
