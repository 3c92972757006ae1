/*
 * Combines several progress percentages into one average and reports it. Copies made with the copy
 * constructor share the same callback and data list, and each claims its own slot on its first
 * update.
 */
using System;
using System.Collections.Generic;

namespace NativeComm.assets
{
    class AssetBundleProgress
	{
		private int index = -1;
		private readonly Action<int> cb;
		private readonly List<int> data;

		public AssetBundleProgress(AssetBundleProgress p) : this(p.getCB(), p.getData())
		{}

		public AssetBundleProgress(Action<int> cb) : this(cb, new List<int>())
		{}

		private AssetBundleProgress(Action<int> cb, List<int> data)
		{
			this.cb = cb;
			this.data = data;
		}

		/// <summary>
		/// The average assumes each slot holds 0 to 100. For example, slots of 50 and 100 give
		/// 150/200, which reports 75.
		/// </summary>
		private int getTotalProgress()
		{
			// must use floats in this section, otherwise it gets rounded to zero
			float max = data.Count * 100;

			int sum = 0;
			foreach(int val in data)
			{
				sum += val;
			}

			if(sum == 0)
			{
				return 0;
			}

			return Convert.ToInt32(Math.Round((sum / max) * 100));
		}

		public Action<int> getCB()
		{
			return cb;
		}

		public List<int> getData()
		{
			return data;
		}

		public void updateProgress(int progress)
		{
			if(index == -1)
			{
				index = data.Count;
				data.Add(0);
			}

			// The callback fires only when this slot's value actually changes.
			if(data[index] != progress)
			{
				data[index] = progress;
				cb(getTotalProgress());
			}
		}
	}
}
