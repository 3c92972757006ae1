/*
 * Resolves an asset bundle name plus optional variant, language and country against the manifest
 * metadata, then hands the chosen bundle's AssetBundleInfo the caller's callbacks. Every load
 * first goes through loadManifest, which creates the single AssetBundleManifestInfo lazily and
 * queues the resolution until it reports back. Resolved infos are cached per bare name in
 * bundleInfo, and unload drops them from that cache. On Platform.Other, values read from a
 * settings file replace whatever variant, language or country the caller passes. Infos added with
 * addToQueue are polled by onUpdate until their checkLoad returns true, so onUpdate has to be
 * called regularly.
 */
using System;
using System.Collections.Generic;
using fastJSON;
using NativeComm.core;
using UnityEngine;
using WSA.util;

namespace NativeComm.assets
{
    class AssetBundleLoader
	{
		private readonly BaseCore core;

		private string defaultVariant;
		private string defaultLang;
		private string defaultCountry;

		private string overrideVariant;
		private string overrideLang;
		private string overrideCountry;

		/// <summary>
		/// Keyed by bare bundle name only, so a cached entry answers later requests for that name
		/// whatever variant or language they ask for.
		/// </summary>
		private readonly Dictionary<string, AssetBundleInfo> bundleInfo;
		private AssetBundleManifestInfo manifestInfo;
		private List<AssetBundleInfo> loadRegister;

		public AssetBundleLoader(BaseCore core)
		{
			this.core = core;

			bundleInfo = new Dictionary<string, AssetBundleInfo>();

			if(core.getPlatform() == NComm.Platform.Other)
			{
				loadOverrides();
			}
		}

		/// <summary>
		/// manifestInfo is only created by loadManifest, so this needs a load call to have happened
		/// first.
		/// </summary>
		public string getQualityTag()
		{
			return manifestInfo.getQualityTag();
		}

		private void loadOverrides()
		{
			// Keys in the settings file carry the editor target platform as a suffix. Parse or
			// cast failures are swallowed, which leaves the overrides null and unused.
			BGTask.readStorage(Application.dataPath + "/asset_bundle_settings.json", false, null, (string data) => {
				if(data == null || data.Length == 0)
				{
					return;
				}

				try
				{
					Dictionary<string, object> parsedData = (Dictionary<string, object>) JSON.Instance.Parse(data);

					if(isOverrideEnabled(parsedData))
					{
						overrideVariant = getOverrideValue(parsedData, "ov_");
						overrideLang = getOverrideValue(parsedData, "ol_");
						overrideCountry = getOverrideValue(parsedData, "oc_");
					}
				}
				catch(Exception) {}
			});
		}

		private bool isOverrideEnabled(Dictionary<string, object> d)
		{
			object overrideEnabledObj;
			// The flag counts as enabled only when its value's string form is exactly "1".
			return d.TryGetValue("over_" + core.getEditorTargetPlatform(), out overrideEnabledObj) && overrideEnabledObj.ToString() == "1";
		}

		private string getOverrideValue(Dictionary<string, object> d, string partialKey)
		{
			object o;
			if(d.TryGetValue(partialKey + core.getEditorTargetPlatform(), out o))
			{
				return (string) o;
			}

			return null;
		}

		public BaseCore getCore()
		{
			return core;
		}

		public string getDefaultVariant()
		{ return defaultVariant; }

		public string getDefaultLang()
		{ return defaultLang; }

		public string getDefaultCountry()
		{ return defaultCountry; }

		public void setDefaults(string variant, string lang, string country)
		{
			defaultVariant = variant;
			defaultLang = lang;
			defaultCountry = country;
		}

		/// <summary>
		/// Defaults stay null until setDefaults is called, so loading before that resolves with
		/// null variant, language and country.
		/// </summary>
		public void load(string name, Action<int> onProgress, Action<AssetBundle, Exception> onFinished)
		{
			load(name, defaultVariant, defaultLang, defaultCountry, onProgress, onFinished);
		}

