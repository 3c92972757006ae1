/*
 * Base for components that exchange messages with native code through an NComm, tagging each
 * outgoing message with the component's commId. Subclasses emit commands with send and override
 * handleCommand to receive replies. When a reply is expected, they register callbacks with
 * addCallbacks, send the returned id as reqId, and later pull the callbacks back with getCallback,
 * which removes the entry, so each id resolves once.
 */
using System;
using System.Collections.Generic;
using NativeComm.core;
using fastJSON;

namespace NativeComm.components
{
	public abstract class BaseComp
	{
		public const int OK = 1; // 1, const used for return value logical codes ONLY (ERROR, OK)cant have unique values
		public const int ERROR = 2; // 2

		private NComm nComm;
		private readonly int commId;
		private int requestCount = 0;
		private Dictionary<int, object[]> callbacks;

		public BaseComp(int commId, NComm nComm)
		{
			this.commId = commId;
			this.nComm = nComm;
			this.callbacks = new Dictionary<int, object[]>();
		}

		/// <summary>
		/// Parsed numbers may arrive as a boxed int or a boxed long; a long is narrowed with
		/// Convert.ToInt32, which throws OverflowException outside the int range, and any other
		/// type fails the unboxing cast.
		/// </summary>
		public static int getIntKey(Dictionary<string, object> data, string key) {
			if (data[key] is int) {
				return (int)data[key];
			} else {
				return Convert.ToInt32((long)data[key]);
			}
		}

		public virtual void handleCommand(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
		{
		}

		protected int addCallbacks(params object[] values)
		{
			// Ids start at 1 and grow per instance, so 0 stays free for sends that expect no
			// reply.
			requestCount++;
			callbacks.Add(requestCount, values);
			return requestCount;
		}

		private object[] getCallbacks(int reqId)
		{
			// The indexer throws KeyNotFoundException for an id that is unknown or already
			// consumed.
			object[] cb = callbacks[reqId];
			callbacks.Remove(reqId);
			return cb;
		}

		protected T getCallback<T>(int reqId)
		{
			return getCallback<T>(reqId, 0);
		}

		protected T getCallback<T>(int reqId, int index)
		{
			return (T)getCallbacks(reqId)[index];
		}

		protected void send(int command, int reqId)
		{
			this.send(command, reqId, 0, 0, null);
		}

		protected void send(int command, int reqId, Dictionary<string, object> data)
		{
			this.send(command, reqId, 0, 0, data);
		}

		protected void send(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
		{
			// Every overload ends here; the shorter ones pass zero args and null data.
			nComm.send(commId, command, reqId, arg1, arg2, data);
		}
	}
}
