/*
 * Lazily creates one remote client and one remote host and keeps them, wiring their callbacks into
 * the game. On the host, a joining remote asks GameController for a seat under the input id
 * "remote" plus its client id and is sent the seated player's NameIDE. A leaving remote is
 * disconnected and, while the lobby shows, loses its seat, and touch-downs reach the remote's
 * player. On the client, the NameIDE the host sends sets the avatar on the connected screen.
 */
using System;
using UnityEngine;
using CaldaRen;
using elnebex;

public class GlobalHelper : MonoBehaviour
{
	public static GlobalHelper instance;

	public const byte GAME_ID = 50;

	CustomRemoteClient client;
	CustomRemoteHost host;

	void Awake()
	{
		instance = this;
	}

	public CustomRemoteClient RemoteClientInstance()
	{
		if (client == null)
		{
			// Only the third callback does any work; the first two ignore their arguments.
			client = new CustomRemoteClient(GCore.get(), (r, g, b) => { }, (type, data) => { }, (ide) => {
				// the host sends the id of the player this remote drives
				UIController.Instance.GetScreenByID(ScreenID.Remote_ConnectedUI, true).GetComponent<ConnectedUI>().SetAvatarData(ide);
			});
		}
		return client;
	}

	public CustomRemoteHost RemoteHostInstance()
	{
		if (host == null)
		{
			host = new CustomRemoteHost(GCore.get(), GAME_ID, "Duel", (id) => {
				// JoinPlayer gives null when no seat is free or the id is already taken, and then
				// nothing is sent.
				var p = GameController.instance.JoinPlayer(InputHelper.InputDeviceTypes.Remote, RemoteInputId(id));
				if (p != null)
				{
					// The byte cast keeps only the low eight bits of the client id, so a client id
					// of 300 would be sent as 44.
					host.sendStringData((byte)id, p.NameIDE);
				}
			}, (id) => {
				var p = RemotePlayer(id);
				if (p != null)
				{
					p.Disconnect();
					// a remote that leaves before the game starts frees its seat
					if (UIController.Instance.current.screenID == ScreenID.LobbyUI)
					{
						GameController.instance.FreeSeat(p);
					}
				}
			}, (ex) => {
				Debug.LogError("Remote host: " + ex.Message);
			}, (id, isDown, touchId, time) => {
				var p = RemotePlayer(id);
				// Touch-ups are ignored, as are touches from clients with no seated player.
				if (isDown && p != null)
				{
					p.TouchDown(time);
				}
			});
		}
		return host;
	}

	static string RemoteInputId(int clientId)
	{
		// The prefix keeps remote ids apart from the "local" and "ai" ids that GameController
		// uses, so RemotePlayer finds only remote seats.
		return "remote" + clientId;
	}

	static Player RemotePlayer(int clientId)
	{
		return GameController.instance.players.ps.Find(p => p.inputTypeId == RemoteInputId(clientId));
	}
}
