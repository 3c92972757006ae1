using UnityEngine;
using CaldaRen;

public class MultiPlayerUI : MonoBehaviour
{
	// takes the game's players off the arena and releases the remotes, as leaving the lobby does
	public void Deactivate()
	{
		foreach (Player p in GameController.instance.players.ps)
		{
			p.Deactivate();
		}
		UIController.Instance.GetScreenByID(ScreenID.LobbyUI, true).GetComponent<LobbyUI>().DisconnectAllPlayers();
	}
}
