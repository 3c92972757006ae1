/*
 * A store product parsed from a native reply, in which the keys "i", "p", "t", "d" and "y" must
 * all be present. userData is left free for the caller to attach.
 */
using System.Collections.Generic;

namespace NativeComm.components.store
{
	public class StoreProduct
	{
		public readonly string productId;
		public readonly string price;
		public readonly string title;
		public readonly string desc;
		public readonly int type;

		public object userData;

		public StoreProduct(Dictionary<string, object> d)
		{
			productId = (string)d["i"];
			price = (string)d["p"];
			title = (string)d["t"];
			desc = (string)d["d"];
			// The type may arrive as long or as int.
			object t = d["y"];
			if (t is long)
			{
				type = System.Convert.ToInt32((long)t);
			}
			else
			{
				type = (int)t;
			}
		}
	}
}
