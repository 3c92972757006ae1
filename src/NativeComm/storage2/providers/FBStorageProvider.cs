/*
 * Keeps one data string per Facebook user on a remote endpoint. A login change loads that user's
 * data; the reply sets the data and version, marks the provider available and notifies the
 * callback. setNewData posts the string with the last version, and the reply confirms the version,
 * hands back server data to adopt, or leads to a retry. Indexes captured per request let replies
 * that arrive after a user change or a newer save be ignored.
 */
using fastJSON;
using NativeComm.components.gamelib;
using NativeComm.components.misc;
using NativeComm.core;
using NativeComm.util;

using System.Collections.Generic;
using System.Text;

using UnityEngine;

using WSA.util;

namespace NativeComm.storage2.providers
{
	public class FBStorageProvider : BaseStorageProvider
	{
		private const int MAX_RESPONSE_ERROR_RETRIES = 5;
		private const string STORAGE_URL = "https://storage.example/fb_services/fb_storage.php";

		private BaseCore core;
		private UserInfo fbUser;
		private string appId;
		private bool initialDataLoaded;
		private string sData;
		/// <summary>
		/// Bumped on each user change so pending load replies and retries for an older user are
		/// discarded.
		/// </summary>
		private int dataLoadIndex;
		private int errorRetries;

		private int lastDataVersion;
		/// <summary>
		/// Bumped on each setNewData, so only the reply to the newest save is handled.
		/// </summary>
		private int dataSaveIndex;
		private int errorSaveRetries;

		public override void init (BaseCore core, System.Action<string, UserInfo> onDataUpdatedCB, string name)
		{
			base.init (core, onDataUpdatedCB, name);

			this.core = core;

			core.getMisc ().addFBLoginCB ((FBLoginData loginData) => {
				if (loginData.isDiverted)
					return;

				// appId is taken from the first successful login and then kept.
				if (appId == null && loginData.isLoginOK ())
					appId = loginData.appId;

				// Fires when a user logs in with none current, when a login fails or ends while a
				// user is set, or when a different user id logs in.
				if (fbUser == null && loginData.isLoginOK () || fbUser != null
					&& (!loginData.isLoginOK () || fbUser != null && loginData.isLoginOK () && fbUser.id != loginData.userId))
					onFBUserChanged (loginData.userId);
			}, null, null, null);
		}

		private void onFBUserChanged (string uId)
		{
			fbUser = uId != null ? new UserInfo (uId, null, null) : null;

			// Resetting here keeps isAvailable false until the new user's data arrives.
			initialDataLoaded = false;
			sData = null;
			dataLoadIndex++;
			errorRetries = errorSaveRetries = 0;

			if (fbUser != null)
				loadServerData (fbUser);
		}

		public override bool isAvailable ()
		{
			return fbUser != null && initialDataLoaded;
		}

		public override UserInfo getCryptUser ()
		{
			return fbUser;
		}

		public override void setNewData (UserInfo uInfo, string data)
		{
			// Stored before the request, so getData returns it at once; bumping dataSaveIndex
			// makes any pending save's reply stale.
			sData = data;
			dataSaveIndex++;
			saveServerData (fbUser);
		}
		
		public override string getData ()
		{
			return sData;
		}

		public override void setMainUser (UserInfo mainUser, bool hasDataChange)
		{
			base.setMainUser (mainUser, hasDataChange);
			// When the caller reports a data change and the first load is done, the current data
			// is pushed through the callback again.
			if (hasDataChange && initialDataLoaded)
				sendNewData (sData);
		}

