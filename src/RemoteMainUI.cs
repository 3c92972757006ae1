using System.Collections.Generic;
using UnityEngine;
using CaldaRen;
using elnebex;
using NativeComm.remote;

public class RemoteMainUI : MonoBehaviour
{
	// looks for the hosts of this game while the screen is shown
	void OnEnable()
	{
		GlobalHelper.instance.RemoteClientInstance().startDiscovery(OnDiscoveredServices, () => {
			Debug.LogError("Remote client: discovery failed");
		});
	}

	void OnDiscoveredServices(List<CustomDiscoveryServiceInfo> services)
	{
		var host = services.Find(s => s.active && s.gameId == GlobalHelper.GAME_ID);
		if (host != null)
		{
			GlobalHelper.instance.RemoteClientInstance().connect(host, OnConnectionStatus, (ex) => {
				// connecting stops the discovery; it goes on while the screen is shown
				Debug.LogError("Remote client: " + ex.Message);
				if (gameObject.activeInHierarchy)
				{
					OnEnable();
				}
			});
		}
	}

	void OnConnectionStatus(int status)
	{
		var uiCtr = UIController.Instance;
		if (status == RemoteClient.CONNECTION_OK)
		{
			uiCtr.ShowScreen(ScreenID.Remote_ConnectedUI, ScreenFlags.None);
		}
		else if (uiCtr.current.screenID == ScreenID.Remote_ConnectedUI)
		{
			uiCtr.ShowScreen(ScreenID.Remote_DisconnectedUI, ScreenFlags.None);
		}
	}

	void OnDisable()
	{
		GlobalHelper.instance.RemoteClientInstance().stopDiscovery();
	}
}
