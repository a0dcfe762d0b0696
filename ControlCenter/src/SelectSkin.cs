/*
 * Lets the user pick a skin from a list and apply it. OnActivated fills Skins from
 * Skin.GetAvailableSkins, preselects the entry whose Path equals the current skin path and clears
 * IsDirty. A selection change sets IsDirty. The Apply button, a double-click on a list item, and a
 * Yes in IsChangePossible all lead to ApplySkin, which then offers to restart the application.
 * Skins, SelectedSkin and IsDirty raise PropertyChanged so the XAML bindings follow them.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.IO;
using onlyconnect;

namespace ControlCenter
{
	/// <summary> Interaction logic for SelectSkin.xaml </summary>
	public partial class SelectSkin : UserControl, IPage, INotifyPropertyChanged
	{
		/// <summary>
		/// Starts with an empty skin list and a clean page; the list is only filled in OnActivated.
		/// </summary>
		public SelectSkin()
		{
			_skins = new ObservableCollection<TSkinItem>();
			_isDirty = false;
			InitializeComponent();
		}

		public bool NeedsUserVerified()
		{
			return false;
		}
		#region Properties
		ObservableCollection<TSkinItem> _skins;
		public ObservableCollection<TSkinItem> Skins
		{
			get { return _skins; }
			set { _skins = value; OnPropertyChanged(new PropertyChangedEventArgs("Skins")); }
		}
		bool _isDirty;
		public bool IsDirty
		{
			get { return _isDirty; }
			set { _isDirty = value; OnPropertyChanged(new PropertyChangedEventArgs("IsDirty")); }
		}
		TSkinItem _selection;
		public TSkinItem SelectedSkin
		{
			get { return _selection; }
			set { _selection = value; OnPropertyChanged(new PropertyChangedEventArgs("SelectedSkin")); }
		}
		#endregion
		public void LinkFired(byte number)
		{
			//nothing special
		} /// <summary> Called when a link has been clicked by user </summary>
		/// <summary>
		/// Returning true lets navigation go ahead. A dirty page asks Yes/No/Cancel: No discards
		/// the choice, Yes applies it, and Cancel keeps the user here. The page argument is not
		/// used.
		/// </summary>
		public bool IsChangePossible(ref object page)
		{
			if (_isDirty)
			{
				MessageBoxResult result = MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("SavePageConirm"), InfraTools.GetString("Caption"), MessageBoxButton.YesNoCancel);
				if (result == MessageBoxResult.No)
				{
					IsDirty = false;
					return true; //go to the page
				}
				else if (result == MessageBoxResult.Yes)
				{
					// The flag is cleared before ApplySkin, so navigation proceeds even if
					// Skin.SetSkin fails.
					IsDirty = false;
					ApplySkin();
					return true;
				}
				else return false; //stay on this page
			}
			return true;
		}
		public string GetName()
		{
			return InfraTools.GetString("SelectSkin");
		} /// <summary> Returns page name. </summary>
		public string GetDescription()
		{
			return InfraTools.GetString("SelectSkinDesc");
		} /// <summary> Returns page description. </summary>
		public Array GetLinks()
		{
			// The array holds ten null entries.
			return new String[10]; //Not used
		}
		public System.Windows.Media.Imaging.BitmapSource GetIcon()
		{
			System.Windows.Media.Imaging.BitmapImage img = new System.Windows.Media.Imaging.BitmapImage();
			img.BeginInit();
			// The icon is read from the folder of the skin currently in use.
			img.UriSource = new Uri(Skin.GetSkinPath() + "/csslskin.png", UriKind.RelativeOrAbsolute);
			img.EndInit();
			return img;
		}
		public System.Windows.Media.Imaging.BitmapSource GetIcon2() { return null; }
		public PagePresenter GetPresenter()
		{
			return new PagePresenter { ChildPage = this };
		} /// <summary>Return PagePresenter for normal function</summary>
		public void Initialize(DataSource ds)
		{
			DataContext = ds;
		} /// <summary> Initialize the page with the specific data. </summary>

		public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null) PropertyChanged(this, e);
		}

		/// <summary>
		/// Measuring with unlimited space makes DesiredSize the content's natural size rather than
		/// one clipped by the current layout.
		/// </summary>
		public virtual double GetMaxHeight() { Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); return DesiredSize.Height; }
		public virtual double GetMaxWidth() { Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); return DesiredSize.Width; }
		public virtual string GetId() { return "SelectSkin"; }
		public virtual void OnActivated(IPage lastPage)
		{
			DataSource ds = (DataSource)DataContext;
			ds.Instructions = String.Empty;
			// Each link has the form "/Name|Id/", and links are separated by "\r". The
			// Applications link is included only when that page's WillActivate returns true;
			// otherwise the Identity link is followed directly by the Settings link.
			ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/\r" +
						"\r/" + ds.GetPage("Identity").GetName() + "|Identity/\r" +
						"/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/\r/" : "") +
						ds.GetPage("Settings").GetName() + "|Settings/\r" +
						"/" + ds.GetPage("Help").GetName() + "|Help/";

			// Paths are matched by exact string equality. If no skin matches, SelectedSkin keeps
			// whatever value it held before.
			Skins = Skin.GetAvailableSkins();
			string path = Skin.GetSkinPath();
			foreach (TSkinItem sk in Skins) //compare paths
			{	
				if (sk.Path == path)
				{
					SelectedSkin = sk;
					break;
				}
			}
			// The flag is cleared last because loading the list and preselecting the current skin
			// above can raise OnChanged, which sets it.
			IsDirty = false;
		} /// <summary> Called when the page is activated. LastPage = page that preceded the activation of this page. </summary>
		public virtual bool WillActivate() { return true; } /// <summary> Check if this page actually should be shown </summary>
		public virtual void CustomAction(string param)
		{

		}
		public virtual bool IsAvailable() { return true; } /// <summary> Returns whether this page is available to the user. </summary>

		private void OnApply(object sender, RoutedEventArgs e)
		{
			ApplySkin();		
		}
		private void OnChanged(object sender, SelectionChangedEventArgs e)
		{
			IsDirty = true;
		}
		private void OnDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// The walk goes from the clicked element up the visual tree. It stops at _listBox, so
			// a double-click on empty space between items applies nothing.
			DependencyObject src = (e.OriginalSource) as DependencyObject;
			if (src != null)
			{
				for (DependencyObject current = src; current != null; current = VisualTreeHelper.GetParent(current))
				{
					if (current is ListBoxItem) //double clicked an item - not the space in between them.
					{
						ApplySkin();
						return;
					}
					if (current == _listBox) break;
				}
			}
		}
		/// <summary>
		/// Nothing happens without a selection. If Skin.SetSkin returns false, IsDirty stays set
		/// and no restart is offered. The restart dialog defaults to Yes.
		/// </summary>
		private void ApplySkin() 
		{
			if (SelectedSkin != null)
			{
				if (Skin.SetSkin(SelectedSkin))
				{
					IsDirty = false;
					if (MessageBox.Show(Application.Current.MainWindow, InfraTools.GetString("SkinApply"), InfraTools.GetString("Caption"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
						(Application.Current as App).Restart();
				}
			}
		}

		private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Keyboard focus moves to the skin list whenever the page's visibility changes.
			FocusHelper.Focus(_listBox);
		}
	}
}