		private void loadServerData (UserInfo uInfo)
		{
			string postData = "a=" + System.Uri.EscapeDataString (appId) + "&u=" + System.Uri.EscapeDataString (uInfo.id)
				+ "&n=" + System.Uri.EscapeDataString (getName ());
			Dictionary<string, string> headers = new Dictionary<string, string> ();
			headers ["Content-type"] = "application/x-www-form-urlencoded";
			int dataIndex = dataLoadIndex;
			core.wwwRequest (STORAGE_URL, Encoding.UTF8.GetBytes (postData), headers, (byte[] result, string error) => {
				if (dataIndex != dataLoadIndex || !isUserOK (uInfo)) {
					return;
				}

				if (error == null && result != null) {
					// Parsing goes through BGTask.Run and handling returns through
					// ThreadBehaviour.run, where the staleness check is repeated because the user
					// may have changed meanwhile.
					BGTask.Run (delegate {
						try {
							Dictionary<string, object> reply = (Dictionary<string, object>)JSON.Instance.Parse (Encoding.UTF8.GetString (result)); //DO not alter!
							ThreadBehaviour.run (delegate {
								if (dataIndex != dataLoadIndex || !isUserOK (uInfo)) {
									return;
								}

								// An empty object counts as a bad reply; bad replies retry at most
								// MAX_RESPONSE_ERROR_RETRIES (5) times per user.
								if (reply.Count > 0) {
									storageManageServerData (reply, uInfo, false);
								} else {
									errorRetries++;
									if (errorRetries <= MAX_RESPONSE_ERROR_RETRIES)
										retryLoad (uInfo);
								}
							});
							return;
						} catch (System.Exception) {
						}

						ThreadBehaviour.run (delegate {
							if (dataIndex != dataLoadIndex || !isUserOK (uInfo)) {
								return;
							}
							errorRetries++;
							if (errorRetries <= MAX_RESPONSE_ERROR_RETRIES)
								retryLoad (uInfo);
						});
					});
				} else {
					// Transport errors retry without touching errorRetries, so these retries are
					// not capped.
					retryLoad (uInfo);
				}
			});
		}

		private void retryLoad (UserInfo uInfo)
		{
			int dataIndex = dataLoadIndex;
			// Waits 60 seconds, then reloads unless the user or load index changed.
			ThreadBehaviour.waitForSeconds (60, () => {
				if (dataLoadIndex != dataIndex || !isUserOK (uInfo)) {
					return;
				}
				loadServerData (uInfo);
			});
		}

		private void storageManageServerData (Dictionary<string, object> data, UserInfo uInfo, bool fromSave)
		{
			object o;
			int ver = 0;
			// v may arrive as int, long or string, e.g. "12" gives 12; any other type leaves ver
			// at 0.
			if (data.TryGetValue ("v", out o)) { // DO NOT ALTER
				if (o is int) {
					ver = (int)o;
				} else if (o is long) {
					ver = System.Convert.ToInt32 ((long)o);
				} else if (o is string) {
					ver = int.Parse ((string)o);
				}
			} else {
				// A reply without v counts toward the load retry limit only when called from a
				// load, not from a save.
				if (!fromSave) {
					errorRetries++;
					if (errorRetries <= MAX_RESPONSE_ERROR_RETRIES)
						retryLoad (uInfo);
				}
				return;
			}

			if (data.ContainsKey ("r")) { // DO NOT ALTER
				onRequestsCompleted ((string)data ["r"]);
			}

			string serverData = null;
			// A missing or non-string d yields null data, which still marks the load as done.
			if (data.TryGetValue ("d", out o) && o is string) { // DO NOT ALTER
				serverData = (string)o;
			}

			onServerDataLoaded (ver, serverData);
		}

		private void onServerDataLoaded (int ver, string data)
		{
			lastDataVersion = ver;

			sData = data;
			initialDataLoaded = true;

			sendNewData (data);
		}

		private bool isUserOK (UserInfo uInfo)
		{
			return fbUser != null && fbUser.id == uInfo.id;
		}

