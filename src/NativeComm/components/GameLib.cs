/*
 * Bridges a native game-services channel, covering login, turn-based matches, friends,
 * leaderboards, achievements, cloud storage, events and presence. Each public method packs its
 * arguments into a command number, a request id, two integer slots and an optional string-keyed
 * dictionary, and hands them to send. When a reply is expected, it first registers callbacks with
 * addCallbacks, which yields the request id. Replies return through handleCommand, which switches
 * on the R_ codes and passes each to a handler that builds TBGameInfo, UserInfo, Score,
 * Achievement or StorageData objects and calls the callback at index 0 (success) or 1 (error) for
 * that id. Login, storage and achievement-image replies instead go to delegates stored earlier by
 * initLogin, setSavedGameCB and getAchievements.
 */
using System;
using static System.Convert;
using System.Collections.Generic;
using NativeComm.util;
using NativeComm.components.gamelib;
using WSA.util;

namespace NativeComm.components {
	/// <summary>
	/// Outgoing command numbers and reply numbers are separate spaces whose values do not line up
	/// (LOAD_GAMES is 4, R_LOAD_GAMES is 3), so a new operation needs a send constant, a reply
	/// constant and a case in handleCommand.
	/// </summary>
	public class GameLib : BaseComp
	{
		/// <summary>
		/// Kinds of error passed to turn-based error callbacks: CANCEL comes only from a
		/// create-game reply of type MATCH_CANCEL, and OTHER covers every other failure.
		/// </summary>
		public enum TBErr { CANCEL, OTHER }		

		public const int LOGIN_NO = 3;

		/// <summary>
		/// Values for the photoSize argument of initLogin and getPlayerInfo, sent in the first
		/// integer slot.
		/// </summary>
		public const int PHOTO_SIZE_NONE   = 0;
		public const int PHOTO_SIZE_SMALL  = 1;
		public const int PHOTO_SIZE_NORMAL = 2;

		/// <summary>
		/// Create-game reply type that onTBGameResult maps to TBErr.CANCEL, while type 2 maps to
		/// OTHER and type 1 to success.
		/// </summary>
		private const int MATCH_CANCEL  = 3;
		public const int PLAYER_OUT_WON  = 1;
		public const int PLAYER_OUT_LOST = 2;
		public const int PLAYER_OUT_TIE  = 3;

		
		/// <summary>
		/// Outgoing command numbers, passed as the first argument of send.
		/// </summary>
		private const int INIT_LOGIN      = 1;
		private const int AUTH_USER       = 2;
		private const int CREATE_TB_GAME  = 3;
		private const int LOAD_GAMES      = 4;
		private const int GET_PLAYER_INFO = 5;
		private const int GET_TB_GAME_DATA = 6;
		private const int TB_SEND_MOVE     = 7;
		private const int TB_END_MATCH     = 8;
		private const int TB_NUDGE         = 9;
		private const int TB_RESP_INVITE   = 10;
		private const int TB_REMATCH       = 11;
		private const int TB_REMOVE_GAME   = 12;
		private const int TB_QUIT_OUT      = 13;
		private const int LOAD_FRIENDS     = 14;
		private const int FRIENDS_REQUEST  = 15;

		private const int SET_SCORE         = 16;
		private const int GET_SCORE         = 17;
		private const int SHOW_SCORES       = 18;
		private const int LOAD_ACHIEVEMENTS = 19;
		private const int REPORT_ACHIEVEMENT= 20;
		private const int GET_FRIENDS_BEST_SCORE = 21;
		private const int SHOW_ACHIEVEMENTS = 22;
		private const int LOGOUT_USER        = 23;
		private const int IS_AVAILABLE       = 24;
		private const int GET_SCORES        = 25;
		private const int GET_STORAGE_DATA  = 26;
		private const int SET_STORAGE_DATA  = 27;
		private const int SHOW_USER_PROFILE = 28;
		private const int IS_STORAGE_AVAILABLE = 29;

		private const int SEND_EVENT        = 30;
		private const int SET_PRESENCE      = 31;
		private const int CANCEL_ACHIEVEMENTS_IMAGES = 32;

