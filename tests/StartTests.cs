using System;
using System.IO;
using UnityEngine;
using Xunit;

// The engine loop, NComm and the cores are singletons: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
	[Fact]
	public void initCoreRunsTheInitChainAndLoadsTheMainScene()
	{
		Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid()));
		new GameObject("InitCore").AddComponent<InitCore>();

		Assert.True(StandInEngine.runUntil(() => StandInEngine.loadedScene == 1, 30));
		Assert.True(elnebex.GCore.get().isCoreInitialized());
		Assert.True(elnebex.GCore.get().isStoreAPIAvailable());
	}
}
