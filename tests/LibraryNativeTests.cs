/*
 * Tests the Misc, Ads and Social components of a LibCore-derived core. Each component is tapped
 * with a Wire, and native answers go in through reply. The tests cover the social-network login
 * with events that wait until listeners exist, alerts and other Misc commands, nested activity
 * events, ad loading and showing, and the share payload. A Wire's answer hook lets a test reply to
 * a command as a platform with that feature would; each test clears the hook in a finally so it
 * reaches no other command.
 */
using System;
using System.Collections.Generic;
using NativeComm.components;
using NativeComm.util;
using Xunit;

public class LibraryNativeTests : LibCore
{
	[Fact]
	public void socialNetworkLoginRequestsAndBufferedEventsWorkWithThePlatformsReplies()
	{
		// freshData runs before start so the core's storage is empty.
		freshData();
		Wire m = Wire.on(getMisc());
		// An ask-login and a login state that come before any listener wait in Misc.
		reply(4, 9, 0, 5);
		reply(4, 9, 0, 2, 1, "{'a':'app','u':'u0','p':[],'t':'tok','n':'Ann'}");
		// This platform has the social network (the editor has not).
		m.answer = (cmd, r) => {
			if (cmd == 4)
			{
				reply(4, 5, r, 0, 0, "{'f':1}");
			}
			return cmd == 4;
		};
		// The hook is live only during start; the finally removes it even if start fails.
		try
		{
			start();
		}
		finally
		{
			m.answer = null;
		}
		var seen = new List<string>();
		setFBLoginCB(d => seen.Add("login " + d.userName), () => seen.Add("ask"));
		// Once callbacks are set, the waiting login state is delivered, while the waiting
		// ask-login stays held until suppression is lifted; command 13 goes out with arg1 2.
		Assert.Equal("2 0 null", m.last(13));
		reply(4, 9, 0, 2, 1, "{'a':'app','u':'u1','p':['user_friends'],'t':'tok','n':'Ann'}");
		// The request list and the completed-request names wait too, because no request callback
		// is set yet.
		reply(4, 9, 0, 6, 0, "{'l':[{'i':'r1','d':'gift','n':'Bob','fi':'f1'}]}");
		reply(4, 9, 0, 10, 0, "{'r':'gift,life'}");
		Assert.Equal(new[] { "login Ann", "login Ann" }, seen);

		// Released: the ask-login, then the requests (their ids deleted), then the completed ones.
		getFBRequestManager().setOnRequestCB(getMiscStorage(), r => seen.Add("request " + r.fromName),
			done => seen.Add("done " + string.Join("+", done)), data => false, null);
		suppressFBAskLoginAndRequestData(false);
		Assert.Equal(new[] { "login Ann", "login Ann", "ask", "request Bob", "done gift+life" }, seen);
		// Releasing the request also deletes it natively: command 13 with arg1 7 lists r1.
		Assert.Equal("7 0 {'l':['r1']}", m.last(13));

		int n = m.sent.Count;
		// fbLogin(true, false) sends nothing here, while fbLogin(false, true) sends command 13
		// with arg1 3 and 'p' set.
		fbLogin(true, false);
		Assert.Equal(n, m.sent.Count);
		fbLogin(false, true);
		Assert.Equal("3 1 {'p':1}", m.last(13));
		bool? shared = null, invited = null;
		fbShare("http://127.0.0.1/s", s => shared = s);
		Assert.Equal("4 0 {'u':'http://127.0.0.1/s'}", m.last(13));
		// Each reply is matched to its call by the reqId the Wire recorded for the latest command
		// 13.
		reply(4, 9, m.req(13), 4, 1);
		fbInvite("Come", "Play", s => invited = s);
		Assert.Equal("1 0 {'t':'Come','m':'Play','f':1}", m.last(13));
		reply(4, 9, m.req(13), 1, 1, "{'r':'q1','l':['f2']}");
		Assert.True(shared);
		Assert.True(invited);
		fbLogout(false, false);
		Assert.Equal("3 2 null", m.last(13));
		// A later setFBLoginCB's ask-login callback is the one called.
		setFBLoginCB(d => { }, () => seen.Add("ask again"));
		reply(4, 9, 0, 5);
		Assert.Equal("ask again", seen[seen.Count - 1]);
	}

	[Fact]
	public void theMacListenerGetsAsFarAsTheNativeLibrary()
	{
		// This machine has no OSXNative library; connecting the callback must not fail before it.
		Assert.Throws<DllNotFoundException>(() => WSA.util.OSXNativeComm.initOSXListener(d => { }));
	}