		private void saveServerData (UserInfo uInfo)
		{
			// The save adds the escaped data and lastDataVersion as v to the fields a load sends.
			string postData = "a=" + System.Uri.EscapeDataString (appId) + "&u=" + System.Uri.EscapeDataString (uInfo.id)
				+ "&n=" + System.Uri.EscapeDataString (getName ()) + "&d=" + System.Uri.EscapeDataString (sData) + "&v=" + lastDataVersion;
			Dictionary<string, string> headers = new Dictionary<string, string> ();
			headers ["Content-type"] = "application/x-www-form-urlencoded";
			int reqIndex = dataSaveIndex;
			core.wwwRequest (STORAGE_URL, Encoding.UTF8.GetBytes (postData), headers, (byte[] result, string error) => {
				if (reqIndex != dataSaveIndex || !isUserOK (uInfo)) {
					return;
				}
				// Same parse and retry flow as loading, but counted in errorSaveRetries and
				// retried after 10 seconds.
				if (error == null && result != null) {
					BGTask.Run (delegate {
						try {
							Dictionary<string, object> reply = (Dictionary<string, object>)JSON.Instance.Parse (Encoding.UTF8.GetString (result)); //DO not alter!
							ThreadBehaviour.run (delegate {
								if (reqIndex != dataSaveIndex || !isUserOK (uInfo)) {
									return;
								}

								if (reply.Count > 0) {
									storageManageClientData (reply, uInfo);
								} else {
									errorSaveRetries++;
									if (errorSaveRetries <= MAX_RESPONSE_ERROR_RETRIES)
										retrySave (uInfo);
								}
							});
							return;
						} catch (System.Exception) {
						}

						ThreadBehaviour.run (delegate {
							if (reqIndex != dataSaveIndex || !isUserOK (uInfo)) {
								return;
							}
							errorSaveRetries++;
							if (errorSaveRetries <= MAX_RESPONSE_ERROR_RETRIES)
								retrySave (uInfo);
						});
					});
				} else {
					retrySave (uInfo);
				}
			});
		}

		private void storageManageClientData (Dictionary<string, object> data, UserInfo uInfo)
		{
			object o;
			int ver = 0;
			if (data.TryGetValue ("v", out o)) { // DO NOT ALTER
				if (o is int) {
					ver = (int)o;
				} else if (o is long) {
					ver = System.Convert.ToInt32 ((long)o);
				} else if (o is string) {
					ver = int.Parse ((string)o);
				}
			} else {
				errorSaveRetries++;
				if (errorSaveRetries <= MAX_RESPONSE_ERROR_RETRIES)
					retrySave (uInfo);
				return;
			}

			if (data.ContainsKey ("r")) { // DO NOT ALTER
				string requestsCompleted = (string)data ["r"];
				// r is removed before a possible hand-off to storageManageServerData so the same
				// completed requests are not reported twice.
				data.Remove ("r");
				onRequestsCompleted (requestsCompleted);
			}

			// With o, the returned version is adopted and the save retry count reset; sData stays
			// as sent.
			if (data.ContainsKey ("o")) {
				lastDataVersion = ver;
				errorSaveRetries = 0;
				return;
			}
			// With c, the reply is handled as load data with fromSave true, so sData, the version
			// and the callback follow its d and v.
			if (data.ContainsKey ("c")) {
				storageManageServerData (data, uInfo, true);
				return;
			}

			// A reply with neither o nor c counts as a bad save reply.
			errorSaveRetries++;
			if (errorSaveRetries <= MAX_RESPONSE_ERROR_RETRIES)
				retrySave (uInfo);
		}

		private void retrySave (UserInfo uInfo)
		{
			int dataIndex = dataSaveIndex;
			ThreadBehaviour.waitForSeconds (10, () => {
				if (dataSaveIndex != dataIndex || !isUserOK (uInfo)) {
					return;
				}
				saveServerData (uInfo);
			});
		}

		private void onRequestsCompleted (string requestsCompleted)
		{
			core.getMisc ().internalReportFBRequestsCompleted (requestsCompleted);
		}
	}
}
