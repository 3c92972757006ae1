/*
 * Holds one named store of settings as a dictionary in memory, loads it once at startup and writes
 * it back when asked. masterInit sets up every store for the platform and calls init on each one,
 * and its callback fires once all of them have loaded; until a store has loaded, every read or
 * write on it throws. Loading reads the player preferences or a file, then decrypts and parses the
 * data off the calling thread. Saving takes a snapshot of the dictionary, serializes and encrypts
 * it on a worker, and writes only when the text has changed. commit lets only one save run at a
 * time and folds extra requests into a single follow-up save, and subclasses hook in through the
 * virtual methods.
 */
using NativeComm.components.gamelib;
using NativeComm.util;
using System;
using System.Collections.Generic;
using UnityEngine;
using WSA.util;

namespace NativeComm.storage2 {

    public class Storage2 {

        /// <summary>
        /// Live values. setData replaces the whole dictionary on each load, and get and set use it
        /// only while no load is running.
        /// </summary>
        private Dictionary<string, object> data;
        /// <summary>
        /// Last text that was loaded or written, kept so that writes of unchanged data can be
        /// skipped. It is null after a failed load or save, so the next save always writes.
        /// </summary>
        private string serializedData;
        private readonly string name;
        private readonly string pass;
        private bool inited = false;

        private bool saveInPrefs;
        private bool doEncrypt;
        private readonly bool isLegacyRW;
        private string path;
        private string prefsName;

        /// <summary>
        /// inCommit marks a save in flight, and needsToCommit records that commit was called during
        /// it, so one more save follows.
        /// </summary>
        private bool inCommit = false;
        private bool needsToCommit = false;
        /// <summary>
        /// While this is true, set is ignored and get returns the default, because data is about to
        /// be replaced.
        /// </summary>
        private bool inDataLoad = false;
        private bool isCloudSyncAvailable;
        private bool hasCloudOnlyUserData;

        private bool hasSetData = false;

        /// <summary>
        /// Raised by one for each save. Each save callback compares the value it captured, so only
        /// the latest save's completion changes the flags.
        /// </summary>
        private int commitIndex = 0;

        public Storage2(string name, string pass, bool isLegacyRW){
            this.name = name;
            this.pass = pass;
            this.isLegacyRW = isLegacyRW;
		}

        /// <summary>
        /// Loading is allowed only when no save is running or queued and no load is already under
        /// way.
        /// </summary>
        protected virtual bool canLoadData(){
            return !inCommit && !needsToCommit && !inDataLoad;
        }

        public virtual void onResume(){}

        protected bool useLegacyAPI(){
            return isLegacyRW;
        }

        public string getName(){
            return name;
        }

        /// <summary>
        /// Lets subclasses tell that a save they are handling has been overtaken by a newer one.
        /// </summary>
        protected bool hasWrongCommitIndex(int index){
            return index != commitIndex;
        }

        /// <summary>
        /// Starts a save at once even if one is running, and drops any queued request. The new
        /// index makes the running save's callback return early, so only this save clears inCommit.
        /// For example, commit takes index 1 and forceCommit takes index 2; when save 1 finishes it
        /// sees 1 != 2 and does nothing.
        /// </summary>
        protected void forceCommit(bool resolve){
            checkInited();
            inCommit = true;
            clearNeedsToCommitFlag();
            commitIndex++;
            int cIndex = commitIndex;
            saveData(null, true, resolve, cIndex, delegate(string sData, bool hasChanges) {
                if (cIndex != commitIndex){
                    return;
                }
                clearInCommitFlag();
                if (needsToCommit){
                    clearNeedsToCommitFlag();
                    commit();
                }
            });
        }

        /// <summary>
        /// Calls made while a save runs are combined: three calls during one save set needsToCommit
        /// three times and lead to a single follow-up save. Calls made during a load are dropped
        /// and also clear any queued request.
        /// </summary>
        public void commit(){
            checkInited();
            if (inDataLoad){
                needsToCommit = false;
                return;
            }
            if (inCommit){
                needsToCommit = true;
                return;
            }
            inCommit = true;
            commitIndex++;
            int cIndex = commitIndex;
            saveData(null, false, false, cIndex, delegate(string sData, bool hasChanges) {
                // A newer save has started, so the flags are left to its callback.
                if (cIndex != commitIndex){
                    return;
                }
                clearInCommitFlag();
                if (needsToCommit){
                    clearNeedsToCommitFlag();
                    commit();
                }
            });
        }

