/*
 * Manages the verified user's OTP tokens. RefreshTokens wraps each token of the identified user in
 * a TokenInfo and publishes the set through Tokens, which makes the token list re-read it.
 * RefreshDetails then rebuilds the detail rows for the selected token. Add opens the OtpImport
 * page. Rename starts in-place editing, and the new name is committed by TokenInfo.Name. Delete
 * asks for confirmation and removes each selected token. Deleting or renaming sets IsDirty, and
 * AutoExport then runs the main window's backup command once and clears the flag. A CustomAction
 * of the form "TokenAdded:<name>" stores a name that the next Loaded event selects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Input;

using ControlCenter;
using ControlCenter.Controls;
using VistaBridge.UI;
using QlClr.Otp;


namespace OtpAsm
{
	public partial class Otp : UserControl, IPage, INotifyPropertyChanged
	{
        public bool NeedsUserVerified()
        {
            return true;
        }

        /// <summary>
        /// Holds the presenters handed out by GetPresenter. OnActivated marks them as activated in
        /// simple view.
        /// </summary>
        List<IPagePresenter> _pagePresenters;

		public Otp()
		{
            _pagePresenters = new List<IPagePresenter>();
            _tokens = new TokenInfoData();
            _details = new DetailsInfoData();
            _dirty = false;
            // Availability is read once, at construction. WillActivate relies on this cached
            // value.
            _isSomeOtpAvailable = Module.IsSomeAvailable();
			InitializeComponent();
            otpLink.Click += (sender, e) => OnOtpLink();
            bralazoLink.Click += (sender, e) => OnBralazoLink();

			// The commands are bound after InitializeComponent, so buttons or menus that use them
			// route to this control.
			RegisterCommands();
		}

		// UI commands: Add, Rename, Delete
		public static readonly ICommand AddTokenCmd = new RoutedCommand("AddToken", typeof(Otp));
		public static readonly ICommand RenameTokenCmd = new RoutedCommand("RenameToken", typeof(Otp));
		public static readonly ICommand DeleteTokenCmd = new RoutedCommand("DeleteToken", typeof(Otp));

		
		private void RegisterCommands()
		{
			// Add has no CanExecute handler, so it is always enabled. Rename needs exactly one
			// selected token, and Delete needs at least one.
			this.CommandBindings.Add(new CommandBinding(AddTokenCmd, OnAdd));
			this.CommandBindings.Add(new CommandBinding(RenameTokenCmd, OnRename, CanRename));
			this.CommandBindings.Add(new CommandBinding(DeleteTokenCmd, OnDelete, CanDelete));
		}

		private void OnAdd(object sender, RoutedEventArgs e)
		{
			DataSource ds = (DataSource)this.DataContext;
			// Without an OtpImport page, Add does nothing.
			IPage page = ds.GetPage("OtpImport");
			if (page != null)
			{
				ds.CurrentPage = page;
			}
		}

		/// <summary>
		/// The edit box is looked up by the element name "tokenName" inside the selected item. If
		/// no box is found, nothing happens. The new name is committed later by the TokenInfo.Name
		/// setter.
		/// </summary>
		private void OnRename(object sender, RoutedEventArgs e)
		{
			TokenInfo ti = tokenList.SelectedItem as TokenInfo;
			var box = InPlaceEditBox.FindInListBox(tokenList, ti, "tokenName");
			if (box != null)
			{
				box.StartInPlaceEditing();
			}
		}
		private void CanRename(object sender, CanExecuteRoutedEventArgs e)
		{			
			e.CanExecute = tokenList.SelectedItems.Count == 1;
		}

		private void OnDelete(object sender, RoutedEventArgs e)
		{            
			// confirm delete
			string text;
			// For several tokens the message shows the count, so three selected tokens fill
			// OtpDeleteTokens with 3. For one token the message shows its name cut to 30
			// characters.
			if (tokenList.SelectedItems.Count > 1)
			{
				text = string.Format(InfraTools.GetString("OtpDeleteTokens"), tokenList.SelectedItems.Count);
			}
			else
			{
				string name = InfraTools.LimitString((tokenList.SelectedItem as TokenInfo).Name, 30, true);
				text = string.Format(InfraTools.GetString("OtpDeleteToken"), name);
			}
			if (MessageBox.Show(text, InfraTools.GetString("Caption"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				DataSource ds = (DataSource)this.DataContext; 
				// It is safe to loop over SelectedItems while deleting, because the list only
				// changes in RefreshTokens after the loop.
				foreach (TokenInfo ti in tokenList.SelectedItems)
				{
					ds.IdentifiedUser.DeleteOtpToken(ti.OtpToken);
				}
				// The flag is set before RefreshTokens, so the AutoExport call inside it runs the
				// backup.
				IsDirty = true;
				RefreshTokens();
			}
		}

		private void CanDelete(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = tokenList.SelectedItems.Count > 0;
		}

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public void LinkFired(byte number)
        {
            //nothing to do
        }

        public bool IsChangePossible(ref object page)
        {
            return true;
        }
        public string GetName()
        {
            return InfraTools.GetString("OtpManageName");
        }
        public string GetDescription()
        {
            return InfraTools.GetString("OtpManageDescription");
        }
        public Array GetLinks()
        {
            string[] links = new string[10];
            return links;
        }
        public BitmapSource GetIcon()
        {
            BitmapImage bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(Skin.GetSkinPath() + "/" + "casectom" + ".png", UriKind.RelativeOrAbsolute);
            bmp.EndInit();
            return bmp;
        }
        /// <summary>
        /// The second icon is given only when the SimpleView policy equals 1. Otherwise it is null.
        /// </summary>
        public BitmapSource GetIcon2()
        {
            if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
            {
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(Skin.GetSkinPath() + "/" + "casectob" + ".png", UriKind.RelativeOrAbsolute);
                bmp.EndInit();

                return bmp;
            }

            return null;
        }
        /// <summary>
        /// Each presenter removes itself from _pagePresenters when released, so the simple-view
        /// code in OnActivated touches only live presenters.
        /// </summary>
        public PagePresenter GetPresenter()
        {
            PagePresenter pp = new PagePresenter();
            pp.ChildPage = this;
            pp.OnRelease += delegate(IPagePresenter target)
            {
                _pagePresenters.Remove(target);
            };
            _pagePresenters.Add(pp);
            return pp;
        }
        public void Initialize(DataSource ds)
        {
            this.DataContext = ds;
		}

        public virtual double GetMaxHeight()
        {
            this.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            return this.DesiredSize.Height;
        }

        public virtual double GetMaxWidth()
        {
            this.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            return this.DesiredSize.Width;
        }

        public virtual string GetId()
        {
            return "Otp";
        }

        /// <summary>
        /// In simple view, every presenter of the data source is first marked as not activated, and
        /// then only this page's presenters are marked as activated. Any exception is swallowed,
        /// which can leave Links unset; Instructions is cleared before Links is built.
        /// </summary>
        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)this.DataContext;
            
            try
            {
                if (InfraTools.GetPolicy<int>("SimpleView", 0) == 1)
                {
                    // reset after simple view
                    foreach (PagePresenter pp in ds.Presenters)
                    {
                        pp.WasActivated = false;
                    }

                    // good simple view; we activate the current page only
                    foreach (PagePresenter pp in _pagePresenters)
                    {
                        pp.WasActivated = true;
                    }
                }
                
                
                ds.Instructions = string.Empty;
                ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/" + 
                    "\r\r/" + ds.GetPage("Identity").GetName() + "|Identity/" + 
                    "\r/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/" + "\r/" : "") +
                    ds.GetPage("Settings").GetName() + "|Settings/" + 
                    "\r/" + ds.GetPage("Help").GetName() + "|Help/";
            }
            catch (Exception)
            {
            }
        }

        public virtual bool WillActivate()
        {
			if (!_isSomeOtpAvailable)
			{				
				return false;
			}

            return true;
        }

		/// <summary>
		/// Set by CustomAction and consumed once by OnLoaded.
		/// </summary>
		private string _toBeSelected;
		
		// these parameteres can be used when calling at runtime into custom actions
		public virtual void CustomAction(string param)
		{
			// translate from string param to token param
			int index = param.IndexOf(':');
			if (index > -1 && param.Substring(0, index) == "TokenAdded")
			{
				_toBeSelected = param.Substring(index + 1);
			}
		}

        public virtual bool IsAvailable()
        {
            return true;
        }

		private bool _isSomeOtpAvailable;

		/// <summary>
		/// Details are shown only when there are detail rows and exactly one token is selected. The
		/// change event comes from the Details setter, not from this getter.
		/// </summary>
		public bool AreDetailsVisible
		{
			get
			{
				return _details.Count > 0 && tokenList.SelectedItems.Count == 1;
			}
		}

		TokenInfoData _tokens;
		public TokenInfoData Tokens
		{
			get
			{
				return _tokens;
			}
			set
			{
				_tokens = value;
				OnPropertyChanged("Tokens");
			}
		}

		DetailsInfoData _details;
		public DetailsInfoData Details
		{
			get
			{
				return _details;
			}
			set
			{
				_details = value;
				OnPropertyChanged("Details");
				OnPropertyChanged("AreDetailsVisible");
			}
		}
		
		bool _dirty;
		/// <summary>
		/// Setting the flag alone exports nothing. AutoExport checks it.
		/// </summary>
		public bool IsDirty
		{
			get
			{
				return _dirty;
			}
			set
			{
				_dirty = value;
				OnPropertyChanged("IsDirty");
			}
		}

		/// <summary>
		/// The first token whose name matches exactly is selected. The pending name is cleared even
		/// when nothing matches, so it applies only once.
		/// </summary>
		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			RefreshTokens();
			if (_toBeSelected != null)
			{
				// restore focus to the changed token
				foreach (TokenInfo ti in _tokens)
				{
					if (ti.Name == _toBeSelected)
					{
						tokenList.SelectedItem = ti;
						break;
					}
				}
				_toBeSelected = null;
			}
		}

		private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			RefreshDetails();
		}

		/// <summary>
		/// Any selection in the sending list view is undone right away, which keeps that list
		/// display-only.
		/// </summary>
		private void OnIgnoreSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ListView lview = sender as ListView;
			lview.SelectedItems.Clear();
		}

		private void OnOtpLink()
		{
			// The OtpSite policy overrides the link's own NavigateUri, and that URI is the
			// fallback.
			Process.Start(InfraTools.GetPolicy<string>("OtpSite", this.otpLink.NavigateUri.ToString()));
		}

		private void OnBralazoLink()
		{
			CultureInfo culture = new CultureInfo(UnmanagedUtils.InfraGetLangId());
			var url = InfraTools.GetPolicy<string>(Constants.UpgradeWebPage, Constants.UpgradeWebPageDefault) +
                string.Format("?lang={0}", CultureInfo.CreateSpecificCulture(culture.Name).Name);
            Process.Start(url);
        }

		private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
		{
			FocusHelper.Focus(this.tokenList);
		}

		/// <summary>
		/// A new collection is built instead of editing the old one. Assigning it through Tokens
		/// raises the change that rebinds the list.
		/// </summary>
		private void RefreshTokens()
		{
			TokenInfoData tokens = new TokenInfoData();
			DataSource ds = this.DataContext as DataSource;
			foreach (Token token in ds.IdentifiedUser.OtpTokens)
			{
				tokens.Add(new TokenInfo(token, this.tokenList, this));
			}
            this.Tokens = tokens;
			RefreshDetails();
			// AutoExport acts only if an edit has set IsDirty.
			AutoExport();
		}

		/// <summary>
		/// Details come from SelectedItem, which is the first selected token. With several tokens
		/// selected, rows are still built, but AreDetailsVisible hides them.
		/// </summary>
		private void RefreshDetails()
		{
			DetailsInfoData details = new DetailsInfoData();
			TokenInfo ti = this.tokenList.SelectedItem as TokenInfo;
			if (ti != null)
			{
				foreach (TokenDetail td in ti.OtpToken.Details)
				{
					details.Add(new DetailsInfo(td.mPropertyName, td.mPropertyValue, StockIcons.Info));
				}
			}
			this.Details = details;
		}

		// automatically export/backup
		public void AutoExport()
		{
			// The backup runs only when the command can execute. The flag is cleared either way,
			// so a skipped export is not tried again later.
			if (IsDirty)
			{
				if (MainWindow.AutoExportUser.CanExecute(null))
				{
					MainWindow.AutoExportUser.Execute(null);
				}
				IsDirty = false;
			}
		}

	}
}
