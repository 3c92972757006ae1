/*
 * One participant of a turn-based match, parsed from a dictionary whose "lu" and "s" must be
 * longs. The parameterless constructor makes a placeholder with STATUS_UNKNOWN, a null id and the
 * default time.
 */
using System;
using System.Collections.Generic;

namespace NativeComm.components.gamelib
{
	public class TBParticipantInfo
	{
		public const int STATUS_OK = 1;
		public const int STATUS_INVITED = 2;
		public const int STATUS_QUIT = 3;
		public const int STATUS_DECLINED = 4;
		public const int STATUS_MATCHING = 5;
		public const int STATUS_UNKNOWN = 6;


		public readonly string playerId;
		public readonly DateTime lastUpdate;
		public readonly int status;

		public TBParticipantInfo(Dictionary<string, object> d)
		{
			playerId = (string)d["i"];
			lastUpdate = TBGameInfo.unixTimeStampToDateTime((long)d["lu"]);
			status = Convert.ToInt32((long)d["s"]);
		}

		public TBParticipantInfo()
		{
			status = STATUS_UNKNOWN;
		}
	}
}
