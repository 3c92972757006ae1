/*
 * Stand-in for Unity's web request and asset types (not Unity's code): WWW, WWWForm, AssetBundle and
 * its requests, Resources, TextAsset, AssetBundleManifest and Hash128, with the members the
 * project's files call. WWW reads files and makes HTTP requests on a background task; the asset
 * loads finish on a later frame of the stand-in's loop. Asset bundles are in the stand-in's own
 * text format (see README.md): a first line "StandInAssetBundle <name>", and in a manifest bundle
 * one line "bundle <name> <hash> [<dependency>...]" per bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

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

	/// <summary>
	/// A request started at construction: a file URL or plain path is read from disk; http and https
	/// go through HttpClient, as a POST when there is a body or a form.
	/// </summary>
	public class WWW : CustomYieldInstruction, IDisposable
	{
		private static readonly HttpClient client = new HttpClient();
		private readonly CancellationTokenSource cancel = new CancellationTokenSource();
		private volatile bool done;
		private AssetBundle bundle;

		public WWW(string url) : this(url, (HttpContent)null, null)
		{
		}

		public WWW(string url, byte[] postData) : this(url, postData, null)
		{
		}

		public WWW(string url, byte[] postData, Dictionary<string, string> headers) : this(url, postData == null ? null : new ByteArrayContent(postData), headers)
		{
		}

		public WWW(string url, WWWForm form) : this(url, new FormUrlEncodedContent(form.fields), null)
		{
		}

		private WWW(string url, HttpContent body, Dictionary<string, string> headers)
		{
			Task.Run(async () => {
				try
				{
					if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					{
						await fetch(url, body, headers);
					}
					else
					{
						bytes = File.ReadAllBytes(url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url);
					}
				}
				catch (Exception e)
				{
					error = e.Message;
				}
				text = bytes == null ? null : Encoding.UTF8.GetString(bytes);
				progress = 1f;
				done = true;
			});
		}

		private async Task fetch(string url, HttpContent body, Dictionary<string, string> headers)
		{
			HttpRequestMessage req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, url);
			req.Content = body;
			if (body != null && body.Headers.ContentType == null)
			{
				body.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
			}
			if (headers != null)
			{
				foreach (KeyValuePair<string, string> h in headers)
				{
					if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value) && body != null)
					{
						body.Headers.Remove(h.Key);
						body.Headers.TryAddWithoutValidation(h.Key, h.Value);
					}
				}
			}
			using (HttpResponseMessage res = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
			{
				long? length = res.Content.Headers.ContentLength;
				MemoryStream got = new MemoryStream();
				Stream s = await res.Content.ReadAsStreamAsync(cancel.Token);
				byte[] buf = new byte[16384];
				int n;
				while ((n = await s.ReadAsync(buf, 0, buf.Length, cancel.Token)) > 0)
				{
					got.Write(buf, 0, n);
					progress = length > 0 ? (float)got.Length / length.Value : 0f;
				}
				bytes = got.ToArray();
				if (!res.IsSuccessStatusCode)
				{
					error = (int)res.StatusCode + " " + res.ReasonPhrase;
				}
			}
		}

		/// <summary>Downloads as WWW(url) does; the stand-in keeps no cache.</summary>
		public static WWW LoadFromCacheOrDownload(string url, Hash128 hash, uint crc)
		{
			return new WWW(url);
		}

		public override bool keepWaiting
		{
			get { return !isDone; }
		}

		public bool isDone
		{
			get { return done; }
		}

		public string error { get; private set; }
		public byte[] bytes { get; private set; }
		public string text { get; private set; }
		public float progress { get; private set; }

		/// <summary>The bundle in the answer's bytes, or null when they are not one.</summary>
		public AssetBundle assetBundle
		{
			get
			{
				if (bundle == null && done && bytes != null)
				{
					bundle = AssetBundle.read(bytes);
				}
				return bundle;
			}
		}

		public void Dispose()
		{
			cancel.Cancel();
		}
	}

	public struct Hash128
	{
	}

	/// <summary>Runs a load on a later frame of the stand-in's loop, then marks its operation done.</summary>
	internal class StandInLoad : MonoBehaviour
	{
		private AsyncOperation op;
		private Action work;

		internal static void later(AsyncOperation op, Action work)
		{
			GameObject go = new GameObject("[assetLoad]");
			go.hideFlags = HideFlags.HideInHierarchy;
			StandInLoad l = go.AddComponent<StandInLoad>();
			l.op = op;
			l.work = work;
		}

		void Update()
		{
			work();
			op.isDone = true;
			Destroy(gameObject);
		}
	}

	public class AssetBundle : Object
	{
		internal const string HEADER = "StandInAssetBundle ";
		private AssetBundleManifest manifest;

		/// <summary>Reads a bundle in the stand-in's format; null when the bytes are not one.</summary>
		internal static AssetBundle read(byte[] data)
		{
			string[] lines = Encoding.UTF8.GetString(data).Split('\n');
			if (!lines[0].StartsWith(HEADER))
			{
				return null;
			}
			AssetBundle b = new AssetBundle();
			b.name = lines[0].Substring(HEADER.Length).Trim();
			for (int i = 1; i < lines.Length; i++)
			{
				string[] f = lines[i].Split(new char[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
				if (f.Length >= 3 && f[0] == "bundle")
				{
					if (b.manifest == null)
					{
						b.manifest = new AssetBundleManifest();
					}
					b.manifest.add(f[1], f[3..]);
				}
			}
			return b;
		}

		private static AssetBundleCreateRequest load(Func<byte[]> data)
		{
			AssetBundleCreateRequest req = new AssetBundleCreateRequest();
			StandInLoad.later(req, () => {
				try
				{
					req.assetBundle = read(data());
				}
				catch (Exception)
				{
				}
			});
			return req;
		}

		public static AssetBundleCreateRequest LoadFromFileAsync(string path)
		{
			return LoadFromFileAsync(path, 0);
		}

		/// <summary>The request gives no bundle for a missing or unreadable file; crc is not checked.</summary>
		public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc)
		{
			return load(() => File.ReadAllBytes(path));
		}

		public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
		{
			return load(() => binary);
		}

		/// <summary>A manifest bundle holds the asset "assetbundlemanifest"; no other asset is read.</summary>
		public AssetBundleRequest LoadAssetAsync<T>(string name)
		{
			AssetBundleRequest req = new AssetBundleRequest();
			StandInLoad.later(req, () => {
				if (this != null && typeof(T) == typeof(AssetBundleManifest) && string.Equals(name, "assetbundlemanifest", StringComparison.OrdinalIgnoreCase))
				{
					req.asset = manifest;
				}
			});
			return req;
		}

		public void Unload(bool unloadAllLoadedObjects)
		{
			if (unloadAllLoadedObjects && manifest != null)
			{
				manifest.destroyed = true;
			}
			destroyed = true;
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

	/// <summary>The bundles of a build, each with its direct dependencies, in the manifest's order.</summary>
	public class AssetBundleManifest : Object
	{
		private readonly List<string> names = new List<string>();
		private readonly Dictionary<string, string[]> dependencies = new Dictionary<string, string[]>();

		internal void add(string bundle, string[] deps)
		{
			names.Add(bundle);
			dependencies[bundle] = deps;
		}

		public Hash128 GetAssetBundleHash(string assetBundleName)
		{
			return new Hash128();
		}

		public string[] GetDirectDependencies(string assetBundleName)
		{
			string[] d;
			return dependencies.TryGetValue(assetBundleName, out d) ? d : new string[0];
		}

		public string[] GetAllAssetBundles()
		{
			return names.ToArray();
		}
	}

	/// <summary>Assets read from the Resources folder under Application.dataPath.</summary>
	public static class Resources
	{
		/// <summary>Loads a TextAsset from the file at path (any extension) under the Resources folder.</summary>
		public static ResourceRequest LoadAsync<T>(string path) where T : Object
		{
			ResourceRequest req = new ResourceRequest();
			StandInLoad.later(req, () => {
				string dir = Path.Combine(Application.dataPath, "Resources", Path.GetDirectoryName(path));
				string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*") : new string[0];
				if (typeof(T) == typeof(TextAsset) && files.Length > 0)
				{
					TextAsset t = new TextAsset();
					t.name = Path.GetFileName(path);
					t.bytes = File.ReadAllBytes(files[0]);
					t.text = Encoding.UTF8.GetString(t.bytes);
					req.asset = t;
				}
			});
			return req;
		}

		public static void UnloadAsset(Object assetToUnload)
		{
			assetToUnload.destroyed = true;
		}
	}
}
