/*
 * Public facade that creates one AssetBundleLoader for the given core and forwards every call to
 * it. unload passes a null parent, which treats the request as top-level. onUpdate must be driven
 * regularly so that queued loads get polled.
 */
using System;
using NativeComm.core;
using UnityEngine;

namespace NativeComm.assets
{
    public class AssetBundleManager
	{
		private readonly AssetBundleLoader loader;

		public AssetBundleManager(BaseCore core)
		{
			loader = new AssetBundleLoader(core);
		}

		public string getQualityTag()
		{
			return loader.getQualityTag();
		}

		public void setDefaults(string variant, string lang, string country)
		{
			loader.setDefaults(variant, lang, country);
		}

		public void load(string name, Action<int> onProgress, Action<AssetBundle, Exception> onFinished)
		{
			loader.load(name, onProgress, onFinished);
		}

		public void load(string name, string variant, Action<int> onProgress, Action<AssetBundle, Exception> onFinished)
		{
			loader.load(name, variant, onProgress, onFinished);
		}

		public void load(string name, string variant, string lang, string country, Action<int> onProgress, Action<AssetBundle, Exception> onFinished)
		{
			loader.load(name, variant, lang, country, onProgress, onFinished);
		}

		public void unload(string name)
		{
			loader.unload(name, null);
		}

		public void onUpdate()
		{
			loader.onUpdate();
		}
	}
}
