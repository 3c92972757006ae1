/*
 * Answers outgoing requests locally instead of forwarding them: send picks a handler by component
 * and command, then replies through onNativeMessage with fixed test data. Several handlers keep a
 * per-instance call counter, so the first call gets a different status than later ones, and these
 * counters are never reset. Some replies are delayed through ThreadBehaviour.waitForSeconds
 * callbacks, and a few handlers send two messages in a fixed order. compileScore and getTestAvatar
 * supply the shared score entries and the image string.
 */
using System.Collections.Generic;
using NativeComm.util;

namespace NativeComm
{
	class Other : NComm
	{
		/// <summary>
		/// One call counter per handler, each starting at zero and only ever incremented, except
		/// testGetScores, which is set to 1 once. The special first-call reply therefore happens
		/// only once per instance.
		/// </summary>
		private int testGetScores, testGetAchievements, testLogin, testGetProduct, testBuyProduct, testGetProducts, testStoreAvailable;

		/// <summary>
		/// Registers nothing, because replies are produced directly inside send.
		/// </summary>
		protected override void initListener()
		{
		}

		/// <summary>
		/// A component and command pair that matches no case falls through both switches and
		/// produces no reply at all. Most replies echo reqId, but a few pass 0 instead.
		/// </summary>
		public override void send(int component, int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
		{
			switch (component)
			{
				case 5:
					switch (command)
					{
						case 7:
							onNativeMessage(5, 5, reqId, 2, 0, null);
							break;
					}
					break;
				case 1:
					switch (command)
					{
						case 1:
							onNativeMessage(1, 1, 0, 3, 0, null);
							break;
						case 2:
							// The counter rises before the check, so only the very first call gets
							// the short reply carrying just "z". Every later call adds the other
							// fields and sends status 1.
							testLogin++;
							var logInData = new Dictionary<string, object>();
							logInData["z"] = "1";
							if (testLogin == 1)
							{
								onNativeMessage(1, 1, 0, 2, 0, logInData);
								break;
							}
							logInData["i"] = "i12";
							logInData["n"] = "USER NAMEN";
							logInData["p"] = getTestAvatar();
							onNativeMessage(1, 1, 0, 1, 0, logInData);
							break;
						case 19:
							var forceReload = arg1 == 1;
							var completePercent = arg2;
							// Only forced reloads count toward the first-call reply, so a
							// non-forced request never uses it up.
							if (forceReload)
							{
								testGetAchievements++;
								if (testGetAchievements == 1)
								{
									onNativeMessage(1, 20, reqId, 2, 0, null);
									break;
								}
							}
							var gMap = new Dictionary<string, object>();
							var achievs = new List<object>();
							gMap["l"] = achievs;
							var achievement1 = new Dictionary<string, object>();
							achievement1["i"] = "id1";
							achievement1["p"] = 0;
							achievement1["n"] = "When you fail you know how to do it"; // Name
							achievement1["d"] = "Pop 2 red, 4 green, 6 yellow, 8 violet, and 10 blue bubbles in a single level"; // Description
							achievement1["x"] = "50"; // additional

							achievs.Add(achievement1);

							achievement1 = new Dictionary<string, object>();
							achievement1["i"] = "id2";
							achievement1["p"] = 100;
							achievement1["n"] = "Ach Name 2";
							achievement1["d"] = "Achievement description 2";
							achievement1["x"] = "100";

							achievs.Add(achievement1);

							achievement1 = new Dictionary<string, object>();
							achievement1["i"] = "id3";
							achievement1["p"] = 0;
							achievement1["s"] = 1;
							achievement1["n"] = "Secret";
							achievement1["d"] = "Secret description";
							achievement1["x"] = "--";

							achievs.Add(achievement1);

							onNativeMessage(1, 20, reqId, 1, 0, gMap);

							// After the list, a forced reload also sends a second message for id2,
							// with arg2 passed through unchanged as its fourth argument.
							if (forceReload)
							{
								gMap = new Dictionary<string, object>();
								gMap["i"] = "id2";
								gMap["d"] = getTestAvatar();
								onNativeMessage(1, 30, 0, completePercent, 0, gMap);
							}
							break;
						case 17:
							// An arg1 of 1 gets status 1 with no data, and any other value gets
							// the single TestPlayerB entry.
							if (arg1 == 1)
							{
								onNativeMessage(1, 19, reqId, 1, 0, null);
							}
							else
							{
								onNativeMessage(1, 19, reqId, 1, 0,
									compileScore(1337, 2, 12, "TestPlayerB", "adsjgafdjka"));
							}
							break;
						case 24:
							onNativeMessage(1, 23, reqId, 1, 0, null);
							break;
						case 25:
							var scoreMap = new Dictionary<string, object>();
							var scoresList = new List<object>();
							scoreMap["l"] = scoresList;

							// data must be non-null and hold a string under "f", and any non-empty
							// string counts as a forced reload.
							bool forcedReload = ((string)data["f"])!= "";
							bool hasMore =true;

							var offset = arg1;
							var limit = arg2;

							// The full board has 32 entries: two named ones, then thirty generated
							// entries with ranks 3 to 32 and scores falling from 1337 to 1308.
							var full = new List<object>();
							full.Add(compileScore(2495, 1, 3, "TestPlayerA", "sdirefb"));
							full.Add(compileScore(1337, 2, 12, "TestPlayerB", "adsjgafdjka"));
							for (int i = 0; i < 30; i++)
							{
								full.Add(compileScore(1337 - i, 3 + i, 12, "test_" + i, "adsjgafdjka_" + i));
							}

							// Copies entries from offset onward until limit entries are taken. A
							// limit of zero or less never equals n, so everything after offset is
							// copied. An offset of 32 or more yields an empty list.
							var n = 0;
							for (int i = offset; i < full.Count; ++i)
							{
								scoresList.Add(full[i]);
								n++;
								if (n == limit) {
									break;
								}
							}

							// For example, offset 30 with limit 5 copies entries 30 and 31, and
							// since 30 + 2 >= 32, hasMore is cleared.
							if (((offset + scoresList.Count) >= full.Count)) {
								hasMore = false;
							}

							// Only the first forced request with a nonzero offset gets status 2,
							// because testGetScores stays 1 after that.
							if (forcedReload && offset > 0 && testGetScores == 0) {
								testGetScores = 1;
								onNativeMessage(1, 24, reqId, 2, 0, null);
							} else {
								onNativeMessage(1, 24, reqId, 1, hasMore ? 1 : 0, scoreMap);
							}
							break;
						case 26:
							// Sends the caller's own dictionary back as the payload, not a copy.
							onNativeMessage(1, 25, 0, 1, 0, data);
							break;
						case 27:
							onNativeMessage(1, 27, reqId, 1, 0, null);
							break;

						case 29:
							onNativeMessage(1, 28, reqId, 2, 0, null);
							break;
					}
					break;
				case 4:
					switch (command)
					{
						case 3:
							onNativeMessage(4, 4, reqId, 0, 0, null);
							break;
						case 4:
							onNativeMessage(4, 5, reqId, 2, 2, null);
							break;
						case 6:
							var sData = new Dictionary<string, object>();
							sData["v"] = "$BONR";
							onNativeMessage(4, 6, reqId, 0, 0, sData);
							break;
						case 14:
							onNativeMessage(4, 10, reqId, 2, 0, null);
							break;
					}
					break;
				case 7:
					switch (command)
					{
						case 4:
							// Two messages go out in this order, and the second carries the data
							// map with 1337 as its extra argument.
							onNativeMessage(7, 3, reqId, 1, 0, null);
							var data2 = new Dictionary<string, object>();
							data2["n"] = "TEST GAME||=|1";
							data2["a"] = "192.168.0.255";
							onNativeMessage(7, 4, reqId, 1, 1337, data2);
							break;
					}
					break;
				case 2:
					switch (command)
					{
						case 8:
							onNativeMessage(2, 5, reqId, 1, 0, null);
							break;
						case 7:
							// The first call answers 2, and every later call answers 1.
							testStoreAvailable++;
							onNativeMessage(2, 4, reqId, testStoreAvailable > 1 ? 1 : 2, 0, null);
							break;
						case 4:
							// The counter and the data lookup run inside the delayed callback, so
							// data must still hold "p" when the callback fires, and the count
							// follows callback order.
							ThreadBehaviour.waitForSeconds(2f, () =>
							{
								var pMap = new Dictionary<string, object>();
								pMap["i"] = data["p"]; // Product code.
								pMap["y"] = 2;
								testGetProduct++;
								if (testGetProduct == 1)
								{
									onNativeMessage(2, 3, reqId, 2, 0, pMap);
									return;
								} 

								pMap["p"] = "0.99 Dongi"; // Price
								pMap["t"] = "Unlock level"; // Title
								pMap["d"] = "Test product description"; // Description
								onNativeMessage(2, 3, reqId, 1, 0, pMap);
							});
							break;

						case 5:
							ThreadBehaviour.waitForSeconds(2f, () =>
							{
								var pMap = new Dictionary<string, object>();
								var pFull = new List<object>();
								pMap["a"] = pFull;
								var val = new Dictionary<string, object>();
								pFull.Add(val); 

								testBuyProduct++;
								string code = (string)data["p"];

								// The first callback marks the entry with 2 and later ones with 1,
								// and the reply passes 0 instead of reqId.
								val["s"] = testBuyProduct > 1 ? 1 : 2;
								val["i"] = code;
								val["c"] = "asdhgbasdhjbasd";

								onNativeMessage(2, 2, 0, 1, 0, pMap);
							});
							break;

						case 6:
							// Ignores the request data and always reports the same single entry
							// after the delay.
							ThreadBehaviour.waitForSeconds(3f, () =>
							{
								var pMap = new Dictionary<string, object>();
								var pFull = new List<object>();
								pMap["a"] = pFull;
								var val = new Dictionary<string, object>();
								val["i"] = "com.gallenia.nemesis.pack_sigma";
								val["c"] = "";
								val["s"] = 1;
								pFull.Add(val);

								onNativeMessage(2, 2, 0, 0, 0, pMap);
							});
							break;

						case 9:
							// The first call replies after 2f with an empty map and returns
							// without reading data.
							testGetProducts++;
							if (testGetProducts == 1)
							{
								ThreadBehaviour.waitForSeconds(2f, () =>
								{
									onNativeMessage(2, 6, reqId, 2, 0, new Dictionary<string, object>());
								});
								break;
							}

							var pMap2 = new Dictionary<string, object>();
							var pLis = new List<object>();
							pMap2["l"] = pLis;

							// Each item in data["l"] must be a dictionary with a string "i" and a
							// "t" value, which is copied to "y". The checks run in order, so an id
							// containing both "ship_" and "pack_omega" gets the first price.
							foreach (var p in (List<object>)data["l"])
							{
								var val = new Dictionary<string, object>();
								var iMap = (Dictionary<string, object>)p;
								if (((string)iMap["i"]).Contains("ship_"))
								{
									val["p"] = "1.99 ueva";
								}
								else if (((string)iMap["i"]).Contains("pack_omega"))
								{
									val["p"] = "100 vona";
								}
								else if (((string)iMap["i"]).Contains("pack_sigma"))
								{
									val["p"] = "JPY 1000";
								}
								else
								{
									val["p"] = "$13";
								}
								val["i"] = iMap["i"];
								val["t"] = "100 Apples";
								val["d"] = "desc";
								val["y"] = iMap["t"];
								pLis.Add(val);
							}

							ThreadBehaviour.waitForSeconds(3f, () =>
							{
								onNativeMessage(2, 6, reqId, 1, 0, pMap2);
							});
							break;
					}
					break;
			}
		}

		/// <summary>
		/// Packs one score entry under the short keys the score handlers use, storing rank and per
		/// exactly as given.
		/// </summary>
		private Dictionary<string, object> compileScore(long score, int rank, double per, string name, string id) 
		{
			return new Dictionary<string, object>()
			{
				{"s", score},
				{"r", rank},
				{"p", per},
				{"u", name},
				{"i", id}
			};
		}

		/// <summary>
		/// Returns a fixed string used as image data under "p" in the login reply and under "d" in
		/// the achievement follow-up message.
		/// </summary>
		private string getTestAvatar() {
			return "iVBORw0KGgoAAAANSUhEUgAAABQAAAAUCAIAAAAC64paAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAAACBJREFUeNpifC4hwUAuYGKgAIxqHtU8qnlUM+WaAQIMAJScAT/lJUToAAAAAElFTkSuQmCC";
		}
	}
}
