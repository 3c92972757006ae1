/*
 * A received Facebook request parsed from a dictionary: "i", "n" and "fi" must be present, while
 * data and the sender picture url stay null when absent.
 */
using System.Collections.Generic;
using NativeComm;

namespace NativeComm.components.misc
{
	public class FBRequestData
	{
		public readonly string reqId;
		public readonly string data;
		public readonly string fromName;
		public readonly string fromId;
		public readonly string fromPicUrl;

		public FBRequestData(Dictionary<string, object> d)
		{
			this.reqId = (string)d["i"];
			if (d.ContainsKey("d"))
			{
				this.data = (string)d["d"];
			}
			this.fromName = (string)d["n"];
			this.fromId = (string)d["fi"];
			if (d.ContainsKey("p"))
			{
				this.fromPicUrl = (string)d["p"];
			}
		}

	}
}
