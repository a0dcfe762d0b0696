/*
 * Shows an image file as a borderless, topmost splash window, using only Win32, GDI and Windows
 * Imaging Component calls. Open reads the file into a movable global memory block and wraps that
 * block in a COM stream. It passes the stream to CreateBitmapBits, which decodes the first frame,
 * converts it to 32-bit BGRA, flips it vertically and writes a packed DIB (header followed by
 * pixel rows) into a new global block kept in _hGlobal. That DIB becomes a pattern brush, the
 * background of a registered window class, and a window of the image's size is created centered on
 * the primary screen. Close undoes Open: it destroys the window, unregisters the class and frees
 * the DIB block. The static helper classes bind WIC proxy exports by flat function name, each
 * taking the COM interface pointer as its first argument.
 */
namespace DraraRix
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.InteropServices.ComTypes;
    using System.Runtime.Versioning;
    using System.Security;

    using IStream = System.Runtime.InteropServices.ComTypes.IStream;
    using BOOL = System.Int32;

    /// <summary>
    /// Library names used by the DllImport attributes of the WIC and release helpers below, so each
    /// binding names the same module.
    /// </summary>
    internal class MilDllNames
    {
        internal const string MilCore = "MilCore.dll";
        internal const string WindowsCodecs = "WindowsCodecs.dll";
    }

    /// <summary>
    /// Each instance tracks at most one window handle and one DIB block at a time, in the two
    /// instance fields that Open sets and Close clears.
    /// </summary>
    internal class SplashScreen
    {
        #region Internal Types

        /// <summary>
        /// Managed signature of a window procedure, marshaled as a native function pointer through
        /// WNDCLASSEX.lpfnWndProc.
        /// </summary>
        private delegate IntPtr WindowProc(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Declared as a class, so RegisterClassEx receives it by reference without a ref modifier;
        /// with sequential layout the field order must match the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WNDCLASSEX
        {
            /// <summary>
            /// cbSize is filled in at construction, so every new instance already carries the
            /// structure size that RegisterClassEx requires.
            /// </summary>
            public int cbSize = Marshal.SizeOf(typeof(WNDCLASSEX));
            public int style;
            /// <summary>
            /// Marshals the delegate as a raw function pointer. The delegate must stay reachable
            /// for as long as the class is registered, which is why Open assigns the static
            /// _splashWndProc.
            /// </summary>
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public WindowProc lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            public string lpszMenuName;
            public string lpszClassName;
            public IntPtr hSmIcon;
        }

        /// <summary>
        /// Layout of the GDI BITMAP structure that GetObjectW fills through GetBitmapInformation.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BITMAP
        {
            public int bmType;
            public int bmWidth;
            public int bmHeight;
            public int bmWidthBytes;
            public short bmPlanes;
            public short bmBitsPixel;
            public IntPtr bmBits;
        }

        private enum Bool
        {
            False = 0,
            True
        }

        /// <summary>
        /// Header at the start of the packed DIB that CreateBitmapBits builds.
        /// CreateDIBPatternBrush reads it to learn the width, height and bit depth of the pixel
        /// rows that follow it in the same block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct BITMAPINFOHEADER
        {
            internal UInt32 biSize;
            internal Int32 biWidth;
            /// <summary>
            /// A positive height means the rows are stored bottom-up.
            /// </summary>
            internal Int32 biHeight;
            internal UInt16 biPlanes;
            internal UInt16 biBitCount;   //Specifies the number of bits per pixel
            internal UInt32 biCompression;//Type of compression used
            internal UInt32 biSizeImage;  //Size of image in bytes
            internal Int32 biXPelsPerMeter;   //Number of pixels per meter in x axis
            internal Int32 biYPelsPerMeter;   //Number of pixels per meter in y axis
            internal UInt32 biClrUsed;        //Number of colors used by the bitmap
            internal UInt32 biClrImportant;   //Number of colors that are important
        }

        public enum DibColorTableType
        {
            DIB_RGB_COLORS = 0,
            DIB_PAL_COLORS = 1
        }

        #endregion Internal Types

        #region Private Fields
        
        /// <summary>
        /// Window created by Open. It is Zero before Open, after Close, and when class registration
        /// fails.
        /// </summary>
        private IntPtr _splashScreenHwnd;
        /// <summary>
        /// Packed DIB block from CreateBitmapBits; the window's background brush is built from it,
        /// and Close frees it.
        /// </summary>
        private IntPtr _hGlobal;

        private static readonly IntPtr IDC_ARROW = new IntPtr(32512);
        /// <summary>
        /// Static, so the delegate handed to native code is not collected while the class exists.
        /// Every message goes straight to the default procedure, so the window has no painting or
        /// input handling of its own.
        /// </summary>
        private static readonly WindowProc _splashWndProc = DefWindowProc;
        /// <summary>
        /// CreateFile signals failure with this value (-1) rather than Zero, so GetHBitmapFromFile
        /// compares against it.
        /// </summary>
        private readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        #endregion Private Fields

        #region Native Interop Signatures
        /// <summary>
        /// A movable block is reached through a handle rather than an address, so every access goes
        /// through GlobalLock and GlobalUnlock. CreateStreamOnHGlobal and CreateDIBPatternBrush
        /// take the handle itself.
        /// </summary>
        private const uint GMEM_MOVEABLE        = 0x0002;
        private const int BitmapResourceId = 101;
        private const int SplashScreenResourceId = 101;
        private const string SplashScreenResourceType = "PNG";
        private const int SM_CXSCREEN             = 0;
        private const int SM_CYSCREEN             = 1;
        private const int CS_HREDRAW              = 1;      // Redraws the entire window if a movement or size adjustment changes the width of the client area.
        private const int CS_VREDRAW              = 2;      // Redraws the entire window if a movement or size adjustment changes the height of the client area.
        private const uint WS_EX_PALETTEWINDOW     = 0x180;
        private const uint WS_POPUP                = 0x80000000;  // The window is a pop-up window. This style cannot be used with the WS_CHILD style.
        private const uint WS_VISIBLE              = 0x10000000;  // The window is initially visible.
        private const uint WS_EX_TOOLWINDOW        = 0x00000080;  // The window is intended to be used as a floating toolbar. A tool window has a title bar that is drawn in a smaller font, and
        private const uint WS_EX_LAYERED           = 0x00080000;
        private const uint WS_EX_TOPMOST           = 0x00000008;
        public const int BI_RGB                   = 0;           // An uncompressed format.
        /// <summary>
        /// Open registers the window class under this name and Close unregisters it. Registration
        /// fails while a class of the same name is still registered for the module, and Open then
        /// creates no window.
        /// </summary>
        private const string SplashScreenClassName = "WpfSplashScreen";

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadBitmapW")]
        private static extern IntPtr LoadBitmap(IntPtr hInstance, IntPtr lpBitmapName);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreatePatternBrush")]
        private static extern IntPtr CreatePatternBrush(IntPtr hbmp);

        [DllImport("gdi32")]
        public static extern IntPtr CreateDIBPatternBrush(IntPtr hPackedDIB, int wUsage);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetObjectW")]
        private static extern int GetBitmapInformation(IntPtr hgdiobj, int cbBuffer, ref BITMAP lpvObject);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateWindowExW")]
        private static extern IntPtr CreateWindowEx(
            uint dwExStyle,
            string lpClassName,
            string lpWindowName,
            uint dwStyle,
            int x, int y,
            int nWidth, int nHeight,
            IntPtr hWndParent,
            IntPtr hMenu,
            IntPtr hInstance,
            IntPtr lpParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "DestroyWindow")]
        private static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterClassExW")]
        private static extern short RegisterClassEx(WNDCLASSEX lpWndClass);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "UnregisterClassW")]
        private static extern bool UnregisterClass(string lpClassName, IntPtr hInstance);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "DefWindowProcW")]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadCursorW")]
        private static extern IntPtr LoadCursor(IntPtr hInstance, IntPtr lpCursorName);

        [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
        private static extern int GetSystemMetrics(int nIndex);

        [DllImport("Kernel32.dll", EntryPoint = "Sleep")]
        private static extern void Sleep(int nIndex);

        [DllImport("kernel32.dll", EntryPoint = "CopyMemory")]
        private static extern IntPtr CopyMemory(IntPtr destination, IntPtr source, uint length);

        [DllImport("kernel32.dll")]
        private static extern IntPtr FindResource(IntPtr hModule, int lpName, int lpType);

        [DllImport("kernel32.dll")]
        private static extern IntPtr FindResource(IntPtr hModule, int lpName, string lpType);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalAlloc(uint uFlags, uint dwBytes);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32", EntryPoint = "RtlZeroMemory")]
        public static extern void ZeroMemory(IntPtr pointer, IntPtr size);

        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LockResource(IntPtr hResData);

        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern uint SizeofResource(IntPtr hModule, IntPtr hResInfo);

        /// <summary>
        /// The stream reads from the given block; fDeleteOnRelease decides whether releasing the
        /// stream also frees the block.
        /// </summary>
        [DllImport("Ole32.dll")]
        private static extern int CreateStreamOnHGlobal(IntPtr hGlobal, bool fDeleteOnRelease, out IStream ppstm);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint GetFileSize(IntPtr hFile, out uint lpFileSizeHigh);

        /// <summary>
        /// Together these open the file for reading only, let other readers share it, and fail
        /// rather than create the file when it does not exist.
        /// </summary>
        private const uint GENERIC_READ  = 0x80000000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint OPEN_EXISTING = 3;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadFile(IntPtr hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, ref uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("User32.dll")]
        private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);
        private const uint LWA_ALPHA = 0x00000002;

        #endregion Native Interop Signatures

        #region Core Methods

        /// <summary>
        /// Decodes the first frame of the image in resourceStream into a movable global block laid
        /// out as a packed DIB: a BITMAPINFOHEADER followed by 32-bit BGRA rows. The WIC chain runs
        /// factory, decoder, frame, format converter, then flip rotator, and pixels are pulled
        /// through the last of these. On success hGlobal owns the block and cx and cy give its
        /// size. On any exception the block is freed, hGlobal is Zero and no exception leaves the
        /// method. The finally block releases every WIC interface obtained, whatever the outcome.
        /// </summary>
        private void CreateBitmapBits(IStream resourceStream, out IntPtr hGlobal, out int cx, out int cy)
        {
            // The out parameters start empty, so a failure before allocation reports Zero and a 0
            // by 0 size.
            hGlobal = IntPtr.Zero;
            cx = cy = 0;

            int hr = 0;
            // Raw COM pointers are kept as IntPtr and released by hand in finally. Each starts at
            // Zero, so finally releases only those actually obtained.
            IntPtr pIWICImagingFactory = IntPtr.Zero;
            IntPtr pIWICBitmapDecoder = IntPtr.Zero;
            IntPtr pIWICBitmapFrameDecode = IntPtr.Zero;
            IntPtr pIWICFormatConverter = IntPtr.Zero;
            IntPtr pIWICBitmapFlipRotator = IntPtr.Zero;

            try
            {

                hr = WICCodec.CreateImagingFactory(WICCodec.WINCODEC_SDK_VERSION, out pIWICImagingFactory);
                // A negative HRESULT means failure. Each failing step throws, so control jumps to
                // the catch, which frees any block, and then to finally.
                if (hr < 0)
                {
                    throw new Exception("CreateImagingFactory failed");
                }

                Guid vendorId = Guid.Empty;
                hr = WICImagingFactory.CreateDecoderFromStream(pIWICImagingFactory, resourceStream, ref vendorId, WICDecodeOptions.WICDecodeMetadataCacheOnDemand, out pIWICBitmapDecoder);
                if (hr < 0)
                {
                    throw new Exception("CreateDecoderFromStream failed");
                }

                uint frameCount;
                hr = WICBitmapDecoder.GetFrameCount(pIWICBitmapDecoder, out frameCount);
                if (hr < 0)
                {
                    throw new Exception("GetFrameCount failed");
                }

                // The body runs once, for frame 0, so only the first frame of a multi-frame image
                // is shown.
                for (uint i = 0; i < 1; i++)
                {
                    hr = WICBitmapDecoder.GetFrame(pIWICBitmapDecoder, i, out pIWICBitmapFrameDecode);
                    if (hr < 0)
                    {
                        throw new Exception("GetFrame failed");
                    }

                    int cbStride = 0;

                    hr = WICImagingFactory.CreateFormatConverter(pIWICImagingFactory, out pIWICFormatConverter);
                    if (hr < 0)
                    {
                        throw new Exception("CreateFormatConverter failed");
                    }

                    // 32bpp BGRA matches GDI's 32-bit BI_RGB pixel layout, with blue first in each
                    // pixel. The converter accepts the frame in whatever format it was decoded.
                    Guid guidPixelFormatDest = WICPixelFormatGUIDs.WICPixelFormat32bppBGRA;
                    // No palette or dithering is needed because the target format is true color.
                    hr = WICFormatConverter.Initialize(pIWICFormatConverter,
                                                        pIWICBitmapFrameDecode,
                                                        ref guidPixelFormatDest,
                                                        DitherType.DitherTypeNone,
                                                        IntPtr.Zero,
                                                        0.0,
                                                         WICPaletteType.WICPaletteTypeCustom);
                    if (hr < 0)
                    {
                        throw new Exception("Initialize failed");
                    }

                    // The flip rotator wraps the converter, so CopyPixels reads converted pixels
                    // through the flip.
                    hr = WICImagingFactory.CreateBitmapFlipRotator(pIWICImagingFactory, out pIWICBitmapFlipRotator);
                    if (hr < 0)
                    {
                        throw new Exception("CreateBitmapFlipRotator failed");
                    }

                    // Flipping puts the bottom image row first in memory, matching the bottom-up
                    // order implied by the positive biHeight written below.
                    hr = WICBitmapFlipRotator.Initialize(pIWICBitmapFlipRotator,
                                                            pIWICFormatConverter,
                                                            WICBitmapTransformOptions.WICBitmapTransformFlipVertical);
                    uint uiWidth, uiHeight;
                    hr = WICBitmapSource.GetSize(pIWICBitmapFlipRotator, out uiWidth, out uiHeight);
                    if (hr < 0)
                    {
                        throw new Exception("GetSize failed");
                    }

                    cbStride = (int)(uiWidth) * 4;
                    // Rows are 4 bytes per pixel, rounded up to a multiple of 4 (the size of
                    // Int32) because DIB rows must be DWORD-aligned. Example: width 101 gives 404,
                    // and (404 + 4 - 1) / 4 * 4 = 404; at 32 bits per pixel the rounding never
                    // changes the value.
                    var bufferSize = Marshal.SizeOf(typeof(Int32));
                    cbStride = ((cbStride + bufferSize - 1) / bufferSize) * bufferSize;

                    // The block size is the header plus height rows. Example: a 200 by 100 image
                    // has stride 800, so 40 + 800 * 100 = 80040 bytes.
                    int cbBitmapBits = (int)(System.Runtime.InteropServices.Marshal.SizeOf(typeof(BITMAPINFOHEADER)) + cbStride * uiHeight);

                    hGlobal = GlobalAlloc(GMEM_MOVEABLE, (uint)cbBitmapBits);
                    if (hGlobal == IntPtr.Zero)
                    {
                        throw new Exception("GlobalAlloc failed");
                    }

                    // The lock yields the address through which the header and pixels are written.
                    // GlobalUnlock releases it before the CopyPixels result is checked.
                    var pvImageBits = GlobalLock(hGlobal);
                    if (pvImageBits == IntPtr.Zero)
                    {
                        throw new Exception("GlobalLock failed");
                    }

                    // Pixels start right after the header, the packed layout CreateDIBPatternBrush
                    // expects. There is no color table, because the depth is 32 bits and biClrUsed
                    // is 0.
                    IntPtr pIStreamBits = IntPtr.Add(pvImageBits, Marshal.SizeOf(typeof(BITMAPINFOHEADER)));

                    // Create BITMAPINFOHEADER.
                    ZeroMemory(pvImageBits, (IntPtr)Marshal.SizeOf(typeof(BITMAPINFOHEADER)));
                    // BI_RGB marks the rows as uncompressed, and biSizeImage records stride times
                    // height. Fields not set in the initializer, such as resolution and color
                    // counts, are written as 0.
                    Marshal.StructureToPtr(new BITMAPINFOHEADER() { biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER)), biPlanes = 1, biBitCount = 32, biCompression = BI_RGB, biWidth = (int)uiWidth, biHeight = (int)uiHeight, biSizeImage = (uint)(cbStride * uiHeight) }, pvImageBits, false);

                    // The copy rectangle covers the whole image. cx and cy are assigned here too,
                    // so from this point they hold the image size even if CopyPixels then fails.
                    var rcBmp = new Int32Rect();
                    rcBmp.x = 0;
                    rcBmp.y = 0;
                    rcBmp.width = cx = (int)uiWidth;
                    rcBmp.height = cy = (int)uiHeight;

                    // The buffer size passed is stride times height, exactly the pixel area after
                    // the header, which bounds how much WIC writes.
                    hr = WICBitmapSource.CopyPixels(pIWICBitmapFlipRotator, ref rcBmp, (uint)cbStride, ((uint)cbStride) * uiHeight, pIStreamBits);

                    // Unlocking before the check means the block is not left locked when the
                    // failure path frees it.
                    GlobalUnlock(hGlobal);

                    // Unlike the earlier checks, any non-zero result counts as failure here,
                    // including success codes other than 0.
                    if (hr != 0)
                    {
                        throw new Exception("CopyPixels failed");
                    }
                }
            }
            catch
            {
                // The exception goes no further: callers learn of failure only through hGlobal
                // being Zero. Freeing the block and zeroing hGlobal keeps a freed handle from
                // reaching the caller.
                if (hGlobal != IntPtr.Zero)
                {
                    GlobalFree(hGlobal);
                    hGlobal = IntPtr.Zero;
                }
            }
            finally
            {
                // Released in reverse order of creation; ReleaseInterface also zeroes each
                // pointer.
                if (pIWICBitmapFlipRotator != IntPtr.Zero)
                {
                    MILUnknown.ReleaseInterface(ref pIWICBitmapFlipRotator);
                }
                if (pIWICFormatConverter != IntPtr.Zero)
                {
                    MILUnknown.ReleaseInterface(ref pIWICFormatConverter);
                }
                if (pIWICBitmapFrameDecode != IntPtr.Zero)
                {
                    MILUnknown.ReleaseInterface(ref pIWICBitmapFrameDecode);
                }
                if (pIWICBitmapDecoder != IntPtr.Zero)
                {
                    MILUnknown.ReleaseInterface(ref pIWICBitmapDecoder);
                }
                if (pIWICImagingFactory != IntPtr.Zero)
                {
                    MILUnknown.ReleaseInterface(ref pIWICImagingFactory);
                }
            }
        }

        /// <summary>
        /// Copies a module resource of the given type and id into a new movable global block and
        /// wraps it in a stream that does not free the block on release. It returns null when the
        /// block cannot be allocated. The resource's own memory is only read; the stream exposes
        /// the copy.
        /// </summary>
        private IStream GetHBitmapFromResource(IntPtr hInstance, string resourceType, int resourceId)
        {
            IStream resourceStream = null;

            IntPtr hgAlloc;

            // SizeofResource gives the byte count to copy, and LockResource turns the loaded
            // handle into a readable address.
            IntPtr hResInfo = FindResource(hInstance, resourceId, resourceType);
            uint size = SizeofResource(hInstance, hResInfo);

            IntPtr hRes = LoadResource(hInstance, hResInfo);
            hRes = LockResource(hRes);
            hgAlloc = GlobalAlloc(GMEM_MOVEABLE, size);

            if (hgAlloc != IntPtr.Zero)
            {
                // The resource bytes are copied, so the stream is built over memory allocated here
                // rather than over the module image.
                IntPtr _mem = GlobalLock(hgAlloc);
                CopyMemory(_mem, hRes, size);
                // The stream is created with fDeleteOnRelease false, so the HGLOBAL outlives the
                // stream.
                CreateStreamOnHGlobal(hgAlloc, false, out resourceStream);
            }

            return resourceStream;
        }

        /// <summary>
        /// Reads a whole file into a movable global block and returns a stream over it that frees
        /// the block when the stream is released. Each failure throws an exception whose message is
        /// a short code. Once the file opens, its handle is closed in finally on every path.
        /// </summary>
        private IStream GetHBitmapFromFile(string rFile)
        {
            IntPtr hFile = CreateFile(rFile, GENERIC_READ, FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);

            if (hFile == INVALID_HANDLE_VALUE)
            {
                throw new Exception("BMP_LOAD_NOTEXIST");
            }


            try
            {
                // Only the low 32 bits of the size are used for the allocation and the read.
                uint highWord;
                uint size = GetFileSize(hFile, out highWord);
                // 0xFFFFFFFF is the value GetFileSize returns on failure.
                if (size == 0xFFFFFFFF)
                    throw new Exception("BMP_LOAD_SHORT");

                IntPtr hgAlloc = GlobalAlloc(GMEM_MOVEABLE, size);
                if (hgAlloc == IntPtr.Zero)
                    throw new Exception("BMP_LOAD_ALLOC");

                IntPtr _mem = GlobalLock(hgAlloc);
                if (_mem == IntPtr.Zero)
                {
                    GlobalUnlock(hgAlloc);
                    throw new Exception("BMP_LOAD_LOCK");
                }

                uint numBytesToRead = size;
                uint numBytesRead = 0;
                // The read is synchronous and fills the locked block directly; the call's return
                // value alone decides success.
                bool success = ReadFile(hFile, _mem, numBytesToRead, ref numBytesRead, IntPtr.Zero);
                // The block is unlocked before the check, so both the failure path and the stream
                // see a block that is no longer locked here.
                GlobalUnlock(hgAlloc);

                if (!success)
                {
                    // Freed on read failure because no stream exists yet to own the block.
                    GlobalFree(hgAlloc);
                    throw new Exception("BMP_READ");
                }

                IStream resourceStream = null;
                // With fDeleteOnRelease true, releasing the stream frees the HGLOBAL.
                CreateStreamOnHGlobal(hgAlloc, true, out resourceStream);
                return resourceStream;
            }
            finally
            {
                // The bytes are already in memory, so the handle is closed on every exit, success
                // included.
                CloseHandle(hFile);
            }
        }

        /// <summary>
        /// Shows the image file as a splash window. The file becomes a stream, the stream becomes a
        /// packed DIB in _hGlobal, the DIB becomes a pattern brush, and the brush becomes the
        /// background of a window class from which a visible popup window is created. Exceptions
        /// from reading the file reach the caller, while decoding failures only leave _hGlobal
        /// Zero. If class registration fails, no window is created and _splashScreenHwnd keeps its
        /// previous value.
        /// </summary>
        public void Open(string file)
        {
            // The same module handle registers the class here and unregisters it in Close, so the
            // two calls refer to the same class.
            IntPtr hInstance = Marshal.GetHINSTANCE(typeof(SplashScreen).Module);

            int cx, cy;

            IStream resourceStream = GetHBitmapFromFile(file);
            // Get bitmap bits from resource stream
            CreateBitmapBits(resourceStream, out _hGlobal, out cx, out cy);
            Marshal.ReleaseComObject(resourceStream); // frees the file's copy too

             // Create a pattern brush out of the bitmap described by the resource stream
             IntPtr pattern = CreateDIBPatternBrush(_hGlobal, (int)DibColorTableType.DIB_PAL_COLORS);
            // The class carries the image as its background brush, so the default procedure paints
            // the image when it erases the background. The window is sized cx by cy, so the tiled
            // pattern shows the image exactly once.
            WNDCLASSEX wndClass = new WNDCLASSEX();

            wndClass.style = CS_HREDRAW | CS_VREDRAW; // 3
            wndClass.lpfnWndProc = _splashWndProc;
            wndClass.cbClsExtra = 0;
            wndClass.cbWndExtra = 0;
            wndClass.hInstance = hInstance;
            // A Zero instance with IDC_ARROW loads the system arrow cursor shown over the window.
            wndClass.hCursor = LoadCursor(IntPtr.Zero, IDC_ARROW);
            wndClass.hbrBackground = pattern;
            wndClass.lpszClassName = SplashScreenClassName;
            wndClass.lpszMenuName = String.Empty;

            // RegisterClassEx returns a class atom, or 0 on failure. A class still registered
            // under the same name, for example after an Open with no Close, makes it fail.
            if (RegisterClassEx(wndClass) != 0)
            {
                const uint dwStyle = WS_POPUP;
                // Center the window on the screen
                int xMax = GetSystemMetrics(SM_CXSCREEN);
                int yMax = GetSystemMetrics(SM_CYSCREEN);

                // Example: on a 1920 by 1080 screen, a 400 by 300 image gives x = (1920 - 400) / 2
                // = 760 and y = (1080 - 300) / 2 = 390. An image larger than the screen gets
                // negative coordinates and extends equally past both edges.
                int x = (xMax - cx) / 2;
                int y = (yMax - cy) / 2;

               // The style flags are added rather than ORed, which gives the same value because
               // each is a distinct single bit. WS_EX_TOOLWINDOW keeps the window off the taskbar,
               // WS_EX_TOPMOST keeps it above other windows, and WS_VISIBLE shows it without a
               // ShowWindow call.
               _splashScreenHwnd = CreateWindowEx(WS_EX_TOOLWINDOW + WS_EX_TOPMOST, SplashScreenClassName, String.Empty, WS_VISIBLE + dwStyle, x, y, cx, cy, IntPtr.Zero, IntPtr.Zero, hInstance, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Destroys the splash window. The handle is cleared afterwards so a later Close passes
        /// Zero instead of a stale handle. Unregistering the class deletes its background brush.
        /// </summary>
        public void Close()
        {
            DestroyWindow(_splashScreenHwnd);
            _splashScreenHwnd = IntPtr.Zero;
            // Uses the same module handle as Open, so the class registered there is the one
            // removed.
            UnregisterClass(SplashScreenClassName, Marshal.GetHINSTANCE(typeof(SplashScreen).Module));
            // The block is freed last, after the window and class that used the brush built from
            // it.
            GlobalFree(_hGlobal);
            _hGlobal = IntPtr.Zero;
        }

        #endregion Core Methods
    }

    /// <summary>
    /// Only the value passed to the format converter is declared.
    /// </summary>
    internal enum DitherType
    {
        DitherTypeNone = 0,
    }

    /// <summary>
    /// Rectangle passed by reference to CopyPixels; the four Int32 fields in this order form the
    /// native rectangle that WIC reads.
    /// </summary>
    internal struct Int32Rect
        {
            internal Int32 x;
            internal Int32 y;
            internal Int32 width;
            internal Int32 height;
        }

    /// <summary>
    /// Releases raw COM pointers through the MILRelease export of MilCore rather than through a
    /// runtime callable wrapper.
    /// </summary>
    internal static class MILUnknown
    {
        [DllImport(MilDllNames.MilCore, EntryPoint = "MILRelease"), ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        internal static extern int Release(IntPtr pIUnkown);

        /// <summary>
        /// Releases one reference and zeroes the caller's pointer, so a second call does nothing; a
        /// Zero pointer is skipped. Any exception from the native call is caught and discarded, so
        /// cleanup in a finally block does not throw from here.
        /// </summary>
        [SecurityCritical]
        internal static void ReleaseInterface(ref IntPtr ptr)
        {
            try
            {
                if (ptr != IntPtr.Zero)
                {
                    Release(ptr);
                    ptr = IntPtr.Zero;
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Flat bindings to IWICBitmapSource methods. CreateBitmapBits passes the flip rotator as
    /// THIS_PTR, which works because a flip rotator is itself a bitmap source.
    /// </summary>
    internal class WICBitmapSource
    {
        [DllImport(MilDllNames.WindowsCodecs, PreserveSig = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "IWICBitmapSource_GetSize_Proxy")]
        [ResourceExposure(ResourceScope.None)]
        internal static extern int GetSize(IntPtr THIS_PTR, out UInt32 puiWidth, out UInt32 puiHeight);

        /// <summary>
        /// cbStride is the byte distance between rows in pvPixels, and cbPixelsSize is the total
        /// size of that buffer; CreateBitmapBits computes both.
        /// </summary>
        [DllImport(MilDllNames.WindowsCodecs, PreserveSig = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "IWICBitmapSource_CopyPixels_Proxy")]
        [ResourceExposure(ResourceScope.None)]
        internal static extern int CopyPixels(IntPtr THIS_PTR, ref Int32Rect prc, UInt32 cbStride, UInt32 cbPixelsSize, IntPtr pvPixels);
    }

    /// <summary>
    /// Binds a flip rotator to its source; the transform is applied as pixels are read through it.
    /// </summary>
    internal static class WICBitmapFlipRotator
    {
        [DllImport(MilDllNames.WindowsCodecs, PreserveSig = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "IWICBitmapFlipRotator_Initialize_Proxy")]
        [ResourceExposure(ResourceScope.None)]
        internal static extern int Initialize(
            IntPtr THIS_PTR,
            IntPtr pISource,
            WICBitmapTransformOptions options);
    }

    /// <summary>
    /// Decoder bindings taking the decoder pointer first. GetFrame returns a frame pointer that the
    /// caller must release.
    /// </summary>
    internal class WICBitmapDecoder
    {
        [DllImport(MilDllNames.WindowsCodecs, PreserveSig = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "IWICBitmapDecoder_GetFrameCount_Proxy")]
        [ResourceExposure(ResourceScope.None)]
        internal static extern int GetFrameCount(IntPtr THIS_PTR, out UInt32 pFrameCount);

        [DllImport(MilDllNames.WindowsCodecs, PreserveSig = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "IWICBitmapDecoder_GetFrame_Proxy")]
        [ResourceExposure(ResourceScope.None)]
        internal static extern int GetFrame(IntPtr THIS_PTR, UInt32 index, out IntPtr /* IWICBitmapFrameDecode ** */ ppIFrameDecode);
    }

    /// <summary>
    /// Creates the imaging factory from which every other WIC object in CreateBitmapBits is
    /// obtained; the SDK version constant is passed through unchanged.
    /// </summary>
    internal static class WICCodec
    {
        internal const int WINCODEC_SDK_VERSION = 0x0236;

        //HRESULT WINAPI WICCreateImagingFactory_Proxy(UINT  SDKVersion, _COM_Outptr_ IWICImagingFactory  **ppICodecFactory);
        [DllImport(MilDllNames.WindowsCodecs, PreserveSig = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "WICCreateImagingFactory_Proxy")]
        [ResourceExposure(ResourceScope.None)]
        public static extern int CreateImagingFactory(UInt32 SDKVersion, out IntPtr /* IWICImagingFactory* */ ppICodecFactory);
    }

    /// <summary>
    /// Binds format converter setup. The converter must be initialized from a source before pixels
    /// are read through it.
    /// </summary>
    internal static class WICFormatConverter
    {
        [DllImport(MilDllNames.WindowsCodecs, PreserveSig = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "IWICFormatConverter_Initialize_Proxy")]
        [ResourceExposure(ResourceScope.None)]
        internal static extern int Initialize(
            IntPtr THIS_PTR, 
            IntPtr pISource, 
            ref Guid dstPixelFormatGuid, 
            DitherType dither, 
            IntPtr pIPalette, 
            double alphaThresholdPercent, 
            WICPaletteType paletteTranslate);
    }

    /// <summary>
    /// Factory methods take the factory pointer first, and each returns an HRESULT plus an out
    /// pointer that the caller must release.
    /// </summary>
    internal static class WICImagingFactory
    {
        [DllImport(MilDllNames.WindowsCodecs, PreserveSig = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "IWICImagingFactory_CreateDecoderFromStream_Proxy")]
        [ResourceExposure(ResourceScope.None)]
        internal static extern int CreateDecoderFromStream(
            IntPtr pICodecFactory,
            IStream pIStream,
            ref Guid guidVendor,
            WICDecodeOptions metadataFlags,
            out IntPtr /* IWICBitmapDecoder ** */ ppIDecode);

        [DllImport(MilDllNames.WindowsCodecs, PreserveSig = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "IWICImagingFactory_CreateFormatConverter_Proxy")]
        [ResourceExposure(ResourceScope.None)]
        internal static extern int CreateFormatConverter(
            IntPtr pICodecFactory,
            out IntPtr /* IWICFormatConverter ** */ ppFormatConverter);

        [DllImport(MilDllNames.WindowsCodecs, PreserveSig = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "IWICImagingFactory_CreateBitmapFlipRotator_Proxy")]
        [ResourceExposure(ResourceScope.None)]
        internal static extern int CreateBitmapFlipRotator(
            IntPtr pICodecFactory,
            out IntPtr /* IWICBitmapFlipRotator ** */ ppBitmapFlipRotator);
    }

    /// <summary>
    /// Identifier of the 32-bit BGRA pixel format requested from the format converter.
    /// </summary>
    internal static class WICPixelFormatGUIDs
    {
        internal static readonly Guid WICPixelFormat32bppBGRA = new Guid(0x6fddc324, 0x4e03, 0x4bfe, 0xb1, 0x85, 0x3d, 0x77, 0x76, 0x8d, 0xc9, 0x0f);
    }

    /// <summary>
    /// Only the vertical flip used by CreateBitmapBits is declared; its value is passed to native
    /// code as is.
    /// </summary>
    internal enum WICBitmapTransformOptions
    {
        /// <summary>
        /// Flip vertical
        /// </summary>
        WICBitmapTransformFlipVertical = 0x10,
    }

    internal enum WICDecodeOptions
    {
        /// <summary>
        /// Cache metadata when needed.
        /// </summary>
        WICDecodeMetadataCacheOnDemand = 0x0,
    }

    internal enum WICPaletteType
    {
        /// <summary>
        /// Custom palette.
        /// </summary>
        WICPaletteTypeCustom = 0,
    }
}
