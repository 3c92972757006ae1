using UnityEngine;

namespace CaldaRen
{
// A screen of the UI: a child of the UI controller, shown while its object is active.
public class UIScreen : MonoBehaviour
{
	public ScreenID screenID;
	public ScreenID prevousScreenID;

	public bool active
	{
		get { return gameObject.activeInHierarchy; }
	}

	public void Hide(bool showPrevious)
	{
		gameObject.SetActive(false);
		if (showPrevious)
		{
			UIController.Instance.ShowScreen(prevousScreenID, ScreenFlags.None);
		}
	}
}
}
