/*
 * Turns the button names that UIController forwards into game, network, settings and screen
 * actions. It also reports the three toggle states and picks the back-key action for the current
 * screen. Several cases, and most back-key cases, get their result by calling DidPressButton again
 * with another button name, so each action's steps live in one case. The UIController,
 * GameController, GlobalController and GlobalHelper singletons must be set before any button is
 * handled.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using System.Collections;
using CaldaRen;
using NativeComm.remote;

namespace CaldaRen
{
public class UIExtensions : MonoBehaviour, IUIExtensions
{
	/// <summary>
	/// Played after each back-key action; AudioController plays it only while sfxOn is set.
	/// </summary>
	public AudioClip backSFX;

	public void DidPressButton(ScreenID sid, string sender)
	{
		UIController uiCtr = UIController.Instance;

		switch (sender)
		{

		// ------------ SOLO --------------
		// create the solo game
	    case "CreateSinglePlayerGame":
            // Clearing the taken input ids before the reset lets every local input claim a seat
            // again.
            GlobalController.instance.inputIds.Clear();
	        GameController.instance.Reset(true);
	        // Seats the local inputs only; with singlePlayer true, no listening for remotes
	        // starts.
	        GameController.instance.ConnectAllInputs(false, true);

	        // When no local player got a seat, for example with no local controllers, the connect
	        // popup is shown instead of a game.
	        if(GameController.instance.players.ps.Count > 0)
				GameController.instance.CreateSinglePlayerGame();
			else
				uiCtr.ShowScreen(ScreenID.ConnectPopup, ScreenFlags.None);

	        break;

	    case "StartSinglePlayerRound":
	        GameController.instance.StartSinglePlayerRound();
	        break;

	    case "Rematch":
	        GameController.instance.Rematch();
	        break;
        // ------------ END SOLO --------------



        // ----------- MULTI ---------
	    case "MultiplayerGame":

	    	// A tablet can both host and join, so it gets the choice screen. A device that can
	    	// only host hosts at once, and one that cannot host joins as a remote. For example, a
	    	// TV is not in the hand, so CanHostMultiplayerGame is true and CanJoinMultiplayerGame
	    	// is false, which leads to HostMultiplayerGame.
	    	if(GlobalController.instance.CanHostMultiplayerGame())
			{
				if(GlobalController.instance.CanJoinMultiplayerGame())
				{
		    		// The previous screen is remembered only when coming from MainHome, so back
		    		// returns there.
		    		uiCtr.ShowScreen(ScreenID.ConnectUI, uiCtr.current.screenID == ScreenID.MainHome);
				}
				else
				{
					DidPressButton(sid, "HostMultiplayerGame");
				}
			}
			else
			{
				DidPressButton(sid, "JoinMultiplayerGame");
			}

	        break;

	    case "StartMultiplayerGame":
	        GameController.instance.StartMultiplayerGame();
	        break;

	    case "HostMultiplayerGame":
	    	
	        GameController.instance.Reset(true);

	        uiCtr.ShowScreen(ScreenID.LobbyUI, ScreenFlags.RememberPrevious);
	        // Seats the local inputs and starts listening for remotes on the seats left. The lobby
	        // is already current by then, and GlobalHelper's disconnect handler checks for it
	        // before freeing a remote's seat.
	        GameController.instance.ConnectAllInputs(false, false);

	        break;

	    case "CloseRemoteMainUI":
	    	// A device that can host returns to the choice screen; a handheld that cannot host
	    	// goes home.
	    	if(GlobalController.instance.CanHostMultiplayerGame())
			{
		    	uiCtr.ShowScreen(ScreenID.ConnectUI, ScreenFlags.None);
			}
			else
			{
				uiCtr.ShowScreen(ScreenID.MainHome, ScreenFlags.None);
			}

	        break;

	    case "JoinMultiplayerGame":
	        uiCtr.ShowScreen(ScreenID.Remote_MainUI, ScreenFlags.None);
	        break;

	    case "ShowGamePlayUI":
	        uiCtr.ShowScreen(ScreenID.InGameUI, ScreenFlags.None);
	        break;

	    case "EndGame":

	        var gamectr = GameController.instance;
	        // When Pause is current it is hidden without showing its previous screen, because the
	        // screen change below replaces it.
	        if (gamectr.isGamePaused)
	        {
	            uiCtr.current.Hide(false);
	        }

	        if (gamectr.isGameTraining)
	        {
	        	var uisp = uiCtr.GetScreenByID (ScreenID.SingleplayerUI, true).transform.GetComponent<SinglePlayerUI> ();
				uisp.Deactivate(true);

	            uiCtr.ShowScreen(ScreenID.MainHome, ScreenFlags.None);
	        }
	        else
	        {
	        	var uimp = uiCtr.GetScreenByID(ScreenID.MultiplayerUI, true).transform.GetComponent<MultiPlayerUI>();
				uimp.Deactivate();

				// After a multiplayer game, a host goes home, while any other device goes back
				// through the multiplayer entry choice.
				if(GlobalController.instance.CanHostMultiplayerGame())
				{
					uiCtr.ShowScreen(ScreenID.MainHome, ScreenFlags.None);
				}
				else
				{
					DidPressButton(sid, "MultiplayerGame");
				}
	        }

	        // Ending with true stops the rounds without declaring a winner, and hiding the arena
	        // also empties its coffin.
	        gamectr.GameOver(true);
	        gamectr.arena.Hide();

	        break;
		// ------- END MULTI ---------

		// ----------- ADS ------------
	case "RemoveAds":
		uiCtr.ShowScreen(ScreenID.RemoveAds, ScreenFlags.None);
		break;
		// ------- END ADS ------------

	    // open the options popup
	    case "ShowOptions":
	    {
			AnalyticsHelper.OpenScreen("Options");
	        uiCtr.ShowScreen(ScreenID.Options, ScreenFlags.None);
	        break;   
	    }

	    case "MoreGames":
	    	{
				AnalyticsHelper.OpenScreen("MoreGames");
	        	uiCtr.ShowScreen (ScreenID.MoreGames, ScreenFlags.None);
	        	break;
	        }

	    case "Pause":
			// No pause is allowed during the Bang phase of a round.
			if(GameController.instance.shootStatus == GameController.ShootStatus.Bang)
				return;

	        uiCtr.ShowScreen(ScreenID.Paused, ScreenFlags.None);
	        break;

	    case "SaveMe":
        	var cs = uiCtr.current;
        	// Forcing the previous id makes Hide(true) return to the game screen, whatever was
        	// remembered before; TryAgain does the same with MainHome.
        	cs.prevousScreenID = ScreenID.InGameUI;
        	cs.Hide(true);
	        break;

	    case "TryAgain":
        	var current = uiCtr.current;
        	current.prevousScreenID = ScreenID.MainHome;
        	current.Hide(true);
	        break;

	    // close the application
	    case "Quit":
	        Application.Quit();
	        break;

	    // to toggle the use remote as controller capability
	    case "UseRemoteAsController":
	    	// The three toggles flip flags in GlobalController, and ToggleButtonStatus reads the
	    	// same flags back for the same names.
	    	GlobalController.instance.useRemoteAsController = !GlobalController.instance.useRemoteAsController;
	        break;

	    // to set the music on or off
	    case "MusicOn":
	    	GlobalController.instance.musicOn = !GlobalController.instance.musicOn;
	        break;

	    // to set the sound on or off
	    case "SfxOn":
	    	GlobalController.instance.sfxOn = !GlobalController.instance.sfxOn;
	        break;

	    case "Disconnect":
	        GlobalHelper.instance.RemoteClientInstance ().disconnect ();
	        break;

	    case "DisconnectRemoteMainUI":
	    	// The disconnect screen's previous id points at Remote_MainUI only for this Hide and
	    	// is then restored, so other ways of closing that screen keep their own back target.
	    	var scr = uiCtr.GetScreenByID(ScreenID.Remote_DisconnectUI, true);
	    	var prevId = scr.prevousScreenID;
        	scr.prevousScreenID = ScreenID.Remote_MainUI;
	        GlobalHelper.instance.RemoteClientInstance ().disconnect ();
	        scr.Hide(true);
	        scr.prevousScreenID = prevId;
	        break;

	    case "RemoteDisconnect":
	        uiCtr.ShowScreen(ScreenID.Remote_DisconnectUI, ScreenFlags.None);
	        break;

	    case "PopUp":
	        uiCtr.ShowScreen(ScreenID.Remote_DisconnectedUI, ScreenFlags.None);
	        break;

	    case "GoToMainScene":
	        uiCtr.ShowScreen(ScreenID.MainHome, ScreenFlags.None);
	        break;

		// ------------ Graphics Quality -----------
		case "LowGraphics":
			// Quality levels 0, 1 and 2 give target frame rates of 30, 45 and 60 through
			// UpdateTargetFrameRate.
			QualitySettings.SetQualityLevel (0, true);
			GlobalController.instance.UpdateTargetFrameRate ();
			break;

		case "MediumGraphics":
			QualitySettings.SetQualityLevel (1, true);
			GlobalController.instance.UpdateTargetFrameRate ();
			break;
		case "HighGraphics":
			QualitySettings.SetQualityLevel (2, true);
			GlobalController.instance.UpdateTargetFrameRate ();
			break;
		// ------------ END Graphics Quality -----------
		case "OpenStoreCobraRun":
		case "OpenStoreCosmoRun":
		case "OpenStorePopEm":
		case "OpenStoreProjectFrox":
		case "OpenStoreJumpDrive":
			InvokeNextFrame(sender);
	        break;
		default:
	        Debug.LogWarningFormat("Unhandled button {0} on screen {1}", sender, sid);
			break;
    
		}
	}

	public void InvokeNextFrame(string sender)
	{
	    // Stopping by name before starting means a second store press within the wait replaces the
	    // first, so only the last press opens a store. StopCoroutine can find it only because both
	    // calls use the string overloads.
	    StopCoroutine("_InvokeNextFrame");
		StartCoroutine ("_InvokeNextFrame", sender);
	}

	IEnumerator _InvokeNextFrame(string sender)
	{
		// The store opens half a second of scaled time after the press.
		yield return new WaitForSeconds (0.5f);
		switch(sender)
		{
		case "OpenStoreCobraRun":
			 elnebex.GCore.get().openCobra();
			break;
		case "OpenStoreCosmoRun":
			 elnebex.GCore.get().openCosmo();
			break;
		case "OpenStorePopEm":
			 elnebex.GCore.get().openPop();
			break;
		case "OpenStoreProjectFrox":
			 elnebex.GCore.get().openFrox();
			break;
		case "OpenStoreJumpDrive":
			 elnebex.GCore.get().openJump();
			break;
		}
	}

	public bool ToggleButtonStatus(ScreenID sid, string sender)
	{
	    // Unknown toggles log a warning and report off.
	    bool res = false;
	    switch (sender)
	    {
	    case "UseRemoteAsController":
	        res = GlobalController.instance.useRemoteAsController;
	        break;
	    case "MusicOn":
	        res = GlobalController.instance.musicOn;
	        break;
	    case "SfxOn":
	        res = GlobalController.instance.sfxOn;
	        break;
	    default:
	        Debug.LogWarningFormat("Unhandled button {0} on screen {1}", sender, sid);
			break;
	    }
	    return res;
	}

	public void DidTransitionToScreen (UIScreen newCurrent, ScreenID fromScreenID)
	{
		switch (newCurrent.screenID) {

		default:
			break;
		}
	}

	public void HandleBackButton ()
	{
		// ------------ BACK --------------
		// not in the same order as in DidPressButton (but more logical)
		var cur = UIController.Instance.current;
		// With no current screen, or a destroyed one, nothing happens and no sound plays.
		if (!cur)
			return;
		
        switch (cur.screenID)
        {
            case ScreenID.InGameUI:
                // The Pause case refuses during Bang, so back at that moment only plays the sound.
                DidPressButton(cur.screenID, "Pause");
                break;

            case ScreenID.SingleplayerUI:
                DidPressButton(cur.screenID, "EndGame");
                break;

            case ScreenID.MultiplayerUI:
                DidPressButton(cur.screenID, "EndGame");
                break;

            // ### LOBBY
            case ScreenID.LobbyUI:
            	// The host stops taking remotes and drops them before the lobby hides and shows
            	// the screen that HostMultiplayerGame remembered.
            	cur.GetComponent<LobbyUI>().DisconnectAllPlayers();
            	cur.Hide(true);
            	break;
            // ### END LOBBY



            // ------ REMOTE BACK TO X ---------
            case ScreenID.Remote_MainUI:
                DidPressButton(cur.screenID, "CloseRemoteMainUI");
                break;

            case ScreenID.Remote_ConnectedUI:
                // Back from the connected screen opens Remote_DisconnectUI rather than
                // disconnecting at once.
                DidPressButton(cur.screenID, "RemoteDisconnect");
                break;
            // ----- END REMOTE BACK TO X ------

            default:
                // Any other screen hides and shows its prevousScreenID.
                cur.Hide(true);
                break;
        }

		AudioController.Instance.PlayAudioClip (backSFX);
		// ------------ END BACK --------------
	}
		
	public bool ScreenNeedsAdsBanner (ScreenID sid)
	{
		return false;
	}

	public void InputModeChanged (UIInputMode newInputMode)
	{

	}
}
}
