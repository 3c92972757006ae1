/*
 * Stand-in for Unity's web request and asset types (not Unity's code): WWW, WWWForm, AssetBundle and
 * its requests, Resources, TextAsset, AssetBundleManifest and Hash128, with the members the
 * project's files call.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class WWWForm
	{
		internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

		public void AddField(string fieldName, string value)
		{
			fields.Add(new KeyValuePair<string, string>(fieldName, value));
		}

		public void AddField(string fieldName, int i)
		{
			AddField(fieldName, i.ToString());
		}
	}

	public class WWW : CustomYieldInstruction, IDisposable
	{
		public WWW(string url)
		{
		}

		public WWW(string url, byte[] postData)
		{
		}

		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
		}

		public WWW(string url, WWWForm form)
		{
		}

		public static WWW LoadFromCacheOrDownload(string url, Hash128 hash, uint crc)
		{
			return new WWW(url);
		}

		public override bool keepWaiting
		{
			get { return !isDone; }
		}

		public bool isDone { get; private set; }
		public string error { get; private set; }
		public byte[] bytes { get; private set; }
		public string text { get; private set; }
		public float progress { get; private set; }
		public AssetBundle assetBundle { get; private set; }

		public void Dispose()
		{
		}
	}

	public struct Hash128
	{
	}

	public class AssetBundle : Object
	{
		public static AssetBundleCreateRequest LoadFromFileAsync(string path)
		{
			return LoadFromFileAsync(path, 0);
		}

		public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc)
		{
			return new AssetBundleCreateRequest();
		}

		public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
		{
			return new AssetBundleCreateRequest();
		}

		public AssetBundleRequest LoadAssetAsync<T>(string name)
		{
			return new AssetBundleRequest();
		}

		public void Unload(bool unloadAllLoadedObjects)
		{
		}
	}

	public class AssetBundleCreateRequest : AsyncOperation
	{
		public AssetBundle assetBundle { get; internal set; }
	}

	public class ResourceRequest : AsyncOperation
	{
		public Object asset { get; internal set; }
	}

	public class AssetBundleRequest : ResourceRequest
	{
	}

	public class TextAsset : Object
	{
		public string text { get; internal set; }
		public byte[] bytes { get; internal set; }
	}

	public class AssetBundleManifest : Object
	{
		public Hash128 GetAssetBundleHash(string assetBundleName)
		{
			return new Hash128();
		}

		public string[] GetDirectDependencies(string assetBundleName)
		{
			return new string[0];
		}

		public string[] GetAllAssetBundles()
		{
			return new string[0];
		}
	}

	public static class Resources
	{
		public static ResourceRequest LoadAsync<T>(string path) where T : Object
		{
			return new ResourceRequest();
		}

		public static void UnloadAsset(Object assetToUnload)
		{
		}
	}
}
