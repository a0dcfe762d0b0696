// Stand-in for the outside VistaBridge library's StockIcons: the shell's stock icons (Windows
// Vista and later, SHGetStockIconInfo) as small bitmaps.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace VistaBridge.UI
{
	public static class StockIcons
	{
		static BitmapSource _folder, _warning, _info;

		public static BitmapSource Folder
		{
			get { return _folder ?? (_folder = GetIcon(SIID_FOLDER)); }
		}

		public static BitmapSource Warning
		{
			get { return _warning ?? (_warning = GetIcon(SIID_WARNING)); }
		}

		public static BitmapSource Info
		{
			get { return _info ?? (_info = GetIcon(SIID_INFO)); }
		}

		const uint SIID_FOLDER = 3, SIID_WARNING = 78, SIID_INFO = 79;
		const uint SHGSI_ICON = 0x100, SHGSI_SMALLICON = 0x1;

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

		[DllImport("shell32.dll")]
		static extern int SHGetStockIconInfo(uint siid, uint uFlags, ref SHSTOCKICONINFO psii);

		[DllImport("user32.dll")]
		static extern bool DestroyIcon(IntPtr hIcon);

		static BitmapSource GetIcon(uint id)
		{
			SHSTOCKICONINFO info = new SHSTOCKICONINFO();
			info.cbSize = (uint)Marshal.SizeOf(typeof(SHSTOCKICONINFO));
			Marshal.ThrowExceptionForHR(SHGetStockIconInfo(id, SHGSI_ICON | SHGSI_SMALLICON, ref info));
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
