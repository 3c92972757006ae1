/*
 * Keeps the current UIScreen and switches between the screens under this object. It hands button
 * names, toggle queries, the Escape key and transition notices to the IUIExtensions component on
 * the same GameObject. ShowScreen finds the target among all child screens, active or not, and
 * turns the others off unless the target is a popup. It records the outgoing screen when asked and
 * then makes the target current. Awake must have run before any screen or extension reads Instance
 * or current.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace CaldaRen
{
public class UIController : MonoBehaviour
{
	public static UIController Instance;

	public UIScreen current;

	IUIExtensions extensions;

	void Awake()
	{
		Instance = this;
		// If no component on this GameObject implements IUIExtensions, this stays null and every
		// delegating call throws.
		extensions = GetComponent<IUIExtensions>();
		// Only active children are searched here, so the first active UIScreen in hierarchy order
		// starts as current.
		current = GetComponentInChildren<UIScreen>();
	}

	void Update()
	{
		if (Input.GetKeyDown(KeyCode.Escape))
		{
			extensions.HandleBackButton();
		}
	}

	// called by the scene's buttons with their names
	public void DidPressButton(string sender)
	{
		extensions.DidPressButton(current.screenID, sender);
	}

	// called by the scene's toggles with their names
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
		// An id with no matching screen gives null here, and the next line then throws
		// NullReferenceException.
		UIScreen next = GetScreenByID(id, true);
		UIScreen from = current;
		// A popup leaves every other screen enabled; any other screen turns all others off, popups
		// included.
		if (!next.isPopup)
		{
			foreach (UIScreen s in GetComponentsInChildren<UIScreen>(true))
			{
				if (s != next)
				{
					s.gameObject.SetActive(false);
				}
			}
		}
		if (flags == ScreenFlags.RememberPrevious && from != null)
		{
			next.prevousScreenID = from.screenID;
		}
		next.gameObject.SetActive(true);
		current = next;
		// With no screen showing before, the target's own id is reported as the origin.
		extensions.DidTransitionToScreen(next, from != null ? from.screenID : id);
	}

	public UIScreen GetScreenByID(ScreenID id, bool includeInactive)
	{
		// The first match in hierarchy order wins, so a later screen with the same id is never
		// returned.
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
