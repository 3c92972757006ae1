/*
 * Base for a game's native-service layer. It maps the Unity runtime to a platform, gets typed
 * components from the NComm singleton, and drives a chained startup. The chain queries store,
 * hardware, variant and game-library availability, then initializes every registered encrypted
 * storage. Startup can branch into game-service sign-in and an initial asset-bundle scene load,
 * and the caller's init callback only fires once the cloud storages have loaded and the scene
 * bundle is done. After that, shared state caches sign-in status, achievements and pending
 * leaderboard/achievement requests. Other shared state buffers Facebook ask-login and request
 * events while they are suppressed, and tracks whether a rating prompt may be shown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using NativeComm.assets;
using NativeComm.components;
using NativeComm.components.gamelib;
using NativeComm.components.misc;
using NativeComm.components.store;
using NativeComm.fb;
using NativeComm.storage2;
using NativeComm.storage2.providers;
using NativeComm.util;

namespace NativeComm.core {
	using WSA = global::WSA.WSAStub;

	public abstract class BaseCore {
		private const string MISC_STORAGE_NAME = "msk";
		private const string INAPP_ERROR_CONNECT = "Could not connect to server. Please try again later.";
		private const string INAPP_ERROR_NO_PRODUCTS = "Error retrieving products. Please try again later.";
		private const string PREF_INITIAL_GAMES_LOGIN = "__intglog";
		private const string PREF_RATED_V = "__rtd_v";
		private const string PREF_RATED_T = "__rtd_t";
		/// <summary>
		/// A rating is offered again once at least this many whole days have passed since the
		/// timestamp stored under PREF_RATED_T.
		/// </summary>
		private const int RATE_MIN_TIME_DAYS = 21;

		private NComm.Platform platform;
		private NComm nComm;
		/// <summary>
		/// Set on the first initCore call and never reset, so a second call always throws.
		/// </summary>
		private bool inCoreInit;

		private readonly Dictionary<string, Storage2> encStorage = new Dictionary<string, Storage2>(1);
		private readonly Dictionary<string, CloudStorage2> cloudEncStorage = new Dictionary<string, CloudStorage2>(1);
		private string showLeaderboardId;
		private Action<bool> tryShowAchievementsCB;
		private bool hasInAppCallback;
		private bool isStoreAPIAv;
		private PlatformCapabilities pCap;
		private bool isConsole;
		private int storeVariant;
		private int gamesVariant;
		private bool hGameServices;
		/// <summary>
		/// Cache of the signed-in user's achievements keyed by id; it belongs to achievementsUserId
		/// and is cleared whenever sign-in is lost or a different user id appears.
		/// </summary>
		private Dictionary<string, Achievement> achievements;
		private string achievementsUserId;
		private Action<string> showScoresCB;
		private Action showAchievementsCB;
		private bool doInitGameServices;
		private int gameServicesPhotoSize;
		/// <summary>
		/// Only Signed counts as logged in; Error and NotSigned both send show requests through
		/// authenticateUser or an error alert, depending on canTryLoginOnLoginError.
		/// </summary>
		private LoginStatus lastLoginStatus = LoginStatus.NotSigned;
		/// <summary>
		/// When true, the first NotSigned result on a device triggers one automatic sign-in; the
		/// misc-storage flag makes sure it happens only once.
		/// </summary>
		private bool doInitialGamesServicesLogin = true;
		private Action coreInitCallback;
		private bool coreInitCallbackCalled;
		/// <summary>
		/// Number of cloud storages still waiting for their initial load; each load decrements it
		/// and the init callback fires when it reaches zero.
		/// </summary>
		private int checkInitialStorageLoadNum;
		private Action<bool> gamesServicesLoginStatusCB;
		private bool isLv;
		private Action toggleLoginCB;
		private bool backActionEnabled = true;
		private Action<string, string, byte[]> genericAlertCB;
		private bool coreInited;
		private Action<Achievement> reportAchievementCB;
		private Func<InitialSceneLoader> initialSceneLoaderCB; //not null only before bundle load request
		private Action<int, System.Exception> initialSceneLoaderProgress; //not null only when loading and scenes not inited
		private InitialSceneLoader iSceneLoader;
		/// <summary>
		/// Becomes true once the initial scene bundle has loaded; until then a ready init callback
		/// is parked in iSceneCoreCB.
		/// </summary>
		private bool iSceneDone;
		private Action iSceneCoreCB;
		private bool initialSceneIsLoading;
		private AssetBundleManager assetBundleManager;
		private string editorTargetPlatform;
		private Action<FBLoginData> fbLoginCB;
		private bool fbLoginCBAdded;
		/// <summary>
		/// While true, ask-login prompts, request data and completed-request data are stored in
		/// hasFBAskLogin, fbReqData and fbReqCompletedData instead of being handled.
		/// </summary>
		private bool fbAskReqCallbackSuppressed;
		private Action onFBAskLoginCB;
		private List<FBRequestData> fbReqData;
		private bool hasFBAskLogin;
		private string fbReqCompletedData;
		/// <summary>
		/// Cached result of the last availability check; rate() clears it, so each rating needs a
		/// fresh isRateAvailable call.
		/// </summary>
		private bool rateAvailable;
		private bool rateNative;
		private string rateVersion;
		private FBRequestManager fbReqManager;

		protected BaseCore() {
			// Several Unity runtimes share one NComm platform: iPhone and tvOS become iOS, the
			// three WSA architectures become WSA, and Windows, WebGL and Samsung TV players become
			// ThirdParty. Anything unlisted, including the editor, becomes Other.
			switch(Application.platform) {
			case RuntimePlatform.IPhonePlayer:
			case RuntimePlatform.tvOS:
				platform = NComm.Platform.iOS;
				break;
			case RuntimePlatform.OSXPlayer:
				platform = NComm.Platform.OSX;
				break;
			case RuntimePlatform.Android:
				platform = NComm.Platform.Android;
				break;
			case RuntimePlatform.WSAPlayerARM:
			case RuntimePlatform.WSAPlayerX86:
			case RuntimePlatform.WSAPlayerX64:
				platform = NComm.Platform.WSA;
				break;
			case RuntimePlatform.WindowsPlayer:
			case RuntimePlatform.WebGLPlayer:
			case RuntimePlatform.SamsungTVPlayer:
				platform = NComm.Platform.ThirdParty;
				break;
			case RuntimePlatform.TizenPlayer:
				platform = NComm.Platform.Tizen;
				break;
			default:
				platform = NComm.Platform.Other;
				break;
			}
			isConsole = Application.isConsolePlatform;

			NComm.initInstance(platform);
			nComm = NComm.getInstance();
			ThreadBehaviour.init(this);
			// isLv starts false, so this call always flips to live, calls onResume and informs
			// NComm. Because onResume is virtual, an override runs here before the derived
			// constructor body; the base version does nothing yet because coreInited is false.
			setActiveState(true);

			// The misc storage is registered before initCore so that Storage2.masterInit includes
			// it. Rating data and the initial-login flag live here.
			initStorage(MISC_STORAGE_NAME, null, false);
		}

		public string getQualityTag() {
			return getAssetBundleManager().getQualityTag();
		}

		public string getEditorTargetPlatform() {
			return editorTargetPlatform;
		}

		public bool isCoreInitialized() {
			return coreInited;
		}

		public void setReportAchievementCB(Action<Achievement> reportAchievementCB) {
			this.reportAchievementCB = reportAchievementCB;
		}

		protected virtual void onReportAchievement(Achievement ach) {
			// The achievement gets the NComm instance before being passed on, and the callback
			// runs only when the achievement reports that its image can be loaded.
			if(ach.canLoadImage() && reportAchievementCB != null) {
				ach.setNComm(nComm);
				reportAchievementCB(ach);
			}
		}

		public virtual bool platformHasShareCapability() {
			// Only tvOS, WSA consoles and Tizen return false; every other platform, including
			// Other, is treated as able to share.
			switch(getPlatform()) {
			case NComm.Platform.iOS:
				if(isPlatformTV()) {
					return false;
				}
				break;
			case NComm.Platform.WSA:
				if(isPlatformConsole()) {
					return false;
				}
				break;
			case NComm.Platform.Tizen:
				return false;
			}
			return true;
		}

		protected Storage2 initStorage(string name, string pass, bool isLegacyRW) {
			// Storage names are unique across both dictionaries, because initCloudStorage also
			// writes into encStorage; reusing a name throws.
			if(encStorage.ContainsKey(name)) {
				throw new Exception("Storage already exists: " + name);
			}
			Storage2 stor = new Storage2(name, pass, isLegacyRW);
			encStorage[name] = stor;
			return stor;
		}

		protected CloudStorage2 initCloudStorage(string name, string pass, bool useTransactionsLog, List<BaseStorageProvider> providers = null, bool isLegacyRW = false) {
			if(encStorage.ContainsKey(name)) {
				throw new Exception("Cloud Storage already exists: " + name);
			}
			CloudStorage2 stor;
			// A transaction-log storage is built with only the initial-load callback, so
			// onCloudStorageDataUpdated and onCloudStorageHasConflict are never called for it.
			if(useTransactionsLog) {
				stor = new CloudLogStorage2(name, pass, isLegacyRW, this, onInitialCloudStorageDataLoad, providers);
			} else {
				stor = new CloudStorage2(name, pass, isLegacyRW, this, onCloudStorageDataUpdated, onCloudStorageHasConflict, onInitialCloudStorageDataLoad, providers);
			}
			// The storage goes into both maps: encStorage so masterInit and onResume reach it, and
			// cloudEncStorage so its initial load is counted before the init callback runs.
			encStorage[name] = stor;
			cloudEncStorage[name] = stor;
			return stor;
		}

		public void isRateAvailable(Action<bool> cb) {
			// A cached true answers at once, without asking the platform again.
			if(rateAvailable) {
				cb(true);
				return;
			}

			getMisc().isRateAvailable(delegate(bool isA, bool isN, bool isOneTime) {
				// A native prompt decides availability itself, and rateNative makes rate() use the
				// native call instead of the store page.
				if(isN) {
					rateAvailable = isA;
					rateNative = true;
					cb(isA);
					return;
				}

				Storage2 stor = getMiscStorage();
				if(isOneTime) {
					checkOneTimeRateAvailable(cb, stor);
					return;
				}

				// On the version path, rating is offered when the current package version differs
				// from the version saved at the last rating, so each new version can be rated
				// once. With no saved version, the null stored value never equals a non-null
				// version, so rating is available. A null version falls back to the time check.
				getMisc().getPackageVersion(delegate(string v) {
					if(v != null) {
						rateVersion = v;
						if(v != (string)stor.get(PREF_RATED_V, null)) {
							rateAvailable = true;
						} else {
							rateAvailable = false;
						}
						cb(rateAvailable);
						return;
					}
					checkOneTimeRateAvailable(cb, stor);
				});
			});
		}
	
		private void checkOneTimeRateAvailable(Action<bool> cb, Storage2 stor) {
			long ts = stor.get(PREF_RATED_T, 0L);
			// The timestamp is written by saveRateData with DateTime.ToBinary. Example: a rating
			// 10 days ago gives 10 < 21, so false; one 25 days ago gives true; a stored 0 means no
			// rating was recorded, so true.
			if(ts == 0 || (DateTime.Now - DateTime.FromBinary(ts)).TotalDays >= RATE_MIN_TIME_DAYS) {
				rateAvailable = true;
			} else {
				rateAvailable = false;
			}
			cb(rateAvailable);
		}

		protected void rate(MarketInfo mi) {
			// The flag is consumed before opening anything, so a repeated call does nothing until
			// isRateAvailable sets it again.
			if(rateAvailable) {
				rateAvailable = false;
				if(rateNative) {
					getMisc().nativeRate(mi);
				} else {
					// For the store-page route, the version and time are saved at once, and the
					// version or 21-day checks will block the next prompt.
					getStore().openStorePage(mi, false, false);
					saveRateData();
				}
			}
		}

		private void saveRateData() {
			Storage2 stor = getMiscStorage();
			stor.set(PREF_RATED_V, rateVersion);
			stor.set(PREF_RATED_T, DateTime.Now.ToBinary());
			stor.commit();
		}

		protected Storage2 getStorage(string name) {
			// Uses the dictionary indexer, so an unregistered name throws KeyNotFoundException
			// rather than returning null.
			return encStorage[name];
		}

		public bool isBackActionEnabled() {
			return backActionEnabled;
		}

		protected void setBackActionEnabled(bool enabled) {
            backActionEnabled = enabled;
		}

		protected bool isFBLoggedIn(bool checkFriendsPerm, bool checkPublishPerm) {
			return getMisc().isFBLoggedIn(checkFriendsPerm, checkPublishPerm);
		}

		public UserInfo getFBUserProfile() {
			return getMisc().getFBUserProfile();
		}

		protected void fbLogin(bool needsFriendsPerm, bool needsPublishPerm) {
			// A login is started only when the required permissions are not already held.
			if(!isFBLoggedIn(needsFriendsPerm, needsPublishPerm)) {
				getMisc().fbLogin(needsFriendsPerm, needsPublishPerm);
			}
		}

		protected void fbLogout(bool needsFriendsPerm, bool needsPublishPerm) {
			getMisc().fbLogout();
		}

		public void fbInvite(string title, string message, Action<bool> cb) {
			if(!isFBLoggedIn(true, false)) {
				cb(false);
				return;
			}
			// An invite counts as success only when a request id came back and at least one
			// recipient was chosen; cancelling or an error gives false.
			getMisc().fbRequest(title, Misc.FB_REQ_TYPE.NONE, message, null, Misc.FB_REQ_FILTER.APP_NON_USERS, null, null, delegate(string reqId, List<string> recipients, string error) {
				if(reqId != null && recipients != null && recipients.Count > 0) {
					cb(true);
				} else {
					cb(false);
				}
			});
		}

		public void fbShare(string url, Action<bool> cb) {
			if(!isFBLoggedIn(false, false)) {
				cb(false);
				return;
			}
			getMisc().fbShare(url, null, null, null, cb);
		}

		public void fbShare(Achievement achievement, Action<bool> cb) {
			// An achievement without a share url fails at once instead of calling the share API.
			if(achievement.url == null) {
				cb(false);
				return;
			}
			fbShare(achievement.url, cb);
		}

		protected void suppressFBAskLoginAndRequestData(bool suppress) {
			fbAskReqCallbackSuppressed = suppress;
			// Turning suppression off replays buffered events in a fixed order: the ask-login
			// prompt, then request data, then completed requests.
			if(!suppress) {
				checkOnFBAskLogin();
				checkOnFBRequestData();
				checkOnFBRequestsCompletedData();
			}
		}

		protected bool isFBAskLoginAndRequestDataSuppressed() {
			return fbAskReqCallbackSuppressed;
		}

		private void checkOnFBRequestsCompletedData() {
			if(fbReqCompletedData != null) {
				onFBRequestsCompleted(fbReqCompletedData);
				fbReqCompletedData = null;
			}
		}

		private void checkOnFBAskLogin() {
			if(hasFBAskLogin) {
				hasFBAskLogin = false;
				if(onFBAskLoginCB != null) {
					onFBAskLoginCB();
				}
			}
		}

		private void checkOnFBRequestData() {
			if(fbReqData != null) {
				runFBRequestData(fbReqData);
			}
			// Cleared even when null so the buffer never holds data that was already run.
			fbReqData = null;
		}

		private void runFBRequestData(List<FBRequestData> reqData) {
			// The request manager handles the data first, then every handled request id is sent
			// for deletion so the same requests are not delivered again.
			getFBRequestManager().handleRequestData(reqData);

			List<object> reqIds = new List<object>(reqData.Count);
			foreach(FBRequestData fb in reqData) {
				reqIds.Add(fb.reqId);
			}
			getMisc().fbDeleteRequests(reqIds);
		}

		private void onFBRequestsCompleted(string requestsCompleted) {
			getFBRequestManager().handleRequestsCompleted(requestsCompleted);
		}

		protected FBRequestManager getFBRequestManager() {
			// Created lazily on first use and then reused for all request and completed-request
			// handling.
			if(fbReqManager == null) {
				fbReqManager = new FBRequestManager(this, getMisc());
			}
			return fbReqManager;
		}

		protected void setFBLoginCB(Action<FBLoginData> cb, Action onFBAskLoginCB, bool suppressReqCallbacks = false) {
			// Both callbacks are replaced on every call, but the native listeners below are added
			// only once, guarded by fbLoginCBAdded.
			fbLoginCB = cb;
			this.onFBAskLoginCB = onFBAskLoginCB;
			if(fbLoginCBAdded) {
				return;
			}

			// isFBBackendAvailable throws before core init, so this method can only be used after
			// initCore has finished. When the backend is missing, fbLoginCBAdded stays false and a
			// later call will check again.
			if(isFBBackendAvailable()) {
				fbLoginCBAdded = true;
				// When an ask-login callback is supplied and suppressReqCallbacks is false,
				// suppression starts on. Ask-login and request events then wait until
				// suppressFBAskLoginAndRequestData(false) releases them.
				if(!suppressReqCallbacks && onFBAskLoginCB != null) {
					fbAskReqCallbackSuppressed = true;
				}
				getMisc().addFBLoginCB(delegate(FBLoginData d) {
					if(fbLoginCB != null) {
						fbLoginCB(d);
					}
					// A failed login drops any buffered ask-login and request data so it is not
					// replayed later.
					if(!d.isLoginOK()) {
						hasFBAskLogin = false;
						fbReqData = null;
					}
				}, delegate() {
					if(fbAskReqCallbackSuppressed) {
						hasFBAskLogin = true;
					} else {
						hasFBAskLogin = false;
						if(this.onFBAskLoginCB != null) {
							this.onFBAskLoginCB();
						}
					}
				}, delegate(List<FBRequestData> reqData) {
					if(fbAskReqCallbackSuppressed) {
						fbReqData = reqData;
					} else {
						fbReqData = null;
						runFBRequestData(reqData);
					}
				}, delegate(string requestsCompleted) {
					// wait to see if it has the callback or not
					if(fbAskReqCallbackSuppressed) {
						fbReqCompletedData = requestsCompleted;
					} else {
						fbReqCompletedData = null;
						// The completed data is held for one second; if suppression was switched
						// on in that time it is buffered for later replay, otherwise it is handled
						// then.
						ThreadBehaviour.waitForSeconds(1, delegate() {
							if(fbAskReqCallbackSuppressed) {
								fbReqCompletedData = requestsCompleted;
							} else {
								onFBRequestsCompleted(requestsCompleted);
							}
						});
					}
				});
			} else {
				cb(new FBLoginData("Backend not available"));
			}
		}

		public void setGenericAlertCB(Action<string, string, byte[]> genericAlertCB) {
			this.genericAlertCB = genericAlertCB;
		}

		public AssetBundleManager getAssetBundleManager() {
			// Created on first use. Scene-loader defaults are applied only if iSceneLoader already
			// exists at that moment, so a manager created earlier (for example by getQualityTag)
			// does not get them.
			if(assetBundleManager == null) {
				assetBundleManager = new AssetBundleManager(this);
				if(iSceneLoader != null) {
					assetBundleManager.setDefaults(iSceneLoader.variant, iSceneLoader.lang, iSceneLoader.country);
				}
				ThreadBehaviour.setAssetBundleLoader(assetBundleManager);
			}
			return assetBundleManager;
		}

		public GameService getGamesServiceType() {
			// With game services off this is always None. On Android, games variant 1 gives Play
			// and the Amazon variant gives GameCircle. On ThirdParty the store variant chooses
			// between Facebook and Samsung. Any other variant falls through to None.
			if(hasGameServices()) {
				switch(getPlatform()) {
				case NComm.Platform.iOS:
				case NComm.Platform.OSX:
					return GameService.GameCenter;
				case NComm.Platform.WSA:
					return GameService.XBox;
				case NComm.Platform.Android:
					if(getGamesVariant() == Misc.PLATFORM_VARIANT_PLAY) {
						return GameService.Play;
					}
					if(isVariantAmazon(gamesVariant)) {
						return GameService.GameCircle;
					}
					break;
				case NComm.Platform.ThirdParty:
					switch(getStoreVariant()) {
					case Misc.PLATFORM_VARIANT_FACEBOOK:
						return GameService.Facebook;
					case Misc.PLATFORM_VARIANT_SAMSUNG:
						return GameService.Samsung;
					}
					break;
				case NComm.Platform.Other:
					return GameService.Play;
				}
			}
			return GameService.None;
		}

		protected void setInitialGamesServicesLogin(bool initialLogin) {
			doInitialGamesServicesLogin = initialLogin;
		}

		public void setActiveState(bool state) {
			// Repeated calls with the same state do nothing, so onResume and onPause run only on
			// real transitions.
			if(isLv == state) {
				return;
			}
			isLv = state;
			if(state) {
				onResume();
			} else {
				onPause();
			}
			nComm.setActiveState(state);
		}

		public bool isLive() {
			return isLv;
		}

		public void wwwRequest(string url, byte[] postData, Dictionary<string, string> headers, Action<byte[], string> onResult) {
			nComm.onWWWRequest(url, postData, headers, onResult);
		}

		public void wwwRequest(string url, WWWForm form, Action<byte[], string> onResult) {
			nComm.onWWWRequest(url, form, onResult);
		}

		protected virtual void onResume() {
			// Before core init the storages are not set up, so resume does nothing; after it,
			// every storage, cloud ones included, is resumed.
			if(coreInited) {
				foreach(Storage2 stor in encStorage.Values) {
					stor.onResume();
				}
			}
		}

		protected virtual void onPause() {}
	
		protected virtual void onCloudStorageDataUpdated(CloudStorage2 st, bool userChanged) {}

		protected virtual void onCloudStorageHasConflict(CloudStorage2 st, Dictionary<string, object> newData) {}

		protected Storage2 getMiscStorage() {
			return getStorage(MISC_STORAGE_NAME);
		}

		private void onInitialCloudStorageDataLoad(CloudStorage2 st) {
			// Loads that arrive after the init callback was issued, such as reloads after a user
			// change, do not touch the counter. Example: with two cloud storages the counter
			// starts at 2, the first load makes it 1 and the second makes it 0 and fires the
			// callback.
			if(!coreInitCallbackCalled) {
				checkInitialStorageLoadNum--;
				if(checkInitialStorageLoadNum <= 0) {
					callCoreInitCallback(coreInitCallback);
				}
			}
		}

		protected void setShouldInitGameServices(int photoSize) {
            // Photo size is forced to 0 on iOS and OSX. This must be called before initCore
            // finishes, because onCoreInited reads doInitGameServices only once.
            switch(getPlatform()) {
            case NComm.Platform.iOS:
            case NComm.Platform.OSX:
                photoSize = GameLib.PHOTO_SIZE_NONE;
                break;
            }
			gameServicesPhotoSize = photoSize;
			doInitGameServices = true;
		}

		public bool mustShowQuitButton() {
			// Only WSA desktop, meaning not a phone, needs an on-screen quit button.
			if(getPlatform() == NComm.Platform.WSA && !WSA.isRunningOnPhone()) {
				return true;
			}
			return false;
		}

		public bool shouldQuitOnBack() {
			return true;
		}

		public bool mustShowQuitConfirmation() {
			if(mustShowQuitButton()) {
				return true;
			}
			switch(getPlatform()) {
			case NComm.Platform.OSX:
				return true;
			}
			return false;
		}

		public bool isFBBackendAvailable() {
			// pCap is filled in during initCore, so these Facebook queries refuse to answer before
			// init.
			if(!isCoreInitialized()) {
				throw new Exception("Core not initialized");
			}
			return pCap.hasFacebook;
		}

		public bool isFBBackendDiverted() {
			if(!isCoreInitialized()) {
				throw new Exception("Core not initialized");
			}
			return pCap.facebookIsDiverted;
		}

		public void gamesServicesToggleLogin(Action cb) {
			// Only one toggle can be pending; the callback is cleared by onGSLoginStatus or by the
			// error branch of gamesServicesLogin, and until then further toggles are ignored.
			if(toggleLoginCB != null) {
				return;
			}
			toggleLoginCB = cb;
			if(isLoggedInGameServices()) {
				gamesServicesLogout();
			} else {
				gamesServicesLogin();
			}
		}

		protected void gamesServicesSendEvent(string name, Dictionary<string, object> dimensions, Dictionary<string, object> measurements, int inc) {
			if(isLoggedInGameServices()) {
				getGameLib().sendEvent(name, dimensions, measurements, inc);
			}
		}

		protected void gamesServicesSetPresence(bool activeInTitle, string pId, List<string> tokens) {
			if(isLoggedInGameServices()) {
				getGameLib().setPresence(activeInTitle, pId, tokens);
			}
		}

		public virtual BaseComp getCustomComponent(int comp, NComm nc) {
			return null;
		}

		public void getPackageVersion(Action<string> cb) {
			getMisc().getPackageVersion(cb);
		}

		public bool isLoggedInGameServices() {
			return lastLoginStatus == LoginStatus.Signed;
		}

		public int getGamesVariant() {
			return gamesVariant;
		}

		public bool hasGameServices() {
			// Needs both native availability, found during initCore, and a prior
			// setShouldInitGameServices request.
			return hGameServices && doInitGameServices;
		}

		public int getStoreVariant() {
			return storeVariant;
		}

		public void setShowScoresAchievementsCallback(Action<string> sscb, Action showAchievementsCB) {
			showScoresCB = sscb;
			this.showAchievementsCB = showAchievementsCB;
		}

		public void showToast(string s) {
			getMisc().showToast(s);
		}

		public void setActivityCallback(Action<bool> cb) {
			getMisc().setActivityCB(cb);
		}
	
		public bool isStoreAPIAvailable() {
			return isStoreAPIAv;
		}

		public bool isPlatformTV() {
			// The TV, tablet and watch answers come from the capabilities read during initCore and
			// are only meaningful after that step.
			return pCap.isTV;
		}

		public bool isPlatformTablet() {
			return pCap.isTablet;
		}

		public bool isPlatformWatch() {
			return pCap.isWatch;
		}

		public bool isPlatformConsole() {
			// WSA asks the platform layer at run time; every other platform uses Unity's console
			// flag captured in the constructor.
			if(getPlatform() == NComm.Platform.WSA) {
				return WSA.isConsole();
			}
			return isConsole;
		}

		public bool isPlatformWeb() {
			return getPlatform() == NComm.Platform.ThirdParty && Application.platform == RuntimePlatform.WebGLPlayer;
		}

		public bool shouldCheckPlatformResolution() {
			switch(getPlatform()) {
			case NComm.Platform.OSX:
				return true;
			}
			return false;
		}

		public bool isPlatformStandalone() {
			switch(getPlatform()) {
			case NComm.Platform.OSX:
				return true;
			case NComm.Platform.WSA:
				// A WSA device counts as standalone only when it is neither a phone, touch-capable
				// nor a console.
				if(!WSA.isRunningOnPhone() && !WSA.isTouchCapable() && !WSA.isConsole()) {
					return true;
				}
				break;
			case NComm.Platform.ThirdParty:
				if(storeVariant == Misc.PLATFORM_VARIANT_FACEBOOK) {
					return true;
				}
				break;
			}
			return false;
		}

		public bool isPlatformFacebook() {
			return getPlatform() == NComm.Platform.ThirdParty && getGamesVariant() == Misc.PLATFORM_VARIANT_FACEBOOK;
		}

		protected virtual void onSetWatchOrientation() {
			Screen.orientation = ScreenOrientation.Portrait;
			Screen.autorotateToLandscapeLeft = false;
			Screen.autorotateToLandscapeRight = false;
			// -1 is Unity's SleepTimeout.NeverSleep, which keeps a watch screen awake during
			// startup; onCoreFinallyInited later sets it back.
			Screen.sleepTimeout = -1;
		}

		public virtual void initCore(Action initCB) {
			if(inCoreInit) {
				throw new Exception("initCore already called");
			}
			inCoreInit = true;
			if(getPlatform() == NComm.Platform.Other) {
				// UnityEditor types load only inside the editor, so in a player the reflection
				// lookup returns null and editorTargetPlatform stays null.
				Type editorType = Type.GetType("UnityEditor.EditorUserBuildSettings,UnityEditor");
				if(editorType != null) {
					editorTargetPlatform = editorType.GetProperty("activeBuildTarget").GetValue(null, null).ToString();
				}
			}
			// Each step starts only inside the previous step's callback: store API availability,
			// hardware capabilities, store and games variants, game-library availability,
			// cloud-storage availability, then master storage init and onCoreInited. A callback
			// that never arrives stalls the whole start-up.
			getStore().getAPIAvailability(delegate(bool storeApi) {
				isStoreAPIAv = storeApi;
				getMisc().getPlatformHardware(delegate(PlatformCapabilities pCap) {
					this.pCap = pCap;
					if(isPlatformWatch()) {
						onSetWatchOrientation();
					}
					getMisc().getPlatformVariant(delegate(int sv, int gv) {
						storeVariant = sv;
						gamesVariant = gv;
						// The Amazon games variant is passed to storage init as having cloud-only
						// user data.
						bool hasCloudOnlyUserData = isVariantAmazon(gamesVariant);
						getGameLib().isAvailable(delegate(bool isGameSAv) {
							hGameServices = isGameSAv;
							getGameLib().isCloudStorageAvailable(delegate(bool isCSAv) {
								Storage2.masterInit(encStorage, isCSAv, hasCloudOnlyUserData, delegate() {
									onCoreInited(initCB);
								});
							});
						});
					});
				});
			});
		}

		public virtual void initCore(Action initCB, Func<InitialSceneLoader> initialSceneLoaderCB, System.Action<int, System.Exception> initialSceneLoaderProgress) {
			// The scene-loader factory is stored before init and called exactly once in
			// onCoreInited, after which the reference is cleared.
			this.initialSceneLoaderCB = initialSceneLoaderCB;
			this.initialSceneLoaderProgress = initialSceneLoaderProgress;
			initCore(initCB);
		}

		protected bool isVariantAmazon(int variant) {
			// Only variant 2 on Android counts as Amazon; the same number on another platform
			// returns false.
			if(getPlatform() == NComm.Platform.Android && variant == Misc.PLATFORM_VARIANT_AMAZON) {
				return true;
			}
			return false;
		}

		private void onCoreInited(Action cb) {
			// coreInited is set before the scene load and game-service branches, so queries that
			// need it already work inside those flows.
			coreInited = true;
			if(initialSceneLoaderCB != null) {
				iSceneLoader = initialSceneLoaderCB();
				initialSceneLoaderCB = null;
				if(iSceneLoader != null) {
					startInitialSceneLoad();
				}
			}

			// With game services, the init callback is parked and the cloud-storage load waits for
			// the first sign-in result, so storages receive the signed-in user. Without them, the
			// load starts at once with no user.
			if(doInitGameServices && hasGameServices()) {
				coreInitCallback = cb;
				initGameServices(gameServicesPhotoSize);
				return;
			}
			startCloudStorageInitialLoad(cb, null);
		}

		public void startInitialSceneLoad() {
			// A failed load resets initialSceneIsLoading and reports progress -1 with the error,
			// so the caller can call this again to retry; a second call while loading throws.
			if(initialSceneIsLoading) {
				throw new Exception("Initial Scene loading is already in progress");
			}
			initialSceneIsLoading = true;
			if(iSceneLoader == null) {
				throw new Exception("No scene bundle requests in initCore callback");
			}
			getAssetBundleManager().load(iSceneLoader.assetBundle, delegate(int progress) {
				if(initialSceneLoaderProgress != null) {
					initialSceneLoaderProgress(progress, null);
				}
			}, delegate(UnityEngine.AssetBundle bundle, System.Exception error) {
				initialSceneIsLoading = false;
				if(error == null) {
					// After success the progress callback is dropped, so later loads through the
					// asset manager no longer report to it.
					initialSceneLoaderProgress = null;
					callCoreInitAfterInitialSceneLoad();
				} else if(initialSceneLoaderProgress != null) {
					initialSceneLoaderProgress(-1, error);
				}
			});
		}

		private void startCloudStorageInitialLoad(Action cb, UserInfo uInfo) {
			// The counter uses the number of cloud storages registered at this moment; each one's
			// initial load runs onInitialCloudStorageDataLoad. With none, the callback is issued
			// at once.
			if(cloudEncStorage.Count > 0) {
				checkInitialStorageLoadNum = cloudEncStorage.Count;
				coreInitCallback = cb;
				setCloudStorageUserInfo(uInfo);
			} else {
				callCoreInitCallback(cb);
			}
		}

		private void callCoreInitCallback(Action cb) {
			// Marked as called before the scene check, so game-service login results that arrive
			// later update storage users instead of restarting the load.
			coreInitCallbackCalled = true;

			// If the scene bundle is still loading, the callback is held in iSceneCoreCB and
			// callCoreInitAfterInitialSceneLoad runs it; otherwise it runs now.
			if(iSceneLoader != null && !iSceneDone) {
				iSceneCoreCB = cb;
			} else {
				onCoreFinallyInited(cb);
			}
		}

		private void callCoreInitAfterInitialSceneLoad() {
			// Runs once; if the init callback has not been reached yet, it only records that the
			// scene is done so callCoreInitCallback can run the callback directly later.
			if(iSceneDone) {
				return;
			}
			iSceneDone = true;
			if(!coreInitCallbackCalled) {
				return;
			}
			if(iSceneCoreCB != null) {
				onCoreFinallyInited(iSceneCoreCB);
				iSceneCoreCB = null;
			}
		}

		private void onCoreFinallyInited(Action cb) {
			if(isPlatformWatch()) {
				// -2 is Unity's SleepTimeout.SystemSetting, which gives the watch back the sleep
				// behaviour set during startup.
				Screen.sleepTimeout = -2;
			}
			cb();
		}

		private void setCloudStorageUserInfo(UserInfo userInfo) {
			foreach(CloudStorage2 stor in cloudEncStorage.Values) {
				stor.setUser(userInfo);
			}
		}

		/// <summary>
		/// The native sign-in codes map here in initGameServices: 1 to Signed, 3 to NotSigned and 2
		/// to Error.
		/// </summary>
		protected enum LoginStatus {
			Signed,
			NotSigned,
			Error
		}

		public enum GameService {
			None,
			Play,
			GameCenter,
			GameCircle,
			XBox,
			Facebook,
			Samsung
		}

		public NComm.Platform getPlatform() {
			return platform;
		}

		public GameLib getGameLib() {
			// Every component getter asks NComm for a component by integer id, passing this core,
			// and casts the result to the expected type.
			return (GameLib)nComm.getComponent(1, this);
		}

		protected Ads getAds() {
			return (Ads)nComm.getComponent(5, this);
		}

		protected Store getStore() {
			return (Store)nComm.getComponent(2, this);
		}

		public Misc getMisc() {
			return (Misc)nComm.getComponent(4, this);
		}

		protected NativeComm.components.Social getSocial() {
			return (NativeComm.components.Social)nComm.getComponent(3, this);
		}

		public NativeComm.components.Network getNetwork() {
			return (NativeComm.components.Network)nComm.getComponent(7, this);
		}

		protected void getProductData(StoreProductRequestInfo spri, Action<StoreProduct, string> cb) {
			// Store availability is checked first; a disabled store gives the platform message, a
			// missing product gives the no-products message, and the failure callback gives the
			// connection message.
			getStore().getStoreAvailability(delegate(bool status) {
				if(status) {
					getStore().getProduct(spri, delegate(StoreProduct product) {
						if(product != null) {
							// The caller's userData is copied onto the returned product so the
							// caller can match it to its request.
							product.userData = spri.userData;
							cb(product, null);
						} else {
							cb(null, INAPP_ERROR_NO_PRODUCTS);
						}
					}, delegate() {
						cb(null, INAPP_ERROR_CONNECT);
					});
				} else {
					cb(null, getInAppStoreAvailabilityError());
				}
			});
		}

		protected void getProductsData(StoreProductRequestInfo[] spri, Action<Dictionary<string, StoreProduct>, string> cb) {
			getStore().getStoreAvailability(delegate(bool status) {
				if(status) {
					getStore().getProducts(spri, delegate(List<StoreProduct> products) {
						if(products != null && products.Count > 0) {
							Dictionary<string, StoreProduct> dict = new Dictionary<string, StoreProduct>(products.Count);
							foreach(StoreProduct p in products) {
								// Every request with a matching productId copies its userData onto
								// the product, so with duplicate requests the last one wins.
								// Products with the same id replace each other in the dictionary,
								// so only the last remains.
								foreach(StoreProductRequestInfo r in spri) {
									if(r.productId.Equals(p.productId)) {
										p.userData = r.userData;
									}
								}
								dict[p.productId] = p;
							}
							cb(dict, null);
						} else {
							cb(null, INAPP_ERROR_NO_PRODUCTS);
						}
					}, delegate() {
						cb(null, INAPP_ERROR_CONNECT);
					});
				} else {
					cb(null, getInAppStoreAvailabilityError());
				}
			});
		}

		private string getInAppStoreAvailabilityError() {
			string s;
			if(platform == NComm.Platform.iOS || platform == NComm.Platform.OSX) {
				s = "In-App purchases have been disabled. They can be re-enabled from the Settings app.";
			} else {
				s = "In-App purchases disabled.";
			}
			return s;
		}

		protected virtual void buyProduct (StoreProduct product){
			getStore().pay(product);
		}

		private void buyOutProduct() {
			getStore().payOutProduct();
		}

		protected void restorePurchases(StoreProductRequestInfo[] consumables) {
			getStore().restore(consumables);
		}

		protected void initInAppCallback() {
			if(hasInAppCallback) {
				return;
			}
			hasInAppCallback = true;
			getStore().initListener(delegate(StoreTransaction st) {
				// Native states are mapped as 1 to purchased, 3 to restored and 2 to failed. Every
				// transaction, unmapped states included, is then finished so the store does not
				// deliver it again.
				switch(st.state) {
				case 1:
					onInAppCallback(true, st.productId, false);
					break;
				case 3:
					onInAppCallback(true, st.productId, true);
					break;
				case 2:
					onInAppCallback(false, st.productId, false);
					break;
				}
				getStore().finishTransaction(st);
			}, delegate(StoreProduct sp) {
				onInAppOutProduct(sp.productId, sp.price);
			});
		}

		protected virtual void onInAppCallback(bool status, string id, bool restored) {}

		/// <summary>
		/// By default an out-product event leads straight to a purchase through payOutProduct;
		/// overrides can change that.
		/// </summary>
		protected virtual void onInAppOutProduct(string id, string price) {
			buyOutProduct();
		}

		public void openUrl(string url) {
			getMisc().openUrl(url);
		}

		protected virtual void onGSUserForcedSignIn(UserInfo user) {
			getMisc().showAlert("Signed In", user.name +" signed in.", "OK", null, delegate(bool okPressed) {});
		}

		protected virtual void onGSUserForcedSignOut (UserInfo user){
			getMisc().showAlert("Signed Out", user.name +" signed out.", "OK", null, delegate(bool okPressed) {});
		}

		protected virtual void onGSShowError() {
			string title;
			string msg;
			if(platform == NComm.Platform.iOS) {
				title = "Game Center disabled";
				msg = "Please open the Settings app, go to Game Center and login manually.";
			} else if(platform == NComm.Platform.OSX) {
				title = "Game Center disabled";
				msg = "Please open the Settings app, go to Internet Accounts -> Add Other Account -> GameCenter";
			} else {
				title = "Connection error!";
				msg = "Could not connect to game services. Check your internet connection.";
			}
			showAlert(title, msg, "OK", null, delegate(bool ok) {});
		}

		private bool checkInitialGamesServicesLogin() {
			// The flag is saved to misc storage the first time this returns true, so it returns
			// true only once per install. Later calls return false, as does any call while
			// doInitialGamesServicesLogin is off.
			if(doInitialGamesServicesLogin && !getMiscStorage().get(PREF_INITIAL_GAMES_LOGIN, false)) {
				getMiscStorage().set(PREF_INITIAL_GAMES_LOGIN, true).commit();
				return true;
			}
			return false;
		}

		private void initGameServices(int photoSize) {
			if(!hGameServices) {
				onGSShowError();
				return;
			}
			GameLib gLib = getGameLib();
			// This callback runs for the first sign-in result and for every later change,
			// including logins started by authenticateUser and logoutUser.
			gLib.initLogin(delegate(int lgst, bool forcedSign, UserInfo oldUser, bool userInitiated) {
				switch(lgst) {
				case GameLib.OK:
					// A successful sign-in also uses up the one-time flag, so a later sign-out
					// does not trigger an automatic login.
					checkInitialGamesServicesLogin();
					lastLoginStatus = LoginStatus.Signed;
					break;
				case GameLib.LOGIN_NO:
					lastLoginStatus = LoginStatus.NotSigned;
					// On the first-ever NotSigned result, an automatic login is started and the
					// rest is skipped. The cloud-storage load then waits for the result of that
					// login.
					if(checkInitialGamesServicesLogin()) {
						gamesServicesLogin();
						return;
					}
					break;
				case GameLib.ERROR:
					lastLoginStatus = LoginStatus.Error;
					break;
				}
				// The first result starts the cloud-storage initial load with the current user;
				// later results only swap the user on every cloud storage.
				if(!coreInitCallbackCalled) {
					startCloudStorageInitialLoad(coreInitCallback, gLib.getUserInfo());
				} else {
					setCloudStorageUserInfo(gLib.getUserInfo());
				}
				if(lastLoginStatus == LoginStatus.Signed) {
					if(forcedSign) {
						onGSUserForcedSignIn(gLib.getUserInfo());
					}
					string uId = gLib.getUserInfo().id;
					// Achievements are reloaded only when no cache exists or the user id changed.
					// Meanwhile, Signed is reported with willLoadAchievementsLater true, and
					// pending show requests wait for the load.
					if(achievements == null || achievementsUserId != uId) {
						achievements = null;
						achievementsUserId = null;
						onGamesServicesSignedIn(false);
						getGameLib().loadAchievements(delegate(List<Achievement> list) {
							UserInfo user = gLib.getUserInfo();
							// If the user changed or signed out while loading, the result is
							// dropped so one user's achievements never go into another's cache.
							if(user.id == null || user.id != uId) {
								return;
							}
							if(list != null) {
								achievementsUserId = uId;
								achievements = new Dictionary<string, Achievement>(list.Count);
								foreach(Achievement a in list) {
									achievements[a.id] = a;
								}
							}
							onGamesServicesSignedIn(true);
						}, false, 0);
					} else {
						onGamesServicesSignedIn(true);
					}
				} else {
					achievements = null;
					achievementsUserId = null;
					if(lastLoginStatus == LoginStatus.NotSigned) {
						if(forcedSign && oldUser != null) {
							onGSUserForcedSignOut(oldUser);
						}
						onGSLoginStatus(LoginStatus.NotSigned, false);
					} else {
						onGSLoginStatus(LoginStatus.Error, false);
						// The error alert is shown only for logins the user started, so silent
						// background attempts do not produce alerts.
						if(userInitiated) {
							onGSShowError();
						}
					}
					if(showLeaderboardId != null || tryShowAchievementsCB != null) {
						showLeaderboardId = null;
						if(tryShowAchievementsCB != null) {
							tryShowAchievementsCB(false);
						}
						tryShowAchievementsCB = null;
					}
				}
			}, photoSize);
		}

		private void onGamesServicesSignedIn(bool checkLeaderboardsAndAchievements) {
			onGSLoginStatus(LoginStatus.Signed, !checkLeaderboardsAndAchievements);
			if(checkLeaderboardsAndAchievements) {
				// The pending requests are copied and cleared first, because showScores and
				// showAchievements return early while either field is set; a pending leaderboard
				// wins over pending achievements.
				String l = showLeaderboardId;
				Action<bool> ac = tryShowAchievementsCB;
				showLeaderboardId = null;
				tryShowAchievementsCB = null;
				if(l != null) {
					showScores(l);
				} else if(ac != null) {
					showAchievements(ac);
				}
			}
		}

		public bool showScoresFriendsButton() {
			bool b = false;
			switch(getPlatform()) {
			case NComm.Platform.WSA:
				return true;
			}
			return b;
		}

		public virtual void showAchievements(Action<bool> cb) {
			// Only one show request can wait for sign-in at a time; further calls are ignored
			// until the login callback resolves it.
			if(tryShowAchievementsCB != null || showLeaderboardId != null) {
				return;
			}
			if(lastLoginStatus == LoginStatus.Signed) {
				bool useCb = false;
				// WSA phones, the Facebook store variant and Other use the app's own callback
				// instead of the native UI; on those paths the callback must have been set, or
				// this throws.
				switch(getPlatform()) {
				case NComm.Platform.WSA:
					if(WSA.isRunningOnPhone()) {
						useCb = true;
					}
					break;
				case NComm.Platform.ThirdParty:
					if(storeVariant == Misc.PLATFORM_VARIANT_FACEBOOK) {
						useCb = true;
					}
					break;
				case NComm.Platform.Other:
					useCb = true;
					break;
				}
				if(useCb) {
					if(showAchievementsCB != null) {
						showAchievementsCB();
						cb(true);
					} else {
						throw new Exception("Core::setShowScoresAchievementsCallback() in Achievements is not implemented");
					}
				} else {
					getGameLib().showAchievements(cb);
				}
			} else {
				// When not signed in, or on an error that the platform allows retrying, the
				// callback is stored and a login is started. initGameServices then shows the
				// achievements after success or answers false after failure.
				if(lastLoginStatus == LoginStatus.NotSigned || (lastLoginStatus == LoginStatus.Error && canTryLoginOnLoginError())) {
					tryShowAchievementsCB = cb;
					getGameLib().authenticateUser(); //try again
				} else {
					if(cb != null) {
						cb(false);
					}
					onGSShowError();
				}
			}
		}

		protected void showScores(string lbId) {
			if(tryShowAchievementsCB != null || showLeaderboardId != null) {
				return;
			}
			if(lastLoginStatus == LoginStatus.Signed) {
				bool useCb = false;
				// Unlike achievements, every WSA device, not only phones, uses the app's scores
				// callback.
				switch(getPlatform()) {
				case NComm.Platform.ThirdParty:
					if(storeVariant == Misc.PLATFORM_VARIANT_FACEBOOK) {
						useCb = true;
					}
					break;
				case NComm.Platform.WSA:
				case NComm.Platform.Other:
					useCb = true;
					break;
				}
				if(useCb) {
					if(showScoresCB != null) {
						showScoresCB(lbId);
					} else {
						throw new Exception("Core::setShowScoresAchievementsCallback() in Scores is not implemented");
					}
				} else {
					getGameLib().showScores(lbId);
				}
			} else {
				// When a retry is allowed, the leaderboard id is remembered and a login is
				// started, so the leaderboard opens once the login succeeds.
				if(lastLoginStatus == LoginStatus.NotSigned || (lastLoginStatus == LoginStatus.Error && canTryLoginOnLoginError())) {
					showLeaderboardId = lbId;
					getGameLib().authenticateUser(); //try again
				} else {
					onGSShowError();
				}
			}
		}

		public void cancelGetAchievementsImages() {
			if(isLoggedInGameServices()) {
				getGameLib().cancelGetAchievementsImages();
			}
		}

		public void getAchievements(Action<UserInfo, List<Achievement>> achievementsCB, Action<string, byte[]> achievementsImagesCB) {
			if(isLoggedInGameServices()) {
				getGameLib().getAchievements(delegate(List<Achievement> list) {
					// Login is checked again when the list arrives; if the user signed out
					// meanwhile, the caller gets nulls and any image downloads still running are
					// cancelled.
					if(isLoggedInGameServices()) {
						achievementsCB(getGameLib().getUserInfo(), list);
					} else {
						achievementsCB(null, null);
						cancelGetAchievementsImages();
					}
				}, achievementsImagesCB);
			}
		}

		public void getScores(string leaderboardId, bool friends, int skip, int limit, Action<bool, bool, Score, List<Score>> cb) {
			// The local player's score is fetched first and the page of scores only after that
			// succeeds; failure at either step gives false with no data.
			getGameLib().getScoreForLocalPlayer(leaderboardId, friends, delegate(Score currentScore, bool s) {
				if(s) {
					getGameLib().getScores(leaderboardId, friends, skip, limit, delegate(bool status, bool hasMore, List<Score> scores) {
						if(status) {
							cb(true, hasMore, currentScore, scores);
						} else {
							cb(false, false, null, null);
						}
					});
				} else {
					cb(false, false, null, null);
				}
			});
		}

		public bool gamesServicesSingleLeaderboardsAndAchievementsButton() {
			return getPlatform() == NComm.Platform.iOS && isPlatformTV();
		}

		public bool gamesServicesShouldDisableGameButtons() {
			// Game buttons stay enabled only on the Amazon games variant.
			if(isVariantAmazon(gamesVariant)) {
				return false;
			}
			return true;
		}

		public bool mustShowGamesServicesLoginLogoutButtons() {
			if(hasGameServices()) {
				switch(getPlatform()) {
				case NComm.Platform.Android:
					if(getGamesVariant() == Misc.PLATFORM_VARIANT_PLAY) {
						return true;
					}
					break;
				case NComm.Platform.ThirdParty:
					if(storeVariant == Misc.PLATFORM_VARIANT_FACEBOOK) {
						return true;
					}
					break;
				case NComm.Platform.WSA:
					return true;
				}
			}
			return false;
		}

		public bool gamesServicesLogoutButtonChangesUser() {
			return getPlatform() == NComm.Platform.WSA;
		}

		protected void gamesServicesLogin() {
			// A retry starts authentication and the login callback later clears toggleLoginCB. An
			// error that cannot be retried (iOS, OSX) clears the pending toggle here and shows the
			// error alert.
			if(lastLoginStatus == LoginStatus.NotSigned || (lastLoginStatus == LoginStatus.Error && canTryLoginOnLoginError())) {
				getGameLib().authenticateUser(); //try again
			} else if(lastLoginStatus == LoginStatus.Error) {
				if(toggleLoginCB != null) {
					toggleLoginCB();
					toggleLoginCB = null;
				}
				onGSShowError();
			}
		}

		protected bool canTryLoginOnLoginError() {
			switch(getPlatform()) {
			case NComm.Platform.iOS:
			case NComm.Platform.OSX:
				return false;
			}
			return true;
		}

		protected void gamesServicesLogout() {
			if(isLoggedInGameServices()) {
				getGameLib().logoutUser();
			}
		}

		protected void submitScore(string leaderboardId, int score) {
			if(isLoggedInGameServices()) {
				getGameLib().setScore(leaderboardId, score);
			}
			// The Facebook score is always submitted, even when game services are not signed in.
			getMisc().fbSetScore(score);
		}

		protected virtual string getWSAAchievementsEventPrefix() {
			throw new Exception("BaseCore::getWSAAchievementsEventPrefix() not implemented");
		}

		protected bool reportAchievement(string achievementId, string fbAchievementId, int progress, bool useLegacyAPI, Action<bool> cb) {
			// The Facebook achievement is reported only when a Facebook id is given and progress
			// reaches at least 100.
			if(fbAchievementId != null && progress >= 100) {
				getMisc().fbReportAchievement(fbAchievementId);
			}
			if(isLoggedInGameServices()) {
				if(achievements != null) {
					Achievement a;
					achievements.TryGetValue(achievementId, out a);
					// A report is skipped when the cached progress already equals the new value.
					// The method returns true whenever game services are signed in, whether or not
					// a report was sent.
					if(a == null || a.getProgress() != progress) {
						String achId;
						// With the legacy API on WSA, the id is prefixed with
						// getWSAAchievementsEventPrefix(), which subclasses must override or this
						// throws.
						if(useLegacyAPI && getPlatform() == NComm.Platform.WSA) {
							achId = getWSAAchievementsEventPrefix() + achievementId;
						} else {
							achId = achievementId;
						}
						getGameLib().reportAchievement(achId, progress, useLegacyAPI, delegate(bool status) {
							if(status) {
								if(a == null) {
									achievements[achievementId] = a = new Achievement(achievementId, progress);
								}
								a.setProgress(progress);
								// The report callback fires only when progress is exactly 100, and
								// onReportAchievement also needs a loadable image and a registered
								// callback.
								if(progress == 100) {
									onReportAchievement(a);
								}
							}
							cb(status);
						});
					}
				}
				return true;
			}
			return false;
		}

		public Dictionary<string, Achievement> getAchievements() {
			return achievements;
		}

		public UserInfo getGameServicesUserProfile() {
			return getGameLib().getUserInfo();
		}

		public void setGamesServicesLoginStatusCB(Action<bool> cb) {
			gamesServicesLoginStatusCB = cb;
		}

		public void gamesServicesShowUserProfile(string id) {
			getGameLib().showUserProfile(id);
		}

		public bool canShowGamesServicesUserProfile() {
			return hasGameServices() && getPlatform() == NComm.Platform.WSA;
		}

		protected virtual void onGSLoginStatus(LoginStatus status, bool willLoadAchievementsLater) {
			// A pending toggle callback is cleared before the status callback runs, so a toggle
			// started from inside the status callback is not blocked.
			if(toggleLoginCB != null) {
				toggleLoginCB();
				toggleLoginCB = null;
			}
			callGamesServicesLoginStatusCB(status);
		}
	
		protected virtual void callGamesServicesLoginStatusCB(LoginStatus status) {
			if(gamesServicesLoginStatusCB != null) {
				gamesServicesLoginStatusCB(status == LoginStatus.Signed);
			}
		}

		public void showAlert(string title, string msg, string okBut, string cancelBut, Action<bool> cb) {
			// When a generic alert callback is set, it gets the title and message with a null byte
			// array and the native alert is not shown.
			if(genericAlertCB != null) {
				genericAlertCB(title, msg, null);
			} else {
				getMisc().showAlert(title, msg, okBut, cancelBut, cb);
			}
		}

		protected void openStorePage(bool openInEmbeddedWindow, bool openAppIfInstalled, MarketInfo mi) {
			getStore().openStorePage(mi, openInEmbeddedWindow, openAppIfInstalled);
		}

		protected MarketInfo getMarketInfo(string protocol, string iOSId, string OSXId, string androidId, string fbId, string fbNamespace, string tizenId, string uwpMarketId) {
			// iOS and OSX use store type 1 with their own ids. Android chooses the store type from
			// storeVariant: 2 gives 3, 5 gives 7 and anything else gives 2. WSA uses 5, ThirdParty
			// with store variant 4 uses 6, and Tizen uses 9 with the Android and Tizen ids.
			switch(platform) {
			case NComm.Platform.iOS:
				return new MarketInfo(MarketInfo.STORE_APPLE, protocol, iOSId);
			case NComm.Platform.OSX:
				return new MarketInfo(MarketInfo.STORE_APPLE, protocol, OSXId);
			case NComm.Platform.Android:
				int marketType;
				switch(storeVariant) {
				case Misc.PLATFORM_VARIANT_AMAZON:
					marketType = MarketInfo.STORE_AMAZON;
					break;
				case Misc.PLATFORM_VARIANT_SAMSUNG:
					marketType = MarketInfo.STORE_SAMSUNG;
					break;
				default:
					marketType = MarketInfo.STORE_PLAY;
					break;
				}
				return new MarketInfo(marketType, androidId);
			case NComm.Platform.WSA:
				return new MarketInfo(MarketInfo.STORE_WSA, protocol, uwpMarketId);
			case NComm.Platform.ThirdParty:
				if(getStoreVariant() == Misc.PLATFORM_VARIANT_FACEBOOK) {
					return new MarketInfo(MarketInfo.STORE_FB, fbId, fbNamespace);
				}
				break;
			case NComm.Platform.Tizen:
				return new MarketInfo(MarketInfo.STORE_TIZEN, androidId, tizenId);
			}
			// Reached for Other and for ThirdParty store variants other than 4.
			throw new Exception("Unknown platform");
		}
	}
}
