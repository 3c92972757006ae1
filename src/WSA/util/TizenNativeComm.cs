/*
 * Sends commands to a native Tizen library. On the first send it does a one-time setup, passing
 * the window and EvasGL handles that reflection reads from the engine's Tizen window type.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using UnityEngine;

namespace WSA.util
{
	public class TizenNativeComm
	{
		[DllImport("unitytizen")]
		private static extern void _uTizenSetup(IntPtr window, IntPtr evasGL);

		[DllImport("unitytizen")]
		private static extern void _uTizenNativeCommand(int component, int command, int reqId, int arg1, int arg2, String data);

		private static bool inited = false;

		public static void sendTizenCommand(int component, int command, int reqId, int arg1, int arg2, String data)
		{
			if (!inited)
			{
				// The flag is set before setup runs, so a setup that throws is not tried again.
				inited = true;

				Type windowType = typeof(Application).Assembly.GetType("UnityEngine.Tizen.Window");
				_uTizenSetup((IntPtr)windowType.GetProperty("windowHandle").GetValue(null, null), (IntPtr)windowType.GetProperty("evasGL").GetValue(null, null));
			}
			_uTizenNativeCommand(component, command, reqId, arg1, arg2, data);
		}
	}
}
