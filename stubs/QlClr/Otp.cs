// Stand-in for the outside QlClr library: one-time-password modules and the user's OTP tokens.
// One simulated OTP module is installed; tokens live in the user's record.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace QlClr.Otp
{
	[Serializable]
	public class Module
	{
		internal Module(string description)
		{
			Description = description;
		}

		public string Description { get; private set; }

		public static bool IsSomeAvailable()
		{
			lock (Store.Sync)
				return Store.OtpModules.Count > 0;
		}
	}

	public class TokenDetail
	{
		public string mPropertyName;
		public string mPropertyValue;
	}

	[Serializable]
	public class Token
	{
		static readonly Dictionary<int, Icon> _icons = new Dictionary<int, Icon>();
		Guid _id;
		string _name;
		Module _module;

		public Guid Id
		{
			get { return _id; }
		}

		public string Name
		{
			get { lock (Store.Sync) return _name; }
			set
			{
				if (string.IsNullOrEmpty(value) || value.Trim().Length == 0)
					throw new BioException(Store.BadName, "A token needs a name.");
				using (Store.Change())
					_name = value;
			}
		}

		public Module OtpModule
		{
			get { return _module; }
		}

		public IEnumerable<TokenDetail> Details
		{
			get
			{
				return new List<TokenDetail>
				{
					new TokenDetail { mPropertyName = "Module", mPropertyValue = _module.Description },
					new TokenDetail { mPropertyName = "Serial number", mPropertyValue = _id.ToString() }
				};
			}
		}

		public IntPtr Icon16
		{
			get { return IconHandle(16); }
		}

		public IntPtr Icon32
		{
			get { return IconHandle(32); }
		}

		public IntPtr Icon48
		{
			get { return IconHandle(48); }
		}

		static IntPtr IconHandle(int size)
		{
			lock (_icons)
			{
				Icon icon;
				if (!_icons.TryGetValue(size, out icon))
					_icons[size] = icon = new Icon(SystemIcons.Shield, size, size);
				return icon.Handle;
			}
		}
	}
}
