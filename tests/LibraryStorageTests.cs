/*
 * Tests Storage2, CloudStorage2 and CloudLogStorage2 against files in a fresh temp data folder,
 * with GameLib storage commands injected through reply or answered through a Wire hook. Encrypted
 * payloads are built with enc, and transaction logs with logOf and times from now(), which count
 * seconds the way CloudLogStorage2 does. Several tests make extra cores of this class to reload
 * the same files. They check that data survives, loads only under the right password or user, and
 * merges as LibCore's conflict handler decides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NativeComm.components.gamelib;
using NativeComm.storage2;
using WSA.util;
using Xunit;

public class LibraryStorageTests : LibCore
{
	[Fact]
	public void localStorageSurvivesANewCoreEncryptedAndAWrongPassGivesAnEmptyStore()
	{
		string dir = freshData();
		// The readable word lets the file check show that the value was not written as plain text.
		string value = "dragon " + new string('7', 200);
		Storage2 st = initStorage("prog", "secretpass", false);
		start();
		st.set("level", value).commit();
		Assert.Equal(3L, st.set("plays", 3).get("plays", 0L));
		// The test waits until the file exists and is not empty before it reads it.
		until(() => File.Exists(dir + "/st_prog") && new FileInfo(dir + "/st_prog").Length > 0);
		Assert.DoesNotContain("dragon", File.ReadAllText(dir + "/st_prog"));

		// Two more cores reload the same file: the one with the right password sees the value, and
		// the one with a wrong password gets nothing.
		LibraryStorageTests again = new LibraryStorageTests(), wrong = new LibraryStorageTests();
		Storage2 st2 = again.initStorage("prog", "secretpass", false), st3 = wrong.initStorage("prog", "otherpass", false);
		again.start();
		wrong.start();
		Assert.Equal(value, st2.get("level", (object)null));
		Assert.Null(st3.get("level", (object)null));
	}

	[Fact]
	public void cloudSaveWaitsForItsLoadMergesConflictsAndTransactionLogs()
	{
		freshData();
		CloudStorage2 st = initCloudStorage("cs", "cloudpass", false);
		CloudLogStorage2 lg = (CloudLogStorage2)initCloudStorage("cl", "logpass", true);
		int at = -1;
		// A get before a storage has loaded throws.
		initCore(() => at = st.get("coins", 0) + lg.getItemValue(1, 0));
		until(() => at == 0);

		// GameLib reports a conflict of two copies; the game's conflict callback merges them.
		st.set("coins", 3).set("gems", 9);
		// Two encrypted copies arrive, and the handler keeps the bigger long for each key: coins
		// 12 beats the local 3, and the local 9 gems beat 2 and 7.
		reply(1, 26, 0, 1, 0, "{'n':'cs','i':null,'l':['" + enc("{'coins':12,'gems':2}", "cloudpass") + "','" + enc("{'gems':7}", "cloudpass") + "']}");
		until(() => log.Count == 1);
		Assert.Equal("updated False 12 9", log[0] + " " + st.get("coins", 0) + " " + st.get("gems", 0));

		// Logs: ours holds +10; another device's log, begun earlier, holds +5 made after ours began.
		lg.addTransaction(1, 10);
		int t = now();
		// The other log begins 100 seconds ago at 0 and adds 5 at 60 seconds from now, so both
		// transactions count: 10 + 5 = 15.
		reply(1, 25, 0, 1, 0, "{'n':'cl','i':null,'s':'" + enc("{'i|d1':'" + logOf(t - 100, 0, t + 60, 5) + "'}", "logpass") + "'}");
		until(() => lg.getItemValue(1, 0) == 15);
	}

	[Fact]
	public void aRefusedSameSecondTransactionLeavesTheValueAndTheLogInAgreement()
	{
		freshData();
		CloudLogStorage2 lg = (CloudLogStorage2)initCloudStorage("tx", "pw", true);
		start();
		// Starting in the first half of a second puts both adds in the same second.
		until(() => DateTime.UtcNow.Millisecond < 500);
		int t = now();
		lg.addTransaction(3, 40);
		Assert.Equal("Times are the same !!!", Assert.Throws<Exception>(() => lg.addTransaction(3, 55)).Message);
		until(() => now() > t && DateTime.UtcNow.Millisecond < 500);
		int t2 = now();
		// In a later second the value 60 is accepted and logged as the difference 20. The log
		// holds (t,0), (t,40) and (t2,20), summing to 60, and the refused 55 left no entry.
		lg.addTransaction(3, 60).commit();
		Assert.Equal(60, lg.getItemValue(3, 0));
		Assert.Equal(logOf(t, 0, t, 40, t2, 20), lg.get("i|d3", (object)null));
	}

	[Fact]
	public void withCloudSyncAUsersSaveRoundTripsThroughGameLibsStorageCommands()
	{
		Wire g = Wire.on(getGameLib());
		string cloud = null;
		// A platform with cloud storage; once it holds the user's save, it answers requests with it.
		g.answer = (cmd, r) => {
			if (cmd == 29)
			{
				reply(1, 28, r, 1);
			}
			if (cmd == 26 && cloud != null)
			{
				reply(1, 25, 0, 1, 0, "{'n':'sv','i':'u7','s':'" + cloud + "'}");
			}
			return cmd == 29 || (cmd == 26 && cloud != null);
		};
		try
		{
			freshData();
			CloudStorage2 st = initCloudStorage("sv", "savepass", false);
			start();
			// The first user takes the local data when the platform has none for it.
			st.set("coins", 42);
			st.setUser(new UserInfo("u7", "Ann", null));
			// Setting the user logs two updates, the first with userChanged true and then one with
			// false.
			until(() => log.Count == 2);
			Assert.Equal(new[] { "updated True", "updated False" }, log);
			Assert.Equal(42, st.get("coins", 0));
			st.set("coins", 43).commit();
			until(() => g.last(27) != null);
			// The encrypted payload under 's' of the last command 27 becomes what the platform
			// serves the second core.
			cloud = (string)((Dictionary<string, object>)g.sent.FindLast(x => (int)x[0] == 27)[4])["s"];

			// A new empty folder leaves the second core no local copy, so its 43 can only come
			// from the platform's answer.
			freshData();
			LibraryStorageTests other = new LibraryStorageTests();
			CloudStorage2 st2 = other.initCloudStorage("sv", "savepass", false);
			other.start();
			st2.setUser(new UserInfo("u7", "Ann", null));
			until(() => other.log.Contains("updated False"));
			Assert.Equal(43, st2.get("coins", 0));
		}
		finally
		{
			g.answer = null;
		}
	}

	[Fact]
	public void aLogFoldsEntriesOlderThanSevenDaysIntoItsFirst()
	{
		freshData();
		CloudLogStorage2 lg = (CloudLogStorage2)initCloudStorage("pl", "pw", true);
		start();
		int t = now(), d = 86400;
		// Entries 30, 20, 10 and 1 days old hold 0, 3, 4 and 2. The three older than seven days
		// fold into one entry at the 10-day time holding 7, and the total stays 9.
		reply(1, 25, 0, 1, 0, "{'n':'pl','i':null,'s':'" + enc("{'i|d2':'" + logOf(t - 30 * d, 0, t - 20 * d, 3, t - 10 * d, 4, t - d, 2) + "'}", "pw") + "'}");
		until(() => lg.getItemValue(2, 0) == 9);
		Assert.Equal(logOf(t - 10 * d, 7, t - d, 2), lg.get("i|d2", (object)null));
	}

	[Fact]
	public void aUserChangeLoadsThatUsersFileUnderItsNameAndPassword()
	{
		string dir = freshData();
		// Name: id "a/b;c" gives "_ua_bc"; password: "secretpw" less 3 letters, plus the id's last 3.
		using (BinaryWriter w = new BinaryWriter(File.Create(dir + "/st_c_ua_bc")))
		{
			// The file holds one encrypted string written with BinaryWriter, made before the core
			// starts.
			w.Write(Crypt.encrypt("{\"gold\":5}", "retpwb;c"));
		}
		CloudStorage2 st = initCloudStorage("c", "secretpw", false, null, true);
		start();
		// Before a user is set the user's file is not loaded, so gold reads its default 0.
		Assert.Equal(0, st.get("gold", 0));
		st.setUser(new UserInfo("a/b;c", "Ann", null));
		until(() => log.Contains("updated True"));
		Assert.Equal(5, st.get("gold", 0));
		// Without cloud sync, a storage that is not legacy only swaps its user.
		LibraryStorageTests plain = new LibraryStorageTests();
		CloudStorage2 st2 = plain.initCloudStorage("c", "secretpw", false);
		plain.start();
		st2.setUser(new UserInfo("a/b;c", "Ann", null));
		// No load under way: values set now stay.
		Assert.Equal(1, st2.set("k", 1).get("k", 0));
	}

	// Storage2 with each finished save recorded as "[forced ]written".
	class Probe : Storage2
	{
		public readonly List<string> saves = new List<string>();

		public Probe() : base("probe", "pw", false) { }

		protected override void saveData(UserInfo u, bool forced, bool resolve, int index, Action<string, bool> cb)
		{
			// The callback is wrapped so each save records its forced flag and written result
			// before the caller hears it.
			base.saveData(u, forced, resolve, index, (s, written) => {
				saves.Add((forced ? "forced " : "") + written);
				cb(s, written);
			});
		}

		public void force()
		{
			// Exposes the protected forceCommit to the test.
			forceCommit(false);
		}
	}

	[Fact]
	public void commitsDuringASaveFoldIntoOneUnchangedOnesWriteNothingAndForceCommitDropsTheQueue()
	{
		string file = freshData() + "/st_probe";
		Probe p = new Probe();
		bool ready = false;
		// masterInit loads the probe directly, without a core.
		Storage2.masterInit(new Dictionary<string, Storage2> { { "probe", p } }, false, false, () => ready = true);
		until(() => ready);
		p.set("a", 1).commit();
		until(() => p.saves.Count == 1);
		DateTime mark = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		// The file's write time is set to a fixed mark, so any later write would move it.
		File.SetLastWriteTimeUtc(file, mark);
		p.commit();
		p.commit();
		p.commit();
		// Three commits with nothing changed give two more saves, both unwritten: the commits made
		// during a save fold into one.
		until(() => p.saves.Count == 3);
		Assert.Equal(mark, File.GetLastWriteTimeUtc(file));

		p.set("b", 2).commit();
		p.commit();
		// b's commit, a commit queued during its save, and a force give two saves, one forced. The
		// force drops the queued one, so c's commit makes the sixth and last.
		p.force();
		until(() => p.saves.Count == 5);
		p.set("c", 3).commit();
		until(() => p.saves.Count >= 6 && p.saves[p.saves.Count - 1] == "True");
		Assert.Equal(new[] { "True", "False", "False" }, p.saves.GetRange(0, 3));
		Assert.Equal(6, p.saves.Count);
		Assert.Single(p.saves, x => x.StartsWith("forced"));
	}

	static string enc(string json, string pass)
	{
		// Test JSON writes ' for ", and it is swapped back before encrypting.
		return Crypt.encrypt(json.Replace('\'', '"'), pass);
	}

	// Seconds since the logs' reference date, as CloudLogStorage2 counts them.
	static int now()
	{
		// Whole seconds, floored, so two calls within the same second give the same value.
		return (int)Math.Floor((DateTime.UtcNow - new DateTime(2016, 10, 25, 16, 24, 32, DateTimeKind.Utc)).TotalSeconds);
	}

	// A transaction log as stored: (time, value) pairs of little-endian ints, in base64.
	static string logOf(params int[] timeValue)
	{
		MemoryStream ms = new MemoryStream();
		BinaryWriter w = new BinaryWriter(ms);
		foreach (int i in timeValue)
		{
			// Each int takes four bytes, so a pair takes eight; logOf(t, 0) is 8 bytes and 12
			// base64 characters.
			w.Write(i);
		}
		return Convert.ToBase64String(ms.ToArray());
	}
}
