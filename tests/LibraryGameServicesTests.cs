/*
 * Tests the GameLib game-services path of a LibCore-derived core: sign-in and sign-out,
 * achievements, leaderboards, forced user changes and turn-based matches. A Wire on the GameLib
 * component records the commands, and reply injects native answers under component 1. Most tests
 * share one signed-in core held in static fields, so they see what earlier tests left in its log
 * and state. The turn-based test uses the core xUnit makes for it.
 */
using System.Collections.Generic;
using System.Linq;
using NativeComm.components;
using NativeComm.components.gamelib;
using Xunit;

public class LibraryGameServicesTests : LibCore
{
	/// <summary>
	/// Built once per process by signedIn and shared by every test that calls it.
	/// </summary>
	static LibraryGameServicesTests gs;
	static Wire gl;

	// The one core that signs in (Other's first sign-in answer is a failure, given once per
	// process): its first start tries one automatic login, which fails; a toggle then signs in.
	static LibraryGameServicesTests signedIn()
	{
		if (gs == null)
		{
			// freshData runs before the core is made, so its storage starts in an empty folder.
			freshData();
			gs = new LibraryGameServicesTests();
			gl = Wire.on(gs.getGameLib());
			gs.setShouldInitGameServices(0);
			gs.setGamesServicesLoginStatusCB(s => gs.log.Add("status " + s));
			gs.setShowScoresAchievementsCallback(lb => gs.log.Add("scores " + lb), () => gs.log.Add("achievements"));
			gs.start();
			// The "inited" entry marks where start returned, so the first test can place the
			// failed automatic login's status before it.
			gs.log.Add("inited");
			gs.gamesServicesToggleLogin(() => gs.log.Add("toggled"));
		}
		return gs;
	}

	[Fact]
	public void gameServicesFirstStartTriesOneLoginWhichFailsThenToggleSignsInAndOut()
	{
		LibraryGameServicesTests c = signedIn();
		// Only the first five entries are checked, because later tests add to the same log. The
		// order is the failed automatic login, start done, the toggle's callback, then two True
		// statuses.
		Assert.Equal(new[] { "status False", "inited", "toggled", "status True", "status True" }, c.log.GetRange(0, 5));
		Assert.True(c.getMiscStorage().get("__intglog", false));
		Assert.Equal("USER NAMEN", c.getGameServicesUserProfile().name);

		c.gamesServicesToggleLogin(() => c.log.Add("out"));
		// Sign-out sends command 23 with zero args and null data; once reply 1/1 with arg1 3
		// arrives, the log ends with "out" and then the False status.
		Assert.Equal("0 0 null", gl.last(23));
		reply(1, 1, 0, 3);
		Assert.Equal(new[] { "out", "status False" }, c.log.Skip(c.log.Count - 2));
		c.gamesServicesToggleLogin(() => c.log.Add("in"));
		Assert.True(c.isLoggedInGameServices());
		Assert.Contains("in", c.log);
	}

	[Fact]
	public void achievementsFillOnSignInReportOnceShowThroughTheAppAndBringImages()
	{
		LibraryGameServicesTests c = signedIn();
		Assert.Equal(new[] { "id1", "id2", "id3" }, c.getAchievements().Keys);
		bool? reported = null;
		Assert.True(c.reportAchievement("id1", null, 100, false, s => reported = s));
		Assert.Equal("0 0 {'a':'id1','p':100}", gl.last(20));
		// The answer is matched by the reqId the Wire recorded for command 20, though it arrives
		// as command 22.
		reply(1, 22, gl.req(20), 1);
		Assert.True(reported);
		Assert.Equal(100, c.getAchievements()["id1"].getProgress());
		int n = gl.sent.Count;
		// A second report at the same progress sends nothing, so the wire's count stays at n.
		c.reportAchievement("id1", null, 100, false, s => { });
		Assert.Equal(n, gl.sent.Count);

		bool shown = false;
		c.showAchievements(s => shown = s);
		Assert.True(shown);
		Assert.Contains("achievements", c.log);

		// The editor fails the first load with images, then lists them and sends id2's image.
		var got = new List<int>();
		string image = null;
		// Null lists are recorded as 0, so the failed first load shows in got next to the second
		// load's 3.
		c.getAchievements((u, l) => got.Add(l == null ? 0 : l.Count), (id, b) => image = id + " " + b.Length);
		c.getAchievements((u, l) => got.Add(l == null ? 0 : l.Count), (id, b) => image = id + " " + b.Length);
		until(() => image != null);
		Assert.Equal(new[] { 0, 3 }, got);
		Assert.Equal("id2 126", image);
	}

