using System;
using System.Windows;
using System.Windows.Controls;
using ControlCenter.Infrastructure.Tools;

namespace ControlCenter
{
	/// <summary>
	/// Warns that the Windows biometric logon is switched off, so no finger can be enrolled.
	/// </summary>
	public class W7LogonWarning : TextBlock
	{
		public W7LogonWarning()
		{
			Text = InfraTools.GetString( "W7BioOff" );
			TextWrapping = TextWrapping.Wrap;
			Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Raised after each check, so the page re-reads what depends on the Windows state.
		/// </summary>
		public event EventHandler Refreshed;

		public void Refresh()
		{
			Visibility = Win7Tools.IsWinBio() && !Win7Tools.IsWin7BiometricsOn() ? Visibility.Visible : Visibility.Collapsed;
			if ( Refreshed != null )
				Refreshed( this, EventArgs.Empty );
		}
	}
}
