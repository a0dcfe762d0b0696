/*
 * Dialog that walks a folder tree on a BackgroundWorker and reconciles the file safes it finds
 * with the user's MyFileSafes list. The caller sets ScanPath and User before showing it;
 * Window_Loaded starts the worker. DoWork loads the list, ProcessDirectory recurses and sends each
 * candidate file to ProcessFile, which updates or appends records and sets _dirty, and the list is
 * written back only when _dirty is set. When the worker finishes, the completion handler reports
 * any error and closes the window; a close request while the worker is busy becomes a cancellation
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using QlClr;
using ControlCenter;
using System.IO;
using System.ComponentModel;
using System.Threading;

namespace SafeAsm
{
    /// <summary>
    /// Interaction logic for ScanProgress.xaml
    /// </summary>
    public partial class ScanProgress : Window
    {
        private BackgroundWorker        _backgroundWorker;
        private String                  _path;
        private User                    _user;
        /// <summary>
        /// Set by ProcessFile whenever a record changes or is added; DoWork writes the list back
        /// only when it is true.
        /// </summary>
        private bool                    _dirty;
        private List<MyFileSafeRecord>  _myFileSafes;
        /// <summary>
        /// True after a close was deferred while the worker was still running.
        /// </summary>
        private bool closePending;

        public ScanProgress()
        {
            closePending = false;
            this.InitializeComponent();
            _backgroundWorker = new BackgroundWorker();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Only a request: the scan stops at its next CancellationPending check, before the
            // next file or subfolder.
            _backgroundWorker.CancelAsync();
        }

        public String ScanPath
        {
            get
            {
                return _path;
            }
            set
            {
                _path = value;
            }
        }
        
        public User User
        {
            get
            {
                return _user;
            }
            set
            {
                _user = value;
            }
        }

        public Double WindowWidth
        {
            get
            {
                Typeface typeface = new Typeface(FontFamily,
                                                 FontStyle,
                                                 FontWeight,
                                                 FontStretch);
                FormattedText formattedText = new FormattedText(Title,
                                                                Thread.CurrentThread.CurrentUICulture,
                                                                FlowDirection.LeftToRight,
                                                                typeface,
                                                                FontSize,
                                                                Foreground);

                // Adds the larger of a fifth of the title width and 150; for example, a 400-wide
                // title gives 550 and a 1000-wide title gives 1200.
                return formattedText.Width + Math.Max(formattedText.Width / 5.0, 150.0);
            }
        }

        private void _backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                InfraTools.ShowError(this, e.Error);
            }
            // Clearing the flag before Close lets Window_Closing let this close through, since the
            // worker is no longer busy.
            closePending = false;
            this.Close();
        }
        
        private void ProcessDirectory(DirectoryInfo directory)
        {
            try
            {
                // On Windows a three-letter extension pattern also matches longer extensions
                // beginning with it, so *.uea also returns .ueaf files, which the next pattern
                // returns again.
                FileInfo[]      files1      = directory.GetFiles("*.uea");     // Typical file safe file
                FileInfo[]      files2      = directory.GetFiles("*.ueaf");    // Typical Personal file safe file
                DirectoryInfo[] directories = directory.GetDirectories();

                foreach (FileInfo file in files1)
                {
                    if (_backgroundWorker.CancellationPending)
                        return;

                    ProcessFile(file.FullName);
                }

                foreach (FileInfo file in files2)
                {
                    if (_backgroundWorker.CancellationPending)
                        return;

                    ProcessFile(file.FullName);
                }

                foreach (DirectoryInfo dir in directories)
                {
                    if (_backgroundWorker.CancellationPending)
                        return;

                    // Depth-first: this folder's files come first, then each subfolder; an
                    // exception such as access denied abandons the rest of this folder and its
                    // subfolders.
                    ProcessDirectory(dir);
                }
            }
            catch (Exception)
            {
            }
        }

        private void ProcessFile(String path)
        {
            try
            {
                byte[]  fileSafeGuid    = _user.GetFileSafeGuid(path);
                // An empty GUID means the file is not treated as a file safe and is skipped.
                if (fileSafeGuid.Length == 0)
                    return;

                bool    found           = false;

                foreach (MyFileSafeRecord record in _myFileSafes)
                {
                    // Every record with a matching GUID is visited, so duplicate records are all
                    // updated.
                    if (InfraTools.IsByteArrayEqual(fileSafeGuid, record.mGuid))
                    {
                        found = true;

                        // Paths are compared case-insensitively; a moved file updates the path and
                        // forces the backup password to be written again.
                        if (path.ToUpper() != record.mPath.ToUpper())
                        {
                            record.mPath = path;
                            record.mBackupPasswordUpdated = false;
                            _dirty = true;
                        }

                        if (! record.mBackupPasswordUpdated
                            && _user.UpdateFileSafePassword(path))
                        {
                            record.mBackupPasswordUpdated = true;
                            _dirty = true;
                        }
                    }
                }

                // An unmatched file is added only when the user owns it, whether or not the
                // password update succeeds.
                if (! found && _user.IsFileSafeOwned(path))
                {
                    MyFileSafeRecord record = new MyFileSafeRecord();

                    record.mPath = path;
                    record.mGuid = fileSafeGuid;
                    record.mBackupPasswordUpdated = false;

                    if (_user.UpdateFileSafePassword(path))
                    {
                        record.mBackupPasswordUpdated = true;
                    }

                    _myFileSafes.Add(record);
                    _dirty = true;
                }
            }
            catch (Exception)
            {
            }
        }

        private void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            _dirty = false;
            // Runs on the worker thread; the loaded list is edited in place and assigned back
            // below.
            _myFileSafes = _user.MyFileSafes;

            // A null or invalid ScanPath throws here and reaches the completion handler through
            // e.Error.
            ProcessDirectory(new DirectoryInfo(_path));

            if (_dirty)
            {
                _user.MyFileSafes = _myFileSafes;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Handlers are attached and the scan started only once the window has loaded.
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += new DoWorkEventHandler(_backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);
            _backgroundWorker.RunWorkerAsync();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!closePending && _backgroundWorker.IsBusy)
            {
                _backgroundWorker.CancelAsync();
                this.Cursor = Cursors.Wait;
                // The first close while busy is cancelled and turned into a cancellation request;
                // the completion handler then closes the window.
                e.Cancel = true;
                closePending = true;
            }
        }
    }
}
