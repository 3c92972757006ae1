using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using NativeComm;
using NativeComm.components;
using NativeComm.core;
using NativeComm.storage2;
using NativeComm.util;
using UnityEngine;
using Xunit;

// A game's core, as GCore is: the library's test classes derive from it to reach its protected
// members. Each test gets its own core; a test may make more of its class.
public abstract class LibCore : BaseCore
{
	public readonly List<string> log = new List<string>();

	// Points the persistent data folder at a fresh temp folder and answers it.
	public static string freshData()
	{
		string p = Path.Combine(Path.GetTempPath(), "lib-" + Guid.NewGuid());
		Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", p);
		return Directory.CreateDirectory(p).FullName;
	}

	public static void until(Func<bool> done, double seconds = 15)
	{
		Assert.True(StandInEngine.runUntil(done, seconds));
	}

	public void start()
	{
		bool done = false;
		initCore(() => done = true);
		until(() => done);
	}

	// Hands a reply to the native entry the way the iOS and Android layers do: as JSON text
	// (' stands for ").
	public static void reply(int comp, int command, int reqId, int arg1, int arg2 = 0, string data = "null")
	{
		CoreNativeBehaviour.getInstance(NComm.getInstance()).onNativeMessage(
			$"{{'co':{comp},'c':{command},'r':{reqId},'a1':{arg1},'a2':{arg2},'d':{data}}}".Replace('\'', '"'));
	}

	protected override void onCloudStorageDataUpdated(CloudStorage2 st, bool userChanged)
	{
		log.Add("updated " + userChanged);
	}

	// The game's merge: the bigger number wins.
	protected override void onCloudStorageHasConflict(CloudStorage2 st, Dictionary<string, object> newData)
	{
		foreach (KeyValuePair<string, object> kv in newData)
		{
			if (kv.Value is long)
			{
				st.mergeBiggerInt(kv.Key, kv.Value);
			}
		}
	}

	protected override void onInAppCallback(bool status, string id, bool restored)
	{
		log.Add(id + " " + status);
	}
}

// Taps the wire between one component and the native layer: records each command, lets a test
// answer a command as a platform would, and hands the rest on to the native layer (Other here).
public class Wire : NComm
{
	private NComm next;
	public readonly List<object[]> sent = new List<object[]>();
	// (command, reqId) -> true when the test answered it.
	public Func<int, int, bool> answer;

	public static Wire on(BaseComp c)
	{
		FieldInfo f = typeof(BaseComp).GetField("nComm", BindingFlags.NonPublic | BindingFlags.Instance);
		Wire w = f.GetValue(c) as Wire;
		if (w == null)
		{
			w = new Wire { next = (NComm)f.GetValue(c) };
			f.SetValue(c, w);
		}
		return w;
	}

	public override void send(int component, int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
	{
		sent.Add(new object[] { command, reqId, arg1, arg2, data });
		if (answer == null || !answer(command, reqId))
		{
			next.send(component, command, reqId, arg1, arg2, data);
		}
	}

	public int req(int command)
	{
		return (int)sent.FindLast(s => (int)s[0] == command)[1];
	}

	// The last command with this number as "arg1 arg2 data-as-JSON".
	public string last(int command)
	{
		object[] s = sent.FindLast(x => (int)x[0] == command);
		return s == null ? null : s[2] + " " + s[3] + " " + JsonSerializer.Serialize(s[4]).Replace('"', '\'');
	}
}
