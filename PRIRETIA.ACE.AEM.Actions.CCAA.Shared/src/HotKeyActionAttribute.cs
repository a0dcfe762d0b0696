/*
 * Marks a method with a hot-key action name, which may carry an aspect prefix as "aspect|name". It
 * also holds either global and filtering flags or a registry location, key name and description.
 * The constructors split the name into ActionAspect and ActionName, and the registry constructors
 * leave Global false.
 */
#region Using directives

using System;

#endregion

namespace PRIRETIA.ACE.AEM.Actions.CCAA.Shared
{
	#region HotKeyActiondAttribute

	/// <summary>
	/// A method takes at most one of these, and overriding methods inherit it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
	public class HotKeyActionAttribute : Attribute
	{
		private string _aspect;
		private string _name;
		private bool SupportFilterring_;
		private bool Global_;
		/// <summary>
		/// These three strings default to empty and stay empty when a null argument is passed.
		/// </summary>
		private string RegistryLocation_ = string.Empty;
		private string RegistrykeyName_ = string.Empty;
		private string Description_ = string.Empty;

		public HotKeyActionAttribute(string HotKeyActionName)
		{
			string kname = HotKeyActionName;
			// A null, empty or whitespace-only name gives an empty aspect and name; any other name
			// is kept untrimmed.
			if ((kname == null) || (kname.Trim().Length < 1))
			{
				_aspect = string.Empty;
				_name = string.Empty;
			}
			else
			{
				// Parse the name and separate it into pieces.
				string[] pieces = kname.Split('|');
				// With no '|' the whole string becomes the name, so "Zoom" gives aspect "" and
				// name "Zoom".
				if (pieces.Length < 2)
				{
					_aspect = string.Empty;
					_name = kname;
				}
				else
				{
					// Name an aspect.
					_aspect = pieces[0];
					// Pieces after the second are dropped, so "View|Zoom|X" gives aspect "View"
					// and name "Zoom", and "|Zoom" gives an empty aspect.
					_name = pieces[1];
				}
			}
		}

		public HotKeyActionAttribute(string HotKeyActionName, bool Global)
			: this(HotKeyActionName)
		{
			this.Global_ = Global;
		}

		public HotKeyActionAttribute(string HotKeyActionName, bool supportFilterring, bool Global)
			: this(HotKeyActionName, Global)
		{
			SupportFilterring_ = supportFilterring;
		}

		/// <summary>
		/// Chains to the registry constructor and then sets filtering; Global stays false.
		/// </summary>
		public HotKeyActionAttribute(string HotKeyActionName, string registryLocation, string registryKeyName, string description, bool supportFilterring)
			: this(HotKeyActionName, registryLocation, registryKeyName, description)
		{
			SupportFilterring_ = supportFilterring;
		}

		public HotKeyActionAttribute(string HotKeyActionName, string registryLocation, string registryKeyName, string description)
		{
			string kname = HotKeyActionName;
			// Splits the name by the same rules as the single-name constructor.
			if ((kname == null) || (kname.Trim().Length < 1))
			{
				_aspect = string.Empty;
				_name = string.Empty;
			}
			else
			{
				// Parse the name and separate it into pieces.
				string[] pieces = kname.Split('|');
				if (pieces.Length < 2)
				{
					_aspect = string.Empty;
					_name = kname;
				}
				else
				{
					// Name an aspect.
					_aspect = pieces[0];
					_name = pieces[1];
				}
			}

			if (registryLocation != null)
				this.RegistryLocation_ = registryLocation;

			if (registryKeyName != null)
				this.RegistrykeyName_ = registryKeyName;

			if (description != null)
				this.Description_ = description;
		}

		public string ActionAspect
		{
			get { return _aspect; }
		}

		public string ActionName
		{
			get { return _name; }
		}
		
		public string RegistryLocation
		{
			get { return this.RegistryLocation_; }
		}

		public string RegistrykeyName
		{
			get { return this.RegistrykeyName_; }
		}

		public string Description
		{
			get { return this.Description_; }
		}
		public bool SupportFilterring
		{
			get { return this.SupportFilterring_; }
		}

		public bool Global
		{
			get { return this.Global_; }
		}
	}

	#endregion
}
