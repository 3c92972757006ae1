using System.Collections.Generic;
using UnityEngine;
using NativeComm;

public class GlobalController : MonoBehaviour
{
	public static GlobalController instance;

	public bool musicOn = true;
	public bool sfxOn = true;
	public bool useRemoteAsController;

	// the ids of the inputs already given to players
	public List<string> inputIds = new List<string>();

	public int targetFrameRate;

	void Awake()
	{
		instance = this;
		UpdateTargetFrameRate();
	}

	// 30, 45 and 60 frames a second for the low, medium and high graphics quality
	public void UpdateTargetFrameRate()
	{
		targetFrameRate = 30 + 15 * QualitySettings.GetQualityLevel();
		Application.targetFrameRate = targetFrameRate;
	}

	// a phone or tablet, not a TV
	static bool IsInHand()
	{
		var core = elnebex.GCore.get();
		var platform = core.getPlatform();
		return (platform == NComm.Platform.iOS || platform == NComm.Platform.Android) && !core.isPlatformTV();
	}

	// a big screen hosts; so does a tablet
	public bool CanHostMultiplayerGame()
	{
		return !IsInHand() || elnebex.GCore.get().isPlatformTablet();
	}

	// a device in the hand joins as a remote
	public bool CanJoinMultiplayerGame()
	{
		return IsInHand();
	}
}