		/// <summary>
		/// Reply command numbers matched by handleCommand.
		/// </summary>
		private const int R_LOGIN       = 1;                
		private const int R_CREATE_TB_GAME   = 2; 
		private const int R_LOAD_GAMES      = 3; 
		private const int R_GET_PLAYER_INFO = 4;  
		private const int R_GET_TB_GAME_DATA = 5; 
		private const int R_TB_SEND_MOVE     = 6; 
		private const int R_TB_TURN_EVENT    = 7; 
		private const int R_TB_END           = 8; 
		private const int R_TB_END_MATCH     = 9; 
		private const int R_TB_REQUEST_MATCH = 10; 
		private const int R_TB_ACCEPT_INVITE = 11;  
		private const int R_TB_NUDGE         = 12;  
		private const int R_TB_RESP_INVITE   = 13;   
		private const int R_TB_REMATCH       = 14;   
		private const int R_TB_REMOVE_GAME   = 15;    
		private const int R_TB_QUIT_OUT      = 16;     
		private const int R_LOAD_FRIENDS     = 17;      
		private const int R_FRIENDS_REQUEST  = 18;       

		private const int R_GET_SCORE         = 19;      
		private const int R_LOAD_ACHIEVEMENTS = 20;       
		private const int R_GET_FRIENDS_BEST_SCORE = 21; 
		private const int R_REPORT_ACHIEVEMENT = 22;      
		private const int R_IS_AVAILABLE       = 23;      
		private const int R_GET_SCORES         = 24;       
		private const int R_GET_STORAGE_DATA   = 25;       
		private const int R_RESOLVE_STORAGE_CONFLICT = 26; 
		private const int R_SET_STORAGE_DATA   = 27;       
		private const int R_IS_STORAGE_AVAILABLE = 28;     
		private const int R_SHOW_ACHIEVEMENTS    = 29;     
		private const int R_GET_ACHIEVEMENTS_IMAGES  = 30; 
		
		/// <summary>
		/// Set by initLogin and called by loginResult with the login state, the forced flag, the
		/// previous user and the invalid-client flag.
		/// </summary>
		private Action<int, bool, UserInfo, bool> loginStatus;
		/// <summary>
		/// Last user from a login reply with state 1; any other state clears it to null.
		/// </summary>
		private UserInfo currentUser;
		/// <summary>
		/// Callbacks per storage name, created lazily by setSavedGameCB together with
		/// storageConflictCB; storage replies are matched by their n entry, and a reply for a name
		/// with no entry is dropped.
		/// </summary>
		private Dictionary<string, Action<StorageData>> storageDataCB;
		private Dictionary<string, Action<List<object>, string>> storageConflictCB;
		/// <summary>
		/// Image callback and generation counter: each getAchievements or
		/// cancelGetAchievementsImages call bumps the counter, and image replies carrying any other
		/// index are ignored.
		/// </summary>
		private Action<string, byte[]> achievementsImagesCB;
		private int achievementsImagesIndex = 0;
		
		public GameLib(int commId, NComm nComm) : base(commId, nComm) {
		}
		
		/// <summary>
		/// Registering a name again replaces both of its callbacks; the two dictionaries are
		/// created together, so they are both null or both present.
		/// </summary>
		public void setSavedGameCB(string name, Action<StorageData> cb, Action<List<object>, string> conflictCB) {
			if (storageDataCB == null) {
				storageDataCB = new Dictionary<string, Action<StorageData>>();
				storageConflictCB = new Dictionary<string, Action<List<object>, string>>();
			}
			storageDataCB[name] = cb;
			storageConflictCB[name] = conflictCB;
		}
		
		/// <summary>
		/// A single callback is registered at index 0, and the R_IS_AVAILABLE reply calls it with
		/// arg1 == 1.
		/// </summary>
		public void isAvailable(Action<bool> cb) {
			int reqId = addCallbacks(cb);
			send(IS_AVAILABLE, reqId);
		}
		
		public UserInfo getUserInfo() {
			return currentUser;
		}
		

		/// <summary>
		/// Uses request id 0 because login replies are not routed by id but to the stored delegate,
		/// which therefore has to be set before any R_LOGIN reply arrives.
		/// </summary>
		public void initLogin(Action<int, bool, UserInfo, bool> loginStatus, int photoSize) {
			this.loginStatus = loginStatus;

			send(INIT_LOGIN, 0, photoSize, 0, null);
		}

		public void authenticateUser() {
			send(AUTH_USER, 0);
		}

		public void logoutUser() {
			send(LOGOUT_USER, 0);
		}

