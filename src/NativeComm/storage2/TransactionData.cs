/*
 * Holds a time and a value as a pair, set together by the constructor or setTD and read back
 * through getters.
 */
using NativeComm.util;

using System;

namespace NativeComm.storage2
{
	class TransactionData
	{
		private int time;
		private int value;

		public TransactionData(int time, int value)
		{
			this.time = time;
			this.value = value;
		}

		public int getTime ()
		{
			return time;
		}

		public int getValue ()
		{
			return value;
		}

		public void setTD (int time, int value)
		{
			this.time = time;
			this.value = value;
		}
	}
}
