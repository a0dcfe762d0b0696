/*
 * Control that displays an exception: setting Exception fills Description, Hint and a Details list
 * with one code-and-message row per exception in the inner-exception chain. The static constructor
 * registers the dependency properties and points the default style key at this type, so the look
 * comes from a theme style for Error.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ControlCenter
{
	public class Error : Control
	{
		static Error()
		{
			ExceptionProperty = DependencyProperty.Register("Exception", typeof(Exception), typeof(Error), new FrameworkPropertyMetadata((null), OnErrorChanged));
			DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(Error));
			HintProperty = DependencyProperty.Register("Hint", typeof(string), typeof(Error));
			DetailsProperty = DependencyProperty.Register("Details", typeof(ObservableCollection<ErrorRecord>), typeof(Error));
			IconProperty = DependencyProperty.Register("Icon", typeof(BitmapSource), typeof(Error));
			DetailsNameProperty = DependencyProperty.Register("DetailsName", typeof(string), typeof(Error));

			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(Error), new FrameworkPropertyMetadata(typeof(Error)));
		}

		/// <summary>
		/// Description starts as the outer message, or null when the exception is cleared. It is
		/// replaced by the message of any exception in the chain whose Data contains IMPORTANT,
		/// with the innermost such exception winning. Hint is read only from the outermost
		/// exception.
		/// </summary>
		static void OnErrorChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			Error ctlErr = (Error)sender;
			Exception ex = (Exception)e.NewValue;

			ctlErr.Description = ex?.Message;
			if(ex != null && ex.Data.Contains("HINT")) {
				ctlErr.Hint = ex.Data["HINT"] as string;
			}

			ObservableCollection<ErrorRecord> details = new ObservableCollection<ErrorRecord>();
			while(ex != null) {
				object errCode = null;
				if(ex.Data.Contains("ERRCODE")) {
					errCode = ex.Data["ERRCODE"];
				}
				if(ex.Data.Contains("IMPORTANT")) {
					ctlErr.Description = ex.Message;
				}

				// An ERRCODE entry must hold a boxed UInt32 for the cast below. A missing code
				// becomes UInt32.MaxValue, shown as FFFFFFFF, and a code of 255 would be shown as
				// FF.
				string strErrCode = "";
				if(errCode == null)
					errCode = UInt32.MaxValue;
				strErrCode = ((UInt32)errCode).ToString("X");

				details.Add(new ErrorRecord(strErrCode, ex.Message));
				ex = ex.InnerException;
			}
			ctlErr.Details = details;
		}

		public static DependencyProperty ExceptionProperty, DescriptionProperty, HintProperty, DetailsProperty, IconProperty, DetailsNameProperty;

		public Exception Exception
		{
			get { return (Exception)GetValue(ExceptionProperty); }
			set { SetValue(ExceptionProperty, value); }
		}

		public string Hint
		{
			get { return (string)GetValue(HintProperty); }
			set { SetValue(HintProperty, value); }
		}

		public string Description
		{
			get { return (string)GetValue(DescriptionProperty); }
			set { SetValue(DescriptionProperty, value); }
		}

		public ObservableCollection<ErrorRecord> Details
		{
			get { return (ObservableCollection<ErrorRecord>)GetValue(DetailsProperty); }
			set { SetValue(DetailsProperty, value); }
		}

		public BitmapSource Icon
		{
			get { return (BitmapSource)GetValue(IconProperty); }
			set { SetValue(IconProperty, value); }
		}

		public string DetailsName
		{
			get { return (string)GetValue(DetailsNameProperty); }
			set { SetValue(DetailsNameProperty, value); }
		}

		/// <summary>
		/// One row of the details list; CodeTitle and TextTitle return the localized column
		/// captions on every row.
		/// </summary>
		public struct ErrorRecord
		{
			string _code;
			string _text;

			public ErrorRecord(string code, string text)
			{
				_code = code;
				_text = text;
			}

			public string Code
			{
				get { return _code; }
				set { _code = value; }
			}

			public string Text
			{
				get { return _text; }
				set { _text = value; }
			}

			public string CodeTitle
			{
				get { return InfraTools.GetString("ErrorCodeTitle"); }
			}

			public string TextTitle
			{
				get { return InfraTools.GetString("ErrorTextTitle"); }
			}
		}
	}
}
