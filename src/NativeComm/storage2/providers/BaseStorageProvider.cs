/*
 * Base for storage providers: init stores the update callback and name, and setMainUser records
 * the main user. Subclasses supply the data, its availability and its user, and push loaded data
 * out through sendNewData, which pairs it with getCryptUser's result.
 */
using fastJSON;
using NativeComm.components.gamelib;
using NativeComm.core;
using NativeComm.util;

using System;

namespace NativeComm.storage2.providers
{
	public abstract class BaseStorageProvider
	{
		private Action<string, UserInfo> onDataUpdatedCB;
		private UserInfo mainUser;
		private bool mainUserWasSet;
		private string name;

		public virtual void init (BaseCore core, Action<string, UserInfo> onDataUpdatedCB, string name)
		{
			this.onDataUpdatedCB = onDataUpdatedCB;
			this.name = name;
		}

		protected string getName ()
		{
			return name;
		}

		protected void sendNewData (string data)
		{
			// A null payload is forwarded only until setMainUser has run once; after that, null
			// data is dropped.
			if (data != null || !mainUserWasSet) {
				this.onDataUpdatedCB (data, getCryptUser ());
			}
		}

		public virtual void setMainUser (UserInfo mainUser, bool hasDataChange)
		{
			mainUserWasSet = true;
			this.mainUser = mainUser;
		}

		protected UserInfo getMainUser ()
		{
			return mainUser;
		}

		protected bool mainUserSet ()
		{
			return mainUserWasSet;
		}

		public abstract string getData ();

		public abstract bool isAvailable ();

		public abstract UserInfo getCryptUser ();

		public abstract void setNewData (UserInfo uInfo, string data);

	}
}
