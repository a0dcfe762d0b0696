/*
 * Wraps launcher registration objects, read by reflection through type handles on the static
 * _appLauncher, as a tree of Stuff items. A folder object recurses into its subfolders, keeping
 * only those that end up with children, and adds its web registrations as leaves. A leaf decodes
 * its embedded icon bytes. If it has none, it shows a skin placeholder and starts a background
 * worker that polls once per second for the real icon, then pushes it to Icon and to any attached
 * drag icon. FindStuff searches the finished tree by Id, and _appLauncher must be set before any
 * instance is built.
 */
using System;
using System.Collections;
using ControlCenter;
using System.ComponentModel;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.Reflection;
using System.Drawing;

namespace AlaunchAsm
{
    public class AppLaunchPbStuff : Stuff
    {
        #region Class Members

        /// <summary>
        /// Holds the registration's mGuid string; it becomes Id when non-empty and is the key the
        /// icon worker looks the registration up by.
        /// </summary>
        public string _originalGuid = null;
        /// <summary>
        /// Shared by every instance; supplies the reflected types and the object whose
        /// GetRegistration the worker calls.
        /// </summary>
        public static AppLauncher _appLauncher;
        public DragIcon _dragIcon;
        BackgroundWorker _iconLoader;
        public object _content;

        #endregion

        #region Construction

        public AppLaunchPbStuff(object pbObject, bool bFolder)
        {
            object[] parameters = new object[] {};
            if (bFolder)
            {
                // Fields are read by name, and the as-casts yield null rather than throwing if a
                // field holds another type.
                Name = _appLauncher._registrationFolderType.InvokeMember("mName", BindingFlags.GetField, null, pbObject, parameters) as string;
                _originalGuid = _appLauncher._registrationFolderType.InvokeMember("mGuid", BindingFlags.GetField, null, pbObject, parameters) as string;
                IsContainer = true;
                Icon = VistaBridge.UI.StockIcons.Folder;

                var subfolders = _appLauncher._registrationFolderType.InvokeMember("mSubfolders", BindingFlags.GetField, null, pbObject, parameters) as ArrayList;
                foreach (var item in subfolders)
                {
                    var o = new AppLaunchPbStuff(item, true);
                    // A subfolder left with no children after its own recursion is dropped, so
                    // folders holding only non-web registrations or only empty subfolders never
                    // appear.
                    if (o.MoreStuff.Count > 0)
                    {
                        MoreStuff.Add(o);
                    }
                }

                var regs = _appLauncher._registrationFolderType.InvokeMember("mRegistrations", BindingFlags.GetField, null, pbObject, parameters) as ArrayList;
                foreach (var reg in regs)
                {
                    // Exact runtime type comparison, so subclasses of the web registration type
                    // are not added.
                    if (reg.GetType() == _appLauncher._webRegistrationType)
                    {
                        MoreStuff.Add(new AppLaunchPbStuff(reg, false));
                    }
                }
            }
            else
            {
                Name = _appLauncher._registrationType.InvokeMember("mName", BindingFlags.GetField, null, pbObject, parameters) as string;
                _originalGuid = _appLauncher._registrationType.InvokeMember("mGuid", BindingFlags.GetField, null, pbObject, parameters) as string;
                // Null here sends the leaf down the placeholder-and-poll path below.
                var iconData = _appLauncher._registrationType.InvokeMember("mIcon", BindingFlags.GetField, null, pbObject, parameters) as byte[];
                if (iconData != null)
                {
                    var bmi = new BitmapImage();
                    bmi.BeginInit();
                    bmi.StreamSource = new MemoryStream(iconData);
                    bmi.EndInit();
                    Icon = bmi;
                }
                else
                {
                    // load the 'web.ico', and a thread to look for the real icon
                    Icon = new BitmapImage(new Uri(Skin.GetSkinPath() + "/Web.ico"));
                    _iconLoader = new BackgroundWorker();
                    _iconLoader.WorkerReportsProgress = true;
                    _iconLoader.DoWork += new DoWorkEventHandler(iconLoader_DoWork);
                    _iconLoader.ProgressChanged += new ProgressChangedEventHandler(iconLoader_ReportProgress);
                    // pbObject is passed along, but DoWork ignores it and looks the registration
                    // up again by _originalGuid.
                    _iconLoader.RunWorkerAsync(pbObject);
                }
            }
            if (!String.IsNullOrEmpty(_originalGuid))
            {
                // new Guid throws FormatException if the stored string is not in a valid GUID
                // format.
                Id = new Guid(_originalGuid);
            }
            _content = pbObject;
        }

        /// <summary>
        /// Runs on a worker thread and polls at most 30 times with a one-second sleep after each
        /// miss, so the placeholder can remain for about 30 seconds. It ends early when the icon
        /// appears or the registration is gone.
        /// </summary>
        private void iconLoader_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // wait until the icon is available
            for (int i=0; i < 30; i++)    // wait up to 30 seconds
            {
                // The registration is fetched fresh each pass, so one removed while waiting ends
                // the loop through the null check.
                object[] parameters = new object[] { _originalGuid };
                var reg = _appLauncher._pbClrImplType.InvokeMember("GetRegistration",
                    BindingFlags.InvokeMethod, null, _appLauncher._pbClrImpl, parameters);
                if (reg == null)
                {
                    return;  // has been deleted!
                }
                parameters = new object[] {};
                var iconData = _appLauncher._registrationType.InvokeMember("mIcon", BindingFlags.GetField, null, reg, parameters) as byte[];
                if (iconData != null)
                {
                    // ReportProgress raises ProgressChanged on the context that started the
                    // worker, so Icon is assigned there rather than on this thread.
                    _iconLoader.ReportProgress(100, iconData);
                    if (_dragIcon != null)
                    {
                        // Invoke blocks the worker until the dispatcher runs the callback, so the
                        // drag icon's image is created on that dispatcher's thread, which a
                        // BitmapImage needs because it is tied to the thread that creates it.
                        _dragIcon.Dispatcher.Invoke(DispatcherPriority.Normal,
                            new DispatcherOperationCallback(delegate(object iconObject)
                            {
                                _dragIcon.Image = CreateImage((byte[])iconObject);
                                return null;
                            }), iconData);
                    }
                    break;
                }
                Thread.Sleep(1000);
            }
        }

        private void iconLoader_ReportProgress(object sender, ProgressChangedEventArgs  e)
        {
            Icon = CreateImage((byte[])e.UserState);
        }

        /// <summary>
        /// Shared decode for the progress handler and the drag-icon callback; call it on the thread
        /// that will use the image.
        /// </summary>
        BitmapImage CreateImage(byte[] iconData)
        {
            var bmi = new BitmapImage();
            bmi.BeginInit();
            bmi.StreamSource = new MemoryStream(iconData);
            bmi.EndInit();
            return bmi;
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Pre-order depth-first search that checks this node, then each child in order, and
        /// returns the first match or null. The foreach cast throws if MoreStuff holds any other
        /// item type.
        /// </summary>
        public AppLaunchPbStuff FindStuff(Guid guid)
        {
            if (Id == guid)
            {
                return this;
            }
            foreach (AppLaunchPbStuff item in MoreStuff)
            {
                var s = item.FindStuff(guid);
                if (s != null)
                {
                    return s;
                }
            }
            return null;
        }

        #endregion
    }
}
