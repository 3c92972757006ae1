/*
 * Single-method callback contract that receives five integer codes and a string-keyed data
 * dictionary.
 */
using System.Collections.Generic;

namespace NativeComm
{
    public interface NCommInterface
	{
		void onNativeMessage(int component, int command, int reqId, int arg1, int arg2, Dictionary<string, object> data);
	}
}
