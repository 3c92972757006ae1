/*
 * A turn-based match snapshot parsed from a reply dictionary with short keys, whose Unix-second
 * timestamps become local DateTime values. The participant array is resized by the static
 * maxPlayers and minPlayers limits when they are above 0. These limits apply to every instance
 * built after they are set.
 */
using System;
using System.Collections.Generic;

namespace NativeComm.components.gamelib
{
	public class TBGameInfo
	{
		public const int MATCH_STATUS_OK = 1;
		public const int MATCH_STATUS_OPEN = 2;
		public const int MATCH_STATUS_ENDED = 3;
		public const int MATCH_STATUS_UNKNOWN = 4;

		public readonly string gameId;
		public readonly TBParticipantInfo[] participants;
		public readonly TBParticipantInfo currentParticipant;
		public readonly bool hasMatchData;
		public readonly DateTime creationDate;
		public readonly int status;
		public readonly bool isNudgeAvailable;

		public static int maxPlayers = 0;
		public static int minPlayers = 0;

		bool lastUpdateCalculated = false;
		DateTime lastUpdate;

		public TBGameInfo(Dictionary<string, object> match)
		{
			gameId = (string)match["i"];
			List<object> l = (List<object>)match["p"];
			int participantCount = l.Count;
			// For example, 5 received participants with maxPlayers 4 keep the first 4, while 2
			// received with minPlayers 3 add one placeholder with STATUS_UNKNOWN.
			if (maxPlayers > 0 && participantCount > maxPlayers)
			{
				participantCount = maxPlayers;
			}
			if (minPlayers > 0 && participantCount < minPlayers)
			{
				participantCount = minPlayers;
			}
			participants = new TBParticipantInfo[participantCount];
			int receivedCount = l.Count;
			for (int i = 0; i < participantCount; i++)
			{
				if (i < receivedCount)
				{
					participants[i] = new TBParticipantInfo((Dictionary<string, object>)l[i]);
				}
				else
				{
					participants[i] = new TBParticipantInfo();
				}
			}
			// These numeric fields must arrive as long, because the casts throw for other types.
			hasMatchData = (long)match["hd"] == 1;
			creationDate = unixTimeStampToDateTime((long)match["cd"]);
			currentParticipant = new TBParticipantInfo((Dictionary<string, object>)match["cp"]);
			status = Convert.ToInt32((long)match["s"]);
			isNudgeAvailable = (long)match["n"] == 1;
		}

		public int[] getParticipantsStatus()
		{
			int len = participants.Length;
			int[] data = new int[len];
			for (int i = 0; i < len; i++)
			{
				data[i] = participants[i].status;
			}
			return data;
		}

		public DateTime[] getLastMoveTimes()
		{
			int len = participants.Length;
			DateTime[] data = new DateTime[len];
			for (int i = 0; i < len; i++)
			{
				data[i] = participants[i].lastUpdate;
			}
			return data;
		}

		/// <summary>
		/// Returns the latest of the creation date and the participants' last updates, computed on
		/// the first call and then cached. Placeholders hold the default DateTime, so they never
		/// raise the value.
		/// </summary>
		public DateTime getLastUpdate()
		{
			if (!lastUpdateCalculated)
			{
				lastUpdateCalculated = true; // only calculate once
				lastUpdate = creationDate;
				foreach (TBParticipantInfo p in participants)
				{
					if (p.lastUpdate > lastUpdate) lastUpdate = p.lastUpdate;
				}
			}
			return lastUpdate;
		}

		public static DateTime unixTimeStampToDateTime(long unixTimeStamp)
		{
			// Unix timestamp is seconds past epoch
			System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
			// For example, 0 gives midnight of 1970-01-01 UTC, expressed in local time.
			dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToLocalTime();
			return dtDateTime;
		}
	}
}
