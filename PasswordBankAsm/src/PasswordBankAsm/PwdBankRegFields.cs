/*
 * Shows the fields of a registration as a list with one row per field, with columns for name,
 * type, filled value and fill option. Setting Registration rebuilds the rows from the web or
 * dialog registration's field list and wraps each field in a RegFieldInfo. It then rebuilds the
 * Summary and measures the column widths. Each RegFieldInfo writes the user's choices straight
 * back into its RegistrationField and raises RegistrationChanged, which the control relays after
 * rebuilding the summary. Column widths are computed properties, and ChangeColumns only raises
 * notifications so that bindings read them again. The mouse wheel is handed to the parent once the
 * list cannot scroll further.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using PasswordBankClr;
using System;
using ControlCenter;

namespace PasswordBankAsm
{
	public partial class PwdbankRegfields : UserControl, INotifyPropertyChanged
	{
		#region Public properties

		//
		// PASSWORD BANK REFFIELDS
		//
		private RegFieldsData _regFieldsData;
		/// <summary>
		/// Backing field for Registration. The setter fills the row list from it and then derives
		/// the column visibility.
		/// </summary>
		private Registration _registration;
		public Registration Registration
		{
			get { return _registration; }
			set
			{
				_registration = value;
				// The rows must be rebuilt before the Show* flags are set, because
				// IsSimpleRegistration reads the rows that RetrieveRegFields creates.
				RetrieveRegFields();
				ShowFieldNames = HasFieldNames;
				// The type column is shown exactly when names are hidden, so one of the two
				// identifying columns is always visible.
				ShowFieldTypes = !HasFieldNames;
				// The options column is hidden when no row is in a special state.
				ShowFieldActions = !IsSimpleRegistration;
				OnPropertyChanged("Registration");
				OnPropertyChanged("IsWebRegistration");
				OnPropertyChanged("HasFieldNames");
				OnPropertyChanged("IsSimpleRegistration");
			}
		}
		/// <summary>
		/// False both for null and for dialog registrations.
		/// </summary>
		public bool IsWebRegistration { get { return (Registration != null && Registration is WebRegistration); } }

		//
		// SUMMARY
		//
		public static readonly DependencyProperty SummaryProperty = DependencyProperty.Register("Summary", typeof(SummaryData), typeof(PwdbankRegfields));
		/// <summary>
		/// RefreshSummary assigns a new SummaryData object here on every rebuild instead of
		/// changing the old one, so bindings see a new value.
		/// </summary>
		public SummaryData Summary { get { return (SummaryData)GetValue(SummaryProperty); } set { SetValue(SummaryProperty, value); } }

		//
		// COLUMN VISIBILITY
		//
		private bool _showFieldTypes;
		/// <summary>
		/// Each Show* setter raises BaseWidth and all four width properties, because the computed
		/// widths depend on which columns are visible.
		/// </summary>
		private bool _showFieldNames;
		private bool _showFieldActions;
		/// <summary>
		/// The setter notifies even when the value is unchanged.
		/// </summary>
		public bool ShowFieldTypes
		{
			get { return _showFieldTypes; }
			set
			{
				_showFieldTypes = value;
				OnPropertyChanged("ShowFieldTypes");
				OnPropertyChanged("BaseWidth");
				ChangeColumns();
			}
		}
		public bool ShowFieldNames
		{
			get { return _showFieldNames; }
			set
			{
				_showFieldNames = value;
				OnPropertyChanged("ShowFieldNames");
				OnPropertyChanged("BaseWidth");
				ChangeColumns();
			}
		}
		public bool ShowFieldActions
		{
			get { return _showFieldActions; }
			set
			{
				_showFieldActions = value;
				OnPropertyChanged("ShowFieldActions");
				OnPropertyChanged("BaseWidth");
				ChangeColumns();
			}
		}

		//
		// ENABLE STATES
		//
		public bool HasFieldNames { get { return IsWebRegistration || (Registration != null && (Registration.mFlags & RegFlags.SHOW_FLDNAMES) != 0); } }
		/// <summary>
		/// True when the list is null, empty or has no special row, so a registration with no
		/// fields counts as simple.
		/// </summary>
		public bool IsSimpleRegistration
		{
			get
			{
				if (_regFieldsData != null)
					foreach (RegFieldInfo rfi in _regFieldsData)
						if (rfi.IsSpecial) return false;
				return true;
			}
		}

		//
		// WIDTHS
		//
		public double WidthOfFieldName { get { return ShowFieldNames ? _minNameWidth + 20 : 0; } set { /* varje gång vi ska sätta en bindning händer riktigt obehagliga saker (jfr debuggning + v-radbrytning) */ } }
		/// <summary>
		/// The measured widest type name plus 20 of padding when visible, otherwise 0 so the column
		/// collapses. Like the other width setters, this one discards the value, and the getter
		/// always computes the width.
		/// </summary>
		public double WidthOfFieldType { get { return ShowFieldTypes ? _minTypeWidth + 20 : 0; } set { /* varje gång vi ska sätta en bindning händer riktigt obehagliga saker (jfr debuggning + v-radbrytning) */ } }
		/// <summary>
		/// The space left after the other columns and a 30 margin, kept between 150 and 400. For
		/// example, a total of 800 with name 120, type 0 and options 200 gives 450, which is cut to
		/// 400. A total of 400 gives 50, which is raised to 150.
		/// </summary>
		public double WidthOfFilledValue { get { return Math.Min(400, Math.Max(150, TotalWidth - WidthOfFieldName - WidthOfFieldType - WidthOfOptions - 30)); } set { /* varje gång vi ska sätta en bindning händer riktigt obehagliga saker (jfr debuggning + v-radbrytning) */ } }
		/// <summary>
		/// The widest option label plus 40, which leaves room for the combo box around the text.
		/// </summary>
		public double WidthOfOptions { get { return ShowFieldActions ? _minOptionWidth + 40 : 0; } set { /* varje gång vi ska sätta en bindning händer riktigt obehagliga saker (jfr debuggning + v-radbrytning) */ } }
		/// <summary>
		/// ActualWidth is 0 before the first layout pass, so WidthOfFilledValue then falls back to
		/// its minimum of 150.
		/// </summary>
		private double TotalWidth { get { return listview.ActualWidth; } }
		/// <summary>
		/// Set by MeasureOptionsColumn as the widest measured text of each column, in
		/// device-independent units.
		/// </summary>
		private double _minOptionWidth;
		private double _minTypeWidth;
		private double _minNameWidth;

		#endregion

		#region INotifyPropertyChanged/events

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// The handler is copied to a local first, so the null check and the call use the same
		/// delegate.
		/// </summary>
		protected void OnPropertyChanged(string name)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(name));
		}

		#endregion

		/// <summary>
		/// The Show* setters run before InitializeComponent. Nothing is subscribed to
		/// PropertyChanged yet, so they only store the flags. _reentrantList must exist before the
		/// wheel handler can run.
		/// </summary>
		public PwdbankRegfields()
		{
			ShowFieldTypes = false;
			ShowFieldNames = true;
			ShowFieldActions = true;
			_reentrantList = new ArrayList();
			InitializeComponent();
		}

		#region Private callbacks

		private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Every selection is cleared at once, so rows never stay selected.
			listview.SelectedItems.Clear();
		}

		private void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			// A resize changes ActualWidth, so the widths are announced again and the filled-value
			// column follows the new size.
			ChangeColumns();
		}

		private void ChangeColumns()
		{
			OnPropertyChanged("WidthOfFieldName");
			OnPropertyChanged("WidthOfFieldType");
			OnPropertyChanged("WidthOfFilledValue");
			OnPropertyChanged("WidthOfOptions");
		}


		public event EventHandler RegistrationChanged;
		/// <summary>
		/// The summary is rebuilt before outer listeners are told, so they see the updated Summary.
		/// The sender passed on is the row's RegFieldInfo, or the clicked element when this is
		/// called from OnInvalidOtpClicked.
		/// </summary>
		private void OnRegistrationChanged(object sender, EventArgs e)
		{
			RefreshSummary();
			if (RegistrationChanged != null)
				RegistrationChanged(sender, e);
		}

		//
		// HANDLE UI-IRREGULARITIES
		//

		/// <summary>
		/// Hentar scrollcontrol fr vyn (sista LayoutUpdated ger grejen)
		/// </summary>
		ScrollViewer _lvScrollControl;
		/// <summary>
		/// Takes the list's first visual child as a Decorator and its child as the ScrollViewer. It
		/// runs on every layout pass and keeps the latest result. If the template has a different
		/// shape the field stays null, and wheel forwarding is then skipped.
		/// </summary>
		private void OnLayoutUpdated(object sender, EventArgs e)
		{
			if (VisualTreeHelper.GetChildrenCount(listview) > 0)
			{
				Decorator decorator = VisualTreeHelper.GetChild(listview, 0) as Decorator;
				if (decorator != null)
				{
					_lvScrollControl = decorator.Child as ScrollViewer;
				}
			}
		}

		/// <summary>
		/// Holds the copies of wheel events that are being raised again. When such a copy comes
		/// back into OnPreviewMouseWheel it is found here and ignored, which stops endless
		/// recursion.
		/// </summary>
		private ArrayList _reentrantList;
		/// <summary>
		/// Roterar musrullning till fönstret om listan har scroll-noll eller scroll-max
		/// </summary>
		private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (!e.Handled && sender != null && _lvScrollControl != null && !_reentrantList.Contains(e))
			{
				// Bubbla ev undantag (ex combobox) som inte denna lista dirigerar till sitt eget handlingsutrymme
				MouseWheelEventArgs mouseEventArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
				// The copy is raised as the tunnelling preview event from the original source, so
				// inner controls get it first and can mark it handled. It is added to the list
				// before raising and removed after.
				mouseEventArgs.RoutedEvent = UIElement.PreviewMouseWheelEvent;
				mouseEventArgs.Source = sender;
				UIElement eOrg = e.OriginalSource as UIElement;
				_reentrantList.Add(mouseEventArgs);
				eOrg.RaiseEvent(mouseEventArgs);
				_reentrantList.Remove(mouseEventArgs);

				// Också listan fick inte tag i event
				if (!mouseEventArgs.Handled)
				{
					// Flytta ev upp till fönstret när listan är i ändläge
					if ((e.Delta > 0 && _lvScrollControl.VerticalOffset == 0) ||
						(e.Delta <= 0 && _lvScrollControl.VerticalOffset >= _lvScrollControl.ExtentHeight - _lvScrollControl.ViewportHeight))
					{
						// The original event is marked handled so the list itself does not scroll.
						// A new bubbling MouseWheel event is raised on the parent instead. A
						// positive Delta means scrolling up, so with offset 0 and Delta 120 the
						// wheel goes up to the parent. ExtentHeight minus ViewportHeight is the
						// largest offset.
						e.Handled = true;
						MouseWheelEventArgs e2 = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
						e2.RoutedEvent = UIElement.MouseWheelEvent;
						e2.Source = sender;
						// The sender is cast to Control, and its logical Parent receives the
						// forwarded event.
						UIElement eParent = ((Control)sender).Parent as UIElement;
						eParent.RaiseEvent(e2);
					}
				}
			}
		}

		/// <summary>
		/// Visas när man klickar på meddelandet som är knutet till ogiltigt OTP-fält
		/// </summary>
		private void OnInvalidOtpClicked(object sender, RoutedEventArgs e)
		{
			// The clicked element's DataContext is the row it belongs to.
			RegFieldInfo rfi = (RegFieldInfo)((FrameworkElement)sender).DataContext;
			if (rfi.IsOtp && !rfi.IsOtpValid && QlClr.Otp.Module.IsSomeAvailable())
			{
				// Stega vidare bara om usern har taggar
				DataSource ds = (DataSource)DataContext;
				// If the user has tokens, the row is marked valid, which hides the message, and
				// the summary is refreshed. Otherwise the DataSource switches to the "OtpImport"
				// page.
				if (ds.IdentifiedUser.OtpTokens.Count > 0)
				{
					// Skippa detta fält av synlighetsskäl (man kollar trots ifyllda taggar)
					rfi.IsOtpValid = true;
					OnRegistrationChanged(sender, e);
				}
				else
					ds.CurrentPage = ds.GetPage("OtpImport");
			}
		}

		/// <summary>
		/// Visas när man klickar på meddelandet som är knutet tillögiltig e-plånbokspost
		/// </summary>
		private void OnInvalidEWalletClicked(object sender, RoutedEventArgs e)
		{
			// Switches the DataSource to the "EWallet" page.
			DataSource ds = (DataSource)DataContext;
			ds.CurrentPage = ds.GetPage("EWallet");
		}

		#endregion

		#region Transfer from PasswordBank to view

		private void RetrieveRegFields()
		{
			// The list expects its ItemsSource to be a RegFieldsData. It is cleared and refilled
			// in place, so the binding keeps the same collection.
			_regFieldsData = listview.ItemsSource as RegFieldsData;
			_regFieldsData.Clear();

			// Stays null for registrations that are neither web nor dialog, which leaves the list
			// empty.
			ArrayList ralRegFields = null;
			WebRegistration webr = Registration as WebRegistration;
			if (webr != null)
			{
				ralRegFields = webr.mFields;
			}
			else
			{
				DlgRegistration dlgr = Registration as DlgRegistration;
				if (dlgr != null)
				{
					ralRegFields = dlgr.mFields;
				}
			}
			
			if (ralRegFields != null)
			{
				DataSource ds = (DataSource)DataContext;
				foreach (RegistrationField f in ralRegFields)
				{
					// Dialog rows read this flag in RegFieldInfo.Name. Web rows show their name
					// regardless.
					bool showFieldNames = (Registration.mFlags & RegFlags.SHOW_FLDNAMES) != 0;
					RegFieldInfo rfi = new RegFieldInfo(f, ds, showFieldNames);
					// Every row reports its edits through this control, which rebuilds the summary
					// and passes them on.
					rfi.RegistrationChanged += OnRegistrationChanged;
					_regFieldsData.Add(rfi);
				}
			}
			// The summary and the column measurements are built only after all rows are in the
			// list.
			RefreshSummary();
			MeasureOptionsColumn();
		}

		private void RefreshSummary()
		{
			// Only remembered fields are listed. Text fields use their Value. Selectable fields
			// use the label at ValueSelected when it is in range, so a checkbox with ValueSelected
			// 1 shows the unchecked label. Every other field, such as a list box, gets "".
			// Password fields are replaced by PasswordInput's masked form.
			SummaryData summary = new SummaryData();
			foreach (RegFieldInfo rfi in _regFieldsData)
			{
				if (rfi.IsRemembered)
				{
					string strValue = "";
					if (rfi.IsEditable)
						strValue = rfi.Value;
					else if (rfi.IsSelectable && rfi.Values != null && rfi.ValueSelected < rfi.Values.Count)
						strValue = rfi.Values[rfi.ValueSelected];
					if (rfi.IsPassword)
						strValue = new PasswordInput() {Text = strValue}.MaskedText;
					summary.Add(new SummaryInfo(rfi.Name, strValue));
				}
			}
			Summary = summary;
		}

		private void MeasureOptionsColumn()
		{
			// All three minimums restart from 0 and take the maximum over every row. The columns
			// are announced once at the end.
			_minOptionWidth = _minTypeWidth = _minNameWidth = 0;
			foreach (RegFieldInfo rfi in _regFieldsData)
			{
				foreach (RegFieldOptionInfo rfoi in rfi.Options)
				{
					_minOptionWidth = Math.Max(_minOptionWidth, MeasureWidthForText(rfoi.Text));
				}
				_minTypeWidth = Math.Max(_minTypeWidth, MeasureWidthForText(rfi.TypeName));
				_minNameWidth = Math.Max(_minNameWidth, MeasureWidthForText(rfi.Name));
			}
			ChangeColumns();
		}

		private double MeasureWidthForText(string text)
		{
			// Don't know how to point at resource directly...
			Typeface typeface = new Typeface(this.FontFamily, this.FontStyle, this.FontWeight, this.FontStretch);
			// Measures the text with the control's own font and the current culture. Width is in
			// device-independent units.
			FormattedText ft = new FormattedText(text, System.Threading.Thread.CurrentThread.CurrentCulture, System.Windows.FlowDirection.LeftToRight, typeface, this.FontSize, this.Foreground);
			return ft.Width;
		}

		/// <summary>
		/// Row view model for one RegistrationField. _wf and _df hold the same field cast to
		/// WebField or DlgField, each null when the field is not that type. Setters write through
		/// to the field and raise RegistrationChanged so the owning control can refresh.
		/// </summary>
		public class RegFieldInfo : INotifyPropertyChanged
		{
			private RegistrationField _f;
			private WebField _wf;
			private DlgField _df;
			private DataSource _ds;
			private bool _showFieldNames;
			/// <summary>
			/// The last plain text of the field, restored when the user returns to FillAsShown or
			/// leaves a special state.
			/// </summary>
			private string _lastFilledValue;
			private ObservableCollection<RegFieldOptionInfo> _options;

			public RegFieldInfo(RegistrationField f, DataSource ds, bool showFieldNames)
			{
				_f = f;
				_wf = f as WebField;
				_df = f as DlgField;
				_ds = ds;
				_showFieldNames = showFieldNames;
				// Taken from the field text only for FILL_UNIQUE. Other fill types keep codes in
				// mFieldText, such as a token id, an e-wallet guid, a question or a Windows
				// variable name.
				_lastFilledValue = _f.mFillType == FillType.FILL_UNIQUE ? _f.mFieldText : "";
				_lastTemplateQuestion = "";

				//
				// Create fill options list
				//
				_options = new ObservableCollection<RegFieldOptionInfo>();
				// The first two options always exist, so index 0 is FillAsShown and index 1 is
				// DontRemember. Their labels differ for selectable fields. The remaining options
				// are offered only for text fields, and generated-password, e-wallet and OTP
				// options only when the user has such data.
				bool isSelectable = IsSelectable;
				_options.Add(new RegFieldOptionInfo(UserOptions.FillAsShown, isSelectable ? InfraTools.GetString("PbOptSetTo") : InfraTools.GetString("PbOptFillAsShown")));
				_options.Add(new RegFieldOptionInfo(UserOptions.DontRemember, isSelectable ? InfraTools.GetString("PbOptDontSet") : InfraTools.GetString("PbOptDontRemember")));
				if (IsEditable)
				{
					_options.Add(new RegFieldOptionInfo(UserOptions.WindowsUsername, InfraTools.GetString("PbOptWindowsUsername")));
					_options.Add(new RegFieldOptionInfo(UserOptions.WindowsPassword, InfraTools.GetString("PbOptWindowsPassword")));
					_options.Add(new RegFieldOptionInfo(UserOptions.WindowsDomain, InfraTools.GetString("PbOptWindowsDomain")));
					if (_ds.IdentifiedUser.GeneratedPasswords.Count > 0)
					{
						_options.Add(new RegFieldOptionInfo(UserOptions.GeneratedPassword, InfraTools.GetString("PbOptGeneratedPassword")));
					}
					if (_ds.IdentifiedUser.EWallet.Length > 0)
					{
						_options.Add(new RegFieldOptionInfo(UserOptions.EwalletField, InfraTools.GetString("PbOptEwalletField")));
					}
					if (_ds.IdentifiedUser.OtpTokens.Count > 0)
					{
						_options.Add(new RegFieldOptionInfo(UserOptions.OtpCode, InfraTools.GetString("PbOptOtpCode")));
					}
					bool hasAskOption = true;
					if (hasAskOption)
					{
						_options.Add(new RegFieldOptionInfo(UserOptions.AskText, InfraTools.GetString("PbOptAskText")));
						if (_ds.IdentifiedUser.OtpTokens.Count > 0)
						{
							_options.Add(new RegFieldOptionInfo(UserOptions.AskOtp, InfraTools.GetString("PbOptAskOtpCode")));
						}
					}
				}

				//
				// Create values list
				//
				if (IsSelectable)
				{
					// Each value's index is what ValueSelected stores. For checkboxes, 0 is
					// checked, 1 unchecked and 2 indeterminate, the same mapping the ValueSelected
					// setter turns back into a check state.
					_values = new ObservableCollection<string>();
					switch (Type)
					{
						case FieldType.FT_IECHECKBOX:
							_values.Add(InfraTools.GetString("PbValsChecked"));
							_values.Add(InfraTools.GetString("PbValsUnchecked"));
							_valueSel = _f.mChecked == CheckBoxState.CBS_CHECKED ? 0 : 1;
							break;
						case FieldType.FT_IECHECKBOX3STATE:
							_values.Add(InfraTools.GetString("PbValsChecked"));
							_values.Add(InfraTools.GetString("PbValsUnchecked"));
							_values.Add(InfraTools.GetString("PbValsGrayed"));
							switch (_f.mChecked)
							{
								case CheckBoxState.CBS_CHECKED: _valueSel = 0; break;
								case CheckBoxState.CBS_UNCHECKED: _valueSel = 1; break;
								case CheckBoxState.CBS_INDETERMINATE: _valueSel = 2; break;
								default: throw new NotSupportedException();
							}
							break;
						case FieldType.FT_IECOMBOBOX:
						case FieldType.FT_IERADIOBUTTON:
							// Combo and radio values come only from web fields. An option's text
							// is used when its name is empty, and _valueSel takes the index of the
							// last selected option in mOptions.
							if (_wf != null)
							{
								for (int i = 0; i < _wf.mOptions.Count; i++)
								{
									WebOptionElement option = _wf.mOptions[i] as WebOptionElement;
									if (option != null)
									{
										string strName = option.mName;
										if (strName.Length == 0)
											strName = option.mText;
										_values.Add(strName);
										if (option.mSelected)
											_valueSel = i;
									}
								}
							}
							break;
						default:
							throw new NotSupportedException();
					}
				}

				//
				// Set the option corresponding to the fieldtype
				//
				UserOptions selectedOption = UserOptions.FillAsShown;

				// Maps the stored fill type to the starting option and special flags. No one is
				// subscribed during construction, so the setters here only change state and the
				// field text.
				switch (_f.mFillType)
				{
					case FillType.FILL_SAME:
						selectedOption = UserOptions.DontRemember;
						break;
					case FillType.FILL_UNIQUE:
						selectedOption = UserOptions.FillAsShown;
						// Text equal to one of the user's generated passwords is treated as the
						// generated-password option. Setting IsSpg first selects the remembered
						// index 0 and writes that password into Value. The SpgSelected line then
						// replaces it with the matched one.
						PasswordsData passwords = SpgSelector.GetUserPasswords(_ds.IdentifiedUser);
						foreach (SpgSelector.PasswordInfo pi in passwords)
						{
							if (pi.Password == _f.mFieldText)
							{
								selectedOption = UserOptions.GeneratedPassword;
								IsSpecial = IsSpg = true;
								SpgSelected = passwords.IndexOf(pi);
								break;
							}
						}
						break;
					case FillType.FILL_USERNAME:
						// The texts "username", "domain" and "password" choose the matching
						// Windows option. Any other text leaves FillAsShown selected.
						IsSpecial = IsVariable = true;
						if (_f.mFieldText == "username")
							selectedOption = UserOptions.WindowsUsername;
						else if (_f.mFieldText == "domain")
							selectedOption = UserOptions.WindowsDomain;
						else if (_f.mFieldText == "password")
							selectedOption = UserOptions.WindowsPassword;
						break;
					case FillType.FILL_OTP:
						// The token is matched by its Id as a string. As with generated passwords,
						// IsSpg's counterpart IsOtp first selects index 0, and OtpSelected then
						// sets the matched index.
						TokenInfoData tokens = OtpSelector.GetOtpTokens(_ds.IdentifiedUser);
						foreach (OtpSelector.TokenInfo ti in tokens)
						{
							if (ti.OtpToken.Id.ToString() == _f.mFieldText)
							{
								selectedOption = UserOptions.OtpCode;
								IsSpecial = IsOtp = true;
								OtpSelected = tokens.IndexOf(ti);
								break;
							}
						}

						// When no token matches, the row still shows the OTP option, marked
						// invalid, and the option is added if the user has no tokens. If tokens
						// exist, the IsOtp setter has already written the first token's id into
						// Value and marked it valid, and the next line resets the flag to invalid
						// so the warning still shows.
						if (!IsOtp)
						{
							selectedOption = UserOptions.OtpCode;
							IsSpecial = IsOtp = true;
							// Warning shows until being fixed
							IsOtpValid = false;

							bool hasOtpOption = false;
							for (int i = 0; i < _options.Count; i++)
							{
								if (_options[i].Option == UserOptions.OtpCode)
								{
									hasOtpOption = true;
								}
							}
							if (!hasOtpOption)
							{
								_options.Add(new RegFieldOptionInfo(UserOptions.OtpCode, InfraTools.GetString("PbOptOtpCode")));
							}
						}
						break;
					case FillType.FILL_EWALLET:
						// IsEWallet is set while no guid is stored, so it changes nothing. The
						// guid assignment then writes the field text into Value.
						IsSpecial = IsEWallet = true;
						EWalletSelectedGuid = _f.mFieldText;
						selectedOption = UserOptions.EwalletField;
						break;
					case FillType.FILL_PROMPT:
						// The question is set before IsTemplate, so the IsTemplate setter restores
						// this same question. In the reverse order the initial "" would be written
						// into Value and mFieldText before they are read here.
						TemplateQuestion = _f.mFieldText;
						IsSpecial = IsTemplate = true;
						selectedOption = UserOptions.AskText;
						break;
					case FillType.FILL_PROMPT_OTP:
						// The OTP prompt carries no special flag, so IsSpecial stays false for it.
						selectedOption = UserOptions.AskOtp;
						break;
					default:
						// Any other fill type stops construction with an exception.
						throw new Exception("bad-fill-type");
				}

				//
				// Set selection index according to enum belonging to selected descr
				//
				for (int i = 0; i < _options.Count; i++)
				{
					// If selectedOption is not in _options (for example AskOtp when the user has no
					// tokens, or a text-only option on a selectable field), _optionSel keeps its
					// default 0, the first option.
					if (_options[i].Option == selectedOption)
					{
						_optionSel = i;
						break;
					}
				}
			}

			#region Basic properties

			/// <summary>
			/// Web fields always show their name. Dialog fields show it only when the registration
			/// sets SHOW_FLDNAMES.
			/// </summary>
			public string Name { get { return _showFieldNames || _wf != null ? _f.mFieldName : ""; } }
			public FieldType Type { get { return _f.mFieldType; } }
			/// <summary>
			/// A localized label for the field type, or "" for types not listed.
			/// </summary>
			public string TypeName
			{
				get
				{
					switch (Type)
					{
						case FieldType.FT_TEXT: return InfraTools.GetString("PbFieldPlainText");
						case FieldType.FT_PASSWORD:
						case FieldType.FT_IEPASSWORD:
						case FieldType.FT_NTCACHED1:
							return InfraTools.GetString("PbFieldPassword");
						case FieldType.FT_MEMO: return InfraTools.GetString("PbFieldMultiline");
						case FieldType.FT_RICHEDIT: return InfraTools.GetString("PbFieldRichtext");
						case FieldType.FT_IECHECKBOX:
						case FieldType.FT_IECHECKBOX3STATE:
							return InfraTools.GetString("PbFieldCheckbox");
						case FieldType.FT_IEMULTISELLIST: return InfraTools.GetString("PbFieldListview");
						case FieldType.FT_IECOMBOBOX: return InfraTools.GetString("PbFieldDropdown");
						case FieldType.FT_IERADIOBUTTON: return InfraTools.GetString("PbFieldRadio");
					}
					return "";
				}
			}

			#endregion

			#region Text input

			/// <summary>
			/// Loaded once for the type from the skin folder and shared by every row.
			/// </summary>
			private static BitmapSource _variableIcon = new BitmapImage(new Uri(Skin.GetSkinPath() + "/ewpers.png"));
			public bool IsPassword { get { return _f.mFieldType == FieldType.FT_PASSWORD || _f.mFieldType == FieldType.FT_IEPASSWORD; } }

			/// <summary>
			/// Gets and sets the editable text of the current string
			/// </summary>
			/// <remarks>
			/// Saves "shown, fillable" values if they should be restored after
			/// e-wallet/templates/otps
			/// </remarks>
			public string Value
			{
				get
				{
					return _f.mFieldText;
				}
				set
				{
					// Writes through to the field. _lastFilledValue follows only while the fill
					// type is FILL_UNIQUE, so codes written in other modes never become the
					// restorable text.
					_f.mFieldText = value;
					if (_f.mFillType == FillType.FILL_UNIQUE)
						_lastFilledValue = value;
					OnPropertyChanged("Value");
					RaiseRegistrationChanged(this, null);
				}
			}

			#endregion

			#region Selectable/Listable properties

			private bool _isVariable;
			private bool _isSpg;
			private int _spgSel;
			private int _lastSpgSel;
			private bool _isOtp;
			private int _otpSel;
			private int _lastOtpSel;
			private bool _isOtpValid;
			private bool _isEWallet;
			private string _ewalletSelectedGuid;
			private string _lastEWalletSelectedGuid;
			private bool _isTemplate;
			private string _templateQuestion;
			private string _lastTemplateQuestion;
			private ObservableCollection<string> _values;
			private int _valueSel;
			/// <summary>
			/// Provides the selectable values of the combobox/radio
			/// </summary>
			public ObservableCollection<string> Values { get { return _values; } }
			/// <summary>
			/// Gets or sets the current selected value
			/// </summary>
			/// <remarks>
			/// Makes appropriate actions to reflect current state back to Value and IsRemembered
			/// </remarks>
			public int ValueSelected
			{
				get
				{
					return _valueSel;
				}
				set
				{
					// Marks exactly the web option at the new index as selected. For checkboxes it
					// maps the index back to a check state, and an index outside 0 to 2 leaves the
					// check state unchanged.
					_valueSel = value;
					// Select correct option in combo/radio
					if (_wf != null)
					{
						for (int i = 0; i < _wf.mOptions.Count; i++)
						{
							WebOptionElement option = _wf.mOptions[i] as WebOptionElement;
							if (option != null)
								option.mSelected = i == _valueSel;
						}
					}
					// Select correct check state in checkbox
					if (IsCheckable)
					{
						switch (_valueSel)
						{
							case 0: _f.mChecked = CheckBoxState.CBS_CHECKED; break;
							case 1: _f.mChecked = CheckBoxState.CBS_UNCHECKED; break;
							case 2: _f.mChecked = CheckBoxState.CBS_INDETERMINATE; break;
						}
					}

					RaiseRegistrationChanged(this, null);
				}
			}


			/// <summary>
			/// Returns whether field is a text field
			/// </summary>
			public bool IsEditable { get { return Type == FieldType.FT_TEXT || Type == FieldType.FT_PASSWORD || Type == FieldType.FT_MEMO || Type == FieldType.FT_RICHEDIT || Type == FieldType.FT_IEPASSWORD || Type == FieldType.FT_NTCACHED1; } }
			/// <summary>
			/// Returns whether field is a checkbox
			/// </summary>
			public bool IsCheckable { get { return Type == FieldType.FT_IECHECKBOX || Type == FieldType.FT_IECHECKBOX3STATE; } }
			/// <summary>
			/// Returns whether field is a checkbox, radio or combo box
			/// </summary>
			public bool IsSelectable { get { return IsCheckable || Type == FieldType.FT_IECOMBOBOX || Type == FieldType.FT_IERADIOBUTTON; } }
			/// <summary>
			/// Returns whether field is a listbox (multiselect)
			/// </summary>
			public bool IsListBox { get { return Type == FieldType.FT_IEMULTISELLIST; } }
			/// <summary>
			/// Specifies whether the value of this field is remembered
			/// </summary>
			public bool IsRemembered { get { return _f.mFillType != FillType.FILL_SAME && _f.mFillType != FillType.FILL_PROMPT_OTP; } }

			/// <summary>
			/// Returns the fill options
			/// </summary>
			public ObservableCollection<RegFieldOptionInfo> Options { get { return _options; } }
			/// <summary>
			/// Returns the string values of Options
			/// </summary>
			public ObservableCollection<string> OptionsNames
			{
				// Builds a new collection on every read, with the labels in the same order as
				// Options.
				get
				{
					ObservableCollection<string> names = new ObservableCollection<string>();
					foreach (RegFieldOptionInfo rfoi in Options)
						names.Add(rfoi.Text);
					return names;
				}
			}

			private int _optionSel;

			/// <summary>
			/// The index selects from Options. An index out of range makes the indexer throw before
			/// the fill type changes.
			/// </summary>
			public int OptionSelected
			{
				get
				{
					return _optionSel;
				}
				set
				{
					// Leaving a Windows variable first blanks its code text. The fill type is
					// still FILL_USERNAME at this point, so _lastFilledValue is not touched.
					if (_f.mFillType == FillType.FILL_USERNAME)
					{
						Value = "";
					}
					_optionSel = value;
					UserOptions option = _options[_optionSel].Option;
					switch (option)
					{
						case UserOptions.DontRemember: _f.mFillType = FillType.FILL_SAME; break;
						case UserOptions.FillAsShown:
							_f.mFillType = FillType.FILL_UNIQUE;
							Value = _lastFilledValue;
							break;
						case UserOptions.WindowsUsername:
							_f.mFillType = FillType.FILL_USERNAME;
							Value = "username";
							break;
						case UserOptions.WindowsPassword:
							_f.mFillType = FillType.FILL_USERNAME;
							Value = "password";
							break;
						case UserOptions.WindowsDomain:
							_f.mFillType = FillType.FILL_USERNAME;
							Value = "domain";
							break;
						case UserOptions.GeneratedPassword: _f.mFillType = FillType.FILL_UNIQUE; break;
						case UserOptions.OtpCode: _f.mFillType = FillType.FILL_OTP; break;
						case UserOptions.EwalletField: _f.mFillType = FillType.FILL_EWALLET;break;

						case UserOptions.AskText: _f.mFillType = FillType.FILL_PROMPT; break;
						case UserOptions.AskOtp: _f.mFillType = FillType.FILL_PROMPT_OTP;break;

						default: throw new NotSupportedException();
					}
					
					// IsRemembered depends on the fill type just set.
					OnPropertyChanged("IsRemembered");

					// Each flag setter runs its own restore step when switched on. IsSpg and IsOtp
					// reselect their last index, IsEWallet restores its guid and IsTemplate
					// restores its question, each writing into Value. When all flags end up false,
					// IsSpecial restores _lastFilledValue. For example, switching from OtpCode to
					// DontRemember puts the plain text back.
					IsVariable = _f.mFillType == FillType.FILL_USERNAME;
					IsSpg = option == UserOptions.GeneratedPassword;
					IsOtp = option == UserOptions.OtpCode;
					IsEWallet = option == UserOptions.EwalletField;
					IsTemplate = option == UserOptions.AskText;

					IsSpecial = IsVariable || IsSpg || IsOtp || IsEWallet || IsTemplate;

					RaiseRegistrationChanged(this, null);
				}
			}

			#region Special handling

			/// <summary>
			/// Specifies whether the current field has special state or not
			/// </summary>
			public bool IsSpecial
			{
				// Setting false always writes _lastFilledValue back into Value, even if the row
				// was already not special, and that raises RegistrationChanged.
				get { return _isSpecial; }
				set
				{
					_isSpecial = value;
					OnPropertyChanged("IsSpecial");

					if (!_isSpecial)
						Value = _lastFilledValue;
				}
			}
			private bool _isSpecial;

			/// <summary>
			/// Raises the properties that depend on the variable state as well.
			/// </summary>
			public bool IsVariable
			{
				get { return _isVariable; }
				set
				{
					_isVariable = value;
					OnPropertyChanged("IsVariable");
					OnPropertyChanged("IsVariablePassword");
					OnPropertyChanged("VariableIcon");
					OnPropertyChanged("VariableText");
				}
			}
			/// <summary>
			/// True only for the Windows password variable.
			/// </summary>
			public bool IsVariablePassword { get { return _f.mFillType == FillType.FILL_USERNAME && Value == "password"; } }
			public BitmapSource VariableIcon { get { return _variableIcon; } }
			/// <summary>
			/// Resolves the stored code to the current user's Windows name, domain or password. Any
			/// other text gives "".
			/// </summary>
			public string VariableText
			{
				get
				{
					if (Value == "username")
						return _ds.IdentifiedUser.UserIdentity.UserName;
					else if (Value == "domain")
						return _ds.IdentifiedUser.UserIdentity.DomainName;
					else if (Value == "password")
						return _ds.IdentifiedUser.WindowsPassword;
					return "";
				}
			}

			/// <summary>
			/// Switching on reselects the last valid index, which writes that password into Value.
			/// </summary>
			public bool IsSpg
			{
				get { return _isSpg; }
				set
				{
					_isSpg = value;
					OnPropertyChanged("IsSpg");
					OnPropertyChanged("SpgPasswords");
					if (value) // kolla om samma password -> sätt selectionindex därefter
						SpgSelected = _lastSpgSel;
				}
			}
			public PasswordsData SpgPasswords { get { return SpgSelector.GetUserPasswords(_ds.IdentifiedUser); } }
			/// <summary>
			/// The index is stored even when it is out of range or IsSpg is false. Value changes
			/// only when both checks pass, so with 3 passwords a value of 5 leaves Value as it was.
			/// The password list is fetched again on each use.
			/// </summary>
			public int SpgSelected
			{
				get { return _spgSel; }
				set
				{
					_spgSel = value;
					PasswordsData passwords = SpgPasswords;
					if (_spgSel < passwords.Count && IsSpg)
					{
						_lastSpgSel = _spgSel;
						Value = passwords[_spgSel].Password;
						RaiseRegistrationChanged(this, null);
					}
					OnPropertyChanged("SpgSelected");
				}
			}

			public bool IsOtp
			{
				get { return _isOtp; }
				set
				{
					_isOtp = value;
					OnPropertyChanged("IsOtp");
					OnPropertyChanged("OtpTokens");
					if (value) // kolla om samma token -> sätt selectionindex därefter
						OtpSelected = _lastOtpSel;
				}
			}
			public TokenInfoData OtpTokens { get { return OtpSelector.GetOtpTokens(_ds.IdentifiedUser); } }
			/// <summary>
			/// Like SpgSelected, but a valid selection also clears the invalid-token warning.
			/// </summary>
			public int OtpSelected
			{
				get { return _otpSel; }
				set
				{
					_otpSel = value;
					TokenInfoData tokens = OtpTokens;
					if (_otpSel < tokens.Count && IsOtp)
					{
						_lastOtpSel = _otpSel;
						Value = tokens[_otpSel].OtpToken.Id.ToString();
						IsOtpValid = true;
						RaiseRegistrationChanged(this, null);
					}
					OnPropertyChanged("OtpSelected");
				}
			}

			public bool IsOtpValid
			{
				get
				{
					return _isOtpValid;
				}
				set
				{
					_isOtpValid = value;
					OnPropertyChanged("IsOtpValid");
					OnPropertyChanged("OtpInvalidMessage");
				}
			}
			/// <summary>
			/// Empty while valid. Otherwise it reports that OTP is not available, that the token
			/// was deleted and another should be chosen, or that the user has no tokens to choose
			/// from.
			/// </summary>
			public string OtpInvalidMessage
			{
				get
				{
					if (IsOtpValid)
						return "";

					if (!QlClr.Otp.Module.IsSomeAvailable())
					{
						return InfraTools.GetString("PbOtpsNotSupported");
					}
					else
					{
						TokenInfoData tokens = OtpSelector.GetOtpTokens(_ds.IdentifiedUser);
						if (tokens.Count > 0)
						{
							return InfraTools.GetString("PbOtpsDeletedSelect");
						}
						else
						{
							return InfraTools.GetString("PbOtpsDeletedImport");
						}
					}
				}
			}
			public BitmapSource OtpInvalidIcon
			{
				get { return VistaBridge.UI.StockIcons.Warning; }
			}

			/// <summary>
			/// Switching on restores the last guid, or else copies the current guid into Value.
			/// </summary>
			public bool IsEWallet
			{
				get { return _isEWallet; }
				set
				{
					_isEWallet = value;
					OnPropertyChanged("IsEWallet");
					if (value)
					{
						if (_lastEWalletSelectedGuid != null)
							EWalletSelectedGuid = _lastEWalletSelectedGuid;
						else if (EWalletSelectedGuid != null)
							Value = EWalletSelectedGuid;
					}

				}
			}
			public EWalletData EWalletItems { get { return EWalletSelector.GetEWalletData(_ds.IdentifiedUser); } }
			public string EWalletSelectedGuid
			{
				get
				{
					return _ewalletSelectedGuid;
				}
				set
				{
					// The guid is kept so switching back to e-wallet can restore it. A null or
					// empty guid never reaches Value.
					_lastEWalletSelectedGuid = value;
					_ewalletSelectedGuid = value;
					if (!string.IsNullOrEmpty(_ewalletSelectedGuid) && IsEWallet)
					{
						Value = _ewalletSelectedGuid;
						RaiseRegistrationChanged(this, null);
					}
					OnPropertyChanged("EWalletSelectedGuid");
				}
			}

			/// <summary>
			/// The question starts as "", so switching on without an earlier question writes ""
			/// into Value.
			/// </summary>
			public bool IsTemplate
			{
				get { return _isTemplate; }
				set
				{
					_isTemplate = value;
					OnPropertyChanged("IsTemplate");
					if (value && _lastTemplateQuestion != null)
					{
						TemplateQuestion = _lastTemplateQuestion;
					}
				}
			}
			public string TemplateQuestion
			{
				get
				{
					return _templateQuestion;
				}
				set
				{
					// The question is kept for IsTemplate to restore. Value follows the question
					// only while IsTemplate is set.
					_lastTemplateQuestion = value;
					_templateQuestion = value;
					if (IsTemplate)
					{
						Value = _templateQuestion;
						RaiseRegistrationChanged(this, null);
					}
					OnPropertyChanged("TemplateQuestion");
				}
			}

			#endregion

			#endregion

			#region INotifyPropertyChanged

			public event PropertyChangedEventHandler PropertyChanged;
			protected void OnPropertyChanged(string name)
			{
				PropertyChangedEventHandler handler = PropertyChanged;
				if (handler != null)
					handler(this, new PropertyChangedEventArgs(name));
			}

			public event EventHandler RegistrationChanged;
			/// <summary>
			/// The sender is the row itself, or null arguments as passed by the setters.
			/// </summary>
			protected void RaiseRegistrationChanged(object sender, EventArgs e)
			{
				if (RegistrationChanged != null)
					RegistrationChanged(sender, e);
			}

			#endregion
		}

		/// <summary>
		/// Specifies how a field is filled
		/// </summary>
		public enum UserOptions { FillAsShown, DontRemember, WindowsUsername, WindowsPassword, WindowsDomain, GeneratedPassword, EwalletField, OtpCode, AskText, AskOtp };

		/// <summary>
		/// Pairs a fill option with its shown label. The position in Options is the index that
		/// OptionSelected uses.
		/// </summary>
		public class RegFieldOptionInfo
		{
			public RegFieldOptionInfo(UserOptions option, string text) { _option = option; _text = text; }
			private UserOptions _option;
			public UserOptions Option { get { return _option; } set { _option = value; } }
			private string _text;
			public string Text { get { return _text; } set { _text = value; } }
		}

		/// <summary>
		/// One row of the summary table. RefreshSummary creates a new one for each remembered
		/// field.
		/// </summary>
		public class SummaryInfo
		{
			private string _name;
			/// <summary>
			/// Name of the field
			/// </summary>
			public string Name { get { return _name; } set { _name = value; } }
			private string _value;
			/// <summary>
			/// Value of the field converted to string
			/// </summary>
			public string Value { get { return _value; } set { _value = value; } }

			/// <summary>
			/// For table population via XAML
			/// </summary>
			/// <param name="name">Field name</param>
			/// <param name="value">Field value as text</param>
			public SummaryInfo(string name, string value)
			{
				_name = name;
				_value = value;
			}
		}

		#endregion
	}
}
