// Stand-in for StockIcons of the outside VistaBridge library: the shell's stock icons (folder,
// information, warning) as WPF images, read once through SHGetStockIconInfo (Windows Vista and
// later).
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace VistaBridge.UI
{
	public static class StockIcons
	{
		const uint SIID_FOLDER = 3, SIID_WARNING = 78, SIID_INFO = 79;
		const uint SHGSI_ICON = 0x100, SHGSI_LARGEICON = 0x0;

		static BitmapSource _folder, _info, _warning;

		public static BitmapSource Folder
		{
			get { return _folder ?? (_folder = Load(SIID_FOLDER)); }
		}

		public static BitmapSource Info
		{
			get { return _info ?? (_info = Load(SIID_INFO)); }
		}

		public static BitmapSource Warning
		{
			get { return _warning ?? (_warning = Load(SIID_WARNING)); }
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct SHSTOCKICONINFO
		{
			public uint cbSize;
			public IntPtr hIcon;
			public int iSysImageIndex;
			public int iIcon;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string szPath;
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		static extern int SHGetStockIconInfo(uint siid, uint flags, ref SHSTOCKICONINFO info);

		[DllImport("user32.dll")]
		static extern bool DestroyIcon(IntPtr icon);

		/// <summary>
		/// The large stock icon, frozen so any thread may use it.
		/// </summary>
		static BitmapSource Load(uint siid)
		{
			SHSTOCKICONINFO info = new SHSTOCKICONINFO();
			info.cbSize = (uint)Marshal.SizeOf(typeof(SHSTOCKICONINFO));
			Marshal.ThrowExceptionForHR(SHGetStockIconInfo(siid, SHGSI_ICON | SHGSI_LARGEICON, ref info));
			try
			{
				BitmapSource icon = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				icon.Freeze();
				return icon;
			}
			finally
			{
				DestroyIcon(info.hIcon);
			}
		}
	}
}
