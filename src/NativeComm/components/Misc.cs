/*
 * Packs each game request into a small keyed dictionary and sends it to the host under a numbered
 * command code. handleCommand then routes each numbered reply to the callback registered for that
 * request. Requests that expect an answer register their callback through addCallbacks and send
 * the returned id; one-way requests send id 0. Social-network login state is cached in
 * lastFBLoginData and pushed to every listener added through addFBLoginCB. Host events that arrive
 * before their listener exists are held in the tmp fields and replayed once addFBLoginCB registers
 * one. The first addFBLoginCB call triggers the initial login query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using NativeComm;
using NativeComm.util;
using NativeComm.components.gamelib;
using NativeComm.components.misc;

namespace NativeComm.components
{
	public class Misc : BaseComp
	{
		public const int
		PLATFORM_VARIANT_NONE = 0,
		PLATFORM_VARIANT_PLAY = 1,
		PLATFORM_VARIANT_AMAZON = 2,
		PLATFORM_VARIANT_APPWORLD = 3,
		PLATFORM_VARIANT_FACEBOOK = 4,
		PLATFORM_VARIANT_SAMSUNG = 5;
		
		public const int
		VIBRATE_TYPE_LIGHT = 1,
				VIBRATE_TYPE_MEDIUM = 2,
				VIBRATE_TYPE_HEAVY = 3,
				VIBRATE_TYPE_SELECTION = 4,
				VIBRATE_TYPE_NOTIFICATION_ERROR = 5,
				VIBRATE_TYPE_NOTIFICATION_SUCCESS = 6,
				VIBRATE_TYPE_NOTIFICATION_WARNING = 7;
				
		public enum FB_REQ_FILTER {
			NONE, APP_NON_USERS, APP_USERS
		}
		
		public enum FB_REQ_TYPE {
			NONE, ASKFOR, SEND, TURN
		}
		
		/// <summary>
		/// Outgoing command codes. Replies use the separate R_ numbering below, so a request and
		/// its reply often differ: an alert goes out as 2 and comes back as 3.
		/// </summary>
		private const int
		MISC_UPGRADED = 1,
				MISC_ALERT = 2,
				MISC_GET_PLATFORM_VARIANT = 3,
				MISC_PLATFORM_HARDWARE = 4,
				MISC_TOAST = 5,
				MISC_GET_PACKAGE_VERSION = 6,
				MISC_OPEN_URL = 7,
				MISC_SCHEDULE_NOTIFICATION = 8,
				MISC_STOP_NOTIFICATION = 9,
				MISC_LOAD_ASSET_DATA = 10,
				MISC_LOAD_ON_DEMAND_ASSET = 11,
				MISC_UNLOAD_ON_DEMAND_ASSET = 12,
				MISC_FB_COMMAND = 13,
				MISC_RATE_AVAILABLE = 14,
				MISC_NATIVE_RATE = 15,
				MISC_VIBRATE = 16;
				
		private const int
		R_MISC_UPGRADED = 1,
				R_MISC_ACTIVITY = 2,
				R_MISC_ALERT = 3,
				R_MISC_GET_PLATFORM_VARIANT = 4,
				R_MISC_PLATFORM_HARDWARE = 5,
				R_MISC_GET_PACKAGE_VERSION = 6,
				R_MISC_LOAD_ASSET_DATA = 7,
				R_MISC_LOAD_ON_DEMAND_ASSET = 8,
				R_MISC_FB_COMMAND = 9,
				R_MISC_RATE_AVAILABLE = 10;

		/// <summary>
		/// Sub-commands carried in arg1 of a MISC_FB_COMMAND request, and echoed back in arg1 of an
		/// R_MISC_FB_COMMAND reply.
		/// </summary>
		private const int
		FB_REQUEST = 1,
				FB_INIT_LOGIN = 2,
				FB_LOGIN = 3,
				FB_SHARE = 4,
				FB_LOGIN_ASK = 5,
				FB_REQUEST_DATA = 6,
				FB_REQUEST_DELETE = 7,
				FB_REPORT_ACHIEVEMENT = 8,
				FB_SET_SCORE = 9,
				FB_REQUESTS_COMPLETED = 10;
				
		private Action<bool> activityCB;
		/// <summary>
		/// Nesting depth of host activity events. activityCB gets true only when the count steps
		/// from 0 to 1, and false only when it steps from 1 to 0.
		/// </summary>
		private int activityCalled;
		/// <summary>
		/// Progress callbacks keyed by request id. The dictionary is created on first use and set
		/// back to null once the last pending load finishes.
		/// </summary>
		private Dictionary<int, Action<int>> onDemandProgressCB;
		private FBLoginData lastFBLoginData;
		private List<Action<FBLoginData>> fbLoginCB;
		private Action askFBLoginCB;
		private Action<List<FBRequestData>> fbReqDataCB;
		private Action<string> fbReqCompletedCB;
		
		/// <summary>
		/// Hold host events that arrived before a listener was registered; addFBLoginCB delivers
		/// and clears them. Only the latest event of each kind is kept, so an earlier one is
		/// overwritten.
		/// </summary>
		private bool tmpAskLogin;
		private List<FBRequestData> tmpReqData;
		private string tmpReqCompleted;
		
		public Misc (int commId, NComm nComm) : base(commId, nComm)
		{

		}
		
		/// <summary>
		/// Uses the same deliver-or-hold rule as onFBRequestsCompleted, for reports that come from
		/// game code instead of from the host.
		/// </summary>
		public void internalReportFBRequestsCompleted(string requestsCompleted) {
			if(fbReqCompletedCB != null) {
				fbReqCompletedCB(requestsCompleted);
			} else {
				tmpReqCompleted = requestsCompleted;
			}
		}
		
		public void setActivityCB(Action<bool> cb) {
			this.activityCB = cb;
		}
		
		public void checkUpgraded(Action<bool> state) {
			// The host answers with R_MISC_UPGRADED, and arg1 equal to 1 becomes true for the
			// callback.
			int reqId = addCallbacks(state);
			send(MISC_UPGRADED, reqId);
		}
		
		public void showAlert(string title,
		                      string msg,
		                      string okBut,
		                      string cancelBut,
		                      Action<bool> okPressed) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["t"] = title;
			data["m"] = msg;
			// Buttons passed as null are left out of the payload instead of being sent as null, so
			// the host sees the key missing.
			if(okBut != null) {
				data["o"] = okBut;
			}
			if(cancelBut != null) {
				data["c"] = cancelBut;
			}
			
			int reqId = addCallbacks(okPressed);
			send(MISC_ALERT, reqId, data);
		}
		
		public void getPlatformVariant(Action<int, int> cb) {
			int reqId = addCallbacks(cb);
			send(MISC_GET_PLATFORM_VARIANT, reqId);
		}

		public void getPlatformHardware(Action<PlatformCapabilities> cb) {
			int reqId = addCallbacks(cb);
			send(MISC_PLATFORM_HARDWARE, reqId);
		}
		
		public void showToast(string t) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["t"] = t;
			// Request id 0 registers no callback, so no reply is routed back for a toast.
			send(MISC_TOAST, 0, data);
		}
		
		public void getPackageVersion(Action<string> cb) {
			int reqId = addCallbacks(cb);
			send(MISC_GET_PACKAGE_VERSION, reqId);
		}

		public void openUrl(string url) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["u"] = url;
			send(MISC_OPEN_URL, 0, data);
		}
		
		public void scheduleNotification(string title, string desc, string param, int startAfterInSeconds, int repeatInSeconds) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["t"] = title;
			data["d"] = desc;
			if(param != null) {
				data["p"] = param;
			}
			
			// The two timings travel as arg1 and arg2 beside the dictionary, not inside it.
			send(MISC_SCHEDULE_NOTIFICATION, 0, startAfterInSeconds, repeatInSeconds, data);
		}

		public void stopNotification() {
			send(MISC_STOP_NOTIFICATION, 0);
		}

		public void loadAssetData(string name, bool isText, Action<object> cb) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["n"] = name;
			
			int reqId = addCallbacks(cb);
			// isText goes out as arg1, and the host's echo of it decides in onLoadAssetData
			// whether the reply is decoded from base64.
			send(MISC_LOAD_ASSET_DATA, reqId, (isText ? 1 : 0), 0, data);
		}
		
		// progress is optional
		public void loadOnDemandAsset(string tag, bool isPatch, Action<int> progress, Action<string, string> onFinished) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["t"] = tag;

			int reqId = addCallbacks(onFinished);
			// The progress callback is stored under the same reqId as onFinished, so
			// onDemandProgress can find both from the reply id alone.
			if(progress != null) {
				if(this.onDemandProgressCB == null) {
					this.onDemandProgressCB = new Dictionary<int, Action<int>>();
				}
				
				this.onDemandProgressCB[reqId] = progress;
			}
			
			send(MISC_LOAD_ON_DEMAND_ASSET, reqId, (isPatch ? 1 : 0), 0, data);
		}

		public void unloadOnDemandAsset(string tag, bool isPatch) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["t"] = tag;
			
			send(MISC_UNLOAD_ON_DEMAND_ASSET, 0, (isPatch ? 1 : 0), 0, data);
		}

		// Support only one askFBLogin
		public void addFBLoginCB(Action<FBLoginData> cb,
		                         Action askFBLoginCB = null,
		                         Action<List<FBRequestData>> fbReqDataCB = null,
		                         Action<string> fbReqCompletedCB = null) {
			// Each optional listener replaces the previous one of its kind; a null argument keeps
			// the earlier listener in place.
			if(askFBLoginCB != null) {
				this.askFBLoginCB = askFBLoginCB;
				if(tmpAskLogin) {
					askFBLoginCB();
					tmpAskLogin = false;
				}
			}
			
			if(fbReqDataCB != null) {
				this.fbReqDataCB = fbReqDataCB;
				if(tmpReqData != null) {
					fbReqDataCB(tmpReqData);
					tmpReqData = null;
				}
			}
			
			if(fbReqCompletedCB != null) {
				this.fbReqCompletedCB = fbReqCompletedCB;
				if(tmpReqCompleted != null) {
					fbReqCompletedCB(tmpReqCompleted);
					tmpReqCompleted = null;
				}
			}
			
			// Only the call that creates the list asks the host for the login state. For example,
			// a second listener added after onFBInitLogin has run is called at once with the
			// cached data, and no new request is sent.
			bool first = false;
			if(fbLoginCB == null) {
				fbLoginCB = new List<Action<FBLoginData>>();
				
				first = true;
			}
			if(cb != null) {
				fbLoginCB.Add(cb);
			}
			
			if((lastFBLoginData != null) && (cb != null)) {
				cb(lastFBLoginData);
			}

			if(first) {
				sendFB(0, FB_INIT_LOGIN);
			}
		}
		
		public void fbLogin(bool needsFriendsPerm, bool needsPublishPerm) {
			// Asking for both permissions throws before anything is sent.
			if(needsFriendsPerm && needsPublishPerm) {
				throw new Exception("Can't login with both needsFriendsPerm and needsPublishPerm");
			}
			
			Dictionary<string, object> data = new Dictionary<string, object>(2);
			if(needsFriendsPerm) {
				data["f"] = 1;
			}
			if(needsPublishPerm) {
				data["p"] = 1;
			}
			
			// arg 1 asks the host to log in; fbLogout sends arg 2 on the same sub-command.
			sendFB(0, FB_LOGIN, 1, data);
		}
		
		public void fbLogout() {
			// Logout is sent only while the cached state shows a successful login. The cache is
			// not cleared here and changes only when the host sends a new init-login reply.
			if((lastFBLoginData != null) && lastFBLoginData.isLoginOK()) {
				sendFB(0, FB_LOGIN, 2);
			}
		}
		
		/// <summary>
		/// Reads only the state cached from the last init-login reply; no request goes to the host.
		/// </summary>
		public bool isFBLoggedIn(bool checkFriendsPerm, bool checkPublishPerm) {
			if((lastFBLoginData != null) && lastFBLoginData.isLoginOK()) {
				if(checkFriendsPerm && !lastFBLoginData.hasFriendsPerm()) {
					return false;
				}
				if(checkPublishPerm && !lastFBLoginData.hasPublishPerm()) {
					return false;
				}
				return true;
			} else {
				return false;
			}
		}
		
		public UserInfo getFBUserProfile() {
			if(isFBLoggedIn(false, false)) {
				return new UserInfo(lastFBLoginData.userId, lastFBLoginData.userName, lastFBLoginData.userPhoto);
			}
			return null;
		}
		
		public string getFBAppId() {
			if(isFBLoggedIn(false, false)) {
				return lastFBLoginData.appId;
			} else {
				return null;
			}
		}
		
		public void fbShare(string url, string actionType, string openGraphObjectKey, string openGraphObjectId, Action<bool> cb) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			// A url takes priority. The three open-graph values are used only when url is null,
			// and all three must then be non-null or the method throws.
			if(url != null) {
				data["u"] = url;
			} else if((actionType != null) && (openGraphObjectKey != null) && (openGraphObjectId != null)) {
				data["a"] = actionType;
				data["k"] = openGraphObjectKey;
				data["o"] = openGraphObjectId;
			} else {
				throw new Exception("url or (actionType && openGraphObjectKey && openGraphObjectId) must be supplied");
			}

			int reqId = addCallbacks(cb);
			
			sendFB(reqId, FB_SHARE, 0, data);
		}
		
		public void fbRequest(string title, FB_REQ_TYPE type, string message,
		                      string objectId, FB_REQ_FILTER filter,
		                      List<string> recipients, string data,
		                      Action<string, List<string>, string> cb) {
			// Requires the friends permission. Without it, the callback runs synchronously with an
			// error string and nothing is sent.
			if (!isFBLoggedIn(true, false)) {
				cb(null, null, "Facebook requests are not available");
				return;
			}
			
			Dictionary<string, object> dict = new Dictionary<string, object>();
			
			if(title != null) {
				dict["t"] = title;
			}
			
			if(message != null) {
				dict["m"] = message;
			}
			
			if(objectId != null) {
				dict["o"] = objectId;
			}
			
			if(data != null) {
				dict["d"] = data;
			}
			
			if(recipients != null) {
				dict["l"] = recipients;
			}
			
			// NONE matches no case, so the y key is left out; a filter of NONE likewise leaves out
			// f.
			switch (type) {
			case FB_REQ_TYPE.ASKFOR:
				dict["y"] = 1;
				break;
			case FB_REQ_TYPE.SEND:
				dict["y"] = 2;
				break;
			case FB_REQ_TYPE.TURN:
				dict["y"] = 3;
				break;
			}
		
			switch (filter) {
			case FB_REQ_FILTER.APP_NON_USERS:
				dict["f"] = 1;
				break;
			case FB_REQ_FILTER.APP_USERS:
				dict["f"] = 2;
				break;
			}
			
			int reqId = addCallbacks(cb);
			
			sendFB(reqId, FB_REQUEST, 0, dict);
		}
		
		public void fbDeleteRequests(List<object> requestIds) {
			Dictionary<string, object> data = new Dictionary<string, object>(1);
			data["l"] = requestIds;
			
			sendFB(0, FB_REQUEST_DELETE, 0, data);
		}
		
		public void fbReportAchievement(string achievementId) {
			// Requires the publish permission. Otherwise the report is dropped silently, and so is
			// a null achievementId.
			if((achievementId == null) || !isFBLoggedIn(false, true)) {
				return;
			}
			
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["a"] = achievementId;
			sendFB(0, FB_REPORT_ACHIEVEMENT, 0, data);
		}
		
		public void fbSetScore(int score) {
			// The score travels as arg2 of the command; negative scores and calls made without the
			// publish permission are dropped.
			if(!isFBLoggedIn(false, true) || (score < 0)) {
				return;
			}

			sendFB(0, FB_SET_SCORE, score);
		}
		
		/// <summary>
		/// Wraps every social-network sub-command in one MISC_FB_COMMAND, with the sub-command in
		/// arg1 and its own argument in arg2.
		/// </summary>
		private void sendFB(int reqId, int command, int arg = 0, Dictionary<string, object> data = null) {
			send(MISC_FB_COMMAND, reqId, command, arg, data);
		}

		public void isRateAvailable(Action<bool, bool, bool> cb) {
			int reqId = addCallbacks(cb);
			send(MISC_RATE_AVAILABLE, reqId);
		}
		
		public void nativeRate(MarketInfo mi) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			mi.export(data);

			send(MISC_NATIVE_RATE, 0, data);
		}

		public void vibrate(int vibrateDurationWithAmplitude, int amplitudePer, int vibrateDurationNoAmplitude, int vibrateType) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["v"] = vibrateDurationNoAmplitude;
			data["t"] = vibrateType;
			// The amplitude duration and percentage travel as arg1 and arg2; the plain duration
			// and the type go in the dictionary.
			send(MISC_VIBRATE, 0, vibrateDurationWithAmplitude, amplitudePer, data);
		}

		public override void handleCommand(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
		{
			switch (command) {
			case R_MISC_UPGRADED:
				onUpgraded(arg1 == 1, reqId);
				break;
			case R_MISC_ACTIVITY:
				// For example, two start events (arg1 1) raise the count to 2 with a single true
				// call. Two stop events then give one false call, as the count drops from 1 to 0.
				// Extra stops never push the count below 0.
				if(arg1 == 1) {
					if((activityCalled == 0) && (activityCB != null)) {
						activityCB(true);
					}
					
					activityCalled++;
				} else {
					if((activityCalled == 1) && (activityCB != null)) {
						activityCB(false);
					}
					
					if(activityCalled > 0) {
						activityCalled--;
					}
				}
				break;
			case R_MISC_ALERT:
				getCallback<Action<bool>>(reqId, 0)(arg1 == 1);
				break;
			case R_MISC_GET_PLATFORM_VARIANT:
				getCallback<Action<int, int>>(reqId, 0)(arg1, arg2);
				break;
			case R_MISC_PLATFORM_HARDWARE:
				onPlatformHardware(reqId, arg1, arg2, data);
				break;
			case R_MISC_GET_PACKAGE_VERSION:
				onGetPackageVersion(data, reqId);
				break;
			case R_MISC_LOAD_ASSET_DATA:
				onLoadAssetData(data, reqId, arg1 == 1);
				break;
			case R_MISC_LOAD_ON_DEMAND_ASSET:
				onDemandProgress(data, reqId, arg1 == 1, arg2);
				break;
			case R_MISC_FB_COMMAND:
				onFBCommand(reqId, arg1, arg2, data);
				break;
			case R_MISC_RATE_AVAILABLE:
				onRateAvailable(reqId, arg1 == 1, arg2 == 1, data);
				break;
			}
		}

		private void onUpgraded(bool state, int reqId) {
			getCallback<Action<bool>>(reqId, 0)(state);
		}
		
		private void onPlatformHardware(int reqId, int arg1, int arg2, Dictionary<string, object> data) {
			// Capability flags arrive as keys present in data, not as values. A missing dictionary
			// makes all three false.
			bool hasAmazonWebView = (data != null) && data.ContainsKey("w");
			bool hasFacebook = (data != null) && data.ContainsKey("f");
			bool hasDispatch = (data != null) && data.ContainsKey("d");
			
			getCallback<Action<PlatformCapabilities>>(reqId, 0)(new PlatformCapabilities((arg1 == 1), hasAmazonWebView, (arg2 == 1), hasFacebook, hasDispatch));
		}
		
		private void onGetPackageVersion(Dictionary<string, object> data, int reqId) {
			// A reply with no data, or without the v key, passes null.
			string ver = (data != null) && data.ContainsKey("v") ? (string)data["v"] : null;
			getCallback<Action<string>>(reqId, 0)(ver);
		}
		
		private void onLoadAssetData(Dictionary<string, object> data, int reqId, bool isText) {
			object assetData = null;
			if((data != null) && data.ContainsKey("d")) {
				assetData = data["d"];
				// Binary assets arrive as a base64 string and are decoded to byte[], while text
				// assets stay as the string. A missing d key passes null.
				if(!isText && (assetData is string)) {
					assetData = Convert.FromBase64String((string)assetData);
				}
			}
			
			getCallback<Action<object>>(reqId, 0)(assetData);
		}
		
		private void onDemandProgress(Dictionary<string, object> data, int reqId, bool isProgress, int progress) {
			// Progress replies (arg1 1) leave the entry in place; the final reply removes it
			// before the finish callback runs.
			if(isProgress) {
				Action<int> progressCB;
				if((this.onDemandProgressCB != null) && this.onDemandProgressCB.TryGetValue(reqId, out progressCB)) {
					progressCB(progress);
				}
			} else {
				if(this.onDemandProgressCB != null) {
					this.onDemandProgressCB.Remove(reqId);
					if(this.onDemandProgressCB.Count == 0) {
						this.onDemandProgressCB = null;
					}
				}
				
				// tmp is reused: it first holds the e value as the error, then the p value, which
				// becomes the first callback argument. With no data, both arguments are null.
				object tmp = null;
				string error = null;
				if(data != null) {
					data.TryGetValue("e", out tmp);
					error = (string)tmp;
					data.TryGetValue("p", out tmp);
				}
				
				getCallback<Action<string, string>>(reqId, 0)((string)tmp, error);
			}
		}
		
		private void onFBCommand(int reqId, int command, int arg, Dictionary<string, object> data) {
			switch (command) {
			case FB_REQUEST:
				onFBRequest(reqId, (arg == 1), data);
				break;
			case FB_INIT_LOGIN:
				onFBInitLogin((arg == 1), data);
				break;
			case FB_SHARE:
				onFBShare(reqId, (arg == 1));
				break;
			case FB_LOGIN_ASK:
				onFBLoginAsk();
				break;
			case FB_REQUEST_DATA:
				onFBRequestData(data);
				break;
			case FB_REQUESTS_COMPLETED:
				onFBRequestsCompleted(data);
				break;
			}
		}
		
		private void onFBInitLogin(bool status, Dictionary<string, object> data) {
			lastFBLoginData = new FBLoginData(status, data);
			// Every registered listener receives the same cached object each time the host reports
			// the login state.
			if(fbLoginCB != null) {
				foreach(Action<FBLoginData> cb in fbLoginCB) {
					cb(lastFBLoginData);
				}
			}
		}
		
		private void onFBShare(int reqId, bool isOK) {
			getCallback<Action<bool>>(reqId, 0)(isOK);
		}
		
		private void onFBRequest(int reqId, bool isOK, Dictionary<string, object> data) {
			Action<string, List<string>, string> cb = getCallback<Action<string, List<string>, string>>(reqId, 0);
			
			if(isOK) {
				// A successful reply carries the request id under r and an optional recipient list
				// under l. Each entry of the list is cast to string while it is copied.
				string requestId = (string)data["r"];
				
				List<object> friends = null;
				if(data.ContainsKey("l")) {
					friends = (List<object>)data["l"];
				}
				
				List<string> friendsParsed = null;
				if(friends != null) {
					friendsParsed = new List<string>(friends.Count);
					foreach(string s in friends) {
						friendsParsed.Add(s);
					}
				}
				
				cb(requestId, friendsParsed, null);
			} else {
				// A failed reply passes only the error string from e, or null when e is absent.
				string error = (data != null) && data.ContainsKey("e") ? (string)data["e"] : null;
				cb(null, null, error);
			}
		}
		
		private void onFBLoginAsk() {
			if(askFBLoginCB != null) {
				askFBLoginCB();
			} else {
				tmpAskLogin = true;
			}
		}
		
		private void onFBRequestData(Dictionary<string, object> data) {
			// The l key holds a list of dictionaries, each turned into one FBRequestData. If no
			// listener is set yet, only this latest list is kept for addFBLoginCB.
			List<object> inData = (List<object>)data["l"];
			List<FBRequestData> outData = new List<FBRequestData>(inData.Count);
			foreach(Dictionary<string, object> d in inData) {
				outData.Add(new FBRequestData(d));
			}

			if(fbReqDataCB != null) {
				fbReqDataCB(outData);
			} else {
				tmpReqData = outData;
			}
		}
		
		private void onFBRequestsCompleted(Dictionary<string, object> data) {
			string requestsCompleted = (string)data["r"];
			
			if(fbReqCompletedCB != null) {
				fbReqCompletedCB(requestsCompleted);
			} else {
				tmpReqCompleted = requestsCompleted;
			}
		}

		private void onRateAvailable(int reqId, bool isAvailable, bool isNative, Dictionary<string, object> data) {
			// The third flag is true when the host sends no data or omits the m key.
			bool native_internal = (data == null) || !data.ContainsKey("m");
			getCallback<Action<bool, bool, bool>>(reqId, 0)(isAvailable, isNative, native_internal);
		}
	}
}