		/// <summary>
		/// The player counts use the integer slots, while group and mask go into the dictionary as
		/// gr and ms; ids and msg are left out when null. onTBGameResult passes this instance to
		/// whichever callback fires.
		/// </summary>
		public void createTurnBasedGame(int minPlayers, int maxPlayers, string message, uint group, uint mask, List<object> ids,
			Action<GameLib, TBGameInfo> onSuccess, Action<GameLib, TBErr> onError) {

			Dictionary<string, object> data = new Dictionary<string, object>();
			data["gr"] = group;
			data["ms"] = mask;
			if (ids != null) {
				data["ids"] = ids;
			}
			if (message != null) {
				data["msg"] = message;
			}

			int reqId = addCallbacks(onSuccess, onError);			
			send(CREATE_TB_GAME, reqId, minPlayers, maxPlayers, data);
		}
		
		/// <summary>
		/// Success takes a TBGameInfo at index 0 and error is parameterless at index 1, matching
		/// onTBRematch.
		/// </summary>
		public void rematch(string gameId, Action<TBGameInfo> onSuccess, Action onError) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["g"] = gameId;

			int reqId = addCallbacks(onSuccess, onError);
			send(TB_REMATCH, reqId, 0, 0, data);
		}

		/// <summary>
		/// A success reply with no dictionary yields an empty list, not null, through onLoadGames.
		/// </summary>
		public void loadTurnBasedGames(Action<GameLib, List<TBGameInfo>> onLoadTBSuccess, Action<GameLib, TBErr> onLoadTBError) {
			int reqId = addCallbacks(onLoadTBSuccess, onLoadTBError);
			send(LOAD_GAMES, reqId);
		}

		/// <summary>
		/// Success receives only the user list; any reply type other than 1 calls the error
		/// callback with this instance and TBErr.OTHER.
		/// </summary>
		public void getPlayerInfo(List<string> playerIds, int photoSize, Action<List<UserInfo>> onPlayerInfoSuccess, Action<GameLib, TBErr> onPlayerInfoError) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data.Add("i", playerIds);

