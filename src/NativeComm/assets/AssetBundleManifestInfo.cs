/*
 * Loads the asset-bundle manifest and its per-bundle metadata as one asynchronous step, which the
 * loader drives by polling checkLoad. On devices the JSON metadata is fetched first and parsed
 * into a dictionary keyed by bundle full name: Standalone, iOS and other platforms read it from
 * Resources, and Android reads it over WWW from streaming assets. Only after that is the manifest
 * bundle loaded, from a TextAsset's bytes. In the editor the metadata step is skipped: the bundle
 * is read straight from the build output file, and default metadata is made from the manifest's
 * bundle list. Each stage keeps one pending request in a field, and checkLoad advances whichever
 * one is set, clearing it before it starts the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ThirdPartyStub;
using UnityEngine;
using fastJSON;
using static NativeComm.NComm;

namespace NativeComm.assets {
	/// <summary>
	/// Asset bundle info class that represents the main manifest asset bundle.  This
	/// is the bundle created via BuildPipeline.BuildAssetBundles into an actual AssetBundleManifest asset.
	/// </summary>
	internal class AssetBundleManifestInfo : AssetBundleInfo {
		
		/// <summary>
		/// Meta data keyed by full name of the bundle.
		/// </summary>
		private Dictionary<string, AssetBundleMeta>		manifestMeta			= null;
		
		/// <summary>
		/// WWW request to load the manifest meta data.
		/// </summary>
		private WWW										wwwManifestMetaReq		= null;
		
		/// <summary>
		/// Resource request to load the manifest asset bundle bytes via Resources.LoadAsync.
		/// </summary>
		private ResourceRequest 						bundleReq				= null;
		
		/// <summary>
		/// Resource request to load the manifest meta data via Resources.LoadAsync.
		/// </summary>
		private ResourceRequest 						manifestMetaReq			= null;
		
		/// <summary>
		/// Asset bundle async request used to load the manifest asset bundle into memory.
		/// </summary>
		private AssetBundleCreateRequest				bundleCreateReq			= null;
		
		/// <summary>
		/// Temporary cache of the loaded asset bundle.
		/// </summary>
		private AssetBundle								tmpBundle				= null;
		
		/// <summary>
		/// Reqeust for loading the actual manifest object off the asset bundle.
		/// </summary>
		private AssetBundleRequest						manifestReq				= null;
		
		/// <summary>
		/// Loaded asset bundle manifest, if any.
		/// </summary>
		private AssetBundleManifest						manifest				= null;
		
		/// <summary>
		/// Base path for the bundles...
		/// </summary>
		private string									bundlesBaseUrl;
		
		/// <summary>
		/// The quality tag for the build...
		/// </summary>
		private string									qualityTag;
		
		
		/// <summary>
		/// Constructor.
		/// </summary>
		public AssetBundleManifestInfo( AssetBundleLoader loader ) : base( loader, null, null ) {
		}
		
		
		/// <summary>
		/// Gets the asset bundle hash for the given bundle meta data.
		/// </summary>
		public Hash128 getAssetBundleHash( AssetBundleMeta meta ) {
			// manifest stays null until checkLoad finishes its last stage, and unload sets it back
			// to null, so calling this before loading or after unloading throws a
			// NullReferenceException. The lookup uses the hashed full name, not the plain full
			// name that keys manifestMeta.
			return manifest.GetAssetBundleHash( meta.fullNameWithHash );
		}
		
		
		/// <summary>
		/// Gets the bundles base URL
		/// </summary>
		public string getBundlesBaseUrl() {
			// Set only by parseManifestMeta from the "..URL" entry, so it stays null in the editor
			// and whenever the metadata has no such key.
			return bundlesBaseUrl;
		}
		
		
		/// <summary>
		/// Gets the current quality tag...
		/// </summary>
		public string getQualityTag() {
			// The guard checks the metadata dictionary, not the tag itself, so this can still
			// return null when the "..QT" key was absent or the metadata came from
			// createManifestMeta.
			if ( manifestMeta == null ) {
				throw new System.Exception( "ManifestMeta has not been loaded yet." );
			}
			return qualityTag;
		}
		
		
		/// <summary>
		/// Unloads the asset bundle.  Due to how asset bundles work, all child asset bundles will
		/// be unloaded as well, and once they are... attempts to unload them will return false indicating
		/// that the asset bundle is already unloaded.
		/// </summary>
		public override bool unload( AssetBundleInfo parent ) {
			// The metadata and manifest are only dropped when the base class reports a real
			// unload; a second call that returns false leaves the fields as they are.
			bool didUnload = base.unload( parent );
			if ( didUnload ) {
				manifestMeta = null;
				manifest = null;
			}
			return didUnload;
		}
		
		
		/// <summary>
		/// Gets the manifest meta dictionary, keyed by absolute bundle path.  It is checked before
		/// this method is called to ensure it is not null, so do that first.
		/// </summary>
		public Dictionary<string, AssetBundleMeta> getManifestMeta() {
			// Returns null before the metadata is parsed and after a successful unload.
			return manifestMeta;
		}
		
		
		/// <summary>
		/// Gets all dependent asset bundle names.  Will be null if no dependents...
		/// </summary>
		public string[] getDependencies( AssetBundleMeta meta ) {
			// Keyed by the hashed full name, like getAssetBundleHash, so it needs the manifest to
			// be loaded.
			return manifest.GetDirectDependencies( meta.fullNameWithHash );
		}
		
		
		/// <summary>
		/// Gets the path to the generated manifest bundle, with extension.
		/// </summary>
		private string getGeneratedManifestBundlePath() {
			return ( getGeneratedBundlesPlatformPath() + "/" + getLoader().getCore().getEditorTargetPlatform() );
		}
		
		
		/// <summary>
		/// Starts the manifest load process by loading the asset bundle from disk into memory
		/// once the asset bundle manifest meta has been loaded.  This method has difference
		/// definitions per platform as to how it loads the manifest based on where the platform
		/// actually copies the manifest...
		/// </summary>
		private void startManifestLoad() {
			// special case for editor where we load directly from the generated folder...
			if ( getPlatform() == Platform.Other ) {
				// on editor load the raw bundle built earlier from disk
				// note: mostly because loading via a text asset resource (which is what the build process does)
				// is very wasteful since it has to save the memory to an asset to copy it into memory then
				// load.  We only want to do this on actual device, not within the editor.
				bundleCreateReq = AssetBundle.LoadFromFileAsync( getGeneratedManifestBundlePath() );
				// Returning here leaves bundleReq null, so checkLoad goes straight to its
				// bundleCreateReq stage and never takes the TextAsset path.
				return;
			}
			
			// only happens on non-editor platform...
			bundleReq = Resources.LoadAsync<TextAsset>( AssetBundleMeta.MANIFEST_NAME );
		}
		
		
		/// <summary>
		/// Starts the meta load sequence by loading the manifest meta data...
		/// </summary>
		private void startManifestMetaLoad() {
			// The default label shares the Resources branch, so any platform not listed loads its
			// metadata the same way as Standalone and iOS.
			switch ( getPlatform() ) {
				
				// standalone, ios and any other device platform, we are loading from resources, mostly for simplicity since this
				// is embedded into the .exe/.app, and we'd rather that file be locked from writes at
				// least (chown + chmod on iOS) for security.
				case Platform.Standalone:
				case Platform.iOS:
				default:
					manifestMetaReq = Resources.LoadAsync<TextAsset>( AssetBundleMeta.MANIFEST_META_NAME );
					addToQueue();
					break;
				
				// we load from streaming assets on android, since that is the only way to load this
				// data outside of the apk, and the apk approach is essential so we can load asset bundles
				// from other locations/sources like expansion files, obb, etc...
				case Platform.Android:
					wwwManifestMetaReq = new WWW( getManifestMetaPathInStreamingAssets() );
					addToQueue();
					break;
					
				// the editor loads data from the resources folder in the project, which is dynamically created
				// as the data is built for other platforms.
				case Platform.Other:
					// In this branch the result arrives through a callback, not a polled request.
					// The loader is queued only after parsing succeeds, and on failure the load
					// ends through setFinished without ever being queued.
					getLoader().getCore().getMisc().loadAssetData( AssetBundleMeta.MANIFEST_META_NAME, true, delegate( object o ) {
						string data = o as string;
						if ( data == null || data.Length == 0 ) {
							setFinished( null, new Exception( "Error loading manifest meta data via Misc.loadAssetData" ) ); 
							return;
						}
						
						try {
							// If the JSON root is not an object, the as cast gives null, and
							// parseManifestMeta then throws while enumerating it, which the catch
							// reports through setFinished.
							Dictionary<string,object> dict = JSON.Instance.Parse( data ) as Dictionary<string,object>;
							parseManifestMeta( dict );
							startManifestLoad();
							addToQueue();
						}
						catch ( Exception e ) {
							setFinished( null, e );
						}
					} );
					break;
			}
		}
		
		
		/// <summary>
		/// Load the manifest and its meta, before ultimately processing the main asset bundle data.
		/// </summary>
		override protected void load( string variant, string lang, string country, AssetBundleProgress progress ) {
			
			// trivial case for editor...
			if ( getPlatform() == Platform.Other ) {
				// The editor skips the metadata entirely. checkLoad builds it later from the
				// loaded manifest through createManifestMeta.
				startManifestLoad();
				addToQueue();
				return;
			}
			
			// start meta data load...
			startManifestMetaLoad();
		}
		
		
		/// <summary>
		/// Check to see if the load request has completed...
		/// </summary>
		public override bool checkLoad() {
			
			// download the www request's data 
			if ( wwwManifestMetaReq != null ) {
				// Returning false means the load is still in progress; returning true means it has
				// ended, either through setFinished or because no request is pending. The else-if
				// chain follows the stage order, for example on Android: WWW metadata, then
				// bundleReq, then bundleCreateReq, then manifestReq.
				if ( !wwwManifestMetaReq.isDone ) {
					return false;
				}
				
				// parse the meta data..
				string dataString = wwwManifestMetaReq.text;
				// The text is read before Dispose because the request cannot be used afterwards.
				wwwManifestMetaReq.Dispose();
				wwwManifestMetaReq = null;
				
				// exit once done with error...
				if ( dataString == null || dataString.Length == 0 ) {
					setFinished( null, new Exception( "Error loading manifest meta data via WWW" ) ); 
					return true;
				}
				
				// parse JSON and get data..
				try {
					Dictionary<string,object> dict = JSON.Instance.Parse( dataString ) as Dictionary<string,object>;
					parseManifestMeta( dict );
					startManifestLoad();
					// Returns false because startManifestLoad has just set the next request, which
					// later polls pick up.
					return false;
				}
				catch ( Exception e ) {
					setFinished( null, e ); 
					return true;
				}
			}
			
			// check resource request
			else if ( manifestMetaReq != null ) {
				if ( !manifestMetaReq.isDone ) {
					return false;
				}
				
				TextAsset metaAsset = manifestMetaReq.asset as TextAsset;
				manifestMetaReq = null;
				
				// On this error path the code falls through to the final return true after
				// setFinished has been called.
				if ( metaAsset == null || metaAsset.text == null || metaAsset.text.Length == 0 ) {
					setFinished( null, new Exception( "Error loading manifest meta data" ) ); 
					if ( metaAsset != null ) {
						Resources.UnloadAsset( metaAsset );
					}
				}
				else {
					try {
						Dictionary<string,object> dict = JSON.Instance.Parse( metaAsset.text ) as Dictionary<string,object>;
						parseManifestMeta( dict );
						startManifestLoad();
						return false;
					}
					catch ( Exception e ) {
						setFinished( null, e ); 
						return true;
					}
					finally {
						// The finally block releases the TextAsset on every path, including after
						// the successful return false.
						Resources.UnloadAsset( metaAsset );
					}
				}
			}
			
			// load bundle data from resources...
			else if ( bundleReq != null ) {
				if ( !bundleReq.isDone ) {
					return false;
				}
				TextAsset bundleAsset = bundleReq.asset as TextAsset;
				bundleReq = null;
				if ( bundleAsset == null || bundleAsset.bytes == null || bundleAsset.bytes.Length == 0 ) {
					setFinished( null, new Exception( "Error loading manifest bytes" ) );
					if ( bundleAsset != null ) {
						Resources.UnloadAsset( bundleAsset );
					}
				}
				else {
					bundleCreateReq = AssetBundle.LoadFromMemoryAsync( bundleAsset.bytes );
					Resources.UnloadAsset( bundleAsset );
					return false;
				}
			}
			
			// load bundle data into memory from either the resource or file from disk epending on platform...
			else if ( bundleCreateReq != null ) {
				if ( !bundleCreateReq.isDone ) {
					return false;
				}
				// The bundle is kept in tmpBundle across polls because the manifestReq stage needs
				// it, either to unload it on failure or to hand it to setFinished.
				tmpBundle = bundleCreateReq.assetBundle;
				bundleCreateReq = null;
				if ( tmpBundle == null ) {
					setFinished( null, new Exception( "Error loading manifest bundle" ) );
				}
				else {
					manifestReq = tmpBundle.LoadAssetAsync<AssetBundleManifest>( "assetbundlemanifest" );
					return false;
				}
			}
			
			// from the bundle data, load the actual manifest file...
			else if ( manifestReq != null ) {
				if ( !manifestReq.isDone ) {
					return false;
				}
				
				manifest = manifestReq.asset as AssetBundleManifest;
				manifestReq = null;
				
				if ( manifest == null ) {
					// Unload(true) frees the bundle and everything loaded from it, since no
					// manifest exists to hand out.
					tmpBundle.Unload( true );
					setFinished( null, new Exception( "Error loading manifest bundle asset" ) );
				}
				else {
					
					// Editor is basically an extra slow load, but makes the on device faster, and handling of the AssetBundle.LoadFromFileAsync call...
					// allows us to bypass the callback so we need to manually craft the manifest meta data when we come from the editor.
					if ( getPlatform() == Platform.Other ) {
						// The editor never parsed metadata, so default entries are made here
						// before the load is reported as done.
						createManifestMeta();
					}
					
					// close out without the meta since it's loaded and a separate load request...
					setFinished( tmpBundle, null );
				}
				
				// Cleared on both paths: after success the bundle belongs to whatever setFinished
				// stores.
				tmpBundle = null;
			}
			
			return true;
		}
		
		
		/// <summary>
		/// Parse common data from the provided object...
		/// </summary>
		private void parseManifestMeta( Dictionary<string,object> data ) {
			// A fresh dictionary replaces any earlier one, so reparsing never merges with older
			// entries.
			manifestMeta = new Dictionary<string,AssetBundleMeta>();
			
			foreach ( KeyValuePair<string,object> ent in data ) {
				// handles the floating bundler information...
				if ( ent.Key == "..URL" ) {
					bundlesBaseUrl = (string)ent.Value;
					continue;
				}
				// handles the floating bundler information...
				if ( ent.Key == "..QT" ) {
					qualityTag = (string)ent.Value;
					continue;
				}
				
				// process meta for asset bundle...
				Dictionary<string,object> entValue = (Dictionary<string,object>)ent.Value;
				
				// get info from parsed json data...
				object tmp;
				// The parser may box the number as different integer types, so each one is unboxed
				// by its exact type. A missing crc stays 0. A value outside uint range, such as a
				// long of -1 or 5000000000, makes Convert throw OverflowException, and a
				// non-integer box fails the final int unbox; the callers' try blocks report both.
				uint crc = 0;
				if ( entValue.TryGetValue( "crc", out tmp ) ) {
					if ( tmp is ulong ) {
						crc = Convert.ToUInt32( (ulong)tmp );
					}
					else if ( tmp is uint ) {
						crc = (uint)tmp;
					}
					else if ( tmp is long ) {
						crc = Convert.ToUInt32( (long)tmp );
					}
					else {
						crc = Convert.ToUInt32( (int)tmp );
					}
				}
				string bucket = null;
				// A missing tag leaves the bucket null.
				if ( entValue.TryGetValue( "tag", out tmp ) ) {
					bucket = (string)tmp;
				}

				// "ltype" is required, and the indexer throws KeyNotFoundException without it. The
				// patch flag only checks that the key exists, so "patch": false still gives true.
				// A repeated full name overwrites the earlier entry.
				AssetBundleMeta meta = new AssetBundleMeta( ent.Key, (string)entValue[AssetBundleMeta.LOAD_TYPE_KEY], entValue.ContainsKey(AssetBundleMeta.LOAD_PATCH_KEY), crc, bucket );
				manifestMeta[meta.fullName] = meta;
			}
		}
		
		
		/// <summary>
		/// Create the manifest meta (required on editor build when using LoadFromMemory())
		/// </summary>
		private void createManifestMeta() {
			// Every entry gets the same defaults: type "i", no patch, crc 0 and no tag. The base
			// URL and quality tag are left unset.
			manifestMeta = new Dictionary<string,AssetBundleMeta>();
			foreach ( string bundleFullPath in manifest.GetAllAssetBundles() ) {
				AssetBundleMeta meta = new AssetBundleMeta( bundleFullPath, AssetBundleMeta.LOAD_TYPE_INTERNAL, false, 0, null );
				manifestMeta[meta.fullName] = meta;
			}
		}
		
		
		/// <summary>
		/// Returns the path to manifest meta data when on Android...
		/// </summary>
		private string getManifestMetaPathInStreamingAssets() {
			return ( getStreamingAssetsABPath() + "/" + AssetBundleMeta.MANIFEST_META_NAME + ".json" );
		}
	}
}
