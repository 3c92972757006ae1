using UnityEngine;

// The multiplayer screen.
public class MultiPlayerUI : MonoBehaviour
{
	// takes the game's players off the arena
	public void Deactivate()
	{
		foreach (Player p in GameController.instance.players.ps)
		{
			p.Deactivate();
		}
	}
}