        protected void clearNeedsToCommitFlag(){
            needsToCommit = false;
        }

        protected void clearInCommitFlag(){
            inCommit = false;
        }

        public Storage2 set(string key, object value){
            return set(key, value, false);
        }

        public Storage2 setTimedValue(string key, object value){
            return set(key, value, true);
        }

        private Storage2 set(string key, object value, bool timed){
            checkInited();
            if (inDataLoad){
                return this;
            }
            data[key] = value;
            if (timed){
                // Stores, under the key plus "-t", the whole seconds between the local time now
                // and a fixed reference moment. Convert.ToInt32 rounds away the fractional
                // seconds.
                data[key + "-t"] = Convert.ToInt32((DateTime.Now - new DateTime(2017, 10, 1)).TotalSeconds);
            }
            return this;
        }

        public object get(string key, object def){
            checkInited();
            if (inDataLoad){
                return def;
            }
            object val;
            if (data.TryGetValue(key, out val)){
                return val;
            } else {
                return def;
            }
        }

        /// <summary>
        /// Goes through toInt so that a stored Int64 is narrowed to int.
        /// </summary>
        public int get(string key, int def){
            return toInt(get(key, (object)def));
        }

        public long get(string key, long def){
            return Convert.ToInt64(get(key, (object)def));
        }

        public bool get(string key, bool def){
            return (bool)get(key, (object)def);
        }

        public int toInt(Dictionary<string, object> d, string k, int def){
            object val;
            if (d.TryGetValue(k, out val)){
                return toInt(val);
            } else {
                return def;
            }
        }

        /// <summary>
        /// An Int64 is narrowed with Convert.ToInt32, which throws OverflowException outside the
        /// int range; any other value is unboxed as int.
        /// </summary>
        public int toInt(object o){
            if (o is Int64){
                return Convert.ToInt32((Int64)o);
            } else {
                return (int)o;
            }
        }

        /// <summary>
        /// Every accessor calls this, and inited is set only after the first load completes in
        /// init.
        /// </summary>
        private void checkInited(){
            if (!inited){
                throw new Exception("Storage not inited (" + getName() + ")");
            }
        }

        public static void masterInit(Dictionary<string, Storage2> encSt, bool isCloudSyncAvailable, bool hasCloudOnlyUserData, Action cb){
            Dictionary<string, Storage2>.ValueCollection storages = encSt.Values;
            int storagesCnt = storages.Count;
            if (storagesCnt > 0){
                // The count and the total are kept in an array so the shared delegate can raise
                // the count. cb runs once, when the last store reports that it has loaded.
                int[] loadCounts = {
                    0,
                    storagesCnt
                };
                Action acb = delegate {
                    ++loadCounts[0];
                    if (loadCounts[0] == loadCounts[1]){
                        cb();
                    }
                };
                RuntimePlatform platform = Application.platform;
                // On tvOS and WebGL the data goes to the player preferences, and on every other
                // platform to files. Encryption is always on.
                bool sInPrefs = (platform == RuntimePlatform.tvOS || platform == RuntimePlatform.WebGLPlayer);
                bool encrypt = true;
				foreach (Storage2 s in storages){
                    s.baseInit(sInPrefs, encrypt, isCloudSyncAvailable, hasCloudOnlyUserData);
                    s.init(acb);
                }
            } else {
                cb();
            }
        }

        private void baseInit(bool sInPrefs, bool encrypt, bool isCloudSyncAvailable, bool hasCloudOnlyUserData){
            saveInPrefs = sInPrefs;
            doEncrypt = encrypt;
            this.isCloudSyncAvailable = isCloudSyncAvailable;
            this.hasCloudOnlyUserData = hasCloudOnlyUserData;
            // For a store named game, the prefs key is st_game, and for file storage
            // getStoragePath gives persistentDataPath/st_game.
            prefsName = "st_" + name;
            path = Application.persistentDataPath + "/";
        }

        /// <summary>
        /// Marks the store inited only after the first load finishes, then reports to the counter
        /// in masterInit.
        /// </summary>
        protected virtual void init(Action cb){
            loadStorageData(null, delegate {
                inited = true;
                cb();
            });
        }

