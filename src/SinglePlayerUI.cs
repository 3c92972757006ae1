using UnityEngine;

public class SinglePlayerUI : MonoBehaviour
{
	// takes the game's players off the arena
	public void Deactivate(bool placeToCoffin)
	{
		foreach (Player p in GameController.instance.players.ps)
		{
			p.Deactivate(placeToCoffin);
		}
	}
}
