using System;
using System.Collections.Generic;
using CaldaRen;
using elnebex;
using NativeComm.remote;
using UnityEngine;
using Xunit;

// Jobs 21 and 22: the multiplayer host with remotes on 127.0.0.1, and this device as a remote.
public class GameRemoteTests
{
	[Fact]
	public void remotesJoinTheHostTheirTouchesDriveTheirPlayersAndLeavingTheLobbyDropsThem()
	{
		using (var scene = new GameScene())
		{
			var gc = GameController.instance;
			scene.press("HostMultiplayerGame");
			Assert.Equal(ScreenID.LobbyUI, scene.ctr.current.screenID);
			string ide = null;
			var client = new CustomRemoteClient(GCore.get(), (r, g, b) => { }, (t, d) => { }, s => ide = s);
			var status = GameScene.connect(client, GlobalHelper.instance.RemoteHostInstance());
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

			GameScene.back();
			Assert.Equal(ScreenID.MainHome, scene.ctr.current.screenID);
			scene.press("HostMultiplayerGame");
			Assert.Single(gc.players.ps);
			GameScene.back();
			Assert.Equal(ScreenID.MainHome, scene.ctr.current.screenID);
			GameScene.until(() => status() == RemoteClient.CONNECTION_DISCONNECTED);
		}
	}

	[Theory]
	[InlineData("fire")]
	[InlineData("mouse")]
	[InlineData("touch")]
	public void aRemoteSendsItsTouchesShowsItsPlayerAndDisconnectsOnLeaving(string how)
	{
		using (var scene = new GameScene())
		{
			var touches = new List<bool>();
			int clients = 0;
			var host = new CustomRemoteHost(GCore.get(), 60, "test", id => clients++, id => clients--, ex => { }, (id, down, t, time) => touches.Add(down));
			host.startListening(1);
			GameScene.connect(GlobalHelper.instance.RemoteClientInstance(), host);
			GameScene.until(() => clients == 1);
			scene.ctr.ShowScreen(ScreenID.Remote_ConnectedUI, ScreenFlags.None);
			Assert.Equal(60, Application.targetFrameRate);
			Assert.False(GlobalController.instance.musicOn);

			host.sendStringData(1, scene.seats[1].NameIDE);
			GameScene.until(() => scene.connected.avatarUI.texture == scene.seats[1].avatarTex2D);
			Assert.False(scene.connected.avatarPreloader.gameObject.activeInHierarchy);

			press(how, true);
			GameScene.until(() => touches.Count == 1);
			press(how, false);
			GameScene.until(() => touches.Count == 2);
			Assert.Equal(new[] { true, false }, touches);

			scene.ctr.ShowScreen(ScreenID.MainHome, ScreenFlags.None);
			GameScene.until(() => clients == 0);
			Assert.True(GlobalController.instance.musicOn);
			Assert.Equal(GlobalController.instance.targetFrameRate, Application.targetFrameRate);
			host.stopListening();
		}
	}

	static void press(string how, bool down)
	{
		if (how == "fire")
		{
			Rewired.ReInput.players.Players[0].setButton("Fire", down);
		}
		else if (how == "mouse")
		{
			StandInEngine.setMouseButton(0, down);
		}
		else
		{
			StandInEngine.setTouch(down ? TouchPhase.Began : TouchPhase.Ended);
		}
	}
}
