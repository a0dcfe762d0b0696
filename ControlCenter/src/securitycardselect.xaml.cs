/*
 * Lets the user pick a smart-card reader, checks the card inside it and, when allowed, a PIN, and
 * then hands back the card's CSP name and PIN. The reader names and the selected index live in
 * dependency properties, and their change callbacks refresh SmartCardName. Status events from the
 * card manager are posted to the dispatcher captured in the constructor, where they rebuild the
 * reader list or refresh the card name. OnOK checks reader, card, CSP and PIN, asks before going
 * on if another user is already enrolled, and then sets DialogResult. After that, callers read
 * CspName and Pin or call InitScContainer. Dispose unsubscribes and disposes the manager on a
 * BackgroundWorker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using QlClr;
using System.Windows.Threading;
using System.ComponentModel;

namespace ControlCenter
{
    /// <summary>
    /// Interaction logic for SecurityCardSelect.xaml
    /// </summary>
    public partial class SecurityCardSelect : Window, IDisposable
    {
        /// <summary>
        /// The _old values come from the constructor. _oldCspName steers the first reader choice,
        /// _oldPin is the PIN used when PIN entry is not allowed, and both signatures are passed
        /// unchanged to IsAnotherUserEnrolled and InitSecurityCard.
        /// </summary>
        private string _oldCspName;
        private string _oldPin;
        private string _userName;
        private string _domainName;
        private byte[] _oldSignature;
        private byte[] _oldEnclosedSignature;
        private bool _allowPin;
        SmartCardManager _scManager;
        /// <summary>
        /// Kept in the same order as SmartCardReaderList, so one SelectedReader index addresses
        /// both.
        /// </summary>
        private List<ReaderInfo> _deviceList;
        /// <summary>
        /// Captured on the constructing thread; every status event is sent back onto it before any
        /// property is touched.
        /// </summary>
        private Dispatcher _dispatcher;
        /// <summary>
        /// _cspName and _pin are filled only by OnOK and stay null until OnOK reaches them.
        /// </summary>
        private string _cspName;
        private string _pin;

        public String[] SmartCardReaderList
        {
            get { return (String[])GetValue(SmartCardReaderListProperty); }
            set { SetValue(SmartCardReaderListProperty, value); }
        }

        public int SelectedReader
        {
            get { return (int)GetValue(SelectedReaderProperty); }
            set { SetValue(SelectedReaderProperty, value); }
        }

        public String SmartCardName
        {
            get { return (String)GetValue(SmartCardNameProperty); }
            set { SetValue(SmartCardNameProperty, value); }
        }

        public bool IsPinAllowed
        {
            get { return (bool)GetValue(IsPinAllowedProperty); }
            set { SetValue(IsPinAllowedProperty, value); }
        }

        /// <summary>
        /// Defaults to an empty array; each time a new array is assigned, the callback resets the
        /// selection to 0 and refreshes the card name.
        /// </summary>
        public static DependencyProperty SmartCardReaderListProperty =
            DependencyProperty.Register("SmartCardReaderList", typeof(String[]), typeof(SecurityCardSelect),
              new PropertyMetadata(new string[0], new PropertyChangedCallback(OnSmartCardReaderListPropertyChange)));

        public static DependencyProperty SelectedReaderProperty =
            DependencyProperty.Register("SelectedReader", typeof(int), typeof(SecurityCardSelect),
              new PropertyMetadata(0, new PropertyChangedCallback(OnSelectedReaderPropertyChange)));

        public static DependencyProperty SmartCardNameProperty =
            DependencyProperty.Register("SmartCardName", typeof(string), typeof(SecurityCardSelect),
              new PropertyMetadata(""));

        public static DependencyProperty IsPinAllowedProperty =
            DependencyProperty.Register("IsPinAllowed", typeof(bool), typeof(SecurityCardSelect),
              new PropertyMetadata(false));

        /// <summary>
        /// Setting SelectedReader to 0 fires its callback only if the value actually changes, so
        /// the explicit UpdateSmartCardName(0) covers the case where it was already 0.
        /// </summary>
        private static void OnSmartCardReaderListPropertyChange(DependencyObject d,
                                          DependencyPropertyChangedEventArgs e)
        {
            SecurityCardSelect dialog = (SecurityCardSelect)d;
            dialog.SelectedReader = 0;
            dialog.UpdateSmartCardName(0);
        }
        private static void OnSelectedReaderPropertyChange(DependencyObject d,
                                          DependencyPropertyChangedEventArgs e)
        {
            SecurityCardSelect dialog = (SecurityCardSelect)d;
            int index = (int)e.NewValue;
            dialog.UpdateSmartCardName(index);
        }


        /// <summary>
        /// The manager exists before UpdateDeviceList reads its readers, and the first list is
        /// built before OnStatusChange is subscribed.
        /// </summary>
        public SecurityCardSelect(string userName, string domainName, bool allowPin, string cspName, string pin, byte[] signature, byte[] enclosedSignature)
        {
            _scManager = BioFrame.GetBioFrame().CreateSmartCardManager();
            _userName = userName;
            _domainName = domainName;
            _oldCspName = cspName;
            _oldPin = pin;
            _oldSignature = signature;
            _oldEnclosedSignature = enclosedSignature;
            _allowPin = allowPin;
            this.InitializeComponent();
            InfraTools.PrepareForDragging(this);
            _dispatcher = Dispatcher.CurrentDispatcher;
            IsPinAllowed = allowPin;
            UpdateDeviceList();
            _scManager.OnStatusChange += new SmartCardChangeEventDelegate(_scManager_OnStatusChange);
        }

        /// <summary>
        /// CardListChanged rebuilds the whole reader list, SmartCard only refreshes the name for
        /// the current reader, and every other status value is ignored.
        /// </summary>
        void _scManager_OnStatusChange(StatusChange scEvent)
        {
            if (scEvent == StatusChange.CardListChanged)
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Normal,
                        new DispatcherOperationCallback(
                        arg =>
                        {
                            UpdateDeviceList();
                            return null;
                        }),
                        null);
            }
            else if (scEvent == StatusChange.SmartCard)
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    new DispatcherOperationCallback(
                        arg =>
                        {
                            UpdateSmartCardName(SelectedReader);
                            return null;
                        }),
                    null);
            }
        }

        /// <summary>
        /// Remembers the Id of the selected reader and re-reads the readers. It selects that Id
        /// again, then either jumps to a newly plugged reader (on a refresh) or to the reader whose
        /// card matches the original CSP (on the first fill). Example: old list [A,B] with B
        /// selected and new list [A,B,C] gives index 1 for B, then C is new, so index 2 is
        /// selected.
        /// </summary>
        private void UpdateDeviceList()
        {
            List<ReaderInfo> oldDeviceList = _deviceList;
            string oldSelectedDevice = "";
            // The guard keeps a stale or -1 (no selection) index from reading outside the list.
            if (oldDeviceList != null && SelectedReader >= 0 && SelectedReader < oldDeviceList.Count)
                oldSelectedDevice = oldDeviceList[SelectedReader].Id;
            _deviceList = _scManager.Readers;
            string[] deviceNames = new string[_deviceList.Count];
            int index = 0;
            // Stays 0 when the old Id is not found, for example when the selected reader was
            // unplugged.
            int newSelectedDevice = 0;
            foreach (ReaderInfo reader in _deviceList)
            {
                if (reader.Id == oldSelectedDevice)
                    newSelectedDevice = index;
                deviceNames[index++] = reader.FriendlyName;
            }
            // Assigning the list fires its callback, which resets SelectedReader to 0; the index
            // that was found is therefore set afterwards.
            this.SmartCardReaderList = deviceNames;
            this.SelectedReader = newSelectedDevice;
            if (oldDeviceList != null)
            {
                int newSelRdr = this.SelectedReader;
                int pos = 0;
                foreach (ReaderInfo reader in _deviceList)
                {
                    bool isNew = true;
                    foreach (ReaderInfo oldReader in oldDeviceList)
                    {
                        if (oldReader.Id == reader.Id)
                        {
                            // isNew stays true only when the reader Id is absent
                            // from the old list.
                            isNew = false;
                            break;
                        }
                    }
                    // Only the first new reader in the new order is picked; if none is new, the
                    // index found by Id stays.
                    if (isNew)
                    {
                        newSelRdr = pos;
                        break;
                    }
                    pos++;
                }
                this.SelectedReader = newSelRdr;
            }
            else
            {
                // First fill: no earlier list exists, so the choice is based on the CSP of each
                // card instead of on reader Ids.
                int newSelRdr = this.SelectedReader;
                int pos = 0;
                foreach (ReaderInfo reader in _deviceList)
                {
                    string scName = _scManager.GetCardInReader(reader.Id);
                    string selCspName = _scManager.GetCspForCard(scName);
                    // If no reader's card maps to _oldCspName, the selection stays at the index
                    // set above, which is 0.
                    if (_oldCspName == selCspName)
                    {
                        newSelRdr = pos;
                        break;
                    }
                    pos++;
                }
                this.SelectedReader = newSelRdr;
            }
        }

        /// <summary>
        /// An index out of range, including any index on an empty list, shows the no-reader text.
        /// An empty card name shows the no-card text, and "?" shows the ScardNoCsp text.
        /// </summary>
        private void UpdateSmartCardName(int index)
        {
            String name;
            if (index < _deviceList.Count && index >= 0)
                name = _scManager.GetCardInReader(_deviceList[index].Id);
            else
                name = InfraTools.GetString("ScardNoReader");

            if (name == String.Empty)
                name = InfraTools.GetString("ScardNoCard");
            else if (name == "?")
                name = InfraTools.GetString("ScardNoCsp");

            this.SmartCardName = name;
        }
        /// <summary>
        /// Checks run in order (reader, card, CSP, PIN), and each failure shows its own message and
        /// leaves the dialog open.
        /// </summary>
        private void OnOK(object sender, RoutedEventArgs e)
        {
            if (SelectedReader < 0 || SelectedReader >= _deviceList.Count)
            {
                MessageBox.Show(this, InfraTools.GetString("ScardErrorNoReader"), InfraTools.GetString("SecurityCard"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            string scName = _scManager.GetCardInReader((_deviceList[SelectedReader]).Id);
            if (scName == String.Empty)
            {
                MessageBox.Show(this, InfraTools.GetString("ScardErrorNoCard"), InfraTools.GetString("SecurityCard"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            this._cspName = _scManager.GetCspForCard(scName);
            if (this._cspName == String.Empty)
            {
                MessageBox.Show(this, InfraTools.GetString("ScardErrorNoCsp"), InfraTools.GetString("SecurityCard"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            this._pin = "";
            // With PIN entry allowed an empty PinBox is rejected; otherwise the PIN passed to the
            // constructor is reused unchanged.
            if (this.IsPinAllowed)
            {
                this._pin = this.PinBox.Password;
                if (this._pin == String.Empty)
                {
                    MessageBox.Show(this, InfraTools.GetString("ScardErrorEmptyPin"), InfraTools.GetString("SecurityCard"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }
            else
                this._pin = _oldPin;

            bool res = false;
            // Reads this.CspName and this.Pin, so it must come after the fields were filled above.
            WaitWindow.WaitFor(
                (sender2, e2) =>
                {
                    res = _scManager.IsAnotherUserEnrolled(_userName, _domainName, _allowPin, this.CspName, this.Pin, _oldSignature, _oldEnclosedSignature);
                },
                null);
            // Any answer except Yes leaves the dialog open so a different card can be picked.
            if (res)
                if (MessageBox.Show(this, InfraTools.GetString("ScardAlreadyEnrolled"), InfraTools.GetString("SecurityCard"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            this.DialogResult = true;
        }

        /// <summary>
        /// Uses the CspName and Pin stored by OnOK, so it gives meaningful input to
        /// InitSecurityCard only after OnOK succeeded.
        /// </summary>
        public String InitScContainer()
        {
            return _scManager.InitSecurityCard(_userName, _domainName, _allowPin, this.CspName, this.Pin, _oldSignature, _oldEnclosedSignature);
        }

        public String CspName { get { return _cspName; } }

        public String Pin { get { return _pin; } }

        #region IDisposable Members

        /// <summary>
        /// Returns at once; unsubscribing and disposing the manager run on a worker thread.
        /// </summary>
        public void Dispose()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object sender3, DoWorkEventArgs e3)
            {
                // Removing a fresh delegate instance works because delegate equality compares
                // target and method.
                _scManager.OnStatusChange -= new SmartCardChangeEventDelegate(_scManager_OnStatusChange);
                _scManager.Dispose();
            };
            worker.RunWorkerAsync();
        }
        #endregion
    }
}
