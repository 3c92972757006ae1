/*
 * A leaderboard entry parsed from a reply dictionary; a null dictionary or missing keys leave the
 * defaults of 0 or null.
 */
using System;
using System.Collections.Generic;

namespace NativeComm.components.gamelib
{
	public class Score
	{
		public readonly long score;
		public readonly int rank;
		public readonly double percent;
		public readonly string userId;
		public readonly string userName;
		public readonly string userPicUrl;

		public Score(Dictionary<String, Object> data)
		{
			if (data == null)
			{
				return;
			}
			object o;
			if (data.TryGetValue("p", out o))
			{
				// Percent accepts float, double, int or long, and any other type gives 0. Rank and
				// score likewise accept only long or int.
				if (o is float)
				{
					percent = Convert.ToDouble((float)o);
				}
				else if (o is double)
				{
					percent = (double)o;
				}
				else if (o is int)
				{
					percent = Convert.ToDouble((int)o);
				}
				else if (o is long)
				{
					percent = Convert.ToDouble((long)o);
				}
				else
				{
					percent = 0;
				}
			}
			if (data.TryGetValue("r", out o))
			{
				if (o is long)
				{
					rank = Convert.ToInt32((long)o);
				}
				else if (o is int)
				{
					rank = (int)o;
				}
				else
				{
					rank = 0;
				}
			}
			if (data.TryGetValue("s", out o))
			{
				if (o is long)
				{
					score = (long)o;
				}
				else if (o is int)
				{
					score = Convert.ToInt64((int)o);
				}
				else
				{
					score = 0;
				}
			}
			if (data.TryGetValue("u", out o))
			{
				userName = (string)o;
			}
			if (data.TryGetValue("i", out o))
			{
				userId = (string)o;
			}
			if (data.TryGetValue("pu", out o))
			{
				userPicUrl = (string)o;
			}
		}
	}
}
