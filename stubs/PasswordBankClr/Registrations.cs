// Stand-in for the data classes of the outside PasswordBankClr library: a saved logon (web or
// dialog registration) with its fields, and the folders that hold them. As in the library, the
// data are public "m" fields (the app launcher reads them by reflection). Copy() makes the
// detached deep copies the store hands out and keeps; the store's file holds them serialized.
using System;
using System.Collections;
using System.Drawing;

namespace PasswordBankClr
{
	[Serializable]
	public abstract class Registration
	{
		public string mName = "";
		public string mGuid = "";
		public string mClass = "";
		public RegType mType;
		public AutoSubmitType mAutoSubmit;
		public bool mIsLaunchable;
		public bool mIsVisible;
		public uint mFlags;
		public string mSubmitElementId = "";
		public uint mSubmitX;
		public uint mSubmitY;
		public byte[] mIcon;
		public ArrayList mFields = new ArrayList();

		internal Registration Copy()
		{
			Registration r = (Registration)MemberwiseClone();
			r.mIcon = mIcon == null ? null : (byte[])mIcon.Clone();
			r.mFields = new ArrayList();
			foreach (RegistrationField f in mFields)
				r.mFields.Add(f.Copy());
			return r;
		}
	}

	[Serializable]
	public class WebRegistration : Registration
	{
		public string mBrowser = "";
		public string mFormName = "";
		public string mFrameSetUrl = "";
		public string mFrameUrl = "";
		public uint mFrameNumber;
		public FrameUsage mUrl;

		public WebRegistration()
		{
			mType = RegType.RT_WEBREGISTRATION;
			mClass = "CID_PwdBank::WebRegistration";
		}
	}

	[Serializable]
	public class DlgRegistration : Registration
	{
		public string mCaption = "";
		public uint mStyle;
		public uint mExStyle;
		public uint mWidth;
		public uint mHeight;

		public DlgRegistration()
		{
			mType = RegType.RT_DIALOGREGISTRATION;
			mClass = "CID_PwdBank::DlgRegistration";
		}
	}

	[Serializable]
	public abstract class RegistrationField
	{
		public string mFieldName = "";
		public string mFieldText = "";
		public CheckBoxState mChecked;
		public FieldType mFieldType;
		public CustomFieldType mCustomFieldId;
		public FillType mFillType;

		internal virtual RegistrationField Copy()
		{
			return (RegistrationField)MemberwiseClone();
		}
	}

	[Serializable]
	public class WebField : RegistrationField
	{
		public ArrayList mOptions = new ArrayList();

		internal override RegistrationField Copy()
		{
			WebField f = (WebField)base.Copy();
			f.mOptions = new ArrayList();
			foreach (WebOptionElement o in mOptions)
				f.mOptions.Add(new WebOptionElement { mName = o.mName, mText = o.mText, mSelected = o.mSelected });
			return f;
		}
	}

	[Serializable]
	public class DlgField : RegistrationField
	{
		public uint mDlgCode;
		public Rectangle mRect;
		// Indices of the selected list items, as boxed uint.
		public ArrayList mSelectedItems = new ArrayList();

		internal override RegistrationField Copy()
		{
			DlgField f = (DlgField)base.Copy();
			f.mSelectedItems = new ArrayList(mSelectedItems);
			return f;
		}
	}

	[Serializable]
	public class WebOptionElement
	{
		public string mName = "";
		public string mText = "";
		public bool mSelected;
	}

	/// <summary>
	/// A folder of registrations; the root folder of a store has the GUID "".
	/// </summary>
	[Serializable]
	public class RegistrationFolder
	{
		public string mName = "";
		public string mGuid = "";
		public ArrayList mSubfolders = new ArrayList();
		public ArrayList mRegistrations = new ArrayList();

		internal RegistrationFolder Copy()
		{
			RegistrationFolder c = new RegistrationFolder { mName = mName, mGuid = mGuid };
			foreach (RegistrationFolder f in mSubfolders)
				c.mSubfolders.Add(f.Copy());
			foreach (Registration r in mRegistrations)
				c.mRegistrations.Add(r.Copy());
			return c;
		}
	}
}
