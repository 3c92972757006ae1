/*
 * Holds one achievement's id, progress and optional display fields, built either directly or from
 * a reply dictionary with short keys. It can fetch its image through NComm.
 */
using System;
using System.Collections.Generic;
using NativeComm;

namespace NativeComm.components.gamelib
{
	public class Achievement
	{
		public readonly string id;
		int progress;
		public readonly bool isSecret;
		public readonly string name;
		public readonly string description;
		public readonly string xp;
		public readonly string url;
		readonly string imgUrl;

		NComm comm;

		public Achievement(string id, int progress)
		{
			this.id = id;
			this.progress = progress;
		}

		public Achievement(Dictionary<string, object> d)
		{
			id = (string)d["i"];
			// Progress may arrive as Int64 or as int; both end up as int.
			progress = (d["p"] is Int64) ? System.Convert.ToInt32(d["p"]) : (int)d["p"];
			// The mere presence of "s" marks the achievement secret, whatever its value.
			if (d.ContainsKey("s"))
			{
				isSecret = true;
			}
			object v;
			if (d.TryGetValue("n", out v))
			{
				name = (string)v;
			}
			if (d.TryGetValue("d", out v))
			{
				description = (string)v;
			}
			if (d.TryGetValue("x", out v))
			{
				xp = (string)v;
			}
			else
			{
				// A missing "x" is shown as "--".
				xp = "--";
			}
			if (d.TryGetValue("u", out v))
			{
				url = (string)v;
			}
			if (d.TryGetValue("m", out v))
			{
				imgUrl = (string)v;
			}
		}

		public int getProgress()
		{
			return progress;
		}

		public void setProgress(int p)
		{
			progress = p;
		}

		public bool canLoadImage()
		{
			return imgUrl != null;
		}

		public void setNComm(NComm comm)
		{
			this.comm = comm;
		}

		/// <summary>
		/// Needs setNComm first when an image url is present. The callback gets the downloaded
		/// bytes, or null when there is no url; the request's error string is not passed on.
		/// </summary>
		public void loadImage(Action<byte[]> cb)
		{
			if (canLoadImage())
			{
				comm.onWWWRequest(imgUrl, null, null, (byte[] b, String error) => 
				{
					cb(b);
				});
			}
			else
			{
				cb(null);
			}

		}
	}
}
