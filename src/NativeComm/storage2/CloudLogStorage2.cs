/*
 * Keeps integer values per item as logs of timed deltas in cloud storage, so that two diverging
 * copies can be merged instead of one overwriting the other. addTransaction records the difference
 * from the current value and marks the item as changed. onDataPreCommit folds entries older than a
 * week into the head entry and writes each changed log under KEY plus the item number.
 * onNewDataLoaded rebuilds the logs and their summed values from the stored strings, and
 * onStorageHasConflict merges incoming logs by time. Times are whole seconds counted from
 * REF_DATE.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace NativeComm.storage2
{
	using NativeComm.components.gamelib;
	using NativeComm.core;
	using NativeComm.storage2.providers;

    public class CloudLogStorage2 : CloudStorage2
	{
		private const string KEY = "i|d"; //[item value dates]
		/// <summary>
		/// 60*60*24*7 = 604800 seconds.
		/// </summary>
		private const int SEVEN_DAYS = 60 * 60 * 24 * 7;
		
		private readonly DateTime REF_DATE = new DateTime(2016, 10, 25, 16, 24, 32, DateTimeKind.Utc);
		
		/// <summary>
		/// Item to the sum of every value in its log, which is the item's current value.
		/// </summary>
		private readonly Dictionary<int, int> finalValues = new Dictionary<int, int>();
		/// <summary>
		/// Item to its log, and index 0 is the head entry that old entries are folded into.
		/// </summary>
		private readonly Dictionary<int, List<TransactionData>> tItems = new Dictionary<int, List<TransactionData>>();
		/// <summary>
		/// Items whose logs must be rewritten on the next commit; only the keys are read.
		/// </summary>
		private readonly Dictionary<int, bool> changes = new Dictionary<int, bool>();
		
		private Action<bool> dataChangedCB = null;
		private Action<CloudLogStorage2, Dictionary<string, object>> dataConflictCB = null;
		
		/// <summary>
		/// The handlers passed to base cannot capture this inside a constructor initializer, so
		/// they get the instance as an argument and cast it back before forwarding to the private
		/// handlers.
		/// </summary>
		public CloudLogStorage2(string name, string password, bool isLegacyRW, BaseCore core,
			Action<CloudStorage2> onInitialDataLoad, List<BaseStorageProvider> providers = null) : base(name, password, isLegacyRW, core,
			(CloudStorage2 stt, bool userChanged) => {
				var lStt = (CloudLogStorage2) stt;
				lStt.onStorageDataUpdated(userChanged);
			},
			(CloudStorage2 stt, Dictionary<string, object> newData) => {
				var lStt = (CloudLogStorage2) stt;
				lStt.onStorageHasConflict(newData);
			},
			onInitialDataLoad, providers)
		{
			
		}
		
		protected override void onDataPreCommit()
		{
			base.onDataPreCommit();
			int weekAgo = getCurrentTime() - SEVEN_DAYS;
			
			// Only items touched by addTransaction or a conflict merge since the last commit are
			// pruned and written.
			foreach (int item in changes.Keys)
			{
				//We need to prune our stored log
				var tData = tItems[item];
				int len = tData.Count;
				var lastItem = tData[0];
				// i stays at 1 while len shrinks with each removal, so every step takes the second
				// entry, and len ends equal to tData.Count. For example, (t0,5),(t1,3),(t2,-1)
				// with only t1 older than a week passes t1 and 8 to setTD on the head and leaves
				// t2 alone.
				for (int i = 1; i < len; len--)
				{
					var _item = tData[i];
					if (_item.getTime() > weekAgo)
					{
						break;
					}
					
					//Merge Logs
					lastItem.setTD(_item.getTime(), lastItem.getValue() + _item.getValue());
					tData.RemoveAt(i);
				}
				
				// Each entry becomes 8 bytes, its time and then its value as little-endian Int32,
				// so a log of 3 entries is 24 bytes before base64.
				using(MemoryStream ms = new MemoryStream())
				{
					using(BinaryWriter bw = new BinaryWriter(ms))
					{
						for (int i = 0; i < len; ++i)
						{
							TransactionData td = tData[i];
							bw.Write(td.getTime());
							bw.Write(td.getValue());
						}
						bw.Flush();
						
						string b64 = Convert.ToBase64String(ms.ToArray());
						set(KEY + item, b64);
					}
				}
			}
			
			changes.Clear();
		}
		
		protected override void onNewDataLoaded(UserInfo uInfo)
		{
			base.onNewDataLoaded(uInfo);
			
			// All three dictionaries are cleared first, so changes that were not yet committed are
			// dropped in favour of the loaded data.
			var data = getData();
			finalValues.Clear();
			tItems.Clear();
			changes.Clear();
			if(data != null)
			{
				foreach(var v in data)
				{
					if(v.Key.StartsWith(KEY))
					{
						// The text after KEY must be a decimal item number, or int.Parse throws.
						int item = int.Parse(v.Key.Substring(KEY.Length));
						int fv;
						List<TransactionData> td;
						
						// Values that fail to decode are skipped, and that item then has no log.
						if(readEncodedData((string) v.Value, out td, out fv))
						{
							tItems[item] = td;
							finalValues[item] = fv;
						}
					}
				}
			}
		}

		private static bool readEncodedData(string encodedData, out List<TransactionData> td, out int finalValue)
		{
			td = null;
			finalValue = 0;
			try
			{
				byte[] bytes = Convert.FromBase64String(encodedData);
				// A valid value is a whole, non-empty run of 8-byte (time, value) pairs; 12 bytes,
				// for example, is rejected.
				if (bytes.Length >= 8 && (bytes.Length%8) == 0) {
					int time = readInt(bytes, 0);
					int value = readInt(bytes, 4);
					finalValue = value;
					td = new List<TransactionData> ();
					td.Add (new TransactionData (time, value));

					if (bytes.Length > 8) {
						for (int j = 8; j < bytes.Length; j += 8) {
							time = readInt (bytes, j);
							value = readInt (bytes, j + 4);
							// The final value is the sum of all entries, including the head.
							finalValue += value;
							td.Add (new TransactionData (time, value));
						}
					}

					return true;
				}
			}
			catch(Exception)
			{
				
			}
			
			// Bad base64 or a bad length gives false, with td null and finalValue 0.
			return false;
		}
		
		private static int readInt(byte[] bytes, int index)
		{
			// The stored ints are little-endian, so on a big-endian host the 4 bytes are reversed
			// in place in the caller's array before they are read.
			if (!BitConverter.IsLittleEndian)
				Array.Reverse (bytes, index, 4);
			return BitConverter.ToInt32 (bytes, index);
		}
		
		/// <summary>
		/// Replaces both callbacks; null turns the matching notification off.
		/// </summary>
		public void setOnDataUpdatedConflictCallback(Action<bool> dataChangedCB, Action<CloudLogStorage2, Dictionary<string, object>> dataConflictCB)
		{
			this.dataChangedCB = dataChangedCB;
			this.dataConflictCB = dataConflictCB;
		}
		
		/// <summary>
		/// Returns def for an item that was neither loaded nor added.
		/// </summary>
		public int getItemValue(int item, int def)
		{
			int value;
			if(finalValues.TryGetValue(item, out value))
			{
				return value;
			}
			
			return def;
		}
		
		/// <summary>
		/// value is the new absolute value and only the delta is logged: with a current value of
		/// 10, passing 7 logs -3. Returns this so that calls can be chained.
		/// </summary>
		public CloudLogStorage2 addTransaction(int item, int value)
		{
			int lastValue;
			if(!finalValues.TryGetValue(item, out lastValue))
			{
				lastValue = 0;
			}
			
			int valueTransaction = value - lastValue;
			
			List<TransactionData> tdata;
			int time = getCurrentTime();
			
			if(!tItems.TryGetValue(item, out tdata))
			{
				tdata = new List<TransactionData>();
				tItems[item] = tdata;
				//add a 0 transaction to the NEW log, to ensure we won't lose any transactions when merging logs!
				tdata.Add(new TransactionData(time, 0));
			}
			else
			{
				// Two transactions on the same item within the same second throw, because each
				// entry needs its own time.
				if(tdata[tdata.Count - 1].getTime() == time)
				{
					throw new Exception("Times are the same !!!");
				}
			}
			
			// The item is only marked as changed here; it is written when the next commit runs
			// onDataPreCommit.
			finalValues[item] = value;
			tdata.Add(new TransactionData(time, valueTransaction));
			changes[item] = true;

			return this;
		}
		
		private void onStorageDataUpdated(bool userChanged)
		{
			if(dataChangedCB != null)
			{
				dataChangedCB(userChanged);
			}
		}
		
		private void onStorageHasConflict(Dictionary<string, object> newData)
		{
			List<string> removeKeys = new List<string>();
			//try merge each log ...

			foreach(var v in newData) {
				if(v.Key.StartsWith(KEY)) {
					removeKeys.Add(v.Key);

					int item = int.Parse(v.Key.Substring(KEY.Length));
					int fv;
					List<TransactionData> td;
						
					if(readEncodedData((string) v.Value, out td, out fv)) {
						List<TransactionData> tdata;
						if(tItems.TryGetValue(item, out tdata)) {
							List<TransactionData> tList1, tList2;

							//Get a distinct log and sort entries by time ...
							if(tdata[0].getTime() > td[0].getTime()) {
								tList1 = tdata;
								tList2 = td;
							}
							else {
								tList1 = td;
								tList2 = tdata;
							}

							Dictionary<int, bool> knownTimes = new Dictionary<int, bool>();
							foreach(var v1 in tList1) {
								knownTimes[v1.getTime()] = true;
							}

							int refTime = tList1[0].getTime();

							bool foundItem = false;
							foreach(var v2 in tList2) {
								//garantee the ref date is not included ...
								if(v2.getTime() > refTime && !knownTimes.ContainsKey(v2.getTime())) {
									tList1.Add(v2);
									foundItem = true;
								}
							}

							// The head stays first because pruning folds into it; only the entries
							// after it are sorted by time.
							if(foundItem) {
								var refItem = tList1[0];
								tList1.RemoveAt(0);
								tList1.Sort((t1, t2) => t1.getTime().CompareTo(t2.getTime()));
								tList1.Insert(0, refItem);
							}

							int count = tList1.Count, newFinalValue = 0;
							for(int k = 0; k < count; k++) {
								newFinalValue += tList1[k].getValue();
							}

							// A negative merged sum is brought back to zero by a compensating
							// entry: a sum of -4 adds an entry of +4.
							if(newFinalValue < 0) {
								tList1.Add(new TransactionData(getCurrentTime(), newFinalValue*-1));
								newFinalValue = 0;
							}

							//now apply new data to our stored value !
							tItems[item] = tList1;
							finalValues[item] = newFinalValue;
							changes[item] = true;
						}
						else {
							tItems[item] = td;
							finalValues[item] = fv;
							changes[item] = true;
						}
					}
				}
			}

			//now, send the new merged data back to storage ...
			if(dataConflictCB != null) {
				// Log keys are removed from newData only when a callback is set; the callback then
				// gets the remaining keys.
				foreach(var key in removeKeys) {
					newData.Remove(key);
				}
				dataConflictCB(this, newData);
			}
		}
		
		private int getCurrentTime()
		{
			// Convert.ToInt32 throws OverflowException once the seconds no longer fit in an int,
			// and the result is negative if the clock is before REF_DATE.
			return Convert.ToInt32(Math.Floor((DateTime.UtcNow - REF_DATE).TotalSeconds));
		}
	}
}