	[Fact]
	public void leaderboardsShowThroughTheAppAndPageTheScores()
	{
		LibraryGameServicesTests c = signedIn();
		c.showScores("lb1");
		Assert.Contains("scores lb1", c.log);
		// The score travels in arg1 and the board id in the data under 'l'.
		c.submitScore("lb1", 77);
		Assert.Equal("77 0 {'l':'lb1'}", gl.last(16));

		Score mine = null;
		List<Score> page = null;
		// more starts true, so the assert shows the callback set it false.
		bool more = true;
		c.getScores("lb1", false, 30, 5, (ok, m, s, l) => { more = m; mine = s; page = l; });
		Assert.Equal("TestPlayerB 1337", mine.userName + " " + mine.score);
		Assert.Equal(new[] { "test_28", "test_29" }, page.Select(s => s.userName));
		Assert.False(more);
	}

	[Fact]
	public void forcedUserChangesAlertAndPendingShowsFollowTheNextSignIn()
	{
		LibraryGameServicesTests c = signedIn();
		Wire m = Wire.on(c.getMisc());
		// Command 1 replies with arg2 1 are forced user changes: the sign-in (arg1 1) and the
		// sign-out (arg1 3) each show an alert through Misc command 2 that carries the user's
		// name.
		reply(1, 1, 0, 1, 1, "{'i':'x2','n':'Bob'}");
		Assert.Equal("0 0 {'t':'Signed In','m':'Bob signed in.','o':'OK'}", m.last(2));
		reply(1, 1, 0, 3, 1);
		Assert.Equal("0 0 {'t':'Signed Out','m':'Bob signed out.','o':'OK'}", m.last(2));
		// The hook swallows the show command (2) and answers it with a status reply of arg1 2, so
		// the show fails and the user ends up signed out.
		gl.answer = (cmd, r) => {
			if (cmd == 2)
			{
				reply(1, 1, 0, 2);
			}
			return cmd == 2;
		};
		bool? shown = null;
		c.showAchievements(s => shown = s);
		// The hook is cleared right away so later commands reach the native layer again.
		gl.answer = null;
		Assert.False(shown);
		Assert.False(c.isLoggedInGameServices());

		// The editor may retry after an error: the board opens once signed in.
		c.showScores("lb2");
		Assert.True(c.isLoggedInGameServices());
		Assert.Equal("scores lb2", c.log.Last());
	}

	/// <summary>
	/// A two-participant match g1 whose current participant is b, used as the reply data for create
	/// and load.
	/// </summary>
	const string MATCH = "{'i':'g1','p':[{'i':'a','lu':100,'s':1},{'i':'b','lu':200,'s':2}],'hd':1,'cd':50,'cp':{'i':'b','lu':200,'s':2},'s':2,'n':0}";

	[Fact]
	public void turnBasedRepliesReachTheirSuccessOrErrorCallbacks()
	{
		GameLib g = getGameLib();
		Wire w = Wire.on(g);
		TBGameInfo made = null;
		GameLib.TBErr? err = null;
		// The two leading numbers go out as arg1 and arg2; the message and the next two numbers go
		// in the data as msg, gr and ms.
		g.createTurnBasedGame(2, 4, "hi", 1, 0, null, (l, m) => made = m, (l, e) => err = e);
		Assert.Equal("2 4 {'gr':1,'ms':0,'msg':'hi'}", w.last(3));
		reply(1, 2, w.req(3), 1, 0, MATCH);
		Assert.Equal("g1 b 2", made.gameId + " " + made.currentParticipant.playerId + " " + made.participants.Length);
		g.createTurnBasedGame(2, 2, null, 0, 0, null, (l, m) => { }, (l, e) => err = e);
		// arg1 3 on a create reply reaches the error callback as TBErr.CANCEL.
		reply(1, 2, w.req(3), 3);
		Assert.Equal(GameLib.TBErr.CANCEL, err);

		List<TBGameInfo> games = null;
		g.loadTurnBasedGames((l, m) => games = m, (l, e) => { });
		reply(1, 3, w.req(4), 1, 0, "{'m':[" + MATCH + "]}");
		Assert.Equal("g1", games.Single().gameId);
		byte[] got = null;
		g.getTBGameData("g1", b => got = b, (l, e) => { });
		// The game data comes as base64 under 'd' and reaches the callback as bytes.
		reply(1, 5, w.req(6), 1, 0, "{'d':'AQID'}");
		Assert.Equal(new byte[] { 1, 2, 3 }, got);
		bool failed = false;
		g.tbSendMove("g1", new List<int> { 1 }, 60, null, new byte[] { 9 }, m => { }, () => failed = true);
		// The move bytes travel as base64 under 'md', the next participants under 'n' and the
		// timeout under 't'.
		Assert.Equal("0 0 {'g':'g1','n':[1],'t':60,'md':'CQ=='}", w.last(7));
		// arg1 2 on the move reply calls the failure callback.
		reply(1, 6, w.req(7), 2);
		Assert.True(failed);
	}
}
