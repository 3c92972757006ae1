/*
 * Routes commands between managed components and the platform's native side through a single
 * instance. initInstance picks the instance type and platform once and sets up the reply listener.
 * getComponent creates each component on first request and caches it by id. send passes a command
 * to the platform's bridge, as JSON except on WSA and ThirdParty, which take the dictionary, and
 * onNativeMessage delivers a reply to the cached component with that id. onUpdate and
 * setActiveState forward to the WSA and third-party handlers when they exist.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using fastJSON;
using NativeComm.components;
using NativeComm.core;
using NativeComm.util;
using ThirdPartyStub;
using UnityEngine;
using WSA;
using WSA.util;

namespace NativeComm
{
	/// <summary>
	/// The one object that every component sends through and every native reply comes back through.
	/// send hands a command to the platform's native helper; onNativeMessage hands a reply to its
	/// component.
	/// </summary>
	public class NComm : NCommInterface
	{
		public enum Platform
		{
			iOS,
			OSX,
			Android,
			WSA,
			ThirdParty,
			Tizen,
			Other,
			Standalone
		}

		/// <summary>
		/// The Java class and static method that take the commands on Android.
		/// </summary>
		private const string ANDROID_CLASS = "nativecomm.NativeComm";
		private const string ANDROID_METHOD = "handleCommand";

		private static NComm instance;

		private Platform platform;
		private readonly Dictionary<int, BaseComp> components = new Dictionary<int, BaseComp>();
		private WSAStub wsa;
		private ThirdPartyComm thirdParty;
		private object androidClass;
		private MethodInfo androidCallStatic;

		public static void initInstance(Platform platform)
		{
			// A second call is ignored, even with a different platform.
			if (instance != null)
			{
				return;
			}
			// The Other platform gets an Other instance; every other platform uses NComm itself.
			instance = platform == Platform.Other ? new Other() : new NComm();
			// The platform is set before initListener because initListener switches on it.
			instance.platform = platform;
			instance.initListener();
		}

		public static NComm getInstance()
		{
			return instance;
		}

		public BaseComp getComponent(int comp, BaseCore core)
		{
			BaseComp c;
			// A cached entry, even a null one from getCustomComponent, is returned without asking
			// the core again.
			if (!components.TryGetValue(comp, out c))
			{
				switch (comp)
				{
					case 1:
						c = new GameLib(comp, this);
						break;
					case 2:
						c = new Store(comp, this);
						break;
					case 3:
						c = new Social(comp, this);
						break;
					case 4:
						c = new Misc(comp, this);
						break;
					case 5:
						c = new Ads(comp, this);
						break;
					case 7:
						c = new Network(comp, this);
						break;
					default:
						// Ids with no built-in case, such as 6 or 8, come from the core's custom
						// components.
						c = core.getCustomComponent(comp, this);
						break;
				}
				components[comp] = c;
			}
			return c;
		}

		public void onNativeMessage(int component, int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
		{
			BaseComp c;
			// Replies for ids never requested through getComponent, or cached as null, are
			// dropped.
			if (components.TryGetValue(component, out c) && c != null)
			{
				c.handleCommand(command, reqId, arg1, arg2, data);
			}
		}

		public virtual void send(int component, int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
		{
			// Standalone and Other have no case, so this method sends nothing for them.
			switch (platform)
			{
				case Platform.iOS:
					iOSNativeComm.sendiOSCommand(component, command, reqId, arg1, arg2, toJSON(data));
					break;
				case Platform.OSX:
					OSXNativeComm.sendOSXCommand(component, command, reqId, arg1, arg2, toJSON(data));
					break;
				case Platform.Tizen:
					TizenNativeComm.sendTizenCommand(component, command, reqId, arg1, arg2, toJSON(data));
					break;
				case Platform.Android:
					// The AndroidJavaClass and its call method are made through reflection on the
					// first Android send and reused after that.
					if (androidClass == null)
					{
						Type t = Type.GetType("UnityEngine.AndroidJavaClass,UnityEngine");
						androidClass = Activator.CreateInstance(t, ANDROID_CLASS);
						androidCallStatic = AndroidNativeComm.getCallStaticMethod(t);
					}
					// Invoked with the method name and an argument array that holds the six values
					// in send's order.
					androidCallStatic.Invoke(androidClass, new object[] { ANDROID_METHOD, new object[] { component, command, reqId, arg1, arg2, toJSON(data) } });
					break;
				case Platform.WSA:
					wsa.onHandleCommand(component, command, reqId, arg1, arg2, data);
					break;
				case Platform.ThirdParty:
					// The third-party handler may claim the command as external; only when it does
					// not is the command handled as a regular one.
					if (!thirdParty.handleExternalComponentCommand(component, command, reqId, arg1, arg2, data))
					{
						thirdParty.onHandleCommand(component, command, reqId, arg1, arg2, data);
					}
					break;
			}
		}

		private static string toJSON(Dictionary<string, object> data)
		{
			// Null data stays null instead of becoming a JSON string.
			return data == null ? null : JSON.Instance.ToJSON(data);
		}

		protected virtual void initListener()
		{
			switch (platform)
			{
				case Platform.OSX:
					// Each OSX message carries its routing values under the keys co, c, r, a1 and
					// a2 and its data under d, and is dispatched through ThreadBehaviour.run.
					OSXNativeComm.initOSXListener(delegate(Dictionary<string, object> d) {
						ThreadBehaviour.run(delegate {
							onNativeMessage(Convert.ToInt32(d["co"]), Convert.ToInt32(d["c"]), Convert.ToInt32(d["r"]),
								Convert.ToInt32(d["a1"]), Convert.ToInt32(d["a2"]), (Dictionary<string, object>)d["d"]);
						});
					});
					// OSX returns here, so initListener does not create the CoreNativeBehaviour
					// for it.
					return;
				case Platform.WSA:
					wsa = new WSAStub(this);
					break;
				case Platform.ThirdParty:
					thirdParty = new ThirdPartyComm(this);
					break;
			}
			// iOS, Android and Tizen send their replies to this object; it also drives onUpdate.
			CoreNativeBehaviour.getInstance(this);
		}

		public void setActiveState(bool state)
		{
			// Only the third-party handler takes the active state; on other platforms this does
			// nothing.
			if (thirdParty != null)
			{
				thirdParty.setActiveState(state);
			}
		}

		public void onUpdate()
		{
			// Each handler is created only by initListener for its own platform, so at most one of
			// the two is updated.
			if (wsa != null)
			{
				wsa.onUpdate();
			}
			if (thirdParty != null)
			{
				thirdParty.onUpdate();
			}
		}

		public void onWWWRequest(string url, byte[] postData, Dictionary<string, string> headers, Action<byte[], string> onResult)
		{
			// Both request overloads pass the request and its result callback to the
			// CoreNativeBehaviour tied to this instance.
			CoreNativeBehaviour.getInstance(this).onWWWRequest(url, postData, headers, onResult);
		}

		public void onWWWRequest(string url, WWWForm form, Action<byte[], string> onResult)
		{
			CoreNativeBehaviour.getInstance(this).onWWWRequest(url, form, onResult);
		}
	}
}