	[Fact]
	public void nativeMiscCommandsReachTheNativeLayerAndRepliesTheirCallbacks()
	{
		Misc m = getMisc();
		Wire w = Wire.on(m);
		bool? ok = null;
		showAlert("T", "M", "OK", null, b => ok = b);
		Assert.Equal("0 0 {'t':'T','m':'M','o':'OK'}", w.last(2));
		reply(4, 3, w.req(2), 1);
		Assert.True(ok);
		string generic = null;
		setGenericAlertCB((t, msg, b) => generic = t + msg);
		int n = w.sent.Count;
		// With a generic alert callback set, showAlert goes to it and no native command is sent.
		showAlert("A", "B", "OK", null, b => { });
		Assert.Equal("AB", generic);
		Assert.Equal(n, w.sent.Count);

		showToast("hi");
		Assert.Equal("0 0 {'t':'hi'}", w.last(5));
		openUrl("http://127.0.0.1/x");
		Assert.Equal("0 0 {'u':'http://127.0.0.1/x'}", w.last(7));
		m.scheduleNotification("t", "d", null, 60, 3600);
		// The notification's two numbers travel as arg1 and arg2, its texts in the data.
		Assert.Equal("60 3600 {'t':'t','d':'d'}", w.last(8));
		m.stopNotification();
		Assert.Equal("0 0 null", w.last(9));
		m.vibrate(100, 50, 200, Misc.VIBRATE_TYPE_HEAVY);
		Assert.Equal("100 50 {'v':200,'t':3}", w.last(16));

		string ver = null;
		getPackageVersion(v => ver = v);
		// The version is there right after the call, with no reply injected.
		Assert.Equal("$BONR", ver);
		object bin = null, text = null;
		m.loadAssetData("a.bin", false, o => bin = o);
		// The reply's arg1 follows the load's text flag: 0 hands the callback the bytes of 'd', 1
		// the text itself.
		reply(4, 7, w.req(10), 0, 0, "{'d':'AQID'}");
		m.loadAssetData("a.txt", true, o => text = o);
		Assert.Equal("1 0 {'n':'a.txt'}", w.last(10));
		reply(4, 7, w.req(10), 1, 0, "{'d':'AQID'}");
		Assert.Equal(new byte[] { 1, 2, 3 }, bin);
		Assert.Equal("AQID", text);
		int progress = 0;
		string path = null;
		m.loadOnDemandAsset("lvl2", false, p => progress = p, (p, e) => path = p + e);
		// A reply with arg1 1 reports progress in arg2; arg1 0 finishes with the path from 'p',
		// and the error adds nothing to it.
		reply(4, 8, w.req(11), 1, 40);
		reply(4, 8, w.req(11), 0, 0, "{'p':'/odr/lvl2'}");
		Assert.Equal("40 /odr/lvl2", progress + " " + path);

		// Activity events nest: the callback hears only the outer start and stop.
		var act = new List<bool>();
		setActivityCallback(act.Add);
		// Trace: the first 1 gives true, the second nests, two 0s close it (false), the extra 0
		// changes nothing, then 1 and 0 give true and false.
		foreach (int a in new[] { 1, 1, 0, 0, 0, 1, 0 })
		{
			reply(4, 2, 0, a);
		}
		Assert.Equal(new[] { true, false, true, false }, act);
	}

	[Fact]
	public void adsReportAvailabilityAndShowEachLoadedAdOnce()
	{
		Ads ads = getAds();
		Wire w = Wire.on(ads);
		bool? available = null;
		ads.rewardAdsAvailable(b => available = b);
		// No reward ad has loaded, so availability is false.
		Assert.False(available);
		var seen = new List<string>();
		ads.setIntAdShowCB(s => seen.Add("shown " + s));
		ads.setRewardAdShowCB((s, done) => seen.Add("rewarded " + s + done));
		ads.setRewardAdLoadedCB(s => seen.Add("loaded " + s));
		ads.loadInterstitial();
		reply(5, 1, 0, 1);
		Assert.True(ads.showInterstitial());
		// A loaded interstitial shows once; a second show without a new load answers false.
		Assert.False(ads.showInterstitial());
		reply(5, 2, 0, 1);
		ads.loadReward();
		reply(5, 3, 0, 1);
		int n = w.sent.Count;
		// A reward load while one is already loaded sends nothing.
		ads.loadReward();
		Assert.Equal(n, w.sent.Count);
		Assert.True(ads.showReward());
		Assert.False(ads.showReward());
		reply(5, 4, 0, 1, 1);
		Assert.Equal(new[] { "shown True", "loaded True", "loaded True", "rewarded TrueTrue" }, seen);
		// The full list of commands sent, in order, shows that the skipped load added none.
		Assert.Equal(new[] { 7, 3, 4, 5, 6 }, w.sent.ConvertAll(s => (int)s[0]));
	}

	[Fact]
	public void socialShareCarriesTitleMarketInfoPositionsAndSize()
	{
		Wire w = Wire.on(getSocial());
		getSocial().share("Play!", new MarketInfo(1, "proto", "123"), 1, 2, 3, 4, 5, 6);
		// The title, the six numbers as ox to oh, and the MarketInfo's three fields as mt, mp and
		// mi all go in the data.
		Assert.Equal("0 0 {'ti':'Play!','ox':1,'oy':2,'oxl':3,'oyl':4,'ow':5,'oh':6,'mt':1,'mp':'proto','mi':'123'}", w.last(1));
	}
}
