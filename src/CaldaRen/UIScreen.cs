using UnityEngine;

namespace CaldaRen
{
public class UIScreen : MonoBehaviour
{
	public ScreenID screenID;
	public ScreenID prevousScreenID;
	// set by the scene on the screens shown over the current one
	public bool isPopup;

	// only the screen in front is active; a popup leaves the screen beneath it enabled
	public bool active
	{
		get { return gameObject.activeInHierarchy && UIController.Instance.current == this; }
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
