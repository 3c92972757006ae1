/*
 * Exercises the store side of LibCore through a subclass: product data requests, purchases and
 * their finishing, whether rating is offered, store pages and market info per platform. Each test
 * calls freshData and then start before it uses the core's store and misc components. onPlatform
 * builds a core for another platform and, while it starts, answers the misc component's command 3
 * with a chosen store variant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NativeComm.components.store;
using NativeComm.util;
using UnityEngine;
using Xunit;

public class LibraryStoreTests : LibCore
{
	[Fact]
	public void inAppStoreAnswersReachTheirCallbacksAndEveryTransactionIsFinished()
	{
		freshData();
		start();
		Wire w = Wire.on(getStore());
		initInAppCallback();
		var omega = new StoreProductRequestInfo(1, "com.x.pack_omega", "mine");
		var ship = new StoreProductRequestInfo(2, "com.x.ship_1", "other");
		var msgs = new List<string>();
		StoreProduct got = null;
		Dictionary<string, StoreProduct> all = null;
		// Records every error text, null included, but keeps the last non-null product, so a
		// failed reply never clears a product that an earlier one gave.
		Action<StoreProduct, string> one = (p, e) => { msgs.Add(e); got = p ?? got; };
		Action<Dictionary<string, StoreProduct>, string> many = (d, e) => { msgs.Add(e); all = d ?? all; };

		// The editor's first store check says disabled, its first requests fail, later ones answer.
		getProductData(omega, one);
		Assert.Equal("In-App purchases disabled.", msgs.Single());
		getProductData(omega, one);
		getProductData(omega, one);
		getProductsData(new[] { omega, ship }, many);
		getProductsData(new[] { omega, ship }, many);
		restorePurchases(null);
		// Five messages means the disabled one plus one for each of the four later requests; two
		// of those four are the connection error.
		until(() => msgs.Count == 5 && log.Count == 1);
		Assert.Equal(2, msgs.Count(m => m == "Could not connect to server. Please try again later."));
		Assert.Equal("mine 0.99 Dongi", got.userData + " " + got.price);
		Assert.Equal("mine 100 vona|other 1.99 ueva", string.Join("|", all.Values.Select(p => p.userData + " " + p.price)));
		Assert.Equal("com.gallenia.nemesis.pack_sigma True", log[0]);

		// Buying: the first transaction fails, the next is purchased; each one is finished.
		buyProduct(got);
		buyProduct(got);
		// Two more log entries, one per purchase, on top of the one already there.
		until(() => log.Count == 3);
		Assert.Equal(new[] { "com.x.pack_omega False", "com.x.pack_omega True" }, log.Skip(1));
		Assert.Equal("0 0 {'i':'asdhgbasdhjbasd','p':'com.x.pack_omega'}", w.last(3));
		// Three recorded sends start with 3, one for each of the three logged transactions, which
		// is what the test name means by every transaction being finished.
		Assert.Equal(3, w.sent.Count(s => (int)s[0] == 3));
	}

	[Fact]
	public void rateIsOfferedWhenNeverRatedOpensTheStorePageAndNotAgainWithin21Days()
	{
		freshData();
		start();
		Wire w = Wire.on(getStore());
		bool? av = null;
		isRateAvailable(a => av = a);
		Assert.True(av);
		rate(new MarketInfo(2, "com.x.game"));
		Assert.Equal("0 0 {'mt':2,'mp':'com.x.game'}", w.last(1));
		// Rating stores a timestamp under "__rtd_t"; isRateAvailable compares against it.
		Assert.NotEqual(0L, getMiscStorage().get("__rtd_t", 0L));
		isRateAvailable(a => av = a);
		Assert.False(av);
		// Moving the stored time just past 21 days back, written in DateTime.ToBinary form, makes
		// rating available again.
		getMiscStorage().set("__rtd_t", DateTime.Now.AddDays(-21.1).ToBinary());
		isRateAvailable(a => av = a);
		Assert.True(av);
	}

	[Fact]
	public void rateFollowsTheNativePromptOrThePackageVersion()
	{
		freshData();
		start();
		LibraryStoreTests native = new LibraryStoreTests();
		native.start();
		Wire m = Wire.on(getMisc()), s = Wire.on(getStore());
		s.sent.Clear();
		string answer = "1,1,null";
		// The lambda reads answer each time it runs, so assigning answer later changes the reply:
		// "1,1,null" gives reply(4, 10, r, 1, 1, "null").
		m.answer = (cmd, r) => {
			if (cmd == 14)
			{
				string[] a = answer.Split(',');
				reply(4, 10, r, int.Parse(a[0]), int.Parse(a[1]), a[2]);
			}
			return cmd == 14;
		};
		try
		{
			bool? av = null;
			native.isRateAvailable(a => av = a);
			Assert.True(av);
			native.rate(new MarketInfo(2, "com.x.game"));
			Assert.Equal("0 0 {'mt':2,'mp':'com.x.game'}", m.last(15));
			// On the native prompt path the store wire gets nothing.
			Assert.Null(s.last(1));

			// Not native: offered once per package version ("$BONR" on the editor).
			answer = "0,0,{'m':1}";
			isRateAvailable(a => av = a);
			Assert.True(av);
			rate(new MarketInfo(2, "com.x.game"));
			Assert.NotNull(s.last(1));
			Assert.Equal("$BONR", getMiscStorage().get("__rtd_v", (object)null));
			isRateAvailable(a => av = a);
			Assert.False(av);
		}
		finally
		{
			// Removes the hook so later tests get no command 14 replies.
			m.answer = null;
		}
	}

	// A core built for another platform; its store variant comes from the platform's answer.
	static LibraryStoreTests onPlatform(RuntimePlatform p, int storeVariant)
	{
		LibraryStoreTests c;
		freshData();
		StandInEngine.setPlatform(p);
		try
		{
			c = new LibraryStoreTests();
		}
		finally
		{
			// The platform is switched only while the constructor runs and restored even if it
			// throws, so later cores are built for the editor platform.
			StandInEngine.setPlatform(RuntimePlatform.LinuxEditor);
		}
		Wire m = Wire.on(c.getMisc());
		m.answer = (cmd, r) => {
			if (cmd == 3)
			{
				reply(4, 4, r, storeVariant);
			}
			return cmd == 3;
		};
		try
		{
			c.start();
		}
		finally
		{
			m.answer = null;
		}
		return c;
	}

	[Fact]
	public void otherGamesStorePagesFailOnTheEditorAndCarryTheMarketInfoOnAStore()
	{
		// On the editor platform openCobra fails with this message.
		Assert.Equal("Unknown platform", Assert.Throws<Exception>(() => elnebex.GCore.get().openCobra()).Message);
		LibraryStoreTests c = onPlatform(RuntimePlatform.IPhonePlayer, 0);
		Wire w = Wire.on(c.getStore());
		// On iPhone the first argument becomes the package and the second the id, with market type
		// 1.
		c.openStorePage(true, true, c.getMarketInfo("cobrarun", "COBRA_APP_ID_1", "COBRA_APP_ID_2", "com.gallenia.cobra", null, null, null, null));
		Assert.Equal("1 1 {'mt':1,'mp':'cobrarun','mi':'COBRA_APP_ID_1'}", w.last(1));
	}

	[Theory]
	[InlineData(RuntimePlatform.OSXPlayer, 0, "1 proto osx")]
	[InlineData(RuntimePlatform.Android, 0, "2 pkg ")]
	[InlineData(RuntimePlatform.Android, 2, "3 pkg ")]
	[InlineData(RuntimePlatform.Android, 5, "7 pkg ")]
	[InlineData(RuntimePlatform.WSAPlayerX64, 0, "5 proto uwp")]
	[InlineData(RuntimePlatform.WindowsPlayer, 4, "6 fb fbns")]
	[InlineData(RuntimePlatform.WindowsPlayer, 5, "Unknown platform")]
	[InlineData(RuntimePlatform.TizenPlayer, 0, "9 pkg tizen")]
	public void marketInfoFollowsThePlatformAndStoreVariant(RuntimePlatform p, int storeVariant, string expected)
	{
		LibraryStoreTests c = onPlatform(p, storeVariant);
		string got;
		try
		{
			// Arguments in order are proto, ios, osx, pkg, fb, fbns, tizen, uwp. OSX gives type 1
			// with proto and osx; Android variants 0, 2 and 5 give types 2, 3 and 7 with pkg and
			// an empty or null id; Windows variant 4 gives 6 with fb and fbns, while variant 5
			// throws.
			MarketInfo mi = c.getMarketInfo("proto", "ios", "osx", "pkg", "fb", "fbns", "tizen", "uwp");
			got = mi.marketType + " " + mi.packageName + " " + mi.marketId;
		}
		catch (Exception e)
		{
			got = e.Message;
		}
		Assert.Equal(expected, got);
	}
}
