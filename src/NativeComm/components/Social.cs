/*
 * Sends a single share request carrying a title, market details, portrait and landscape position
 * coordinates and a size, all inside the dictionary with id 0. No reply is expected, so
 * handleCommand ignores every command.
 */
using System.Collections.Generic;
using NativeComm;
using NativeComm.util;

namespace NativeComm.components {
	public class Social : BaseComp {
		private const int SOCIAL_SHARE = 1;
		public Social(int commId, NComm nComm) : base(commId, nComm) {

		}
		
		public void share(string title, MarketInfo info, int ox, int oy, int xLandscape, int yLandscape, int ow, int oh) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["ti"] = title;
			data["ox"] = ox;
			data["oy"] = oy;
			data["oxl"] = xLandscape;
			data["oyl"] = yLandscape;
			data["ow"] = ow;
			data["oh"] = oh;
			info.export(data);
			send(SOCIAL_SHARE, 0, 0, 0, data);
		}
		
		public override void handleCommand (int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
		{

		}
	}
}
