/*
 * Defines the argument objects and handler delegates for events about sync devices, CD ripping and
 * burning, libraries, folder scans, and string and media collections. Each class is a plain
 * holder, not derived from EventArgs: its constructor copies every parameter into a public field
 * of the same name, with no checks or conversion. Each class has one delegate near the end of the
 * namespace that pairs an object sender with that class. Whoever raises an event builds the holder
 * first and then invokes the matching delegate.
 */
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;

namespace AxWMPLib {
    /// <summary>
    /// Holds the device whose connection is being reported; a null argument is stored as null
    /// because no constructor here checks its inputs.
    /// </summary>
    public class _WMPOCXEvents_DeviceConnectEvent {
      
        public WMPLib.IWMPSyncDevice pDevice;
      
        /// <summary>
        /// The field is public and not readonly, so when one instance goes to several handlers, a
        /// change made by one handler is seen by the handlers after it.
        /// </summary>
        public _WMPOCXEvents_DeviceConnectEvent (WMPLib.IWMPSyncDevice pDevice) {
            this.pDevice = pDevice;
        }
              
    }

    /// <summary>
    /// Same shape as the connect holder, so a handler can treat connect and disconnect alike apart
    /// from the delegate type.
    /// </summary>
    public class _WMPOCXEvents_DeviceDisconnectEvent {
      
        public WMPLib.IWMPSyncDevice pDevice;
      
        public _WMPOCXEvents_DeviceDisconnectEvent (WMPLib.IWMPSyncDevice pDevice) {
            this.pDevice = pDevice;
        }
              
    }

    /// <summary>
    /// Pairs the device with the status it moved to; only the new value is carried, so a handler
    /// wanting the transition must remember the previous status itself.
    /// </summary>
    public class _WMPOCXEvents_DeviceStatusChangeEvent {
      
        public WMPLib.IWMPSyncDevice pDevice;
      
        public WMPLib.WMPDeviceStatus newStatus;
      
        public _WMPOCXEvents_DeviceStatusChangeEvent (WMPLib.IWMPSyncDevice pDevice, WMPLib.WMPDeviceStatus newStatus) {
            this.pDevice = pDevice;
            this.newStatus = newStatus;
        }
              
    }

    /// <summary>
    /// Like the status holder, this carries only the new sync state, not the old one.
    /// </summary>
    public class _WMPOCXEvents_DeviceSyncStateChangeEvent {
      
        public WMPLib.IWMPSyncDevice pDevice;
      
        public WMPLib.WMPSyncState newState;
      
        public _WMPOCXEvents_DeviceSyncStateChangeEvent (WMPLib.IWMPSyncDevice pDevice, WMPLib.WMPSyncState newState) {
            this.pDevice = pDevice;
            this.newState = newState;
        }
              
    }

    public class _WMPOCXEvents_DeviceSyncErrorEvent {
      
        public WMPLib.IWMPSyncDevice pDevice;
      
        /// <summary>
        /// Typed as object rather than a media interface, so handlers must cast or use late binding
        /// to read it.
        /// </summary>
        public object pMedia;
      
        public _WMPOCXEvents_DeviceSyncErrorEvent (WMPLib.IWMPSyncDevice pDevice, object pMedia) {
            this.pDevice = pDevice;
            this.pMedia = pMedia;
        }
              
    }

    public class _WMPOCXEvents_CreatePartnershipCompleteEvent {
      
        public WMPLib.IWMPSyncDevice pDevice;
      
        /// <summary>
        /// Stored exactly as passed; this class does not interpret or test the int, so any success
        /// or failure meaning is left to the handler.
        /// </summary>
        public int hrResult;
      
        public _WMPOCXEvents_CreatePartnershipCompleteEvent (WMPLib.IWMPSyncDevice pDevice, int hrResult) {
            this.pDevice = pDevice;
            this.hrResult = hrResult;
        }
              
    }

    /// <summary>
    /// The rip object is given beside the new state so one handler can serve several rip sources
    /// and tell them apart.
    /// </summary>
    public class _WMPOCXEvents_CdromRipStateChangeEvent {
      
        public WMPLib.IWMPCdromRip pCdromRip;
      
