using System;
using System.Windows.Media.Imaging;

namespace ControlCenter
{
	/// <summary>
	/// A page of the Control Center. PageCache finds the pages of a module by this interface's
	/// full name and builds each with its parameterless constructor, then calls Initialize.
	/// </summary>
	public interface IPage
	{
		bool NeedsUserVerified();

		/// <summary>
		/// Asked before the page is left; page is the target (null when the window closes) and the
		/// page may veto the change or replace the target.
		/// </summary>
		bool IsChangePossible( ref object page );

		/// <summary>
		/// Checks if this page actually should be shown.
		/// </summary>
		bool WillActivate();

		void OnActivated( IPage lastPage );

		string GetName();

		string GetDescription();

		/// <summary>
		/// Ten entries, each a link text or null.
		/// </summary>
		Array GetLinks();

		BitmapSource GetIcon();

		BitmapSource GetIcon2();

		void LinkFired( byte number );

		PagePresenter GetPresenter();

		void Initialize( DataSource ds );

		double GetMaxHeight();

		double GetMaxWidth();

		string GetId();

		void CustomAction( string param );

		bool IsAvailable();
	}

	/// <summary>
	/// What a page that builds its own tiles keeps of each tile.
	/// </summary>
	public interface IPagePresenter
	{
		void Release();

		void SetLinks( string[] links );
	}
}
