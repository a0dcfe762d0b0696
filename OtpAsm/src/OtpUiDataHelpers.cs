/*
 * Wraps the OTP backend objects for binding. TokenInfo exposes a token's name, its module
 * description and a 32-pixel icon made from the token's icon handle. Renaming through TokenInfo
 * writes to the backend, marks the owning Otp page dirty and triggers its auto-export. A failed
 * rename shows the error and reverts the in-place edit box. DetailsInfo holds a fixed property,
 * value and icon row, and the two collection classes are the observable lists the Otp page binds
 * to.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

using ControlCenter;
using ControlCenter.Controls;
using VistaBridge.UI;

namespace OtpAsm
{
	// more nicely displayable
	public class TokenInfo
	{
		/// <summary>
		/// The list box and the owning page are kept so that the Name setter can find the edit box
		/// to revert and can mark the page dirty.
		/// </summary>
		public TokenInfo(QlClr.Otp.Token token, ListBox listBox, Otp otpPage)			
		{
			this._token = token;
			this._listBox = listBox;
			this._otpPage = otpPage;
		}

		QlClr.Otp.Token _token;
		ListBox _listBox;
		Otp _otpPage;

		public QlClr.Otp.Token OtpToken
		{
			get
			{
				return this._token;
			}
		}

		public string Name
		{
			get
			{
				return _token.Name;
			}
			// If the backend rejects the name, IsDirty and AutoExport are skipped. The error is
			// shown, and RevertChange makes the edit box restore the old text.
			set
			{
				// OTPUSER-233 OTP UTIL: get a C3 crash after entering an invalid name for the token
				try
				{
					// save in backend
					_token.Name = value;
					_otpPage.IsDirty = true;
					_otpPage.AutoExport();
					// UI will refresh now
				}
				catch (Exception ex)
				{
					InfraTools.ShowError(System.Windows.Application.Current.MainWindow, ex);
					// restore in caller
					var ipEditBox = InPlaceEditBox.FindInListBox(_listBox, this, "tokenName");
					ipEditBox.RevertChange = true;
				}
			}
		}

		public string Description
		{
			get
			{
				return this._token.OtpModule.Description;
			}
		}
				
		public BitmapSource Icon
		{
			get
			{
				return GetIcon(32);
			}
		}
		
		/// <summary>
		/// A size of 16 or less picks Icon16, 17 to 32 picks Icon32, and anything larger picks
		/// Icon48. The Icon property asks for 32 and so uses Icon32. A new bitmap is made on each
		/// call and frozen, which makes it read-only and usable across threads.
		/// </summary>
		private BitmapSource GetIcon(int size)
		{
			IntPtr iconPtr;
			if (size <= 16)
			{
				iconPtr = this._token.Icon16;
			}
			else if (size <= 32)
			{
				iconPtr = this._token.Icon32;
			}
			else
			{
				iconPtr = this._token.Icon48;
			}

			BitmapSource bs = Imaging.CreateBitmapSourceFromHIcon(iconPtr, System.Windows.Int32Rect.Empty, null);
			if (bs != null) bs.Freeze();
			return bs;
		}
	}

	/// <summary>
	/// An observable list, so the bound token list tracks the collection that RefreshTokens
	/// assigns.
	/// </summary>
	public class TokenInfoData : ObservableCollection<TokenInfo>
	{
		public TokenInfoData() : base()
		{}
	}

	/// <summary>
	/// A read-only row of one token detail. The Otp page fills the icon with the stock info icon.
	/// </summary>
	public class DetailsInfo
	{
		public DetailsInfo(string property, string value, BitmapSource icon)
		{
			this._property = property;
			this._value = value;
			this._icon = icon;
		}

		string _property;
		string _value;
		BitmapSource _icon;
		
		public string Property
		{
			get
			{
				return this._property;
			}
		}

		public string Value
		{
			get
			{
				return this._value;
			}
		}

		public BitmapSource Icon
		{
			get
			{
				return this._icon;
			}
		}
	}

	public class DetailsInfoData : ObservableCollection<DetailsInfo>
	{
		public DetailsInfoData() : base()
		{}
	}
}
