using System;
using System.Collections.Generic;
using System.IO;
using NativeComm.core;
using UnityEngine;
using Xunit;

public class AssetBundleTests
{
	/// <summary>
	/// The suffix every expected bundle name carries after its base name and underscore; the
	/// missing bundle written in the last test uses it too.
	/// </summary>
	const string H = "0123456789abcdef0123456789abcdef";

	class Core : BaseCore
	{
	}

	// A fresh copy of tests/data as the project folder: Assets (the data folder) beside AssetBundles.
	static string useData()
	{
		string from = Path.Combine(AppContext.BaseDirectory, "data"), dir = Path.Combine(Path.GetTempPath(), "bundles-" + Guid.NewGuid());
		foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
		{
			string to = Path.Combine(dir, Path.GetRelativePath(from, f));
			Directory.CreateDirectory(Path.GetDirectoryName(to));
			File.Copy(f, to);
		}
		Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(dir, "Assets"));
		Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(dir, "Persistent"));
		return dir;
	}

	static Core initedCore()
	{
		useData();
		Core c = new Core();
		bool inited = false;
		c.initCore(() => inited = true);
		Assert.True(StandInEngine.runUntil(() => inited));
		return c;
	}

	static AssetBundle load(Core c, string name, string variant, string lang, string country)
	{
		AssetBundle got = null;
		Exception err = null;
		bool done = false;
		// Progress reports are ignored; the completion callback sets done, and any error it
		// reports fails the test.
		c.getAssetBundleManager().load(name, variant, lang, country, p => { }, (b, e) => { got = b; err = e; done = true; });
		Assert.True(StandInEngine.runUntil(() => done));
		Assert.Null(err);
		return got;
	}

	[Fact]
	public void aBundleLoadsWithItsDependencyFromTheBuildOutputAndUnloadsWithIt()
	{
		Core c = initedCore();
		AssetBundle scene = load(c, "scene", null, null, null);

		Assert.Equal("scene_" + H, scene.name);
		// common is held through scene's dependency path, not loaded on its own
		Assert.Contains("dep path", Assert.Throws<Exception>(() => c.getAssetBundleManager().unload("common")).Message);
		c.getAssetBundleManager().unload("scene");
		Assert.True(scene == null);
		Assert.Contains("has not been loaded", Assert.Throws<Exception>(() => c.getAssetBundleManager().unload("common")).Message);
		// two direct loads hold it twice
		scene = load(c, "scene", null, null, null);
		load(c, "scene", null, null, null);
		c.getAssetBundleManager().unload("scene");
		Assert.Equal("scene_" + H, scene.name);
		c.getAssetBundleManager().unload("scene");
		Assert.True(scene == null);
	}

	[Theory]
	[InlineData("hd", "de", "at", ".hd-de_at")]
	[InlineData("hd", "en", "us", ".hd-en")]
	[InlineData("hd", "fr", null, ".hd")]
	[InlineData("xx", "de", null, ".hd")]
	[InlineData("sd", "de", "at", ".sd")]
	public void theLoaderChoosesTheVariantLanguageAndCountry(string variant, string lang, string country, string chosen)
	{
		Assert.Equal("level_" + H + chosen, load(initedCore(), "level", variant, lang, country).name);
	}

	[Fact]
	public void initCoreHoldsItsCallbackUntilTheInitialSceneBundleLoadsAndAFailedLoadCanBeRetried()
	{
		string dir = useData();
		Core c = new Core();
		bool inited = false;
		List<int> progress = new List<int>();
		Exception err = null;
		c.initCore(() => inited = true, () => new InitialSceneLoader("intro", null, null, null), (p, e) => { progress.Add(p); err = e; });

		// intro's dependency extra is missing from the build output
		Assert.True(StandInEngine.runUntil(() => err != null));
		// After a failed load, the last progress value reported is -1.
		Assert.Equal(-1, progress[progress.Count - 1]);
		Assert.Contains("'extra'", err.Message);
		Assert.False(inited);

		// Writes the missing dependency into the StandaloneLinux64 output as a "StandInAssetBundle
		// <name>" text file, so the retry started by startInitialSceneLoad can find it and
		// initCore's callback can then fire.
		File.WriteAllText(dir + "/AssetBundles/StandaloneLinux64/extra_" + H, "StandInAssetBundle extra_" + H);
		c.startInitialSceneLoad();
		Assert.True(StandInEngine.runUntil(() => inited));
	}
}
