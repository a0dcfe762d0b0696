using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ControlCenter
{
	/// <summary>
	/// A page that leads to other pages, as SettingsAdvanced does: a dashboard of the child pages'
	/// presenters, one link per child, and the common link bar. Children that GetPage does not
	/// give (absent, hidden or unavailable) are left out, so link indexes stay dense.
	/// </summary>
	public abstract class HubPage : UserControl, IPage, INotifyPropertyChanged
	{
		/// <summary>
		/// Presenters handed out by GetPresenter, so Initialize can push links to them; each
		/// removes itself on release.
		/// </summary>
		List<IPagePresenter> _pagePresenters;
		List<IPage> _children;
		ObservableCollection<UIElement> _presenters;
		Dashboard _dash;
		string _id, _nameId, _icon;
		string[] _childIds;
		protected string[] _links;

		protected HubPage( string id, string nameId, string icon, params string[] childIds )
		{
			_id = id;
			_nameId = nameId;
			_icon = icon;
			_childIds = childIds;
			_presenters = new ObservableCollection<UIElement>();
			_children = new List<IPage>();
			_pagePresenters = new List<IPagePresenter>();
			_links = new string[10];

			_dash = new Dashboard();
			_dash.SetBinding( Dashboard.PresentersProperty, new Binding( "Presenters" ) { Source = this } );
			Content = _dash;
			IsVisibleChanged += OnVisibilityChange;
		}

		public ObservableCollection<UIElement> Presenters
		{
			get { return _presenters; }
		}

		protected int ChildCount
		{
			get { return _children.Count; }
		}

		public bool NeedsUserVerified()
		{
			return false;
		}

		/// <summary>
		/// Link N opens the Nth child page; other numbers are ignored.
		/// </summary>
		public virtual void LinkFired( byte number )
		{
			DataSource ds = (DataSource)DataContext;
			if ( _children.Count > number )
				ds.CurrentPage = _children[number];
		}

		public bool IsChangePossible( ref object page )
		{
			return true;
		}

		public string GetName()
		{
			return InfraTools.GetString( _nameId );
		}

		public string GetDescription()
		{
			return InfraTools.GetString( _nameId + "Desc" );
		}

		public Array GetLinks()
		{
			return _links;
		}

		public BitmapSource GetIcon()
		{
			BitmapImage icon = new BitmapImage();
			icon.BeginInit();
			icon.UriSource = new Uri( Skin.GetSkinPath() + "/" + _icon, UriKind.RelativeOrAbsolute );
			icon.EndInit();
			return icon;
		}

		public BitmapSource GetIcon2()
		{
			return null;
		}

		public PagePresenter GetPresenter()
		{
			PagePresenter presenter = new PagePresenter();
			presenter.ChildPage = this;
			presenter.OnRelease += new ReleasedEventHandler( delegate( IPagePresenter target )
			{
				_pagePresenters.Remove( target );
			} );
			_pagePresenters.Add( presenter );
			return presenter;
		}

		public void Initialize( DataSource ds )
		{
			DataContext = ds;
			_links = new string[10];
			int index = 0;
			foreach ( string id in _childIds )
			{
				IPage page = ds.GetPage( id );
				if ( page != null && index < _links.Length )
				{
					// A child with no tile (SelectUser, EnrollmentType) still gets its link.
					PagePresenter presenter = page.GetPresenter();
					if ( presenter != null )
						_presenters.Add( presenter );
					_children.Add( page );
					_links[index++] = page.GetName();
				}
			}
			AddLinks( index );

			// Presenters created before Initialize still hold the old link array.
			foreach ( IPagePresenter p in _pagePresenters )
				p.SetLinks( _links );
			OnPropertyChanged( new PropertyChangedEventArgs( "Presenters" ) );
		}

		/// <summary>
		/// Links after those of the child pages, starting at index.
		/// </summary>
		protected virtual void AddLinks( int index )
		{
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged( PropertyChangedEventArgs e )
		{
			if ( PropertyChanged != null )
				PropertyChanged( this, e );
		}

		public virtual double GetMaxHeight()
		{
			Measure( new Size( Double.PositiveInfinity, Double.PositiveInfinity ) );
			return DesiredSize.Height;
		}

		public virtual double GetMaxWidth()
		{
			Measure( new Size( Double.PositiveInfinity, Double.PositiveInfinity ) );
			return DesiredSize.Width;
		}

		public string GetId()
		{
			return _id;
		}

		public virtual void OnActivated( IPage lastPage )
		{
			DataSource ds = (DataSource)DataContext;
			ds.Instructions = InfraTools.GetString( _nameId + "Instr" );
			ds.Links = "/" + ds.GetPage( "StartPage" ).GetName() + "|StartPage/\r\r"
						+ "/" + ds.GetPage( "Identity" ).GetName() + "|Identity/\r"
						+ "/" + ( ds.GetPage( "Applications" ).WillActivate() ? ds.GetPage( "Applications" ).GetName() + "|Applications/\r/" : "" )
						+ ds.GetPage( "Settings" ).GetName() + "|Settings/\r"
						+ "/" + ds.GetPage( "Help" ).GetName() + "|Help/";
		}

		public virtual bool WillActivate()
		{
			return true;
		}

		public virtual void CustomAction( string param )
		{
		}

		public virtual bool IsAvailable()
		{
			return true;
		}

		void OnVisibilityChange( object sender, DependencyPropertyChangedEventArgs e )
		{
			FocusHelper.Focus( _dash );
		}
	}

	/// <summary>
	/// The first page: the other four hubs.
	/// </summary>
	public class StartPage : HubPage
	{
		public StartPage() : base( "StartPage", "Start", "cstart.png", "Identity", "Applications", "Settings", "Help" ) { }
	}

	public class Identity : HubPage
	{
		public Identity() : base( "Identity", "Identity", "cidentit.png", "HandsPage", "Status", "SelectUser", "TBXPassword" ) { }
	}

	/// <summary>
	/// Shown only when at least one application module gives a page.
	/// </summary>
	public class Applications : HubPage
	{
		public Applications() : base( "Applications", "Applications", "capplic.png", "PbMain", "SpgMain", "OtpMain", "PersonalSafe", "AppLauncher", "EWallet" ) { }

		public override bool WillActivate()
		{
			return ChildCount > 0;
		}
	}

	public class Settings : HubPage
	{
		public Settings() : base( "Settings", "Settings", "csetting.png", "Sound", "Scrolling", "SelectSkin", "EnrollmentType", "SettingsAdvanced" ) { }
	}

	/// <summary>
	/// The licence page and, as its last link, the help file. Its link bar also offers to
	/// register the product and, in the not-full version, to upgrade it.
	/// </summary>
	public class Help : HubPage
	{
		public Help() : base( "Help", "Help", "chelp.png", "LicensePage" ) { }

		public override void OnActivated( IPage lastPage )
		{
			base.OnActivated( lastPage );

			DataSource ds = (DataSource)DataContext;
			if ( !ds.IsProductRegistered )
				ds.Links += "\r\r/" + InfraTools.GetString( "RegisterProduct" ) + "|RegisterProduct/";
			if ( !ds.IsFullVersion )
				ds.Links += "\r/" + InfraTools.GetString( "UpgradeProduct" ) + "|UpgradeProduct/";
		}

		protected override void AddLinks( int index )
		{
			_links[index] = InfraTools.GetString( "HelpFile" );
		}

		public override void LinkFired( byte number )
		{
			if ( number == ChildCount )
				System.Windows.Forms.Help.ShowHelp( null, HelpProvider.HelpNamespace );
			else
				base.LinkFired( number );
		}
	}
}
