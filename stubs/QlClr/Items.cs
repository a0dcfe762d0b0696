// Stand-in for the outside QlClr library: the records it keeps for a user (generated passwords,
// file safes, applications launched by a finger).
using System;

namespace QlClr
{
	public static class GenPwd
	{
		[Serializable]
		public class GeneratedPassword
		{
			public string Password { get; private set; }
			public string WebSite { get; private set; }

			public bool HasWebSite
			{
				get { return !string.IsNullOrEmpty(WebSite); }
			}
		}
	}

	[Serializable]
	public class MyFileSafeRecord
	{
		public string mPath;
		public byte[] mGuid;
		public bool mBackupPasswordUpdated;
	}

	public enum ApplicationRecordType
	{
		Custom,
		ActionLock,
		ActionLogoff,
		AppControlCenter,
		ActionWebReg,
		ActionHibernate,
		AppStartmenu,
		AppBiometry,
		ActionWebRegTempl
	}

	[Serializable]
	public class ApplicationRecord
	{
		public ApplicationRecordType mRecordType;
		public string mRecordTypeParameter;
		public string mApplication;
		public string mParameters;
		public string mTitle;

		public ApplicationRecord(ApplicationRecordType recordType)
		{
			mRecordType = recordType;
		}
	}
}
