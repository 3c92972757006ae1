/*
 * Bridges JSON messages from the native layer to an NComm and drives it every frame through one
 * persistent, hidden MonoBehaviour. getInstance finds or creates that component and attaches the
 * NComm, and from then on Update calls its onUpdate every frame. The onWWWRequest overloads start
 * coroutines that wait for a WWW request, then pass the callback either the response bytes or the
 * error text.
 */
using fastJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace NativeComm.util {

	public class CoreNativeBehaviour : MonoBehaviour {
		private static CoreNativeBehaviour instance;
		private NComm nComm;

		/// <summary>
		/// Returns the scene's existing component or builds a hidden one. The NComm is assigned
		/// only when the cached instance is first resolved, so later calls ignore their argument.
		/// </summary>
		public static CoreNativeBehaviour getInstance(NComm nComm) {
			if (instance == null) {
				instance = GameObject.FindObjectOfType(typeof(CoreNativeBehaviour)) as CoreNativeBehaviour;
				if (instance == null) {
					GameObject go = new GameObject("[libCoreNativeBehaviour]");
					go.hideFlags = HideFlags.HideInInspector | HideFlags.HideInHierarchy | HideFlags.NotEditable;
					instance = go.AddComponent<CoreNativeBehaviour>();
				}

				instance.setNComm(nComm);
			}

			return instance;
		}

		public void setNComm(NComm nComm) {
			this.nComm = nComm;
		}

		void Awake() {
			DontDestroyOnLoad(transform.gameObject);

		}

		public void onNativeMessage(String msg) {
			// The casts need each field to be parsed as an Int64, so a missing key or a fractional
			// value throws before nComm is reached.
			var dict = (Dictionary<string, object>)fastJSON.JSON.Instance.Parse(msg);
			nComm.onNativeMessage(
				Convert.ToInt32((Int64)dict["co"]),
				Convert.ToInt32((Int64)dict["c"]), 
				Convert.ToInt32((Int64)dict["r"]), 
				Convert.ToInt32((Int64)dict["a1"]), 
				Convert.ToInt32((Int64)dict["a2"]),
				(Dictionary<string, object>)dict["d"]
				);
		}

		void Update() {
			// nComm stays null until setNComm runs, so frames before that do nothing.
			if (nComm != null) {
				nComm.onUpdate();
			}
		}

		public void onWWWRequest(string url, WWWForm form, Action<byte[], string> onResult) {
			StartCoroutine(onWWWRequestInternal(url, form, onResult));
		}

		public void onWWWRequest(string url, byte[] postData, Dictionary<string, string> headers, Action<byte[], string> onResult) {
			StartCoroutine(
				onWWWRequestInternal(url, postData, headers, onResult)
			);
		}

		public IEnumerator onWWWRequestInternal(string url, byte[] postData, Dictionary<string, string> headers, Action<byte[], string> onResult) {
			WWW www;
			// Picks the WWW constructor by which inputs are present. Headers without a body pass a
			// null body.
			if (postData != null && headers != null) {
				www = new WWW(url, postData, headers);
			}else if(postData != null && headers == null) {
				www = new WWW(url, postData);
			}else if(postData == null && headers != null) {
				www = new WWW(url, null, headers);
			} else {
				www = new WWW(url);
			}


			yield return www;
			// Exactly one of the two callback arguments is non-null.
			if (www.error != null) {
				onResult(null, www.error);
			} else {
				onResult(www.bytes, null);
			}
		}

		public IEnumerator onWWWRequestInternal(string url, WWWForm form, Action<byte[], string> onResult) {
			WWW www;
			if (form != null) {
				www = new WWW(url, form);
			} else {
				www = new WWW(url);
			}

			yield return www;

			if (www.error != null) {
				onResult(null, www.error);
			} else {
				onResult(www.bytes, null);
			}
		}
	}
}
