namespace NativeComm.core
{
	/// <summary>
	/// The asset bundle of the initial scene and the variant, language and country to load it with;
	/// the initCore scene-loader callback returns it.
	/// </summary>
	public class InitialSceneLoader
	{
		public readonly string assetBundle;
		public readonly string variant;
		public readonly string lang;
		public readonly string country;

		public InitialSceneLoader(string assetBundle, string variant, string lang, string country)
		{
			this.assetBundle = assetBundle;
			this.variant = variant;
			this.lang = lang;
			this.country = country;
		}
	}
}