		public void load(string name, string variant, Action<int> onProgress, Action<AssetBundle, Exception> onFinished)
		{
			load(name, variant, defaultLang, defaultCountry, onProgress, onFinished);
		}

		public void load(string name, string variant, string lang, string country, Action<int> onProgress, Action<AssetBundle, Exception> onFinished)
		{
			// A fresh progress object gets its own data list, and parent is null, which marks the
			// request as top-level.
			AssetBundleProgress cbObj = new AssetBundleProgress((int pr) => {
				onProgress(pr);
			});
			loadInternal(name, variant, lang, country, cbObj, onFinished, null);
		}

		public void unload(String name, AssetBundleInfo parent)
		{
			AssetBundleInfo info;
			// unload on info decides whether the entry can go. The cache entry is removed only
			// when it returns true, and an unknown name throws.
			if(bundleInfo.TryGetValue(name, out info))
			{
				if(info.unload(parent))
				{
					bundleInfo.Remove(name);
					return;
				}
			}
			else
			{
				throw new Exception("AssetBundle '"+name+"' has not been loaded.");
			}
		}

		public void loadInternal(string name, string variant, string lang, string country, AssetBundleProgress progress, Action<AssetBundle, Exception> onFinished, AssetBundleInfo parent)
		{
			// Non-null overrides win over both the caller's arguments and the defaults.
			if(overrideVariant != null)
			{
				variant = overrideVariant;
			}

			if(overrideLang != null)
			{
				lang = overrideLang;
			}

			if(overrideCountry != null)
			{
				country = overrideCountry;
			}

			loadManifest((Exception ex) => {
				if(ex == null) 
				{
					AssetBundleInfo bInfo = resolveBundle(name, variant, lang, country);
					if(bInfo == null)
					{
						onFinished(null, new Exception("Could not resolve asset bundle"));
						return;
					}

					bInfo.addCallbacks((Exception error) => {
						if(error != null)
						{
							onFinished(null, error);
						} 
						else
						{
							onFinished(bInfo.getAssetBundle(), null);
						}
					}, progress, variant, lang, country, parent);
				} 
				else 
				{
					onFinished(null, ex);
				}
			});
		}

		private AssetBundleInfo resolveBundle(string name, string variant, string lang, string country)
		{
			AssetBundleInfo bInfo;

			// A cached info is returned without checking variant, lang or country.
			if(bundleInfo.TryGetValue(name, out bInfo))
			{
				return bInfo;
			}

			Dictionary<String, AssetBundleMeta> manifestMeta = manifestInfo.getManifestMeta();

			List<AssetBundleMeta> list = null;
			bool addToList = false;
			foreach(AssetBundleMeta meta in manifestMeta.Values)
			{
				if(meta.name != name)
				{
					continue;
				}

				// A meta with no variant, or one matching all three values exactly, is taken at
				// once and ends the scan.
				if(meta.variant == null || (meta.variant == variant && meta.lang == lang && meta.country == country))
				{
					// exact match
					return initBundleInfoFromMeta(meta);
				}

				if(list == null)
				{
					list = new List<AssetBundleMeta>();
				}

				// Until a meta with the requested variant appears, every other variant of this
				// name builds up in the list. The first match clears it, and from then on only
				// that variant is added.
				if(meta.variant == variant && !addToList)
				{
					// start list
					addToList = true;
					list.Clear();
				}
				else if(meta.variant != variant && addToList)
				{
					// already have a list of variants
					continue;
				}

				list.Add(meta);
			}

			if(list != null)
			{
				// If the requested variant is missing, a single candidate is used as-is. Otherwise
				// the lowest variant in string order wins. For example, with a request for "md"
				// against "sd", "hd-en" and "hd-fr" and lang "fr", the "hd" pair is kept and
				// "hd-fr" is returned.
				if(addToList)
				{
					// choose based on lang and country
					return filterAssetBundlesByLangAndCountry(list, lang, country);
				}
				else if(list.Count == 1)
				{
					return initBundleInfoFromMeta(list[0]);
				}
				else
				{
					// sort by variant
					list.Sort((AssetBundleMeta o1, AssetBundleMeta o2) => {
						return o1.variant.CompareTo(o2.variant);
					});

					string resolutionVariant = list[0].variant;
					List<AssetBundleMeta> minVariants = new List<AssetBundleMeta>();
					foreach(AssetBundleMeta meta in list)
					{
						if(meta.variant == resolutionVariant)
						{
							minVariants.Add(meta);
						}
					}

					// choose based on lang and country
					return filterAssetBundlesByLangAndCountry(minVariants, lang, country);
				}
			}

			return null;
		}

