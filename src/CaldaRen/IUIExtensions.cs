/*
 * Declares the screen ids, the show flags and the input modes, plus the callback interface that
 * UIController calls for button presses, toggle states, screen changes, ad banners and the back
 * key.
 */
namespace CaldaRen
{
public enum ScreenID
{
	MainHome,
	Options,
	MoreGames,
	RemoveAds,
	ConnectPopup,
	ConnectUI,
	LobbyUI,
	InGameUI,
	Paused,
	SingleplayerUI,
	MultiplayerUI,
	Remote_MainUI,
	Remote_ConnectedUI,
	Remote_DisconnectUI,
	Remote_DisconnectedUI
}

public enum ScreenFlags
{
	None,
	/// <summary>
	/// RememberPrevious makes ShowScreen store the outgoing screen's id as the new screen's
	/// prevousScreenID.
	/// </summary>
	RememberPrevious
}

public enum UIInputMode
{
	Pointer,
	Controller
}

public interface IUIExtensions
{
	void DidPressButton(ScreenID sid, string sender);
	bool ToggleButtonStatus(ScreenID sid, string sender);
	void DidTransitionToScreen(UIScreen newCurrent, ScreenID fromScreenID);
	void HandleBackButton();
	bool ScreenNeedsAdsBanner(ScreenID sid);
	void InputModeChanged(UIInputMode newInputMode);
}
}