        protected virtual void loadStorageData(UserInfo uInfo, Action cb){
            hasSetData = false;
            // The store of a cloud-only user starts empty and local storage is not read.
            if (uInfo != null && isCloudSyncAvailable && hasCloudOnlyUserData){
                data = new Dictionary<string, object>();
                cb();
                return;
            }
            inDataLoad = true;
            string n = getName(uInfo, prefsName, false);
            if (saveInPrefs){
                string pData = PlayerPrefs.GetString(n);
                decryptDataBackground(uInfo, pData, true, true, cb);
            } else {
                string storagePath = getStoragePath(uInfo, n);
                // When the read is asynchronous, its callback asks for decryption on a background
                // task. Otherwise the read already runs inside BGTask.Run, so decryption continues
                // on that thread.
                if (BGTask.isStorageAsync()){
                    BGTask.readStorage(storagePath, isLegacyRW, n, delegate(String result) {
                        decryptDataBackground(uInfo, result, true, false, cb);
                    });
                } else {
                    BGTask.Run(delegate {
                        BGTask.readStorage(storagePath, isLegacyRW, n, delegate(String result) {
                            decryptDataBackground(uInfo, result, false, false, cb);
                        });
                    });
                }
            }
        }

        /// <summary>
        /// The callback receives the saved text, or null, and whether the text differed from the
        /// last one. It always runs through ThreadBehaviour.run.
        /// </summary>
        protected virtual void saveData(UserInfo uInfo, bool forced, bool resolve, int commitIndex, Action<string, bool> cb){
            onDataPreCommit();
            // The copy is taken on the calling thread, so the worker serializes a snapshot that
            // later calls to set cannot change.
            Dictionary<string, object> dp = new Dictionary<string, object>(data.Count);
            deepCopyDict(data, dp);
            BGTask.Run(delegate {
                String sData = null;
                try {
                    sData = fastJSON.JSON.Instance.ToJSON(dp);
                } catch (Exception){}
                onPreEncryptDataWorkerThread(uInfo, sData, doEncrypt, pass, commitIndex);
                if (sData != null){
                    if (doEncrypt){
                        // Encryption runs only when pass is set, and a failed encryption makes
                        // this save report null.
                        if (pass != null){
                            try {
                                sData = Crypt.encrypt(sData, getPassword(uInfo, pass, false));
                            } catch (Exception){
                                sData = null;
                            }
                        }
                    }
                    if (sData != null){
                        // Data of a cloud-only user is not written locally; cb receives the text
                        // and whether it differs from the last one.
                        if (uInfo != null && isCloudSyncAvailable && hasCloudOnlyUserData){
                            bool dataChanged = (serializedData != sData);
                            ThreadBehaviour.run(delegate {
                                serializedData = sData;
                                cb(sData, dataChanged);
                            });
                        } else {
                            string n = getName(uInfo, prefsName, false);
                            if (saveInPrefs){
                                // Unchanged text skips the write and reports hasChanges as false.
                                if (sData != serializedData){
                                    ThreadBehaviour.run(delegate {
                                        serializedData = sData;
                                        PlayerPrefs.SetString(n, sData);
                                        cb(sData, true);
                                    });
                                } else {
                                    ThreadBehaviour.run(delegate {
                                        cb(sData, false);
                                    });
                                }
                            } else {
                                if (serializedData != sData){
                                    BGTask.saveStorage(getStoragePath(uInfo, n), sData, isLegacyRW, n, delegate(bool saved) {
                                        // serializedData is updated only once saveStorage reports
                                        // the write, so a failed one is written again.
                                        ThreadBehaviour.run(delegate {
                                            if (saved){
                                                serializedData = sData;
                                            }
                                            cb(sData, true);
                                        });
                                    });
                                } else {
                                    ThreadBehaviour.run(delegate {
                                        cb(sData, false);
                                    });
                                }
                            }
                        }
                    } else {
                        ThreadBehaviour.run(delegate {
                            serializedData = null;
                            cb(null, false);
                        });
                    }
                } else {
                    ThreadBehaviour.run(delegate {
                        serializedData = null;
                        cb(null, false);
                    });
                }
            });
        }

        protected virtual void onPreEncryptDataWorkerThread(UserInfo uInfo, string sData, bool doEncrypt, string pass, int commitIndex){}

        private string getStoragePath(UserInfo uInfo, string n){
            return (path + n);
        }

        protected Dictionary<string, object> getData(){
            return data;
        }

        /// <summary>
        /// Clears inDataLoad so that set and get work again, and records that a load has delivered
        /// data.
        /// </summary>
        protected void setData(UserInfo uInfo, Dictionary<string, object> d){
            this.inDataLoad = false;
            this.hasSetData = true;
            data = d;
            onNewDataLoaded(uInfo);
        }

        protected bool hasData(){
            return hasSetData;
        }

