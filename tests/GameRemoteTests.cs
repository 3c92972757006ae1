using System;
using CaldaRen;
using elnebex;
using NativeComm.remote;
using UnityEngine;
using Xunit;

// The multiplayer host with remotes on 127.0.0.1, and this device as a remote.
public class GameRemoteTests
{
	[Fact]
	public void remotesJoinTheHostDriveTheirPlayersAndAreReleasedOnEndingTheGameOrLeavingTheLobby()
	{
		using (var scene = new GameScene())
		{
			var gc = GameController.instance;
			var host = GlobalHelper.instance.RemoteHostInstance();
			scene.press("HostMultiplayerGame");
			Assert.Equal(ScreenID.LobbyUI, scene.ctr.current.screenID);
			string ide = null;
			var client = new CustomRemoteClient(GCore.get(), (r, g, b) => { }, (t, d) => { }, s => ide = s);
			var status = GameScene.connect(client, host);
			GameScene.until(() => ide != null);
			Player local = gc.players.ps[0], remote = gc.players.ps[1];
			Assert.Equal(InputHelper.InputDeviceTypes.Remote, remote.inputDeviceType);
			Assert.Equal(remote.NameIDE, ide);

			scene.press("StartMultiplayerGame");
			Assert.Equal(ScreenID.MultiplayerUI, scene.ctr.current.screenID);
			GameScene.until(() => gc.shootStatus == GameController.ShootStatus.Bang);
			client.sendTouchDownEvent(0);
			GameScene.until(() => remote.shootTime > TimeSpan.Zero);
			Assert.True(remote.shootTime < TimeSpan.FromSeconds(1));
			GameScene.fire();
			GameScene.until(() => local.pUI.lives == 2);
			Assert.Equal(3, remote.lives);

			// ending the game releases the phone, which joins the next hosted game
			GameScene.back();
			Assert.Equal(ScreenID.MainHome, scene.ctr.current.screenID);
			GameScene.until(() => status() == RemoteClient.CONNECTION_DISCONNECTED && !remote.isConnected);
			scene.press("HostMultiplayerGame");
			ide = null;
			GameScene.connect(client, host);
			GameScene.until(() => ide != null && gc.players.ps.Count == 2);

			// a phone that leaves the lobby frees its seat and takes one when it joins again
			client.disconnect();
			GameScene.until(() => gc.players.ps.Count == 1);
			ide = null;
			status = GameScene.connect(client, host);
			GameScene.until(() => ide != null && gc.players.ps.Count == 2);

			GameScene.back();
			Assert.Equal(ScreenID.MainHome, scene.ctr.current.screenID);
			GameScene.until(() => status() == RemoteClient.CONNECTION_DISCONNECTED);
		}
	}

	[Fact]
	public void aPhoneJoinsTheHostOfThisGameSendsItsTouchesAndShowsTheDisconnectPopups()
	{
		using (var scene = new GameScene())
		{
			var gc = GameController.instance;
			var host = GlobalHelper.instance.RemoteHostInstance();
			gc.ConnectAllInputs(true, false);
			GameScene.until(() => GameScene.port(host) > 0);
			scene.press("JoinMultiplayerGame");
			// the native layer reports this host beside the editor's test game, as it reports a discovered service
			LibCore.reply(7, 4, 0, 1, GameScene.port(host), "{'n':'Duel||=|50','a':'127.0.0.1'}");
			GameScene.until(() => scene.ctr.current.screenID == ScreenID.Remote_ConnectedUI);
			Assert.Equal(60, Application.targetFrameRate);
			Assert.False(GlobalController.instance.musicOn);
			GameScene.until(() => gc.players.ps.Count == 1 && scene.connected.avatarUI.texture == gc.players.ps[0].avatarTex2D);

			// a touch reaches the host's player, which hides the info box
			GameScene.fire();
			GameScene.until(() => !gc.infoBox.activeInHierarchy);

			// back shows the disconnect confirm over the screen; its cancel keeps the link
			GameScene.back();
			Assert.Equal(ScreenID.Remote_DisconnectUI, scene.ctr.current.screenID);
			GameScene.back();
			Assert.Equal(ScreenID.Remote_ConnectedUI, scene.ctr.current.screenID);
			gc.infoBox.SetActive(true);
			GameScene.fire();
			GameScene.until(() => !gc.infoBox.activeInHierarchy);

			// a drop shows the disconnected popup; leaving the screen restores music and frame rate
			host.disconnectAllClients();
			GameScene.until(() => scene.ctr.current.screenID == ScreenID.Remote_DisconnectedUI);
			scene.press("GoToMainScene");
			Assert.True(GlobalController.instance.musicOn);
			Assert.Equal(GlobalController.instance.targetFrameRate, Application.targetFrameRate);
		}
	}
}
