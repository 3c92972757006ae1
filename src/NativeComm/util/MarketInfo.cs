/*
 * Holds a store type, one of the STORE_ constants, with optional package and id strings, and turns
 * it into a string-keyed dictionary and back using the short keys "mt", "mp", "mi", "mw" and "mo".
 * The constructors chain, each longer one setting one more field, and the fields cannot change
 * after construction. Because export writes only non-null strings, a dictionary made by export
 * builds an equal MarketInfo.
 */
using System;
using System.Collections.Generic;

namespace NativeComm.util
{
	public class MarketInfo
	{
		public const int STORE_APPLE = 1;
		public const int STORE_PLAY = 2;
		public const int STORE_AMAZON = 3;
		public const int STORE_APPWORLD = 4;
		public const int STORE_WSA = 5; //Windows Store App
		public const int STORE_FB = 6; //Facebook
		public const int STORE_SAMSUNG = 7; //Samsung
		public const int STORE_SAMSUNG_TV = 8; //Samsung-TV
		public const int STORE_TIZEN = 9;
		
		public readonly int marketType;
		public readonly string packageName;
		public readonly string marketId;
		public readonly string marketWebId;
		public readonly string marketOtherId;
		
		public MarketInfo(int marketType, string packageName)
		{
			this.marketType = marketType;
			this.packageName = packageName;
		}
		
		public MarketInfo(int marketType, string packageName, string marketId) : this(marketType, packageName)
		{
			this.marketId = marketId;
		}
		
		public MarketInfo(int marketType, string packageName, string marketId, string marketWebId) : this(marketType, packageName, marketId)
		{
			this.marketWebId = marketWebId;
		}
		
		public MarketInfo(int marketType, string packageName, string marketId, string marketWebId, string marketOtherId) : this(marketType, packageName, marketId, marketWebId)
		{
			this.marketOtherId = marketOtherId;
		}
		
		public MarketInfo(Dictionary<string, object> d)
		{
			// "mt" must be present and hold an int or a long, since other types fail the cast; the
			// string keys are optional and become null when absent.
			marketType = d["mt"] is int ? (int) d["mt"] : Convert.ToInt32((long)d["mt"]);
			packageName = d.ContainsKey("mp") ? (string) d["mp"] : null;
			marketId = d.ContainsKey("mi") ? (string) d["mi"] : null;
			marketWebId = d.ContainsKey("mw") ? (string) d["mw"] : null;
			marketOtherId = d.ContainsKey("mo") ? (string) d["mo"] : null;
		}
		
		/// <summary>
		/// Adds to d without removing keys it already has, so an old "mp" stays in d when
		/// packageName is null.
		/// </summary>
		public void export(Dictionary<string, object> d)
		{
			d["mt"] = marketType;
			if(packageName != null)
			{
				d["mp"] = packageName;
			}
			if(marketId != null)
			{
				d["mi"] = marketId;
			}
			if(marketWebId != null)
			{
				d["mw"] = marketWebId;
			}
			if(marketOtherId != null)
			{
				d["mo"] = marketOtherId;
			}
		}
	}
}
