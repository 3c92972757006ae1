/*
 * Describes one bundle parsed from its file name in the form name_hash.variant-lang_country. It
 * rebuilds that form through fullName and fullNameWithHash and carries the deploy type, patch
 * flag, CRC and tag read from the manifest.
 */
using System;
using UnityEngine;

namespace NativeComm.assets
{
    public class AssetBundleMeta
	{
		public const string AB_DATA_PATH_NAME = "ab_data";

		public const string MANIFEST_NAME = "ab_manifest";
		public const string MANIFEST_META_NAME = "ab_manifest_meta";

		public const string LOAD_TYPE_KEY = "ltype";
		public const string LOAD_PATCH_KEY = "patch";
		
		public const string LOAD_TYPE_INTERNAL = "i";
		public const string LOAD_TYPE_DEMAND = "d";
		public const string LOAD_TYPE_WEB = "w";
		public const string LOAD_TYPE_NONE = "n";

		public readonly string name;
		public readonly string hash;
		public readonly string variant;
		public readonly string lang;
		public readonly string country;
		public readonly string deployType;
		public readonly bool isPatch;
		public readonly uint crc;
		public readonly string tag;

		public static string getGeneratedAssetBundlesPath()
		{
			// Resolves to an AssetBundles folder that sits beside Application.dataPath.
			return Application.dataPath + "/../AssetBundles";
		}

		public string fullName
		{
			get
			{
				// Inner parts are only appended when the outer ones exist, so a country without a
				// language, or a language without a variant, is left out.
				if(variant != null) 
				{
					if(lang != null)
					{
						if(country != null)
						{
							return name + "." + variant + "-" + lang + "_" + country;
						}
						return name + "." + variant + "-" + lang;
					}
					return name + "." + variant;
				}
				
				return name;
			}
		}

		public string fullNameWithHash
		{
			get
			{
				// The hash goes between the name and the variant, for example
				// "ui_<hash>.hd-en_us".
				string nameWithHash = hash != null ? name + "_" + hash : name;

				if(variant != null) {
					if(lang != null)
					{
						if(country != null)
						{
							return nameWithHash + "." + variant + "-" + lang + "_" + country;
						}
						return nameWithHash + "." + variant + "-" + lang;
					}
					return nameWithHash + "." + variant;
				}
				
				return nameWithHash;
			}
		}

		public string manifestName
		{
			get
			{
				return fullName + ".manifest";
			}
		}

		public AssetBundleMeta(string name, string hash, string variant, string lang, string country)
		{
			this.name = name;
			this.hash = hash;
			this.variant = variant;
			this.lang = lang;
			this.country = country;
		}

		public AssetBundleMeta(string bundleName, string deployType, bool isPatch, uint crc, string tag) : this(bundleName)
		{
			this.deployType = deployType;
			this.isPatch = isPatch;
			this.crc = crc;
			this.tag = tag;
		}

		public AssetBundleMeta(string bundleName)
		{
			string[] parts;
			parts = bundleName.Split(new char[] { '.' });

			string bundleNameData;
			string variantsData = null;

			// More than one dot throws, and no dot means the whole string is the name part.
			if(parts.Length > 2)
			{
				throw new Exception("Could not parse bundle name. Must have 1 dot only in: " + bundleName);
			}
			else if(parts.Length == 2)
			{
				bundleNameData = parts[0];
				variantsData = parts[1];
			}
			else
			{
				bundleNameData = bundleName;
			}

			int lastIndexUnder = bundleNameData.LastIndexOf('_');
			if(lastIndexUnder == -1)
			{
				// no hash
				name = bundleNameData;
			}
			else
			{
				// A suffix counts as a hash only when exactly 32 characters follow the last
				// underscore and the underscore is not the first character. Otherwise the
				// underscore stays in the name.
				if(lastIndexUnder > 0 && bundleNameData.Length - lastIndexUnder == 33)
				{
					// hash
					name = bundleNameData.Substring(0, lastIndexUnder);
					hash = bundleNameData.Substring(lastIndexUnder+1);
				}
				else
				{
					name = bundleNameData;
				}
			}

			if(variantsData == null)
			{
				return;
			}

			// variants
			parts = variantsData.Split(new char[] { '-' });
			if(parts.Length != 2)
			{
				variant = variantsData;
				return;
			}

			string[] langAndCountry = parts[1].Split(new char[] { '_' });

			if(langAndCountry.Length > 2)
			{
				variant = variantsData;
				return;
			}

			if(langAndCountry[0].Length != 2 || (langAndCountry.Length == 2 && langAndCountry[1].Length != 2))
			{
				variant = variantsData;
				return;
			}

			variant = parts[0];
			lang = langAndCountry[0];
			if(langAndCountry.Length == 2)
			{
				country = langAndCountry[1];
			}
		}

	}
}
