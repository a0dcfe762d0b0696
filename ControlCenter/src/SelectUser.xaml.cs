/*
 * Lists the users enrolled in the biometric framework and lets one be picked as the current user.
 * OnActivated rebuilds the Users collection and preselects the entry whose full name matches
 * DataSource.UserName. The SelectedUser index, bound from the view, then drives OnSelect, which
 * resolves the user id and navigates to the start page. WillActivate uses user policies and
 * elevation to decide whether the page is offered at all.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.ObjectModel;

using ControlCenter;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for SelectUser.xaml
    /// </summary>
    public partial class SelectUser : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Rebuilt on every activation; items are created from the enrolled users' names and
        /// domains.
        /// </summary>
        ObservableCollection<TUsers> _users;
        /// <summary>
        /// Index into _users, or -1 when nothing is selected.
        /// </summary>
        int _index;
        public SelectUser()
        {
            _users = new ObservableCollection<TUsers>();
            _index = -1;
            InitializeComponent();
        }
        public bool NeedsUserVerified()
        {
            return false;
        }
        public ObservableCollection<TUsers> Users
        {
            get
            {
                return _users;
            }
        }
        public int SelectedUser
        {
            get
            {
                return _index;
            }
            set
            {
                _index = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedUser"));
            }
        }
        /// <summary>
        /// Chooses between the per-user and the settings wording by whether DeviceBio is zero;
        /// before Initialize there is no DataSource and the text is empty.
        /// </summary>
        public string ExportAllText
        {
            get
            {
                DataSource ds = (DataSource)this.DataContext;
                if (ds != null)
                    return ds.BioFrame.DeviceBio == 0 ? InfraTools.GetString("ExportUser") : InfraTools.GetString("ExportSetting");
                return "";
            }
        }
        public string ImportAllText
        {
            get
            {
                DataSource ds = (DataSource)this.DataContext;
                if (ds != null)
                    return ds.BioFrame.DeviceBio == 0 ? InfraTools.GetString("ImportUser") : InfraTools.GetString("ImportSetting");
                return "";
            }
        }
        private void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(lstBox);
        }
        public void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)this.DataContext;
            OnPropertyChanged(new PropertyChangedEventArgs("ExportAllText"));
            OnPropertyChanged(new PropertyChangedEventArgs("ImportAllText"));
            OnPropertyChanged(new PropertyChangedEventArgs("IsElevated"));
			// Navigation links appear only for a verified user; otherwise the link area is
			// cleared.
			if (ds.IsUserVerified)
            {
                ds.Instructions = string.Empty;
                ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/\r\r"
                            + "/" + ds.GetPage("Identity").GetName() + "|Identity/\r"
                            + "/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/\r/" : "")
                            + ds.GetPage("Settings").GetName() + "|Settings/\r"
                            + "/" + ds.GetPage("Help").GetName() + "|Help/";
            }
            else
            {
                ds.Instructions = string.Empty;
                ds.Links = "";
            }
            // Clearing first keeps the list in step with the enrolled users when the page is
            // activated again.
            _users.Clear();
            List<QlClr.UserId> users = ds.BioFrame.EnrolledUsers;
            TUsers selected = null;
            TUsers current;
            foreach (QlClr.UserId u in users)
            {
                current = new TUsers(u.UserName, u.DomainName);
                _users.Add(current);
                // If several entries match, the last one wins; if none match, selected stays null.
                if (current.FullName == ds.UserName)
                    selected = current;

            }
            // IndexOf(null) returns -1 because every added item is non-null, so no match leaves
            // nothing selected.
            SelectedUser = _users.IndexOf(selected);
        }
        /// <summary>
        /// Elevation changes what IsElevated returns, so bindings are told to read it again.
        /// </summary>
        private void OnEdit(object sender, RoutedEventArgs e)
        {
			DataSource ds = (DataSource)this.DataContext;
			ds.Elevate();
			OnPropertyChanged(new PropertyChangedEventArgs("IsElevated"));
        }
        public bool IsChangePossible(ref object page)
        {
            return true;
        }
        public bool WillActivate()
        {
			// The page is not offered when all six user policies are 0, meaning none of these
			// user-management actions is permitted.
			if (
				InfraTools.GetUserPolicy("EnrollAnyUser") == 0 &&
				InfraTools.GetUserPolicy("DeleteAllUsers") == 0 &&
				InfraTools.GetUserPolicy("DeleteAnyUser") == 0 &&
				InfraTools.GetUserPolicy("ImportAnyUser") == 0 &&
				InfraTools.GetUserPolicy("ExportAnyUser") == 0 &&
				InfraTools.GetUserPolicy("EditAnyUser") == 0
				) return false;

			DataSource ds = (DataSource)this.DataContext;
			// Captured before any elevation attempt, so the result below reflects whether
			// elevation was possible at the start.
			bool wasPossible = InfraTools.IsElevationPossible;
			try
			{
                // Elevation is attempted only when it is possible and not yet in effect; any
                // exception it throws is ignored.
                if (InfraTools.IsElevationPossible && !ds.Settings.IsElevated)
                    ds.Elevate();
			}
			catch (Exception) { };
			// The page is offered when elevation was never possible, or when the settings now
			// report elevation.
			return !wasPossible || ds.Settings.IsElevated;
        }
		/// <summary>
		/// Administrator rights or elevated settings count as elevated; an exception yields false.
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
        public string GetName()
        {
            return InfraTools.GetString("SelectUser");
        }
        public string GetDescription()
        {
            return "";
        }
        public Array GetLinks()
        {
            return new string[10];
        }
        public System.Windows.Media.Imaging.BitmapSource GetIcon()
        {
            return null; 
        }
        public System.Windows.Media.Imaging.BitmapSource GetIcon2()
        {
            return null; 
        }
        public void LinkFired(byte number)
        {
        }
        public PagePresenter GetPresenter()
        {
            return null; 
        }
        /// <summary>
        /// Only stores the DataSource; the list itself is filled in OnActivated.
        /// </summary>
        public void Initialize(DataSource ds)
        {
            this.DataContext = ds;
        }
        public double GetMaxHeight()
        {
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Height;
        }
        public double GetMaxWidth()
        {
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Width;
        }
        public string GetId()
        {
            return "SelectUser";
        }
        public void CustomAction(string param)
        {
        }
        public virtual bool IsAvailable()
        {
            return true;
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
        /// Acts only on an index inside the list, so -1 or a stale index left after the list shrank
        /// is ignored.
        /// </summary>
        private void OnSelect(object sender, RoutedEventArgs e)
        {
            DataSource ds = (DataSource)this.DataContext;
            if (_index != -1 && _users.Count > _index)
            {
                ds.CurrentUserId = ds.BioFrame.GetUserId(_users[_index].Username, _users[_index].Domain);
                ds.CurrentPage = ds.StartPage;
            }
        }
    }
}
