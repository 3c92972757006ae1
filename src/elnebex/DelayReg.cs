/*
 * Estimates the offset between a client's clock and the host's from up to five round trips
 * numbered 1–5. Each DelayData holds one sample: the host's start time and the client's reply
 * time.
 */
using System;
using System.Collections.Generic;

using NativeComm.core;


namespace elnebex {
	class DelayReg {
		private const int MAX_ID = 5;
		private readonly List<DelayData> data = new List<DelayData>();
		
		private double avgDiff = 0; // in ms
		
		public byte startWithReqId() {
			int c = data.Count;
			if (c == MAX_ID) {
				return 0;
			}
			
			var d = new DelayData();
			data.Add(d);
			
			return (byte) (c + 1);
		}
		
		public void setTicksForId(byte id, long timeBinary) {
			// Ids are 1-based. The method averages reply minus start over completed samples, so a
			// 1000 ms start and a 1120 ms reply give 120.
			id--;
			var d = data[id];
			d.setEnd(DateTime.FromBinary(timeBinary));
			
			avgDiff = 0;
			double diffs = 0;
			foreach (var dd in data) {
				if (dd.hasEnd()) {
					diffs++;
					var diff = dd.getEnd() - dd.start;
					avgDiff += diff.TotalMilliseconds;
				}
			}
			if (avgDiff != 0) {
				avgDiff /= diffs;
			}
		}
		
		public DateTime getRealTime(DateTime clientTime) {
			// Zero means there is no usable sample, so the host's current time is used instead.
			if (avgDiff == 0) {
				return DateTime.Now;
			}
			return clientTime.AddMilliseconds(avgDiff * -1);
		}
	}
	
	class DelayData {
		public readonly DateTime start;
		private DateTime end;
		private bool endSet;
		
		public DelayData() {
			start = DateTime.Now;
		}
		
		public bool hasEnd() {
			return endSet;
		}
		public DateTime getEnd() {
			return end;
		}
		public void setEnd(DateTime e) {
			end = e;
			endSet = true;
		}
	}
}