			int reqId = addCallbacks(onPlayerInfoSuccess, onPlayerInfoError);
			send(GET_PLAYER_INFO, reqId, photoSize, 0, data);
		}

		/// <summary>
		/// Success receives the Base64-decoded bytes of the reply's d entry, or null when that
		/// entry is null.
		/// </summary>
		public void getTBGameData(string gameId, Action<byte[]> onGameDataSuccess, Action<GameLib, TBErr> onGameDataError) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data.Add("i", gameId);

			int reqId = addCallbacks(onGameDataSuccess, onGameDataError);
			send(GET_TB_GAME_DATA, reqId, 0, 0, data);
		}

		/// <summary>
		/// Move bytes travel as a Base64 string under md. Convert.ToBase64String throws
		/// ArgumentNullException on null, so moveData must be an array; an empty array encodes to
		/// an empty string. This is the send overload without integer slots.
		/// </summary>
		public void tbSendMove(string gameId, List<int> nextParticipants, long timeout, string message,
				byte[] moveData, Action<TBGameInfo> onTBSendSuccess, Action onTBSendError) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["g"] = gameId;
			data["n"] = nextParticipants;
			data["t"] = timeout;
			data["md"] = ToBase64String(moveData);
			if (message != null) {
				data["ms"] = message;
			}

			int reqId = addCallbacks(onTBSendSuccess, onTBSendError);
			send(TB_SEND_MOVE, reqId, data);
		}

		/// <summary>
		/// gameData follows the same Base64 rule as tbSendMove; playerStates goes under p
		/// unchanged.
		/// </summary>
		public void tbEndMatch(string gameId, byte[] gameData, string message, List<int> playerStates,
		                       Action<TBGameInfo> onTBEndSuccess, Action onTBEndError) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["g"] = gameId;
			data["gd"] = ToBase64String(gameData);
			data["p"] = playerStates;
			if (message != null) {
				data["ms"] = message;
			}

			int reqId = addCallbacks(onTBEndSuccess, onTBEndError);
			send(TB_END_MATCH, reqId, data);
		}

		/// <summary>
		/// Unlike the other turn-based calls, message is stored even when null; the single status
		/// callback receives arg1 == 1.
		/// </summary>
		public void tbNudge(string gameId, List<int> players, string message, Action<bool> onStatus) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["g"] = gameId;
			data["p"] = players;
			data["m"] = message;
			
			int reqId = addCallbacks(onStatus);
			send(TB_NUDGE, reqId, data);
		}		
		
		
		/// <summary>
		/// The accept flag travels as 1 or 0 in the first slot; on success the callback may get
		/// null when the reply lacks an i entry.
		/// </summary>
		public void tbRespInvite(string gameId, bool accept, Action<TBGameInfo> onSuccess, Action onError) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["g"] = gameId;

			int reqId = addCallbacks(onSuccess, onError);
			send(TB_RESP_INVITE, reqId, accept ? 1 : 0, 0, data);
		}
		
		/// <summary>
		/// Both callbacks are parameterless; onTBRemoveGame picks index 0 or 1 from arg1.
		/// </summary>
		public void removeGame(string gameId, Action onSuccess, Action onError) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["g"] = gameId;

			int reqId = addCallbacks(onSuccess, onError);
			send(TB_REMOVE_GAME, reqId, 0, 0, data);
		}

		/// <summary>
		/// outcome is passed unchanged in the first integer slot.
		/// </summary>
		public void quitOutOfTurn(string gameId, int outcome, Action onSuccess, Action onError) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["g"] = gameId;

			int reqId = addCallbacks(onSuccess, onError);
			send(TB_QUIT_OUT, reqId, outcome, 0, data);
		}
		
		/// <summary>
		/// Success yields the friend ids as strings, an empty list when the reply has none.
		/// </summary>
		public void loadFriends(Action<List<string>> onSuccess, Action onError) {
			int reqId = addCallbacks(onSuccess, onError);
			send(LOAD_FRIENDS, reqId, 0, 0, null);
		}

		/// <summary>
		/// The single callback fires on every reply and gets no success flag.
		/// </summary>
		public void friendsRequest(List<string> ids, Action onFinished) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["f"] = ids;

			int reqId = addCallbacks(onFinished);
			send(FRIENDS_REQUEST, reqId, 0, 0, data);
		}

		/// <summary>
		/// No callbacks and request id 0; the score travels in the first integer slot.
		/// </summary>
		public void setScore(string leaderboardId, int score) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["l"] = leaderboardId;
	
			send(SET_SCORE, 0, score, 0, data);
		}

		/// <summary>
		/// The friends flag becomes 1 or 0 in the first slot; the callback gets a null Score
		/// whenever the status is false or the reply has no dictionary.
		/// </summary>
		public void getScoreForLocalPlayer(string leaderboardId, bool friends, Action<Score, bool> onScore) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["l"] = leaderboardId;
			
			int reqId = addCallbacks(onScore);
			send(GET_SCORE, reqId, friends ? 1 : 0, 0, data);
		}
		
		public void showScores(string leaderboardId) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["l"] = leaderboardId;
			
			send(SHOW_SCORES, 0, 0, 0, data);
		}
		
		/// <summary>
		/// The image flag is 1 to load and 2 to skip, not 1 and 0 as elsewhere; imgIndex is the
		/// generation number that image replies must echo to be accepted.
		/// </summary>
		public void loadAchievements(Action<List<Achievement>> cb, bool loadImages, int imgIndex) {
			int reqId = addCallbacks(cb);
			
			send(LOAD_ACHIEVEMENTS, reqId, loadImages ? 1 : 2, imgIndex, null);
		}
		
		/// <summary>
		/// percent goes in the dictionary and the legacy flag in the first integer slot.
		/// </summary>
		public void reportAchievement(string aId, int percent, bool useLegacyAPI, Action<bool> cb) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["a"] = aId;
			data["p"] = percent;
			
			int reqId = addCallbacks(cb);			
			send(REPORT_ACHIEVEMENT, reqId, useLegacyAPI ? 1 : 0, 0, data);
		}
		
		public void getFriendsBestScore(string leaderboardId, Action<Score, bool> cb) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["l"] = leaderboardId;
			
			int reqId = addCallbacks(cb);	
			send(GET_FRIENDS_BEST_SCORE, reqId, 0, 0, data);
		}
		
		public void showAchievements(Action<bool> cb) {
			int reqId = addCallbacks(cb);
			send(SHOW_ACHIEVEMENTS, reqId);
		}
		
		/// <summary>
		/// friends is sent as the string f or an empty string, and skip and limit fill the two
		/// integer slots; the callback gets (status, hasMore, scores), with scores null on failure.
		/// </summary>
		public void getScores(string leaderboardId, bool friends, int skip, int limit, Action<bool, bool, /* status, hasMore */ List<Score>> cb) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["l"] = leaderboardId;
			data["f"] = friends ? "f" : "";
	
			int reqId = addCallbacks(cb);
			send(GET_SCORES, reqId, skip, limit, data);
		}
		
		/// <summary>
		/// No request id is registered: the result reaches the callbacks registered for name
		/// through setSavedGameCB, so that registration must exist for the reply to be seen.
		/// </summary>
		public void loadStorageData(string name, string userId, bool useLegacyAPI, bool forceReload) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["n"] = name;
			data["i"] = userId;
			
			send(GET_STORAGE_DATA, 0, useLegacyAPI ? 1 : 0, forceReload ? 1 : 0, data);
		}
		
		/// <summary>
		/// The legacy flag here is a dictionary key added only when true, while resolve and
		/// dataIndex take the integer slots.
		/// </summary>
		public void setStorageData(string name, string sData, bool resolve, int dataIndex, string userId, bool useLegacyAPI, Action<bool> cb) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["n"] = name;
			data["s"] = sData;
			data["u"] = userId;
			if (useLegacyAPI) {
				data["l"] = 1;
			}
			
			int reqId = addCallbacks(cb);
			send(SET_STORAGE_DATA, reqId, resolve ? 1 : 0, dataIndex, data);
		}
		
		public void showUserProfile(string id) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["u"] = id;
			
			send(SHOW_USER_PROFILE, 0, data);
		}

		public void isCloudStorageAvailable(Action<bool> cb) {
			int reqId = addCallbacks(cb);
			send(IS_STORAGE_AVAILABLE, reqId, 0, 0, null);
		}
		
		/// <summary>
		/// inc goes in the first integer slot; dimensions and measurements are stored even when
		/// null.
		/// </summary>
		public void sendEvent(string name, Dictionary<string, object> dimensions, Dictionary<string, object> measurements, int inc) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["n"] = name;
			data["d"] = dimensions;
			data["m"] = measurements;
			
			send(SEND_EVENT, 0, inc, 0, data);
		}
		
		/// <summary>
		/// activeInTitle travels as 1 or 0 in the first slot.
		/// </summary>
		public void setPresence(bool activeInTitle, string pId, List<string> tokens) {
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["p"] = pId;
			data["t"] = tokens;
			
			send(SET_PRESENCE, 0, activeInTitle ? 1 : 0, 0, data);
		}

		/// <summary>
		/// Bumps the generation before loading, so image replies from earlier loads are dropped.
		/// For example, two calls in a row send indexes 1 then 2, and a late image reply carrying 1
		/// is ignored once the counter is 2. The image callback is replaced, not added to.
		/// </summary>
		public void getAchievements(Action<List<Achievement>> achievements, Action<string, byte[]> achievementsImagesCB) {
			this.achievementsImagesIndex += 1;
			this.achievementsImagesCB = achievementsImagesCB;
			loadAchievements(achievements, true, this.achievementsImagesIndex);
		}
		
		/// <summary>
		/// Moves the counter past the current generation locally before sending, so image replies
		/// still in flight for the old index are dropped here whatever the native side does; the
		/// new index goes in the first slot.
		/// </summary>
		public void cancelGetAchievementsImages() {
			this.achievementsImagesIndex += 1;
			send(CANCEL_ACHIEVEMENTS_IMAGES, 0, this.achievementsImagesIndex, 0, null);
		}

		/// <summary>
		/// arg1 mostly carries the status, with 1 meaning success; arg2 carries extras such as the
		/// forced-sign flag, hasMore and the storage data index. Reply codes with no case are
		/// ignored.
		/// </summary>
		public override void handleCommand(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data) {
			switch (command) {		
				case R_LOGIN:
					loginResult(arg1, data, arg2 == 1);
					break;
				
				case R_CREATE_TB_GAME:
					onTBGameResult(arg1, reqId, data);
					break;
				
				case R_LOAD_GAMES:
					onLoadGames(data, arg1, reqId);
					break;
				
				case R_GET_PLAYER_INFO	:
					onGetPlayerInfo(data, arg1, reqId);
					break;
					
				case R_GET_TB_GAME_DATA:
					onTBGetGameData(data, arg1, reqId);
					break;
				
				case R_TB_SEND_MOVE:
					onTBSendMove(arg1, reqId, data);
					break;
				
				case R_TB_TURN_EVENT:
					onTBTurnEvent(data, arg1 == 1);
					break;
					
				case R_TB_END:
					onTBEnd(data);
					break;
					
				case R_TB_END_MATCH:
					onTBEndMatch(arg1, reqId, data);
					break;
					
				case R_TB_REQUEST_MATCH:
					onTBRequestMatch(data);
					break;
					
				case R_TB_NUDGE:
					onTBNudge(arg1 == 1, reqId);
					break;

				case R_TB_RESP_INVITE:
					onTBRespInvite(arg1 == 1, reqId, data);
					break;
					
				case R_TB_REMATCH:
					onTBRematch(arg1 == 1, reqId, data);
					break;
					
				case R_TB_REMOVE_GAME:
					onTBRemoveGame(arg1 == 1, reqId);
					break;
					
				case R_TB_QUIT_OUT:
					onTBQuitOut(arg1 == 1, reqId);
					break;

				case R_LOAD_FRIENDS:
					onFriendsLoaded(arg1 == 1, reqId, data);
					break;
					
				case R_FRIENDS_REQUEST:
					// This reply ignores arg1 and calls the single registered callback.
					getCallback<Action>(reqId, 0).Invoke();
					break;
					
				case R_GET_SCORE:
					onGetScore(data, arg1 == 1, reqId);
					break;
					
				case R_LOAD_ACHIEVEMENTS:
					onLoadAchievements(reqId, arg1 == 1, data);
					break;
				
				case R_GET_FRIENDS_BEST_SCORE:
					onGetFriendsBestScore(data, arg1 == 1, reqId);
					break;
				
				case R_REPORT_ACHIEVEMENT:
					// These replies share one pattern: a lone Action<bool> at index 0 receives
					// arg1 == 1.
					getCallback<Action<bool>>(reqId, 0).Invoke(arg1 == 1);
					break;
					
				case R_SHOW_ACHIEVEMENTS:
					getCallback<Action<bool>>(reqId, 0).Invoke(arg1 == 1);
					break;

				case R_IS_AVAILABLE:
					getCallback<Action<bool>>(reqId, 0).Invoke(arg1 == 1);
					break;

				case R_GET_SCORES:
					onGetScores(data, reqId, arg1 == 1, arg2 == 1);
					break;

				case R_GET_STORAGE_DATA:
					// Storage replies are routed by name, not by reqId; arg2 is the data index.
					onGetStorageData(data, arg1 == 1, arg2);
					break;

				case R_RESOLVE_STORAGE_CONFLICT:
					onResolveStorageConflict(data);
					break;

				case R_SET_STORAGE_DATA:
					getCallback<Action<bool>>(reqId, 0).Invoke(arg1 == 1);
					break;
					
				case R_IS_STORAGE_AVAILABLE:
					getCallback<Action<bool>>(reqId, 0).Invoke(arg1 == 1);
					break;
				case R_GET_ACHIEVEMENTS_IMAGES:
					// For image replies arg1 holds the generation index, not a status.
					onGetAchievementsImages(data, arg1);
					break;
			}
				

		}
		
		
		/// <summary>
		/// When ls is 1 and the new user has the same id as the current one, the stored user is
		/// refreshed and loginStatus is not called. A different or first user, or any other state
		/// (which clears the user), calls the delegate with the previous user; the new one is read
		/// through getUserInfo.
		/// </summary>
		private void loginResult(int ls, Dictionary<string, object> data, bool forcedSign) {
			UserInfo prev = this.currentUser;

			// The mere presence of a z key, whatever its value, marks the client as invalid.
			bool invalidClient = (data != null && data.ContainsKey("z"));
			if (ls == 1) {
				UserInfo ui = new UserInfo(data);
				if (this.currentUser != null && this.currentUser.id.Equals(ui.id)) {
					this.currentUser = ui;
					return;
				} else {
					this.currentUser = ui;
				}

			} else {
				this.currentUser = null;
			}

			this.loginStatus(ls, forcedSign, prev, invalidClient);
		}

		/// <summary>
		/// Types other than 1, 2 and 3 fire no callback.
		/// </summary>
		private void onTBGameResult(int type, int reqId, Dictionary<string, object> data) {
			switch (type) {
				case MATCH_CANCEL:
					getCallback<Action<GameLib, TBErr>>(reqId, 1)(this, TBErr.CANCEL);
					break;
				
				case 2:
					getCallback<Action<GameLib, TBErr>>(reqId, 1)(this, TBErr.OTHER);
					break;

				case 1:
					getCallback<Action<GameLib, TBGameInfo>>(reqId, 0)(this, new TBGameInfo(data));
					break;
				
				default:
					break;
			}

		}
		
		/// <summary>
		/// The foreach casts each entry of m to a dictionary, so every entry must be one; types
		/// other than 1 and 2 fire nothing.
		/// </summary>
		private void onLoadGames(Dictionary<string, object> data, int type, int reqId) {
			switch (type) {
				case 1:
					if (data != null) {
						List<object> games = (List<object>)data["m"];
						List<TBGameInfo> tbGames = new List<TBGameInfo>(games.Count);
						foreach (Dictionary<string, object> m in games) {
							tbGames.Add(new TBGameInfo(m));
						}
				
						getCallback<Action<GameLib, List<TBGameInfo>>>(reqId, 0)(this, tbGames);
					} else {
						getCallback<Action<GameLib, List<TBGameInfo>>>(reqId, 0)(this, new List<TBGameInfo>());
					}
					break;
				
				case 2:
					getCallback<Action<GameLib, TBErr>>(reqId, 1)(this, TBErr.OTHER);
					break;
			}
		}
		
		/// <summary>
		/// Any type other than 1 counts as failure.
		/// </summary>
		private void onGetPlayerInfo(Dictionary<string, object> data, int type, int reqId) {
			switch (type) {
				case 1:
				{
					List<object> users = (List<object>)data["u"];
					List<UserInfo> userInfo = new List<UserInfo>();
					foreach (Dictionary<string, object> u in users) {
						userInfo.Add(new UserInfo(u));
					}
					
					getCallback<Action<List<UserInfo>>>(reqId, 0)(userInfo);
				
					break;
				}
				
				default:
					getCallback<Action<GameLib, TBErr>>(reqId, 1)(this, TBErr.OTHER);
					break;
			}
		}
		
		private void onTBGetGameData(Dictionary<string, object> data, int type, int reqId) {
			switch (type) {
				case 1:
				{
					// A d entry mapped to null passes through as a null byte array.
					string md = (string)data["d"];
					byte[] bmd = null;
					if (md != null) {
						bmd = FromBase64String(md);
					}
					getCallback<Action<byte[]>>(reqId, 0)(bmd);
					break;
				}

				default:
					getCallback<Action<GameLib, TBErr>>(reqId, 1)(this, TBErr.OTHER);
					break;
			}
		}
		
		/// <summary>
		/// Type 1 builds a TBGameInfo from the whole reply dictionary; any other type calls the
		/// parameterless error callback.
		/// </summary>
		private void onTBSendMove(int type, int reqId, Dictionary<string, object> data) {
			switch (type) {
				case 1:
					getCallback<Action<TBGameInfo>>(reqId, 0)(new TBGameInfo(data));
					break;
					
				default:
					getCallback<Action>(reqId, 1)();
					break;
			}
		}
		
		private void onTBTurnEvent(Dictionary<string, object> data, bool becameActive) {
			
		}

		private void onTBEnd(Dictionary<string, object> data) {
			
		}

		private void onTBEndMatch(int type, int reqId, Dictionary<string, object> data) {
			switch (type) {
				case 1:
					getCallback<Action<TBGameInfo>>(reqId, 0)(new TBGameInfo(data));
					break;
					
				default:
					getCallback<Action>(reqId, 1)();
					break;			
			}
		}
		
		private void onTBRequestMatch(Dictionary<string, object> data) {
			
		}
		
		private void onTBNudge(bool state, int reqId) {
			getCallback<Action<bool>>(reqId, 0)(state);
		}
		
		/// <summary>
		/// A successful reply without an i entry still counts as success but passes null, so
		/// success callbacks must accept a null game.
		/// </summary>
		private void onTBRespInvite(bool isOK, int reqId, Dictionary<string, object> data) {
			if (isOK) {
				if (data != null && data.ContainsKey("i")) {
					getCallback<Action<TBGameInfo>>(reqId, 0)(new TBGameInfo(data));
				} else {
					getCallback<Action<TBGameInfo>>(reqId, 0)(null);
				}
			} else {
				getCallback<Action>(reqId, 1)();				
			}
		}
		
		private void onTBRematch(bool isOK, int reqId, Dictionary<string, object> data) {
			if (isOK) {
				getCallback<Action<TBGameInfo>>(reqId, 0)(new TBGameInfo(data));
			} else {
				getCallback<Action>(reqId, 1)();				
			}
		}
		
		private void onTBRemoveGame(bool isOK, int reqId) {
			if (isOK) {
				getCallback<Action>(reqId, 0)();
			} else {
				getCallback<Action>(reqId, 1)();				
			}
		}
		
		private void onTBQuitOut(bool isOK, int reqId) {
			if (isOK) {
				getCallback<Action>(reqId, 0)();
			} else {
				getCallback<Action>(reqId, 1)();				
			}
		}
		
		/// <summary>
		/// The foreach casts each entry to string; a null or empty f list gives an empty list
		/// rather than null.
		/// </summary>
		private void onFriendsLoaded(bool isOK, int reqId, Dictionary<string, object> data) {
			if (isOK) {
				List<object> friends = (List<object>)data["f"];
				List<string> fList;
				if (friends != null && friends.Count > 0) {
					fList = new List<string>(friends.Count);
					foreach (string f in friends) {
						fList.Add(f);
					}
				} else {
					fList = new List<string>();
				}
				
				getCallback<Action<List<string>>>(reqId, 0)(fList);
			} else {
				getCallback<Action>(reqId, 1)();
			}
		}
		
		private void onGetScore(Dictionary<string, object> data, bool status, int reqId) {
			Score s = null;
			if (status && data != null) {
				s = new Score(data);
			}
			getCallback<Action<Score, bool>>(reqId, 0)(s, status);
		}
		
		/// <summary>
		/// Failure gives the callback null rather than an empty list; the images for the
		/// achievements arrive separately through onGetAchievementsImages.
		/// </summary>
		private void onLoadAchievements(int reqId, bool status, Dictionary<string, object> data) {
			if (!status) {
				getCallback<Action<List<Achievement>>>(reqId, 0)(null);
				return;
			}
			
			List<Achievement> aList = new List<Achievement>();
			List<object> aData = (List<object>)data["l"];
			foreach (Dictionary<string, object> a in aData) {
				aList.Add(new Achievement(a));
			}
			
			getCallback<Action<List<Achievement>>>(reqId, 0)(aList);
		}
		
		private void onGetFriendsBestScore(Dictionary<string, object> data, bool status, int reqId) {
			Score s = null;
			if (status) {
				s = new Score(data);
			}
			getCallback<Action<Score, bool>>(reqId, 0)(s, status);		
		}
		
		/// <summary>
		/// hasMore is passed through even on failure, while scores stays null.
		/// </summary>
		private void onGetScores(Dictionary<string, object> data, int reqId, bool status, bool hasMore) {
			List<Score> scores = null;
			if (status) {
				List<object> list = (List<object>)data["l"];
				
				scores = new List<Score>(list.Count);
				foreach (Dictionary<string, object> sd in list) {
					scores.Add(new Score(sd));
				}
			}
			
			getCallback<Action<bool, bool, List<Score>>>(reqId, 0)(status, hasMore, scores);
		}
		
		/// <summary>
		/// A missing s entry still produces a StorageData, with null content, so the callback
		/// learns isOK and the data index either way.
		/// </summary>
		private void onGetStorageData(Dictionary<string, object> data, bool isOK, int dataIndex) {
			string name = (string)data["n"];
			Action<StorageData> cb;
			if (!storageDataCB.TryGetValue(name, out cb)) {
				return;
			}
			object sData;
			string userId = (string)data["i"];
			StorageData sd;
			if (data.TryGetValue("s", out sData)) {
				sd = new StorageData((string)sData, isOK, userId, dataIndex);
			} else {
				sd = new StorageData(null, isOK, userId, dataIndex);
			}
			cb(sd);
		}

		/// <summary>
		/// The l list and the i string go to the conflict callback as they are.
		/// </summary>
		private void onResolveStorageConflict(Dictionary<string, object> data) {
			string name = (string)data["n"];
			Action<List<object>, string> cb;
			if (!storageConflictCB.TryGetValue(name, out cb)) {
				return;
			}
			cb((List<object>)data["l"], (string)data["i"]);
		}
		
		/// <summary>
		/// The index is checked only on arrival: once a Base64 decode has started in the
		/// background, a later cancel or reload does not stop that image from being delivered.
		/// </summary>
		private void onGetAchievementsImages(Dictionary<string, object> data, int index) {
			// Ignore old tasks
			if (achievementsImagesIndex != index) {
				return;
			}
			
			
			string id = (string)data["i"];			
			object ao;
			
			if (data.TryGetValue("d", out ao)) {
				if (ao is string) {
					string ba64 = (string)ao;
					if (ba64 != null) {
						// Decoding runs on a background task, and the callback is then handed to
						// ThreadBehaviour.run instead of being called from the task.
						BGTask.Run(delegate() {
							byte[] a = FromBase64String(ba64);
							
							ThreadBehaviour.run(delegate() {
								achievementsImagesCB(id, a);
							});
						});
						return;
					}
				} else if (ao is byte[]) {
					// Raw bytes are delivered at once, with no decode.
					achievementsImagesCB(id, (byte[])ao);
					return;
				}
			}
			// Reached when d is absent or holds neither a string nor a byte array; the callback
			// then gets null for that id.
			achievementsImagesCB(id, null);
			
		}
	}
}
