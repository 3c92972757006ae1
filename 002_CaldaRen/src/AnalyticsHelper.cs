using UnityEngine;

// The analytics service is not part of these scripts: the screens opened are logged.
public static class AnalyticsHelper
{
	public static void OpenScreen(string name)
	{
		Debug.Log("Analytics: open screen " + name);
	}
}
