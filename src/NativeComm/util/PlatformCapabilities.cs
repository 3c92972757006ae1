/*
 * Holds fixed flags about the device and its Facebook support, set once in the constructor and
 * readable by any code that receives the object.
 */
namespace NativeComm.util
{
	public class PlatformCapabilities
	{
		public readonly bool isTV;
		public readonly bool isWatch;
		public readonly bool isTablet;
		public readonly bool hasFacebook;
		public readonly bool facebookIsDiverted;
		
		public PlatformCapabilities(bool isTV, bool isWatch, bool isTablet, bool hasFacebook, bool facebookIsDiverted)
		{
			this.isTV = isTV;
			this.isTablet = isTablet;
			this.isWatch = isWatch;
			this.hasFacebook = hasFacebook;
			this.facebookIsDiverted = facebookIsDiverted;
		}
	}
}
