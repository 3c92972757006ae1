using UnityEngine;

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
