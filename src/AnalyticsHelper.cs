using UnityEngine;

public static class AnalyticsHelper
{
	public static void OpenScreen(string name)
	{
		// the analytics service is not part of these scripts: the opened screen is logged
		Debug.Log("Analytics: open screen " + name);
	}
}