        private void decryptDataBackground(UserInfo uInfo, String sData, bool doEnterBackground, bool noDataReturnInSameThread, Action cb){
            // noDataReturnInSameThread is true only on the prefs path, which calls this on the
            // thread that started the load. File reads come back through a background callback, so
            // their completion goes through ThreadBehaviour.run.
            if (sData == null){
                if (noDataReturnInSameThread){
                    serializedData = sData;
                    setData(uInfo, new Dictionary<string, object>());
                    cb();
                } else {
                    ThreadBehaviour.run(delegate {
                        serializedData = sData;
                        setData(uInfo, new Dictionary<string, object>());
                        cb();
                    });
                }
            } else {
                if (doEnterBackground){
                    BGTask.Run(delegate {
                        decryptDataBackground2(uInfo, sData, cb);
                    });
                } else {
                    decryptDataBackground2(uInfo, sData, cb);
                }
            }
        }

        private void decryptDataBackground2(UserInfo uInfo, String sData, Action cb){
            Dictionary<string, object> dd = decryptData(uInfo, sData, null);
            ThreadBehaviour.run(delegate {
                // A failed decrypt or parse gives an empty store and a null serializedData, so the
                // next commit always writes.
                if (dd == null){
                    serializedData = null;
                    dd = new Dictionary<string, object>();
                } else {
                    serializedData = sData;
                }
                setData(uInfo, dd);
                cb();
            });
        }

        protected virtual void onNewDataLoaded(UserInfo uInfo){}

        protected virtual void onDataPreCommit(){}

        /// <summary>
        /// Returns null when decryption throws, when parsing fails, or when the JSON is not an
        /// object, since the cast is inside the try. A non-null decryptUser supplies the password,
        /// with force set to true.
        /// </summary>
        protected Dictionary<string, object> decryptData(UserInfo uInfo, string sData, UserInfo decryptUser){
            if (sData != null){
                if (doEncrypt){
                    if (pass != null){
                        try {
                            sData = Crypt.decrypt(sData, getPassword((decryptUser != null) ? decryptUser : uInfo, pass, decryptUser != null));
                        } catch (Exception){
                            return null;
                        }
                    }
                }
                if (sData != null){
                    try {
                        return (Dictionary<string, object>)fastJSON.JSON.Instance.Parse(sData);
                    } catch (Exception){}
                }
            }
            return null;
        }

        /// <summary>
        /// The base hooks return the name and the password unchanged; overrides also receive uInfo
        /// and force.
        /// </summary>
        protected virtual string getName(UserInfo uInfo, string n, bool force){
            return n;
        }

        protected virtual string getPassword(UserInfo uInfo, string ps, bool force){
            return ps;
        }

        protected bool hasCloudSync(){
            return isCloudSyncAvailable;
        }

        protected bool hasCloudOnlyData(){
            return hasCloudOnlyUserData;
        }

        /// <summary>
        /// Nested dictionaries and lists are rebuilt recursively; all other values, strings
        /// included, are shared with the original.
        /// </summary>
        private static void deepCopyDict(Dictionary<string, object> d, Dictionary<string, object> dp){
            Dictionary<string, object> dc;
            foreach (KeyValuePair<string, object> o in d){
                if (o.Value is Dictionary<string, object>){
                    Dictionary<string, object> od = (Dictionary<string, object>)o.Value;
                    dc = new Dictionary<string, object>(od.Count);
                    dp[o.Key] = dc;
                    deepCopyDict(od, dc);
                } else if (o.Value is List<object>){
                    List<object> ol = (List<object>)o.Value;
                    List<object> lc = new List<object>(ol.Count);
                    dp[o.Key] = lc;
                    deepCopyList(ol, lc);
                } else {
                    dp[o.Key] = o.Value;
                }
            }
        }
        
        /// <summary>
        /// Follows the same rules as deepCopyDict and keeps the element order.
        /// </summary>
        private static void deepCopyList(List<object> d, List<object> dd){
            Dictionary<string, object> dc;
            foreach (object o in d){
                if (o is Dictionary<string, object>){
                    Dictionary<string, object> od = (Dictionary<string, object>)o;
                    dc = new Dictionary<string, object>(od.Count);
                    dd.Add(dc);
                    deepCopyDict(od, dc);
                } else if (o is List<object>){
                    List<object> ol = (List<object>)o;
                    List<object> lc = new List<object>(ol.Count);
                    dd.Add(lc);
                    deepCopyList(ol, lc);
                } else {
                    dd.Add(o);
                }
            }
        }
    }
}
