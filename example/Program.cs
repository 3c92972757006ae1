using UnityEngine;

/// <summary>
/// Plays Unity's part and no more: scene 0 is one GameObject with InitCore; frames run until the
/// main scene (build index 1) is loaded.
/// </summary>
public static class Program
{
	public static int Main()
	{
		new GameObject("InitCore").AddComponent<InitCore>();
		bool loaded = StandInEngine.runUntil(() => StandInEngine.loadedScene == 1, 60);
		return loaded ? 0 : 1;
	}
}