		private AssetBundleInfo filterAssetBundlesByLangAndCountry(List<AssetBundleMeta> variants, string lang, string country)
		{
			// A single candidate is returned without checking lang or country.
			if(variants.Count == 1)
			{
				return initBundleInfoFromMeta(variants[0]);
			}

			// With no language asked for, the first meta with no language, or English with no
			// country, is taken.
			if(lang == null)
			{
				// only universal asset
				foreach(AssetBundleMeta meta in variants)
				{
					if(meta.lang == null || (meta.lang == "en" && meta.country == null))
					{
						return initBundleInfoFromMeta(meta);
					}
				}

				return null;
			}
			else if(country != null)
			{
				foreach(AssetBundleMeta meta in variants)
				{
					if(meta.lang == lang && meta.country == country)
					{
						return initBundleInfoFromMeta(meta);
					}
				}

				foreach(AssetBundleMeta meta in variants)
				{
					if(meta.lang == lang && meta.country == null)
					{
						return initBundleInfoFromMeta(meta);
					}
				}

				foreach(AssetBundleMeta meta in variants)
				{
					if(meta.lang == null && meta.country == null)
					{
						return initBundleInfoFromMeta(meta);
					}
				}
			}
			else
			{
				foreach(AssetBundleMeta meta in variants)
				{
					if(meta.lang == lang && meta.country == null)
					{
						return initBundleInfoFromMeta(meta);
					}
				}
				
				foreach(AssetBundleMeta meta in variants)
				{
					if(meta.lang == null && meta.country == null)
					{
						return initBundleInfoFromMeta(meta);
					}
				}
			}

			return null;
		}

		private AssetBundleInfo initBundleInfoFromMeta(AssetBundleMeta meta)
		{
			// Caching under meta.name means the first resolution for a name fixes which variant
			// later requests receive.
			AssetBundleInfo bInfo = new AssetBundleInfo(this, meta, manifestInfo);
			bundleInfo[meta.name] = bInfo;
			return bInfo;
		}

		private void loadManifest(Action<Exception> cb)
		{
			if(manifestInfo == null)
			{
				manifestInfo = new AssetBundleManifestInfo(this);
			}

			// Each call adds another callback to the one shared manifest info.
			manifestInfo.addCallbacks(cb, null, null, null, null, null);
		}

		/// <summary>
		/// When checkLoad returns true the entry is removed and the index is stepped back, so the
		/// next item is not skipped. The list is dropped once empty.
		/// </summary>
		public void onUpdate()
		{
			if(loadRegister != null)
			{
				int c = loadRegister.Count;
				for(int i = 0; i < c; i++)
				{
					if(loadRegister[i].checkLoad())
					{
						loadRegister.RemoveAt(i);
						i--;
						c = loadRegister.Count;
					}
				}

				if(c == 0)
				{
					loadRegister = null;
				}
			}
		}

		public void addToQueue(AssetBundleInfo info)
		{
			if(loadRegister == null)
			{
				loadRegister = new List<AssetBundleInfo>();
			}

			loadRegister.Add(info);
		}
	}
}