        public WMPLib.WMPRipState wmprs;
      
        public _WMPOCXEvents_CdromRipStateChangeEvent (WMPLib.IWMPCdromRip pCdromRip, WMPLib.WMPRipState wmprs) {
            this.pCdromRip = pCdromRip;
            this.wmprs = wmprs;
        }
              
    }

    public class _WMPOCXEvents_CdromRipMediaErrorEvent {
      
        public WMPLib.IWMPCdromRip pCdromRip;
      
        /// <summary>
        /// Like the device sync error holder, the failing item is an untyped object.
        /// </summary>
        public object pMedia;
      
        public _WMPOCXEvents_CdromRipMediaErrorEvent (WMPLib.IWMPCdromRip pCdromRip, object pMedia) {
            this.pCdromRip = pCdromRip;
            this.pMedia = pMedia;
        }
              
    }

    /// <summary>
    /// The burn counterpart of the rip state holder: the burn object plus its new state.
    /// </summary>
    public class _WMPOCXEvents_CdromBurnStateChangeEvent {
      
        public WMPLib.IWMPCdromBurn pCdromBurn;
      
        public WMPLib.WMPBurnState wmpbs;
      
        public _WMPOCXEvents_CdromBurnStateChangeEvent (WMPLib.IWMPCdromBurn pCdromBurn, WMPLib.WMPBurnState wmpbs) {
            this.pCdromBurn = pCdromBurn;
            this.wmpbs = wmpbs;
        }
              
    }

    public class _WMPOCXEvents_CdromBurnMediaErrorEvent {
      
        public WMPLib.IWMPCdromBurn pCdromBurn;
      
        public object pMedia;
      
        public _WMPOCXEvents_CdromBurnMediaErrorEvent (WMPLib.IWMPCdromBurn pCdromBurn, object pMedia) {
            this.pCdromBurn = pCdromBurn;
            this.pMedia = pMedia;
        }
              
    }

    public class _WMPOCXEvents_CdromBurnErrorEvent {
      
        public WMPLib.IWMPCdromBurn pCdromBurn;
      
        /// <summary>
        /// Copied unchanged from the constructor argument; zero or negative values get no special
        /// handling here.
        /// </summary>
        public int hrError;
      
        public _WMPOCXEvents_CdromBurnErrorEvent (WMPLib.IWMPCdromBurn pCdromBurn, int hrError) {
            this.pCdromBurn = pCdromBurn;
            this.hrError = hrError;
        }
              
    }

    /// <summary>
    /// Connect and disconnect for libraries use separate classes with identical fields, so the
    /// delegate type alone tells the two events apart.
    /// </summary>
    public class _WMPOCXEvents_LibraryConnectEvent {
      
        public WMPLib.IWMPLibrary pLibrary;
      
        public _WMPOCXEvents_LibraryConnectEvent (WMPLib.IWMPLibrary pLibrary) {
            this.pLibrary = pLibrary;
        }
              
    }

    public class _WMPOCXEvents_LibraryDisconnectEvent {
      
        public WMPLib.IWMPLibrary pLibrary;
      
        public _WMPOCXEvents_LibraryDisconnectEvent (WMPLib.IWMPLibrary pLibrary) {
            this.pLibrary = pLibrary;
        }
              
    }

    /// <summary>
    /// The only holder here with no source object: it carries just the new scan state, so a handler
    /// cannot learn from it which folder or library changed.
    /// </summary>
    public class _WMPOCXEvents_FolderScanStateChangeEvent {
      
        public WMPLib.WMPFolderScanState wmpfss;
      
        public _WMPOCXEvents_FolderScanStateChangeEvent (WMPLib.WMPFolderScanState wmpfss) {
            this.wmpfss = wmpfss;
        }
              
    }

    /// <summary>
    /// The collection is passed as an untyped object alongside the kind of change and an index.
    /// </summary>
    public class _WMPOCXEvents_StringCollectionChangeEvent {
      
        public object pdispStringCollection;
      
        public WMPLib.WMPStringCollectionChangeEventType change;
      
        /// <summary>
        /// Kept as a plain int with no range check, so it can hold any value the caller gives,
        /// including negatives.
        /// </summary>
        public int lCollectionIndex;
      
