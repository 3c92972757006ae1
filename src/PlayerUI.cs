/*
 * Keeps a player's label and lives count, copied from the linked Player on request, and can parent
 * itself under that player's UI holder.
 */
using UnityEngine;

public class PlayerUI : MonoBehaviour
{
	public Player player;
	public string label = "";
	public int lives;

	public void ResetLabel()
	{
		label = "";
	}

	public void UpdateLivesUI()
	{
		lives = player.lives;
	}

	public void ShowTimeLabel()
	{
		// The cast truncates, so 12.9 ms shows as "12 ms".
		label = (int)player.shootTime.TotalMilliseconds + " ms";
	}

	public void ShowFaultLabel()
	{
		label = "FAULT";
	}

	public void AttachToPlayer(bool worldPositionStays)
	{
		transform.SetParent(player.uiHolder, worldPositionStays);
	}
}
