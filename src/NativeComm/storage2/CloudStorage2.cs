/*
 * Keeps one named save store per signed-in player and keeps it in step with the cloud copy held by
 * GameLib and with any extra storage providers. A user change resets the state and reloads, then
 * waits for the first cloud answer, re-requesting on a timer and retrying errors with growing
 * delays. Incoming cloud copies are decrypted off the main thread and merged into local data
 * through the conflict callback, then force-committed. Further copies that arrive meanwhile are
 * queued and replayed one at a time. The generation counters setUserTimeoutIndex and
 * onDataNotReceivedRetryIndex are bumped to invalidate pending timers, and checkInNewUserOrNotSame
 * aborts stale callbacks.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using NativeComm.components;
using NativeComm.core;
using NativeComm.storage2.providers;
using NativeComm.util;
using NativeComm.components.gamelib;

using fastJSON;

using Crypt = global::WSA.util.Crypt;
using BGTask = global::WSA.util.BGTask;



namespace NativeComm.storage2 {
	
	public class CloudStorage2 : Storage2 {
		
		/// <summary>
		/// Caps how many trailing characters of the user id getPassword mixes into the password.
		/// </summary>
		private const int					PASS_LEN							= 3;
		
		/// <summary>
		/// Starting delay for retrying a failed load; each failure multiplies it by 1.15, so 30,
		/// 34.5, 39.675 seconds.
		/// </summary>
		private const int					DEFAULT_RELOAD_SECONDS				= 30;
		/// <summary>
		/// Key of a stored flag showing that the local data has already been moved to the cloud
		/// once.
		/// </summary>
		private const string				PREF_MIGRATED						= "__mgrt__fi1963--";
		
		
		private readonly GameLib			gLib;
		private readonly Action<CloudStorage2, bool>	onDataUpdated;
		private readonly Action<CloudStorage2, Dictionary<string,object>>	onHasConflictCB;
		/// <summary>
		/// One-shot callback: sendInitialDataLoadEvent fires it once and then nulls it, after which
		/// onDataUpdated is used instead.
		/// </summary>
		private Action<CloudStorage2> 					onInitialDataLoad;
		private readonly List<BaseStorageProvider>		providers;
		
		
		private bool 				hasInitialUserSet		= false;
		private UserInfo 			currentUser;
		private bool 				inUserChange			= false;
		private bool 				newUserSet				= false;
		private UserInfo 			newUser					= null;
		/// <summary>
		/// Generation counter: a waiting timer captures its value and does nothing if it has
		/// changed since.
		/// </summary>
		private int					setUserTimeoutIndex		= 0;
		private bool 				receivedFirstDataForUser= false;
		private int					onDataNotReceivedRetryIndex 	= 0;
		private float				onDataNotReceivedReloadSeconds 	= DEFAULT_RELOAD_SECONDS;
		
		private int					currentDataIndex		= 0;
		
		/// <summary>
		/// While true, non-forced saves are skipped and new copies from onConflict are queued in
		/// pendingConflicts.
		/// </summary>
		private bool 				inConflict 				= false;
		private PendingConflicts	pendingConflicts;

		private Dictionary<string,object>	oldData					= null;

		
		public CloudStorage2(
			string name, 
			string pass,
			bool isLegacyRW,
			BaseCore core, 
			Action<CloudStorage2,bool> onDataUpdated, 
			Action<CloudStorage2,Dictionary<string,object>> onHasConflictCB,
			Action<CloudStorage2> onInitialDataLoad,
			List<BaseStorageProvider> providers = null
		) 
		: base(name, pass, isLegacyRW)
		{
			this.gLib			= core.getGameLib();
			this.onDataUpdated	= onDataUpdated;
			this.onHasConflictCB= onHasConflictCB;
			this.onInitialDataLoad = onInitialDataLoad;
			this.providers		= providers;

			if(providers != null) {
				foreach(BaseStorageProvider provider in providers) {
					provider.init(core, (providerData, providerUser) => onStorageData(providerData, providerUser), getName());
				}
			}

			gLib.setSavedGameCB(name, sd => onStorageData(sd.sData, sd.isOK, sd.userId, sd.index, null),
				(conflictDataList, userId) => onConflict(new ConflictData(conflictDataList, null), true, userId));
		}

		/// <summary>
		/// Waits a second and checks canLoadData again, because a user change or conflict may start
		/// during the wait.
		/// </summary>
		public override void onResume() {
			base.onResume();
			if(canLoadData()) {
				ThreadBehaviour.waitForSeconds(1f, ()=> {
					if(canLoadData()) {
						gLib.loadStorageData(getName(), currentUser.id, useLegacyAPI(), true);
					}
				});
			}
		}
		

		public void mergeOther(string key, object value) {
			if(get(key, (object)null) == null) {
				set(key, value);
			}
		}

		/// <summary>
		/// value must be a boxed bool, or the cast throws; only that accepted state is ever
		/// written.
		/// </summary>
		public void mergeBool(string key, object value, bool acceptedState) {
			if(acceptedState == (bool)value) {
				set(key, acceptedState);
			}
		}

		public void mergeBiggerInt(string key, object value) {
			int currVal	= get(key, 0);
			int newVal	= toInt(value);
			if(newVal > currVal) {
				set(key, newVal);
			}
		}

		/// <summary>
		/// Stamps live under key + "-t". A positive incoming stamp wins only if newer: local 100,
		/// incoming 120 is taken. Without a usable incoming stamp, the value is taken only if there
		/// is no local stamp yet.
		/// </summary>
		public void mergeTimedValue(string key, Dictionary<string,object> newData) {
			object newVal;
			if(!newData.TryGetValue(key, out newVal)) {
				return;
			}

			string timeKey		= key + "-t";
			int currValTime		= get(timeKey, 0);

			object newValTimeObj;
			if(newData.TryGetValue(timeKey, out newValTimeObj)) {
				int newValTime	= toInt(newValTimeObj);
				if(newValTime > 0) {
					if(newValTime > currValTime) {
						setTimedValue(key, newVal);
					}
					return;
				}
			} 
			
			if(currValTime == 0) {
				setTimedValue(key, newVal);
			}
		}

		protected override bool canLoadData() {
			if(
				!base.canLoadData() 
				|| inUserChange 
				|| inConflict 
				|| !receivedFirstDataForUser 
				|| !hasCloudSync() 
				|| currentUser == null
			) {
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// Re-setting the current user drops any queued change, and a call during a change is
		/// queued and replayed by checkInNewUserOrNotSame. Without cloud sync and the legacy API,
		/// the user is swapped without a reload.
		/// </summary>
		public void setUser(UserInfo uInfo) {
			if(isSameUser(currentUser, uInfo != null ? uInfo.id : null) && hasInitialUserSet ) {
				newUser    = null;
				newUserSet = false;
				return;
			}
			
			if(inUserChange) {
				newUser		= uInfo;
				newUserSet	= true;
				return;
			}

			if(hasInitialUserSet && !useLegacyAPI() && !hasCloudSync()) {
				currentUser = uInfo;
				setProvidersMainUser(uInfo, false);
				return;
			}
			
			// Bumping both counters cancels timers left from the previous user, and the retry
			// delay starts over.
			onDataNotReceivedRetryIndex++;
			setUserTimeoutIndex++;
			onDataNotReceivedReloadSeconds = DEFAULT_RELOAD_SECONDS;

			//handles migration from local to cloud
			oldData = null;
			if(useLegacyAPI() || hasCloudSync()) {
				// Migration runs only from no user to a user when local data exists. The flag is
				// committed with that data, and the copy in oldData is used by onStorageData if
				// the cloud has nothing.
				if(currentUser == null && uInfo != null && getData() != null && !get(PREF_MIGRATED, false)) {
					set(PREF_MIGRATED, true);
					oldData = getData();
					commit();
				}
			}
			
			
			hasInitialUserSet	= true;
			inUserChange		= true;
			receivedFirstDataForUser = false;
			
			inConflict			= false;
			pendingConflicts	= null;
			
			// Pending commits belong to the previous user, so their flags are dropped before the
			// reload.
			clearNeedsToCommitFlag();
			clearInCommitFlag();
			
			currentUser			= uInfo;
			

			
			loadStorageData(uInfo, ()=> {
			
				// Returns if another user was queued or set during the load; the check may itself
				// start that user's change.
				if(checkInNewUserOrNotSame(currentUser, uInfo)) {
					return;
				}


				setUserStep2(uInfo);


				
				
			});

			
		}

		private void setUserStep2(UserInfo uInfo) {
			if(hasCloudSync()) {
				if(uInfo != null) {
					// Local data can be shown at once only when no initial-load callback is
					// waiting for the cloud answer.
					if(onInitialDataLoad == null && hasData()) {
						onDataUpdated.Invoke(this, true);
					}
					setUserChangeFirstDataRequestTimeout(uInfo);
				} else {
					sendDataUpdatedEventFromUserChanged();
				}
			} else {
				sendDataUpdatedEventFromUserChanged();
			}
			// Providers are told about the change here as well as in the quick path of setUser.
			setProvidersMainUser(uInfo, true);
		}

		private void setProvidersMainUser(UserInfo uInfo, bool hasDataChange) {
			if(providers != null) {
				foreach(BaseStorageProvider provider in providers) {
					provider.setMainUser(uInfo, hasDataChange);
				}
			}
		}

		/// <summary>
		/// Asks GameLib for data and re-asks every 15 seconds until onStorageData or onConflict
		/// bumps the counter. On each timeout a waiting initial-load callback fires, so the game is
		/// not held up.
		/// </summary>
		private void setUserChangeFirstDataRequestTimeout(UserInfo uInfo) {
			setUserTimeoutIndex++;
			int localSetUserTimeoutIndex = setUserTimeoutIndex;
			ThreadBehaviour.waitForSeconds(15f, ()=> {
				if(checkInNewUserOrNotSame(currentUser, uInfo) || localSetUserTimeoutIndex != setUserTimeoutIndex ) {
					return;
				}
				
				//fetch timeout
				if(onInitialDataLoad != null) {
					sendDataUpdatedEventFromUserChanged();
				}
				
				setUserChangeFirstDataRequestTimeout(uInfo);
			});
			
			gLib.loadStorageData(getName(), uInfo.id, useLegacyAPI(), false);
		}


		/// <param name="doEncrypt">should encrypt</param>
		/// <param name="pass">pass, can be null to disable storage encryption</param>
		protected override void onPreEncryptDataWorkerThread(UserInfo uInfo, string sData, bool doEncrypt, string pass, int commitIndex) {
			// Runs on a worker thread for each commit and gives each available provider its own
			// copy. If encryption throws, that provider gets nothing this time.
			if(sData == null || providers == null) {
				return;
			}

			foreach(BaseStorageProvider provider in providers) {
				if(provider.isAvailable()) {

					string newStorageData = null;
					if(doEncrypt && pass != null) {
						try {
							newStorageData	= Crypt.encrypt(sData, getPassword(provider.getCryptUser(), pass, true));
						} catch(Exception) {}
					} else {
						newStorageData	= sData;
					}
					
					// Unchanged copies are skipped. The hand-off checks the commit index again, so
					// a newer commit wins.
					if(newStorageData != null && newStorageData != provider.getData()) {
						ThreadBehaviour.run(()=> {
							if(provider.isAvailable() && !hasWrongCommitIndex(commitIndex)) {
								provider.setNewData(uInfo, newStorageData);
							}
						});
					}
					
				}
			}
		}

		protected override void saveData(UserInfo uInfo, bool forced, bool resolve, int commitIndex, Action<string,bool> cb) {
			
			if(!forced && inConflict) {
				return;
			}
			
			
			// Always saves for the current user, whatever user was passed in.
			uInfo				= currentUser;
			base.saveData(uInfo, forced, resolve, commitIndex, (sData, hasChanges) => {
				if(hasWrongCommitIndex(commitIndex)) {
					return;
				}
				
				if(checkInNewUserOrNotSame(currentUser, uInfo)) {
					return;
				}
				
				if(checkHasPendingConflicts(uInfo, resolve)) {
					return;
				}
				
				
				// Before the first cloud answer, a non-forced save stays local so it cannot
				// overwrite cloud data that has not been merged yet.
				if(!receivedFirstDataForUser && !forced) {
					cb.Invoke(sData, hasChanges);
					return;
				} else if(!hasChanges && !resolve) {
					onFinishConflictCheck(uInfo, false);
					cb.Invoke(sData, hasChanges);
					return;
				} else if(uInfo == null || !hasCloudSync()) {
					onFinishConflictCheck(uInfo, forced);
					cb.Invoke(sData, hasChanges);
					return;
				}
				
				// currentDataIndex is the index last reported by GameLib, so the upload is tied to
				// the copy that was last seen.
				gLib.setStorageData(getName(), sData, resolve, currentDataIndex, uInfo.id, useLegacyAPI(), (status)=> {
					if(checkInNewUserOrNotSame(currentUser, uInfo)) {
						return;
					}
					
					//pending should be added in gLib.setSavedGameCB
					if(checkHasPendingConflicts(uInfo, false)) {
						return;
					}
					
					
					onFinishConflictCheck(uInfo, forced);
					cb.Invoke(sData, hasChanges);
				});

			});
		}

		
		/// <summary>
		/// Provider data has no index of its own, so the current user and current index are
		/// assumed.
		/// </summary>
		private void onStorageData(string sData, UserInfo decryptUser) {
			if(!hasInitialUserSet) {
				return;
			}
			onStorageData(sData, true, currentUser != null ? currentUser.id : null, currentDataIndex, decryptUser);
		}
		
		
		private void onStorageData(string sData, bool isOK, string userId, int dataIndex, UserInfo decryptUser) {
			if(checkInNewUserOrNotSame(currentUser, userId)) {
				return;
			}

			// Any answer, good or bad, cancels the first-data timeout loop and any waiting retry.
			setUserTimeoutIndex++;
			onDataNotReceivedRetryIndex++;
			currentDataIndex	= dataIndex;

			//in case of real error, just move forward
			if(isOK) {
				//no data at all
				if(sData == null) {
					// A successful empty answer means the cloud has nothing for this user, so
					// migrated old data or an empty store becomes the first data.
					bool hasInitialData	= false;
					if(oldData != null) {
						setData(currentUser, oldData);
						oldData = null;
						hasInitialData	= true;
					} else if(!hasData()) {
						hasInitialData	= true;
						setData(currentUser, new Dictionary<string,object>());
					}
					sendDataUpdatedEventFromDataResult(currentUser, hasInitialData);

					return;
				}


				oldData = null;
				
				// Even a single copy goes through the conflict path so it is decrypted and merged,
				// not written over local data.
				onConflict(new ConflictData(sData, decryptUser), false, userId);
				
			} else {
				//initially got data error, force empty state
				if(inUserChange) {
					if(!hasData()) {
						setData(currentUser, new Dictionary<string,object>());
					}
					sendDataUpdatedEventFromUserChanged();
				}
				
				//retry
				if(!receivedFirstDataForUser) {
					int localOnDataNotReceivedRetryIndex = onDataNotReceivedRetryIndex;
					ThreadBehaviour.waitForSeconds(onDataNotReceivedReloadSeconds, ()=> {
						if(
							checkInNewUserOrNotSame(currentUser, userId) 
							|| localOnDataNotReceivedRetryIndex != onDataNotReceivedRetryIndex
						) {
							return;
						}
						gLib.loadStorageData(getName(), userId, useLegacyAPI(), false);
					});
					
					onDataNotReceivedReloadSeconds *= 1.15f;
				}
				
				
			}
			
		}


		private void onConflict(ConflictData conflictDataContainer, bool isRealConflict, string userId) {
			if(checkInNewUserOrNotSame(currentUser, userId)) {
				return;
			}
			
			// A copy arriving during a merge is queued, and hasRealConflicts stays set for the
			// rest of the queue.
			if(inConflict) {
				if(pendingConflicts == null) {
					pendingConflicts	= new PendingConflicts();
				}
				if(isRealConflict) {
					pendingConflicts.hasRealConflicts	= true;
				}
				pendingConflicts.conflicts.Add(conflictDataContainer);
				return;
			}

			setUserTimeoutIndex++;
			onDataNotReceivedRetryIndex++;
			inConflict			= true;
			
			UserInfo uInfo		= currentUser;
			
			// Decryption runs on a background task, and copies that fail to decrypt are dropped.
			// The result is passed back through ThreadBehaviour.run, where the user is checked
			// again.
			BGTask.Run(()=> {
				List<Dictionary<string,object>> dd = new List<Dictionary<string,object>>(conflictDataContainer.dataList.Count);
				foreach(object data in conflictDataContainer.dataList) {
					Dictionary<string,object> dataDict = decryptData(uInfo, (string)data, conflictDataContainer.cryptUser);
					if(dataDict != null) {
						dd.Add(dataDict);
					}
				}
				
				ThreadBehaviour.run(()=> {
					if(checkInNewUserOrNotSame(currentUser, uInfo)) {
						return;
					}
					
					if(dd.Count > 0) {
						onConflictStep2(dd, isRealConflict, uInfo);
					} else {
						onFinishConflictCheck(uInfo, false);
						return;
					}
				});
				
			});
		}

		private void onConflictStep2(List<Dictionary<string,object>> conflicts, bool isRealConflict, UserInfo uInfo) {
			// With no local data, a single copy is adopted as it is. With several, the first
			// becomes the base and the rest are merged into it.
			if(!hasData()) {
				if(conflicts.Count == 1) {					
					setData(uInfo, conflicts[0]);
					onFinishConflictCheck(uInfo, true);
					return;
				}
				
				setData(uInfo, conflicts[0]);
				conflicts.RemoveAt(0);
			}
			
			foreach(Dictionary<string,object> data in conflicts) {
				// A throwing merge callback is ignored so the remaining copies are still merged.
				try {
					onHasConflictCB.Invoke(this, data);
				} catch(Exception) {
				}
			}
			
			
			
			
			if(checkHasPendingConflicts(uInfo, false)) {
				return;
			}
			
			// Commits the merged result; queued copies are handled first, and their merge ends in
			// a commit of its own.
			forceCommit(isRealConflict);
		}

		private void onFinishConflictCheck(UserInfo uInfo, bool hasNewData) {
			//this should theoretically not happen, but adding it here, just to be safe
			if(checkHasPendingConflicts(uInfo, false)) {
				return;
			}
			
			inConflict = false;
			sendDataUpdatedEventFromDataResult(uInfo, hasNewData);
		}

		/// <summary>
		/// Takes the oldest queued copy and clears inConflict first, or onConflict would queue it
		/// again instead of merging it.
		/// </summary>
		private bool checkHasPendingConflicts(UserInfo uInfo, bool forceRealConflictsFromResolve) {
			//check if there are any pending conflicts awaiting, 
			//call onConflict again if that happens, otherwise finish conflict check
			if(pendingConflicts != null && pendingConflicts.conflicts.Count > 0) {
				inConflict 					= false;
				ConflictData conflictData	= pendingConflicts.conflicts[0];
				pendingConflicts.conflicts.RemoveAt(0);
				onConflict(conflictData, forceRealConflictsFromResolve || pendingConflicts.hasRealConflicts, uInfo != null ? uInfo.id : null);
				return true;
			}
			return false;
		}
		
		private void sendDataUpdatedEventFromDataResult(UserInfo uInfo, bool hasNewData) {
			// Cleared before the user check so that a queued user change can start instead of
			// being queued again.
			inUserChange				= false;
			if(checkInNewUserOrNotSame(currentUser, uInfo)) {
				return;
			}
			
			receivedFirstDataForUser	= true;
			if(onInitialDataLoad != null) {
				sendInitialDataLoadEvent();
			} else if(hasNewData) {
				onDataUpdated.Invoke(this, false);
			}
		}

		private void sendDataUpdatedEventFromUserChanged() {
			inUserChange				= false;
			
			if(onInitialDataLoad != null) {
				sendInitialDataLoadEvent();
				return;
			}

			onDataUpdated.Invoke(this, true);
		}

		private void sendInitialDataLoadEvent() {
			if(onInitialDataLoad != null) {
				onInitialDataLoad.Invoke(this);
				onInitialDataLoad		= null;
			}
		}

		private bool checkInNewUserOrNotSame(UserInfo uInfo1, UserInfo uInfo2) {
			return checkInNewUserOrNotSame(uInfo1, uInfo2 != null ? uInfo2.id : null);
		}
		
		/// <summary>
		/// Returns true to make the caller stop, either because a queued user change was just
		/// started or because the result belongs to another user.
		/// </summary>
		private bool checkInNewUserOrNotSame(UserInfo uInfo1, string userId) {
			if(newUserSet) {
				//force user change
				inUserChange				= false;
				UserInfo newUserB 			= newUser;
				newUser						= null;
				newUserSet					= false;
				setUser(newUserB);
				return true;
			} 
			
			if(!isSameUser(uInfo1, userId)) {
				return true;
			}
			
			return false;
		}
		
		protected override void loadStorageData(UserInfo uInfo, Action cb) {
			// With cloud sync, the local load waits until a user has been set at least once; note
			// that the current user is loaded, not uInfo.
			if(!hasCloudSync() || hasInitialUserSet) {
				base.loadStorageData(currentUser, cb);
			} else {
				//noop
				cb.Invoke();
			}
		}
		
		/// <summary>
		/// Two missing users count as the same user.
		/// </summary>
		private static bool isSameUser(UserInfo uInfo1, string userId) {
			if(uInfo1 == null && userId == null) {
				return true;
			}
			if(uInfo1 != null && userId != null && uInfo1.id == userId) {
				return true;
			}

			return false;
		}


		protected override string getName(UserInfo uInfo, string bName, bool force) {
			if(uInfo != null && (force || useLegacyAPI() || hasCloudSync())) {
				// Slashes, backslashes and colons become underscores and semicolons are removed,
				// so name "save" with id "a/b;c" gives "save_ua_bc".
				string id = uInfo.id.Replace("/", "_").Replace("\\", "_").Replace(":","_").Replace(";", "");
				return bName+"_u"+id;
			}
			return base.getName(uInfo, bName, force);
		}

		protected override string getPassword(UserInfo uInfo, string p, bool force) {
			// Drops the first n characters of p and adds the last n of the id, with n at most
			// PASS_LEN. For id "abcdef" and p "secretpw" this gives "retpw" + "def".
			if(uInfo != null && (force || (!hasCloudOnlyData() && (useLegacyAPI() || hasCloudSync()) ))) {
				int usedPassLen	= uInfo.id.Length;
				if(usedPassLen > PASS_LEN) {
					usedPassLen	= PASS_LEN;
				}
				return p.Substring(usedPassLen) + uInfo.id.Substring(uInfo.id.Length - usedPassLen);
			}
			return p;
		}

	}
	


	
	/// <summary>
	/// Copies that came in during a merge, in arrival order; hasRealConflicts marks that one of
	/// them was a real conflict.
	/// </summary>
	internal class PendingConflicts {
		public readonly List<ConflictData>	conflicts		= new List<ConflictData>();
		public bool							hasRealConflicts;
	}
	

	internal class ConflictData {
		public readonly List<object>	dataList;
		
		/// <summary>
		/// User whose password decrypts these copies: the provider's user for provider data, null
		/// for GameLib data.
		/// </summary>
		public readonly UserInfo		cryptUser;
		
		
		public ConflictData(List<object> dataList, UserInfo cryptUser) {
			this.dataList	= dataList;
			this.cryptUser	= cryptUser;
		}
		
		public ConflictData(object data, UserInfo cryptUser) {
			this.dataList	= new List<object>(1);
			this.dataList.Add(data);
			this.cryptUser	= cryptUser;
		}
		
	}
}
