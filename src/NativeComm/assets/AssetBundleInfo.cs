/*
 * Tracks one asset bundle's load state and counts its references by the name of the bundle that
 * required it, with ".." standing for a direct load. addCallbacks records a reference and queues
 * the callbacks, and the first such call starts load. load first loads each manifest dependency
 * through the loader, passing this as the parent, and starts the bundle's own request only after
 * all of them succeed. That request depends on deploy type and platform and is handed to the
 * loader's queue, which polls checkLoad until it returns true; setFinished then stores the bundle
 * and runs the waiting callbacks. unload drops one reference and, when none remain, releases the
 * bundle and then each dependency with this as parent.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace NativeComm.assets
{
	class AssetBundleInfo
	{
		AssetBundleLoader bundleLoader;
		AssetBundleMeta meta;
		AssetBundleManifestInfo manifestInfo;
		AssetBundle bundle = null;
		/// <summary>
		/// Reference count per parent name; the bundle is only released once this dictionary is
		/// empty.
		/// </summary>
		Dictionary<String, int> parentDependencies;
		List<Action<Exception>> loadedCBs = null;
		List<AssetBundleProgress> progressCBs = null;
		bool inLoading = false;
		WWW wwwReq = null;
		AssetBundleCreateRequest localReq = null;
		/// <summary>
		/// Set after the on-demand resource has been fetched: a later load reuses onDemandPath
		/// instead of fetching again, and unload releases the resource.
		/// </summary>
		bool mustUnloadOnDemandResource = false;
		String onDemandPath = null;
		/// <summary>
		/// Set for Android streaming-asset reads so that checkLoad skips progress updates for that
		/// request.
		/// </summary>
		bool noProgressReport = false;
		/// <summary>
		/// Marks a LOAD_TYPE_NONE bundle as finished even though bundle stays null, so the checks
		/// test it alongside bundle != null.
		/// </summary>
		bool isNoneLoaded = false;

		public AssetBundleInfo(AssetBundleLoader bundleLoader, AssetBundleMeta meta, AssetBundleManifestInfo manifestInfo)
		{
			this.bundleLoader = bundleLoader;
			this.meta = meta;
			this.manifestInfo = manifestInfo;
			this.parentDependencies = new Dictionary<String, int>();
		}

		/// <summary>
		/// Throws if this parent never loaded the bundle, and returns false while other parents
		/// still hold it. For example, two direct loads give ".." a count of 2, so the first
		/// unload(null) leaves 1 and returns false.
		/// </summary>
		public virtual bool unload(AssetBundleInfo parent)
		{
			String name = getDependencyName(parent);
			if (!parentDependencies.ContainsKey(name))
			{
				throw new Exception("'" + meta.name + "' has not been loaded via dep path: " + name);
			}
			// Removing entries that reach zero keeps Count equal to the number of parents still
			// holding the bundle.
			if (--parentDependencies[name] == 0)
			{
				parentDependencies.Remove(name);
			}
			if (parentDependencies.Count > 0)
			{
				return false;
			}
			if (mustUnloadOnDemandResource)
			{
				mustUnloadOnDemandResource = false;
				onDemandPath = null;
				getLoader().getCore().getMisc().unloadOnDemandAsset(getOnDemandTag(), meta.isPatch);
			}
			if (bundle != null)
			{
				// Unload(true) also destroys objects already loaded from this bundle.
				bundle.Unload(true);
				bundle = null;
			}
			isNoneLoaded = false;
			String[] deps = manifestInfo.getDependencies(meta);
			if (deps != null)
			{
				foreach (String dep in deps)
				{
					// Each dependency is released with this as parent, matching the parent that
					// loadDependencies passed when it loaded it.
					AssetBundleMeta m = new AssetBundleMeta(dep);
					bundleLoader.unload(m.name, this);
				}
			}
			return true;
		}

		public AssetBundle getAssetBundle()
		{
			return bundle;
		}

		public AssetBundleMeta getAssetBundleMeta()
		{
			return meta;
		}

		public void addCallbacks(Action<Exception> loaded, AssetBundleProgress progress, String variant, String lang, String country, AssetBundleInfo parent)
		{
			// add this dependency; a direct load of a loaded or loading bundle holds one more reference
			String name = getDependencyName(parent);
			int count;
			parentDependencies.TryGetValue(name, out count);
			// Only a direct load (parent null) of a bundle that is already loaded or loading
			// raises the count. A first direct load, or any call from a parent, sets the entry to
			// 1, so each parent holds at most one reference.
			parentDependencies[name] = (parent == null && (bundle != null || isNoneLoaded || inLoading)) ? count + 1 : 1;
			if (loaded != null)
			{
				// already loaded, call it
				if (bundle != null || isNoneLoaded)
				{
					loaded(null);
					return;
				}
				if (loadedCBs == null)
				{
					loadedCBs = new List<Action<Exception>>();
				}
				loadedCBs.Add(loaded);
			}
			else
			{
				// With no loaded callback and the bundle already available, nothing is queued and
				// the progress callback is dropped.
				if (bundle != null || isNoneLoaded)
				{
					return;
				}
			}
			if (progress != null)
			{
				if (progressCBs == null)
				{
					progressCBs = new List<AssetBundleProgress>();
				}
				progressCBs.Add(progress);
			}
			// asset bundle has never been downloaded, do it
			if (!inLoading)
			{
				// Only the first caller starts a load; later callers while loading only add
				// callbacks, so they share one request.
				inLoading = true;
				load(variant, lang, country, progress);
			}
		}

		String getDependencyName(AssetBundleInfo parent)
		{
			if (parent == null)
			{
				// Key used for direct loads that have no parent bundle.
				return "..";
			}
			return parent.meta.name;
		}

		protected void setProgress(int progress)
		{
			if (progressCBs != null)
			{
				foreach (AssetBundleProgress cb in progressCBs)
				{
					cb.updateProgress(progress);
				}
			}
		}

		/// <summary>
		/// Both callback lists are cleared after the loaded callbacks run, so each waiting callback
		/// is called once, with error null on success.
		/// </summary>
		protected void setFinished(AssetBundle bundle, Exception error)
		{
			this.bundle = bundle;
			inLoading = false;
			if (loadedCBs != null)
			{
				foreach (Action<Exception> cb in loadedCBs)
				{
					cb(error);
				}
				loadedCBs = null;
			}
			progressCBs = null;
		}

		protected virtual void load(String variant, String lang, String country, AssetBundleProgress progress)
		{
			String[] bundleDeps = manifestInfo.getDependencies(meta);
			if (bundleDeps != null && bundleDeps.Length > 0)
			{
				loadDependencies(bundleDeps, variant, lang, country, progress);
			}
			else
			{
				loadBundle();
			}
		}

		void loadDependencies(String[] deps, String variant, String lang, String country, AssetBundleProgress progress)
		{
			// state[0] counts finished dependencies, or is -1 after the first failure; state[1] is
			// the total. With 3 dependencies, the bundle itself starts loading when the third
			// success brings state[0] to 3. A failure before that finishes with the error, and all
			// later callbacks are ignored.
			int[] state = new int[]{0, deps.Length}; // currentDependencyIndex, totalDependencies

			foreach(String dep in deps)
			{
				AssetBundleMeta dm = new AssetBundleMeta(dep);
				// Each dependency gets its own AssetBundleProgress built from the caller's.
				AssetBundleProgress pg = (progress != null)?new AssetBundleProgress(progress): null;
				// Passing this as the parent records the reference that unload later releases.
				bundleLoader.loadInternal(dm.name, variant, lang, country, pg, (AssetBundle a, Exception error) => 
					{
						if (state[0] == -1)
						{
							return; // already has -1
						}
						if (error != null)
						{
							state[0] = -1;
							setFinished(null, error);
						}
						else
						{
							state[0]++;
							if (state[0] == state[1])
							{
								loadBundle();
							}
						}
					}, this
				);
			}
		}

		void loadBundle()
		{
			if (meta.deployType == AssetBundleMeta.LOAD_TYPE_WEB)
			{
				//  web
				loadBundleWeb();
			}
			else if (meta.deployType == AssetBundleMeta.LOAD_TYPE_DEMAND)
			{
				// on-demand
				loadBundleOnDemand();
			}
			else if (meta.deployType == AssetBundleMeta.LOAD_TYPE_NONE)
			{
				// none, e.g. executable
				isNoneLoaded = true;
				// Finishes at once without a bundle: callbacks get a null error and getAssetBundle
				// returns null.
				setFinished(null, null);
			}
			else
			{
				// needs to be loaded
				loadBundleInternal();
			}
		}

		/// <summary>
		/// Each branch sets one of wwwReq or localReq and then queues, and checkLoad polls
		/// whichever is set.
		/// </summary>
		void loadBundleInternal()
		{
			switch(getPlatform())
			{
				case NComm.Platform.Android:
					wwwReq = new WWW(getStreamingAssetsABPath() + "/" + meta.fullNameWithHash);
					noProgressReport = true;
					addToQueue();
					break;
				case NComm.Platform.iOS:
					localReq = AssetBundle.LoadFromFileAsync("res://" + meta.fullName + "_" + meta.tag, meta.crc);
					addToQueue();
					break;
				case NComm.Platform.ThirdParty:
					if (getLoader().getCore().isPlatformWeb())
					{
						// Web builds pass the manifest hash, so a cached copy with the same hash
						// is used instead of downloading again.
						wwwReq = WWW.LoadFromCacheOrDownload(getStreamingAssetsABPath() + "/" + meta.fullNameWithHash, manifestInfo.getAssetBundleHash(meta), meta.crc);
						addToQueue();
					}
					else
					{
						localReq = AssetBundle.LoadFromFileAsync(getStreamingAssetsABPath() + "/" + meta.fullNameWithHash, meta.crc);
						addToQueue();
					}
					break;

				case NComm.Platform.Other:
					// Reads from the editor's generated bundle folder for the target platform,
					// with no CRC check.
					localReq = AssetBundle.LoadFromFileAsync(getGeneratedBundlesPlatformPath() + "/" + meta.fullNameWithHash);
					addToQueue();
					break;
					
				default:
					localReq = AssetBundle.LoadFromFileAsync(getStreamingAssetsABPath() + "/" + meta.fullNameWithHash, meta.crc);
					addToQueue();
					break;
			}
		}

		void loadBundleOnDemand()
		{
			if (mustUnloadOnDemandResource)
			{
				// Reuses the path from an earlier fetch without asking for the resource again.
				loadOnDemandFromPath(onDemandPath);
			}
			else
			{
				getLoader().getCore().getMisc().loadOnDemandAsset(getOnDemandTag(), meta.isPatch, (int progress) => 
					{
						setProgress(progress);
					}, (String path, String error) => 
					{
						if (path != null)
						{
							mustUnloadOnDemandResource = true;
							onDemandPath = path;
							loadOnDemandFromPath(path);
						}
						else
						{
							setFinished(null, new Exception("Could not load resource. " + error));
						}
					}
				);
			}
		}

		void loadOnDemandFromPath(String path)
		{
			if (getPlatform() == NComm.Platform.iOS)
			{
				path = "res://" + path;
			}
			localReq = AssetBundle.LoadFromFileAsync(path, meta.crc);
			addToQueue();
		}

		void loadBundleWeb()
		{
			wwwReq = WWW.LoadFromCacheOrDownload(manifestInfo.getBundlesBaseUrl() + "/" + meta.fullNameWithHash, manifestInfo.getAssetBundleHash(meta), meta.crc);
			addToQueue();
		}

		String getOnDemandTag()
		{
			return meta.fullName + "_" + meta.tag;
		}

		/// <summary>
		/// Returns false while a pending request is still running, and true once it has finished or
		/// if none is pending. On completion it calls setFinished and clears the request field.
		/// Progress is reported from 0 to 100: for example, progress 0.456 gives 46.
		/// </summary>
		public virtual bool checkLoad()
		{
			if (wwwReq != null)
			{
				if (wwwReq.isDone)
				{
					if (wwwReq.assetBundle != null)
					{
						setFinished(wwwReq.assetBundle, null);
					}
					else
					{
						setFinished(null, new Exception("Could not load AssetBundle '" + meta.fullName + "'. Error: " + wwwReq.error));
					}
					wwwReq.Dispose();
					wwwReq = null;
					noProgressReport = false;
				}
				else
				{
					if (!noProgressReport)
					{
						setProgress((int)Math.Round(100.0f * wwwReq.progress));
					}
					return false;
				}
			}
			else if (localReq != null)
			{
				if (localReq.isDone)
				{
					if (localReq.assetBundle != null)
					{
						setFinished(localReq.assetBundle, null);
					}
					else
					{
						setFinished(null, new Exception("Could not load internal AssetBundle '" + meta.fullName + "'"));
					}
					localReq = null;
				}
				else
				{
					return false;
				}
			}
			return true;
		}

		protected void addToQueue()
		{
			bundleLoader.addToQueue(this);
		}

		protected AssetBundleLoader getLoader()
		{
			return bundleLoader;
		}
			
		protected String getGeneratedBundlesPlatformPath()
		{
			String targetPlatform = bundleLoader.getCore().getEditorTargetPlatform();
			if (targetPlatform == null)
			{
				// Reached from the Other platform branch; the editor target platform must be set
				// before loading.
				throw new Exception("EditorTargetPlatform not set. If want to test the AssetBundles in the editor call Core::setEditorTargetPlatform before initCore()");
			}
			return AssetBundleMeta.getGeneratedAssetBundlesPath() + "/" + targetPlatform;
		}

		protected String getStreamingAssetsABPath()
		{
			return Application.streamingAssetsPath + "/" + AssetBundleMeta.AB_DATA_PATH_NAME;
		}

		protected NComm.Platform getPlatform()
		{
			return getLoader().getCore().getPlatform();
		}
	}
}
