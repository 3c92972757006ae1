/*
 * Tracks in-game friend requests. Incoming request data is split by whether its request key is
 * already completed: completed keys are reported to a server through core.wwwRequest, and pending
 * keys have their sender ids cached in a Storage2 dictionary. Data that arrives before
 * setOnRequestCB is buffered in tmpReqData and tmpReqCompleted and replayed once the callbacks are
 * set. Methods that touch storage rely on st, which is assigned only in setOnRequestCB.
 */
using System;
using System.Collections.Generic;
using NativeComm.core;
using NativeComm.components;
using NativeComm.storage2;
using NativeComm.components.misc;
using UnityEngine;
using fastJSON;

namespace NativeComm.fb
{
	public class FBRequestManager
	{
		/// <summary>
		/// Storage key for the map from each request key to a List&lt;object&gt; of sender id
		/// strings.
		/// </summary>
		public const string PREF_REQ_STORAGE = "rst";
		private const string REQUESTS_URL = "https://requests.example/fb_requests.php";

		private readonly BaseCore core;
		private readonly Misc misc;
		private Action<FBRequestData> onFriendRequestCB;
		private Action<string[]> onRequestTypeCompleted;

		/// <summary>
		/// Holds only the latest batch received before callbacks exist; each early call overwrites
		/// it.
		/// </summary>
		private List<FBRequestData> tmpReqData;
		private string tmpReqCompleted;

		private Func<string, bool> isReqCompletedCB;
		private Storage2 st;
		private Action<string> onReqTargetReachedGiveLocalPrice;

		public FBRequestManager(BaseCore core, Misc misc)
		{
			this.core = core;
			this.misc = misc;
		}


		/// <summary>
		/// For each stored key the completion callback accepts, posts its senders to the server.
		/// counts holds the replies received, the requests sent, and whether any request succeeded.
		/// After the last reply, if at least one succeeded, the reward callback runs for each
		/// succeeded key and storage is committed. Example: two keys are sent, the first fails and
		/// the second succeeds; after the second reply counts is {2,2,1}, so only the second key is
		/// rewarded.
		/// </summary>
		public void checkCompletedRequests() {
			if (isReqCompletedCB == null) {
				return; // no subscribers
			}

			int[] counts = new int[3]; // index #0 -> count, index #1 -> total, index #2 -> result
			var completedRequests = new List<string>();

			foreach (KeyValuePair<string, object> reqData in getReqStorage()) {
				if (isReqCompletedCB(reqData.Key)) {
					counts[1]++;

					// Stored values come back as List<object>, so each entry is cast to string.
					List<object> list = (List<object>)reqData.Value;
					int len = list.Count;
					string[] users = new string[len];
					for (int i = 0; i < len; i++) {
						users[i] = (string) list[i];
					}

					completeRequestForUsers(reqData.Key, string.Join(",", users), (state) => {
						counts[0]++;

						if (state) {
							completedRequests.Add(reqData.Key);
							counts[2] = 1;

							// Removed only on success, so keys whose request failed stay stored
							// and are sent again on a later call.
							getReqStorage().Remove(reqData.Key);
						}
							
						if (counts[0] == counts[1] && counts[2] == 1) {
							foreach (string key in completedRequests) {
								onReqTargetReachedGiveLocalPrice?.Invoke(key);
							}

							st.commit();
						}
					});
				}
			}
		}

		/// <summary>
		/// Adds sender ids from an external map for keys that are not yet completed; duplicates are
		/// skipped by saveReqData, and nothing is committed here.
		/// </summary>
		public void mergeData(Dictionary<string, object> newData)
		{
			foreach(KeyValuePair<string, object> pair in newData) {
				if (isReqCompletedCB == null || !isReqCompletedCB(pair.Key)) {
					foreach (string user in (List<object>)pair.Value) {
						saveReqData(pair.Key, user);
					}
				}
			}
		}

		public void setOnRequestCB(Storage2 st, Action<FBRequestData> onFriendRequestCB, Action<string[]> onRequestTypeCompleted, Func<string, bool> isReqCompletedCB, Action<string> onReqTargetReachedGiveLocalPrice)
		{
			this.st = st;
			this.onFriendRequestCB = onFriendRequestCB;
			this.onRequestTypeCompleted = onRequestTypeCompleted;
			this.isReqCompletedCB = isReqCompletedCB;
			this.onReqTargetReachedGiveLocalPrice = onReqTargetReachedGiveLocalPrice;

			// Replays buffered data now that the callbacks exist; the handlers clear the buffers.
			if (tmpReqData != null) {
				handleRequestData(tmpReqData);
			}
			if (tmpReqCompleted != null) {
				handleRequestsCompleted(tmpReqCompleted);
			}
		}
		public void handleRequestData(List<FBRequestData> reqData)
		{
			// parseRequestData also uses isReqCompletedCB and st; setOnRequestCB sets all three
			// together.
			if (onFriendRequestCB != null) {
				tmpReqData = null;
				parseRequestData(reqData);
			} else {
				tmpReqData = reqData;
			}
		}

		public void handleRequestsCompleted(string requestsCompleted)
		{
			if (onRequestTypeCompleted != null) {
				parseCompletedRequests(requestsCompleted);
				tmpReqCompleted = null;
			} else {
				tmpReqCompleted = requestsCompleted;
			}
		}

