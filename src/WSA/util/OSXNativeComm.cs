/*
 * Bridges to a native macOS plugin. Outgoing commands go straight to the native function.
 * initOSXListener registers a managed callback that reads each native string pointer, parses it as
 * JSON into a dictionary and passes it to the given handler, so it must run before any messages
 * can arrive.
 */
using System;
using fastJSON;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Reflection;


namespace WSA.util
{
	public class OSXNativeComm
	{
		[DllImport("OSXNative")]
		private static extern void _uOSXNativeCommand(int component, int command, int reqId, int arg1, int arg2, String data);

		private delegate void UnityCallbackDelegate(IntPtr request);

		[DllImport ("OSXNative")]
		private static extern void _uConnectCallback([MarshalAs(UnmanagedType.FunctionPtr)] UnityCallbackDelegate cb);

		static UnityCallbackDelegate cb;
		static GCHandle cbHandle;
		static MethodInfo ptrToStringAuto = null;

		public static void initOSXListener(Action<Dictionary<string,object>> messageCB)
		{
			ptrToStringAuto = typeof(Marshal).GetMethod("PtrToStringAuto", new Type[] {typeof(IntPtr)});

			cb = delegate(IntPtr d)
			{
	            string json = (string)ptrToStringAuto.Invoke(null, new Object[] {d});

	            Dictionary<string,object> data = (Dictionary<string,object>)JSON.Instance.Parse(json);

				messageCB(data);
			};

			// The delegate is held by a static field and a GC handle so it is not collected while
			// native code keeps its function pointer.
			cbHandle = GCHandle.Alloc(cb, GCHandleType.Normal);
	
			_uConnectCallback(cb);
		}

		public static void sendOSXCommand(int component, int command, int reqId, int arg1, int arg2, String data)
		{
			_uOSXNativeCommand(component, command, reqId, arg1, arg2, data);
		}
	}
}
