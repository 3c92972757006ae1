using UnityEngine;

// The screen where remotes join a hosted game.
public class LobbyUI : MonoBehaviour
{
	// the host stops taking remotes and drops those it has
	public void DisconnectAllPlayers()
	{
		var host = GlobalHelper.instance.RemoteHostInstance();
		host.stopListening();
		host.disconnectAllClients();
	}
}