		/// <summary>
		/// Groups entries by request key into completed and pending sets. Completed keys are sent
		/// to the server with their sender ids, and the reply is ignored. Pending senders are saved
		/// and committed once if any are new, then every pending entry goes to onFriendRequestCB,
		/// including entries already stored. Example: (k,A), (k,B), (k,A) saves A and B, commits
		/// once, and calls the callback three times.
		/// </summary>
		private void parseRequestData(List<FBRequestData> reqData) {
			var completedReqList = new Dictionary<string, List<FBRequestData>>();
			var newReqList = new Dictionary<string, List<FBRequestData>>(); // dictionary of FB_REQ to List<FB_USER>

			foreach (FBRequestData data in reqData) {
				Dictionary<string, List<FBRequestData>> list;
				if (isReqCompletedCB(data.data)) {
					list = completedReqList;
				} else {
					list = newReqList;
				}

				List<FBRequestData> userReqs;
				if (!list.TryGetValue(data.data, out userReqs)) {
					userReqs = new List<FBRequestData>();
					list[data.data] = userReqs;
				}

				userReqs.Add(data);
			}

			if (completedReqList.Count > 0) {
				foreach (KeyValuePair<string, List<FBRequestData>> completedReqPair in completedReqList) {
					int len = completedReqPair.Value.Count;
					string[] users = new string[len];
					for (int i = 0; i < len; i++) {
						users[i] = completedReqPair.Value[i].fromId;
					}
					completeRequestForUsers(completedReqPair.Key, string.Join(",", users), (state) => {});
				}
			}

			if (newReqList.Count > 0) {
				bool dirty = false;
				foreach (KeyValuePair<string, List<FBRequestData>> reqPair in newReqList) {
					foreach (FBRequestData userReq in reqPair.Value) {
						if (saveReqData(reqPair.Key, userReq.fromId)) {
							dirty = true;
						}
					}
				}

				if (dirty) {
					st.commit();
				}

				foreach (List<FBRequestData> dataCollection in newReqList.Values) {
					foreach (FBRequestData data in dataCollection) {
						onFriendRequestCB(data);
					}
				}
			}
		}

		private void parseCompletedRequests(String requestsCompleted)
		{
			// An empty string yields a single empty element.
			onRequestTypeCompleted(requestsCompleted.Split(new char[]{ ',' }));
		}

		private void completeRequestForUsers(string reqData, string users, Action<bool> cb) {
			var form = new WWWForm();
			form.AddField("d", reqData);
			form.AddField("p", users);
			serverReq(form, cb);
		}

		/// <summary>
		/// Requires an FB login, then opens the request dialog. When the dialog returns a request
		/// id, the key, the chosen recipients and requiredUsers are posted to the server. cb gets
		/// false when not logged in or when no id comes back.
		/// </summary>
		public void requestFromFriends(string reqData, int requiredUsers, string requestSelfTitle, string reqText, Action<bool> cb) {
			if (!misc.isFBLoggedIn(true, false)) {
				cb(false);
				return;
			}

			misc.fbRequest(requestSelfTitle, Misc.FB_REQ_TYPE.NONE, reqText, null, Misc.FB_REQ_FILTER.NONE, null, reqData, (requestId, users, error) => {
				if (requestId != null) {
					var form = new WWWForm();
					form.AddField("d", reqData);
					form.AddField("i", string.Join(",", users.ToArray()));
					form.AddField("c", requiredUsers);
					serverReq(form, cb);
				} else {
					cb(false);
				}
			});
		}

		/// <summary>
		/// Returns true only when fromId is appended, which tells callers a commit is needed; the
		/// stored list is changed in place and persists only after st.commit.
		/// </summary>
		bool saveReqData(string reqData, string fromId)
		{
			List<object> users = getReqUserIds(reqData);
			foreach (string user in users) {
				if (user == fromId) {
					// prevent redundant caching
					return false;
				}
			}
			users.Add(fromId);
			return true;
		}

		/// <summary>
		/// An unknown key gets a new empty list stored under it, so even a lookup adds the key.
		/// </summary>
		List<object> getReqUserIds(string reqData)
		{
			var reqs = getReqStorage();
			List<object> users;
			object usersTemp;
			if (reqs.TryGetValue(reqData, out usersTemp)) {
				users = (List<object>)usersTemp;
			} else {
				users = new List<object>();
				reqs[reqData] = users;
			}

			return users;
		}

		/// <summary>
		/// Stores a new empty map when none exists; callers change the returned dictionary directly
		/// and rely on st.commit to persist it.
		/// </summary>
		private Dictionary<string, object> getReqStorage() {
			Dictionary<string, object> reqs = (Dictionary<string,object>)st.get(PREF_REQ_STORAGE, null);
			if (reqs == null) {
				reqs = new Dictionary<string,object>();
				st.set(PREF_REQ_STORAGE, reqs);
			}

			return reqs;
		}

		/// <summary>
		/// Adds the app id and the user profile id to every form; success means no error and a
		/// non-empty response body.
		/// </summary>
		private void serverReq(WWWForm form, Action<bool> cb) {
			form.AddField("a", misc.getFBAppId());
			form.AddField("u", misc.getFBUserProfile().id);
		
			core.wwwRequest(REQUESTS_URL, form, (data, error) => {
				if (error == null && data.Length > 0) {
					cb(true);
				} else {
					cb(false);
				}
			});
		}
	}
}
