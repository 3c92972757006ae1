/*
 * Runs a connected-session screen. Enabling it sets the frame rate to 60 and mutes music;
 * disabling it restores both, clears the avatar and disconnects the remote client. Each frame,
 * pointer or Fire input is sent to the remote client as a touch-down or touch-up event, and the
 * crosshair shows the matching sprite.
 */
using UnityEngine;
using UnityEngine.UI;
using Rewired;
using NativeComm.remote;

public class ConnectedUI: MonoBehaviour 
{
	public RawImage avatarUI;
	public Transform avatarPreloader;
	public Selectable crossHair;

    /// <summary>
    /// Music setting saved in OnEnable and written back in OnDisable.
    /// </summary>
    bool musicOn;

    // ui screen ref
    CaldaRen.UIScreen uiScreen;

    /// <summary>
    /// Copied from the screen in LateUpdate, so Update reads the previous frame's value.
    /// </summary>
    bool isScreenActive = true;

	void Awake()
	{
        uiScreen = transform.GetComponent<CaldaRen.UIScreen>();
	}
	
    void OnEnable()
    {
        //set the high frame rate
        Application.targetFrameRate = 60;

        // get the value of the music (on/off)
        musicOn = GlobalController.instance.musicOn;

        // turn off the music
        GlobalController.instance.musicOn = false;
    }

	/// <summary>
	/// Swaps the preloader for the player's avatar texture; OnDisable undoes this.
	/// </summary>
	public void SetAvatarData(string ide)
	{
		avatarUI.texture = GameController.instance.GetAvatarByPlayerNameIDE(ide);

		avatarPreloader.gameObject.SetActive(false);
		avatarUI.gameObject.SetActive(true);
	}

	void Update()
	{
        var eventSys = CaldaRen.UIController.Instance.GetCurrentEventSystem ();
        var sel = eventSys.currentSelectedGameObject;

        // Input is ignored while another UI element holds the selection; having no selection, or
        // having the crosshair selected, lets it through.
        if (sel != null && sel != crossHair.gameObject)
            return;

        if (!isScreenActive)
            return;

        var players = ReInput.players.Players;
        for (int i = 0; i < players.Count; i++)
        {
            // Mouse and touch are checked inside the player loop, so nothing is sent when there
            // are no Rewired players. A press is tested before a release.
            if (players[i].GetButtonDown("Fire") || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began))
            {
                GlobalHelper.instance.RemoteClientInstance().sendTouchDownEvent(0);

                // change state
                crossHair.targetGraphic.GetComponent<Image>().overrideSprite = crossHair.spriteState.pressedSprite;
                // Sends at most one event per frame, even if several players press Fire.
                break;
            }
            else if (players[i].GetButtonUp("Fire") || Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1)|| (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Ended))
            {
                GlobalHelper.instance.RemoteClientInstance().sendTouchUpEvent(0);

                // change state
                crossHair.targetGraphic.GetComponent<Image>().overrideSprite = crossHair.spriteState.highlightedSprite;
                break;
            }
        }
	}
    
    void LateUpdate()
    {
        isScreenActive = uiScreen.active;
    }

	void OnDisable()
	{
        // reset
		avatarUI.texture = null;
		avatarUI.gameObject.SetActive(false);

        // show the loading
		avatarPreloader.gameObject.SetActive(true);

        // to set the low frame rate
        Application.targetFrameRate = GlobalController.instance.targetFrameRate;

        // disconnect remote
        GlobalHelper.instance.RemoteClientInstance().disconnect();

        // reset the music 
        GlobalController.instance.musicOn = musicOn;
	}
}