        public _WMPOCXEvents_StringCollectionChangeEvent (object pdispStringCollection, WMPLib.WMPStringCollectionChangeEventType change, int lCollectionIndex) {
            this.pdispStringCollection = pdispStringCollection;
            this.change = change;
            this.lCollectionIndex = lCollectionIndex;
        }
              
    }

    /// <summary>
    /// Added and removed media use separate classes with the same single untyped field.
    /// </summary>
    public class _WMPOCXEvents_MediaCollectionMediaAddedEvent {
      
        public object pdispMedia;
      
        public _WMPOCXEvents_MediaCollectionMediaAddedEvent (object pdispMedia) {
            this.pdispMedia = pdispMedia;
        }
              
    }

    public class _WMPOCXEvents_MediaCollectionMediaRemovedEvent {
      
        public object pdispMedia;
      
        public _WMPOCXEvents_MediaCollectionMediaRemovedEvent (object pdispMedia) {
            this.pdispMedia = pdispMedia;
        }
              
    }
    /// <summary>
    /// The delegates follow one pattern: an object sender, then the matching holder defined above;
    /// only the holder type differs between them.
    /// </summary>
    public delegate void _WMPOCXEvents_CdromBurnErrorEventHandler (object sender, _WMPOCXEvents_CdromBurnErrorEvent e);
    public delegate void _WMPOCXEvents_CdromBurnMediaErrorEventHandler (object sender, _WMPOCXEvents_CdromBurnMediaErrorEvent e);
    public delegate void _WMPOCXEvents_CdromBurnStateChangeEventHandler (object sender, _WMPOCXEvents_CdromBurnStateChangeEvent e);
    public delegate void _WMPOCXEvents_CdromRipMediaErrorEventHandler (object sender, _WMPOCXEvents_CdromRipMediaErrorEvent e);
    public delegate void _WMPOCXEvents_CdromRipStateChangeEventHandler (object sender, _WMPOCXEvents_CdromRipStateChangeEvent e);
    public delegate void _WMPOCXEvents_CreatePartnershipCompleteEventHandler (object sender, _WMPOCXEvents_CreatePartnershipCompleteEvent e);
    public delegate void _WMPOCXEvents_DeviceConnectEventHandler (object sender, _WMPOCXEvents_DeviceConnectEvent e);
    public delegate void _WMPOCXEvents_DeviceDisconnectEventHandler (object sender, _WMPOCXEvents_DeviceDisconnectEvent e);
    public delegate void _WMPOCXEvents_DeviceStatusChangeEventHandler (object sender, _WMPOCXEvents_DeviceStatusChangeEvent e);
    public delegate void _WMPOCXEvents_DeviceSyncErrorEventHandler (object sender, _WMPOCXEvents_DeviceSyncErrorEvent e);
    public delegate void _WMPOCXEvents_DeviceSyncStateChangeEventHandler (object sender, _WMPOCXEvents_DeviceSyncStateChangeEvent e);
    public delegate void _WMPOCXEvents_FolderScanStateChangeEventHandler (object sender, _WMPOCXEvents_FolderScanStateChangeEvent e);
    public delegate void _WMPOCXEvents_LibraryConnectEventHandler (object sender, _WMPOCXEvents_LibraryConnectEvent e);
    public delegate void _WMPOCXEvents_LibraryDisconnectEventHandler (object sender, _WMPOCXEvents_LibraryDisconnectEvent e);
    public delegate void _WMPOCXEvents_MediaCollectionMediaAddedEventHandler (object sender, _WMPOCXEvents_MediaCollectionMediaAddedEvent e);
    public delegate void _WMPOCXEvents_MediaCollectionMediaRemovedEventHandler (object sender, _WMPOCXEvents_MediaCollectionMediaRemovedEvent e);
    /// <summary>
    /// The holder's fields are public, so a handler reads them directly, for example e.change and
    /// e.lCollectionIndex, instead of through properties.
    /// </summary>
    public delegate void _WMPOCXEvents_StringCollectionChangeEventHandler (object sender, _WMPOCXEvents_StringCollectionChangeEvent e);
}
