/*
 * Immutable holder for one storage result: data string, success flag, user id and index, set only
 * through the constructor.
 */
namespace NativeComm.components.gamelib
{
	public class StorageData
	{
		public readonly string sData;
		public readonly bool isOK;
		public readonly string userId;
		public readonly int index;
		public StorageData(string sData, bool isOK, string userId, int index)
		{
			this.sData = sData;
			this.isOK = isOK;
			this.userId = userId;
			this.index = index;
		}
	}
}
