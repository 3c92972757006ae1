using UnityEngine;
using UnityEngine.EventSystems;

namespace CaldaRen
{
// Shows one screen at a time (its children) and hands the scene's buttons, toggles and back key
// to the game's IUIExtensions on the same object.
public class UIController : MonoBehaviour
{
	public static UIController Instance;

	public UIScreen current;

	IUIExtensions extensions;

	void Awake()
	{
		Instance = this;
		extensions = GetComponent<IUIExtensions>();
		current = GetComponentInChildren<UIScreen>();
	}

	void Update()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			extensions.HandleBackButton();
		}
	}

	// Called by the scene's buttons with their names.
	public void DidPressButton(string sender)
	{
		extensions.DidPressButton(current.screenID, sender);
	}

	// Called by the scene's toggles with their names.
	public bool ToggleButtonStatus(string sender)
	{
		return extensions.ToggleButtonStatus(current.screenID, sender);
	}

	public void ShowScreen(ScreenID id, bool rememberPrevious)
	{
		ShowScreen(id, rememberPrevious ? ScreenFlags.RememberPrevious : ScreenFlags.None);
	}

	public void ShowScreen(ScreenID id, ScreenFlags flags)
	{
		UIScreen next = GetScreenByID(id, true);
		UIScreen from = current;
		if (from != null && from != next)
		{
			from.gameObject.SetActive(false);
		}
		if (flags == ScreenFlags.RememberPrevious && from != null)
		{
			next.prevousScreenID = from.screenID;
		}
		next.gameObject.SetActive(true);
		current = next;
		extensions.DidTransitionToScreen(next, from != null ? from.screenID : id);
	}

	public UIScreen GetScreenByID(ScreenID id, bool includeInactive)
	{
		foreach (UIScreen s in GetComponentsInChildren<UIScreen>(includeInactive))
		{
			if (s.screenID == id)
			{
				return s;
			}
		}
		return null;
	}

	public EventSystem GetCurrentEventSystem()
	{
		return GetComponentInChildren<EventSystem>();
	}
}
}
