/*
 * Creates a GameObject named after the player's NameIDE, with a PlayerUI bound to that player.
 */
using UnityEngine;

public class GamePlayUI : MonoBehaviour
{
	public PlayerUI CreatePlayerUI(Player player)
	{
		var ui = new GameObject(player.NameIDE + " UI").AddComponent<PlayerUI>();
		ui.player = player;
		ui.AttachToPlayer(false);
		return ui;
	}
}
