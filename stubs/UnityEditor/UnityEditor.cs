/*
 * Stand-in for the Unity editor's build settings (not Unity's code): the one property that
 * BaseCore.initCore reads by reflection on the editor.
 */
using System;

namespace UnityEditor
{
	public static class EditorUserBuildSettings
	{
		/// <summary>
		/// The UNITY_BUILD_TARGET setting, by default StandaloneLinux64; it names the asset bundle
		/// build output folder AssetBundles/&lt;target&gt;/ and its manifest bundle.
		/// </summary>
		public static string activeBuildTarget
		{
			get
			{
				string t = Environment.GetEnvironmentVariable("UNITY_BUILD_TARGET");
				return string.IsNullOrEmpty(t) ? "StandaloneLinux64" : t;
			}
		}
	}
}
