/*
 * A transaction update from the native store, with its state read from the "s" key.
 */
using System.Collections.Generic;
using NativeComm;

namespace NativeComm.components.store
{
	public class StoreTransaction
	{
		public readonly string productId;
		public readonly int state;
		public readonly string containerId;

		public const int STATE_OK = 1;
		public const int STATE_ERROR = 2;
		public const int STATE_RESTORED = 3;

		public StoreTransaction(Dictionary<string, object> data)
		{
			state = BaseComp.getIntKey(data, "s");
			// Error transactions may lack the product and container ids, which then stay null,
			// while any other state requires both keys.
			if (state == STATE_ERROR)
			{
				if (data.ContainsKey("i"))
				{
					productId = (string)data["i"];
				}
				if (data.ContainsKey("c"))
				{
					containerId = (string)data["c"];
				}
			}
			else
			{
				productId = (string)data["i"];
				containerId = (string)data["c"];
			}
		}
	}
}
