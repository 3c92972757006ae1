/*
 * Holds a Facebook login result: on success the app id, user id, token and granted permissions,
 * and on failure an optional error message. isLoginOK, isLoginFail and hasLoginError tell the
 * three outcomes apart from userId and error.
 */
using System.Collections.Generic;
using NativeComm;

namespace NativeComm.components.misc
{
	public class FBLoginData
	{
		public readonly string appId;
		public readonly string userId;
		List<string> permissions;
		public readonly string token;
		public readonly string error;
		public readonly bool isDiverted;
		public readonly string userName;
		public readonly string userPhoto;

		public FBLoginData(bool status, Dictionary<string, object> data)
		{
			// When status is true, the keys "a", "u", "p" and "t" must be present, and the
			// presence of "d" alone sets isDiverted.
			if (status)
			{
				appId = (string)data["a"];
				userId = (string)data["u"];
				List<object> l = (List<object>)data["p"];
				permissions = new List<string>(l.Count);
				foreach(object o in l)
				{
					permissions.Add((string)o);
				}
				token = (string)data["t"];
				isDiverted = data.ContainsKey("d");
				if (data.ContainsKey("n"))
				{
					userName = (string)data["n"];
				}
				if (data.ContainsKey("h"))
				{
					userPhoto = (string)data["h"];
				}
			}
			else if (data != null && data.ContainsKey("e"))
			{
				error = (string)data["e"];
			}
		}

		public bool hasFriendsPerm()
		{
			return permissions != null && permissions.Contains("user_friends");
		}

		public bool hasPublishPerm()
		{
			return permissions != null && permissions.Contains("publish_actions");
		}

		public FBLoginData(string error)
		{
			this.error = error;
		}

		public bool isLoginOK()
		{
			return userId != null;
		}

		/// <summary>
		/// Failure without a message, for example when status is false and there is no "e" key.
		/// </summary>
		public bool isLoginFail()
		{
			return userId == null && error == null;
		}

		public bool hasLoginError()
		{
			return userId == null && error != null;
		}
	}
}
